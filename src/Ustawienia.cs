/*
 * Keeps the program's settings in a JSON file under the roaming application-data folder. Besides
 * options, the file holds a newest-first history of searches and the last window placement.
 * Wczytaj falls back to defaults when the file is missing or unreadable. Zapisz trims the history
 * before writing and silently drops write failures. The two API keys are stored only in the form
 * produced by Sejf.Zaszyfruj: the Klucz and KluczRegon properties pass through Sejf on every get
 * and set and are excluded from the JSON. Motyw swaps the application's shared colour brushes
 * between a dark and a light set.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Media;

namespace CeidgExplorer;

/// <summary>Jeden wpis historii zapytań.</summary>
public class WpisHistorii
{
    public DateTime Kiedy { get; set; }
    public Kryteria Kryteria { get; set; }
    public int IleWynikow { get; set; }
    public string Opis { get; set; } = "";
}

/// <summary>
/// Ustawienia programu trzymane w zwykłym pliku JSON w folderze profilu użytkownika.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public class Ustawienia
{
    public string KluczZaszyfrowany { get; set; } = "";
    public bool Testowe { get; set; }
    public bool WykazVat { get; set; } = true;
    public string KluczRegonZaszyfrowany { get; set; } = "";
    public bool SzukajWRegon { get; set; } = true;
    public int NaMinute { get; set; } = 20;
    public bool Ciemny { get; set; } = true;
    /// <summary>Limit stron na jedno zadanie listy.</summary>
    public int MaksStronHurtem { get; set; } = 40;
    public List<WpisHistorii> Historia { get; set; } = new();
    public bool OknoMax { get; set; }
    /// <summary>
    /// NaN means no saved position. The class-level AllowNamedFloatingPointLiterals lets
    /// System.Text.Json write and read NaN as the string "NaN"; otherwise it refuses to serialize
    /// NaN.
    /// </summary>
    public double OknoLewo { get; set; } = double.NaN;
    public double OknoGora { get; set; } = double.NaN;
    public double OknoSzerokosc { get; set; } = double.NaN;
    public double OknoWysokosc { get; set; } = double.NaN;
    public bool SamouczekWidziany { get; set; }

    /// <summary>
    /// Not serialized. Each read decodes KluczZaszyfrowany anew, and setting a null or empty value
    /// stores an empty string.
    /// </summary>
    [JsonIgnore]
    public string Klucz
    {
        get => Sejf.Odszyfruj(KluczZaszyfrowany);
        set => KluczZaszyfrowany = Sejf.Zaszyfruj(value);
    }

    [JsonIgnore]
    public string KluczRegon
    {
        get => Sejf.Odszyfruj(KluczRegonZaszyfrowany);
        set => KluczRegonZaszyfrowany = Sejf.Zaszyfruj(value);
    }

    private static string Katalog => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CeidgExplorer");
    private static string Plik => Path.Combine(Katalog, "ustawienia.json");

    public static string SciezkaPliku => Plik;

    public static Ustawienia Wczytaj()
    {
        try
        {
            // A file that deserializes to null, or any exception while reading or parsing, yields
            // a fresh default instance.
            if (File.Exists(Plik))
                return JsonSerializer.Deserialize<Ustawienia>(File.ReadAllText(Plik, Encoding.UTF8)) ?? new Ustawienia();
        }
        catch { /* uszkodzony plik - startujemy z domyślnymi */ }
        return new Ustawienia();
    }

    public void Zapisz()
    {
        try
        {
            Directory.CreateDirectory(Katalog);   // tworzone przy pierwszym zapisie
            // History is kept newest first, so trimming past 30 drops the oldest entries: with 32
            // entries, RemoveRange(30, 2) removes the last two. The trim also changes the
            // in-memory list.
            if (Historia.Count > 30) Historia.RemoveRange(30, Historia.Count - 30);
            File.WriteAllText(Plik,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
        }
        catch { /* brak uprawnień do zapisu - ustawienia nie zostaną zachowane */ }
    }

    /// <summary>Dodaje zapytanie na początek historii (bez powtórzeń takiego samego opisu).</summary>
    public void DoHistorii(Kryteria k, int ileWynikow)
    {
        var opis = k.Opis();
        // Removes earlier entries with the same description before inserting at the front, so
        // repeating a query moves it to the top instead of duplicating it. There is no cap here;
        // the limit of 30 is applied in Zapisz.
        Historia.RemoveAll(h => h.Opis == opis);
        Historia.Insert(0, new WpisHistorii { Opis = opis, Kiedy = DateTime.Now,
                                              Kryteria = k, IleWynikow = ileWynikow });
    }

    public void UsunZHistorii(WpisHistorii wpis)
    {
        // Removal is by reference and is saved immediately. DoHistorii, by contrast, does not call
        // Zapisz.
        Historia.Remove(wpis);
        Zapisz();
    }
}

