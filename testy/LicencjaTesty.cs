/*
 * Tests the license kept in a fresh profile. The trial counts four searches down to zero and then
 * asks for an activation code, and the plural of wyszukanie is chosen by count. A code with a bad
 * format or signed by a foreign key is rejected, and a hand-edited licencja.json set to a yearly
 * license does not unlock anything.
 */
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace CeidgExplorer.Testy;

public class LicencjaTesty
{
    [Fact]
    public void Trial_CzteryWyszukaniaPotemKod()
    {
        Profil.Nowy();
        for (int i = 4; i >= 1; i--)
        {
            Assert.True(Licencja.CzyAktywna(out _, out int proby));
            Assert.Equal(i, proby);
            Licencja.ZaliczWyszukanie();
        }
        Assert.False(Licencja.CzyAktywna(out string komunikat, out int zostalo));
        Assert.Equal(0, zostalo);
        Assert.Contains("kod aktywacyjny", komunikat);
        // Once the trial is used up, DniDoKonca is below zero.
        Assert.True(Licencja.DniDoKonca() < 0);
    }

    [Fact]
    public void OdmianaWyszukan()
    {
        Assert.Equal("wyszukanie", Licencja.OdmianaWyszukan(1));
        Assert.Equal("wyszukania", Licencja.OdmianaWyszukan(2));
        Assert.Equal("wyszukań", Licencja.OdmianaWyszukan(5));
        Assert.Equal("wyszukań", Licencja.OdmianaWyszukan(12));
        // 22 takes the same form as 2, while 12 takes the same form as 5.
        Assert.Equal("wyszukania", Licencja.OdmianaWyszukan(22));
    }

    /// <summary>
    /// Base64url: '+' and '/' are replaced by '-' and '_', and the '=' padding is dropped.
    /// </summary>
    static string Url64(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    [Fact]
    public void Aktywuj_OdrzucaZlyFormatIObcyPodpis()
    {
        Profil.Nowy();
        Licencja.ZaliczWyszukanie();

        Assert.False(Licencja.Aktywuj("ABCD-1234", out string komunikat));
        Assert.Contains("format", komunikat);

        // Kod poprawny w formie, ale podpisany cudzym kluczem.
        using var obcy = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var tresc = Encoding.UTF8.GetBytes("R;2099-12-31;365;SERIA-1");
        // The shape is right (CEX-, payload, dot, signature), so the rejection has to come from
        // the signature check.
        var kod = "CEX-" + Url64(tresc) + "." + Url64(obcy.SignData(tresc, HashAlgorithmName.SHA256));
        Assert.False(Licencja.Aktywuj(kod, out komunikat));
        Assert.Contains("podpis", komunikat);

        Assert.Equal(TypLicencji.Trial, Licencja.Wczytaj().Typ);
        Assert.True(Licencja.CzyAktywna(out _, out int proby));
        // One search was counted before, and the failed activations changed nothing: 4 − 1 = 3
        // searches are left.
        Assert.Equal(3, proby);
    }

    [Fact]
    public void RecznieZmienionyPlik_NieOdblokowuje()
    {
        var katalog = Profil.Nowy();
        Directory.CreateDirectory(katalog);
        File.WriteAllText(Path.Combine(katalog, "licencja.json"),
            "{\"Typ\":2,\"DataWygasniecia\":\"2099-01-01T00:00:00\",\"Kod\":\"\"}");
        Assert.Equal(TypLicencji.Rok, Licencja.Wczytaj().Typ);
        Assert.False(Licencja.CzyAktywna(out string komunikat, out _));
        Assert.NotEqual("", komunikat);
    }
}
