using Xunit;

// Testy ustawiaja wspolne rzeczy procesu (XDG_CONFIG_HOME, adresy rejestrow), wiec ida po kolei.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CeidgExplorer.Testy;

static class Profil
{
    /// <summary>Nowy, pusty %AppData% (na Linuksie XDG_CONFIG_HOME) — jak u nowego uzytkownika.</summary>
    public static string Nowy()
    {
        var katalog = Path.Combine(Path.GetTempPath(), "ceidg-testy-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(katalog);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", katalog);
        return Path.Combine(katalog, "CeidgExplorer");
    }
}