/// <summary>
/// Szyfrowanie DPAPI (Windows, bez instalowania czegokolwiek) — klucz API trafia do pliku
/// w profilu zalogowanego użytkownika, jawnie w pliku nie stoi.
/// </summary>
internal static partial class Sejf
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DATA_BLOB { public int cbData; public IntPtr pbData; }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool CryptProtectData(ref DATA_BLOB pDataIn, string szDescription,
        IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Auto)]
    private static extern bool CryptUnprotectData(ref DATA_BLOB pDataIn, IntPtr ppszDataDescr,
        IntPtr pOptionalEntropy, IntPtr pvReserved, IntPtr pPromptStruct, int dwFlags, out DATA_BLOB pDataOut);

    [DllImport("kernel32.dll")]
    private static extern IntPtr LocalFree(IntPtr hMem);

    public static string Zaszyfruj(string jawny)
    {
        // Null or empty input maps to an empty string, and so does a null result from Przerob.
        // Non-empty results become Base64 text for the JSON file.
        if (string.IsNullOrEmpty(jawny)) return "";
        var bajty = Encoding.UTF8.GetBytes(jawny);
        var szyfr = Przerob(bajty, true);
        return szyfr == null ? "" : Convert.ToBase64String(szyfr);
    }

    public static string Odszyfruj(string zaszyfrowany)
    {
        if (string.IsNullOrEmpty(zaszyfrowany)) return "";
        try
        {
            // Invalid Base64 throws and is caught here, so any undecodable value reads back as an
            // empty key rather than raising an error.
            var bajty = Przerob(Convert.FromBase64String(zaszyfrowany), false);
            return bajty == null ? "" : Encoding.UTF8.GetString(bajty);
        }
        catch { return ""; }
    }
}

/// <summary>Dwa wygodne motywy kolorów, zmieniane zasobami WPF (DynamicResource).</summary>
public static class Motyw
{
    public static void Zastosuj(bool ciemny)
    {
        // Replaces brushes in the application resource dictionary under fixed keys. Elements bound
        // with DynamicResource pick up the new brushes. Both branches set the same sixteen keys,
        // so switching either way replaces every themed brush. Application.Current must exist when
        // this runs.
        var z = Application.Current.Resources;
        void ustaw(string klucz, string hex)
        { z[klucz] = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex)); }

        if (ciemny)
        {
            ustaw("Tlo", "#0F141B");
            ustaw("TloPanel", "#161D26");
            ustaw("TloPole", "#1E2733");
            ustaw("TloNaglowka", "#131A23");
            ustaw("Obramowanie", "#2A3644");
            ustaw("Tekst", "#E6EDF3");
            ustaw("TekstSlaby", "#8B98A9");
            ustaw("Akcent", "#3D8BFD");
            ustaw("AkcentCiemny", "#2C6FD1");
            ustaw("TekstNaAkcencie", "#FFFFFF");
            ustaw("WierszAlt", "#131A23");
            ustaw("Zaznaczenie", "#1E3A5F");
            ustaw("Najechanie", "#22303F");
            ustaw("Sukces", "#3FB950");
            ustaw("Blad", "#F85149");
            ustaw("Ostrzezenie", "#D29922");
        }
        else
        {
            ustaw("Tlo", "#EEF1F6");
            ustaw("TloPanel", "#FFFFFF");
            ustaw("TloPole", "#FFFFFF");
            ustaw("TloNaglowka", "#E4E9F0");
            ustaw("Obramowanie", "#CBD5E1");
            ustaw("Tekst", "#16202D");
            ustaw("TekstSlaby", "#5A6675");
            ustaw("Akcent", "#1A6DD9");
            ustaw("AkcentCiemny", "#14549F");
            ustaw("TekstNaAkcencie", "#FFFFFF");
            ustaw("WierszAlt", "#F4F7FB");
            ustaw("Zaznaczenie", "#D3E5FB");
            ustaw("Najechanie", "#E7F0FB");
            ustaw("Sukces", "#1A7F37");
            ustaw("Blad", "#CF222E");
            ustaw("Ostrzezenie", "#9A6700");
        }
    }
}
