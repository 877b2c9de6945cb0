using Xunit;

namespace CeidgExplorer.Testy;

[Collection("Rejestry")]
public class CeidgTesty
{
    static readonly CancellationToken Bez = CancellationToken.None;
    static KlientCeidg Klient(string token = ZastepstwoRejestrow.Token) => new KlientCeidg { Token = token, NaMinute = 20 };

    /// <summary>
    /// Builds criteria from (key, values) pairs; a key given twice keeps only its last values,
    /// because the dictionary entry is overwritten.
    /// </summary>
    static Kryteria K(params (string klucz, string[] wartosci)[] pola)
    {
        var k = new Kryteria();
        foreach (var p in pola) k.Wartosci[p.klucz] = p.wartosci.ToList();
        return k;
    }

    [Fact]
    public async Task Szukaj_NazwaZMiastem_WszystkieStronyZaLicencja()
    {
        Profil.Nowy();
        // A fresh profile starts the trial; proby is the number of searches left before this
        // test's search is counted.
        Assert.True(Licencja.CzyAktywna(out _, out int proby));
        var klient = Klient();
        var k = K(("nazwa", new[] { "usługi" }), ("miasto", new[] { "Warszawa" }));
        k.Limit = 3;

        var strona = await klient.SzukajAsync(k, Bez, null!);
        Assert.Equal(3, strona.Firmy.Count);
        // Ile is the total over all pages, 7, while one page holds Limit = 3 entries, so 3 + 3 + 1
        // gives three pages.
        Assert.Equal(7, strona.Ile);
        var wyniki = new List<Firma>();
        var widziane = new HashSet<string>();
        Zbior.Dolacz(wyniki, widziane, strona.Firmy);
        int stron = 1;
        // An empty Next marks the last page; each further page is fetched from the URL that the
        // previous page returned.
        while (strona.Next != "")
        {
            strona = await klient.StronaZUrlAsync(strona.Next, Bez, null);
            Zbior.Dolacz(wyniki, widziane, strona.Firmy);
            stron++;
        }
        Assert.Equal(3, stron);
        Assert.Equal(7, wyniki.Count);
        Assert.All(wyniki, f => Assert.Equal("Warszawa", f.Miasto));
        Assert.All(wyniki, f => Assert.Contains("usługi", f.Nazwa, StringComparison.OrdinalIgnoreCase));

        // Searching doesn't count against the trial by itself; the count is a separate call, and
        // it must lower the remaining number by exactly one.
        Licencja.ZaliczWyszukanie();
        Licencja.CzyAktywna(out _, out int zostalo);
        Assert.Equal(proby - 1, zostalo);
    }

    [Fact]
    public async Task Import_PaczkaNipowCeidgANieznaneWWykazieVat()
    {
        // The dashed NIP is reduced to digits, and the last number differs from a valid one only
        // in its last digit; exactly one of the four lines is rejected.
        var w = ImportNumerow.ZTekstu("8067667324\n447-350-64-61\n7625937962\n8067667325");
        Assert.Single(w.Odrzucone);
        var zCeidg = await Klient().SzukajAsync(K(("nip", w.Nipy.ToArray())), Bez, null!);
        // Sorted before comparing, because the order of the results isn't asserted.
        Assert.Equal(new[] { "4473506461", "8067667324" }, zCeidg.Firmy.Select(f => f.Nip).OrderBy(n => n));
        var kowalski = zCeidg.Firmy.Single(f => f.Nip == "8067667324");
        Assert.Equal(("CEIDG-CB7B5C6B-4168-541C-B602-BDC3BE84E47A", "Jan Kowalski", "022741713", "CEIDG"),
                     (kowalski.Id, kowalski.Wlasciciel, kowalski.Regon, kowalski.Zrodlo));
        Assert.Equal(("ul. Ogrodowa 12/3", "00-896", "Wola", "MAZOWIECKIE", "2015-03-02", "AKTYWNY"),
                     (kowalski.Ulica, kowalski.Kod, kowalski.Gmina, kowalski.Wojewodztwo, kowalski.DataRozpoczecia, kowalski.Status));
        // A search result carries no details.
        Assert.Null(kowalski.Szczegoly);

        // Spolki CEIDG nie zna — paczka bez odpowiedzi idzie do wykazu VAT.
        var spolka = await Klient().SzukajAsync(K(("nip", new[] { "7625937962" })), Bez, null!);
        Assert.True(spolka.Puste);
        var zVat = await new KlientWykazVat().PoNipachAsync(new List<string> { "7625937962" }, Bez, null!);
        Assert.Equal("0000867446", Assert.Single(zVat).Krs);
    }

    [Fact]
    public async Task Szukaj_StatusNicNieZnalezioneIKrsPominiety()
    {
        // A KRS number alone doesn't form a CEIDG query (see
        // Kryteria_PusteIDlaCeidgOrazPrzezJson), so only the status filter takes effect: three
        // entries match, all on one page, hence the empty Next.
        var k = K(("krs", new[] { "0000867446" }));
        k.Status.Add("WYKRESLONY");
        var strona = await Klient().SzukajAsync(k, Bez, null!);
        Assert.Equal(3, strona.Ile);
        Assert.All(strona.Firmy, f => Assert.Equal("WYKRESLONY", f.Status));
        Assert.Equal("", strona.Next);

        var pusta = await Klient().SzukajAsync(K(("nazwa", new[] { "nie ma takiej firmy" })), Bez, null!);
        Assert.True(pusta.Puste);
        Assert.Equal(0, pusta.Ile);
    }

    [Fact]
    public async Task Szczegoly_ZnanyWpisINieznany()
    {
        var klient = Klient();
        var f = (await klient.SzukajAsync(K(("nip", new[] { "8067667324" })), Bez, null!)).Firmy.Single();
        var szczegoly = await klient.SzczegolyAsync(f, Bez, null!);
        Assert.Equal("4334Z", szczegoly.GetProperty("pkdGlowny").GetString());
        Assert.Equal(2, szczegoly.GetProperty("pkd").GetArrayLength());

        var blad = await Assert.ThrowsAsync<BladApi>(() => klient.SzczegolyAsync(new Firma { Id = "CEIDG-brak" }, Bez, null!));
        Assert.True(blad.Kod == 204 || blad.Kod == 404);
    }

    [Fact]
    public async Task Bledy_ZlyKluczZlyParametrBrakPolaczenia()
    {
        var k = K(("miasto", new[] { "Warszawa" }));
        var odrzucony = await Assert.ThrowsAsync<BladApi>(() => Klient("zly-token").SzukajAsync(k, Bez, null!));
        Assert.Equal(401, odrzucony.Kod);
        Assert.Contains("klucz", odrzucony.Message);

        // The same criteria with Limit = 30 are rejected with a 400 whose message names the
        // parameter.
        k.Limit = 30;
        var zlyParametr = await Assert.ThrowsAsync<BladApi>(() => Klient().SzukajAsync(k, Bez, null!));
        Assert.Equal(400, zlyParametr.Kod);
        Assert.Contains("limit", zlyParametr.Message);

        // Nothing listens on loopback port 1, so the connection fails with no HTTP answer, and
        // that is reported as Kod 0.
        var brak = await Assert.ThrowsAsync<BladApi>(() => Klient().StronaZUrlAsync("http://127.0.0.1:1/api/ceidg/v2/firmy", Bez, null!));
        Assert.Equal(0, brak.Kod);
    }
}
