/*
 * Tests the model helpers: NIP and REGON checksums and lengths, merging results without duplicate
 * ids, criteria emptiness and a JSON round trip, clipboard, CSV and JSON export, bookmarks in the
 * profile, city counts with a remainder bar, number import and side-by-side comparison.
 */
using System.Text;
using System.Text.Json;
using Xunit;

namespace CeidgExplorer.Testy;

public class ModelTesty
{
    [Fact]
    public void Numery_SumyKontrolneIDlugosci()
    {
        // Every non-digit is dropped, and null gives an empty string.
        Assert.Equal("5252248481", Numery.SameCyfry("525-224-84-81"));
        Assert.Equal("", Numery.SameCyfry(null));
        Assert.True(Numery.NipPoprawny("5252248481"));
        Assert.False(Numery.NipPoprawny("5252248482"));
        Assert.False(Numery.NipPoprawny("525224848"));
        Assert.False(Numery.NipPoprawny("1234567890")); // reszta 10 - zadna cyfra kontrolna
        // A REGON is valid with 9 or 14 digits; 10 digits fail however the checksum comes out.
        Assert.True(Numery.RegonPoprawny("123456785"));
        Assert.True(Numery.RegonPoprawny("12345678512347"));
        Assert.False(Numery.RegonPoprawny("123456786"));
        Assert.False(Numery.RegonPoprawny("12345678512348"));
        Assert.False(Numery.RegonPoprawny("1234567851"));
    }

    [Fact]
    public void Zbior_PomijaZnaneId()
    {
        var wyniki = new List<Firma>();
        var widziane = new HashSet<string>();
        // Dolacz returns how many entries it added: in the second call b was seen already and the
        // second c repeats the first, so only 1 is added.
        Assert.Equal(2, Zbior.Dolacz(wyniki, widziane, new[] { new Firma { Id = "a" }, new Firma { Id = "b" } }));
        Assert.Equal(1, Zbior.Dolacz(wyniki, widziane, new[] { new Firma { Id = "b" }, new Firma { Id = "c" }, new Firma { Id = "c" } }));
        Assert.Equal(new[] { "a", "b", "c" }, wyniki.Select(f => f.Id));
    }

    [Fact]
    public void Kryteria_PusteIDlaCeidgOrazPrzezJson()
    {
        var k = new Kryteria();
        Assert.True(k.Pusty());
        k.Wartosci["krs"] = new List<string> { "0000006865" };
        Assert.False(k.Pusty());
        // A KRS number alone makes the criteria non-empty overall but still empty for CEIDG.
        Assert.True(k.PustyDlaCeidg());
        k.Status.Add("AKTYWNY"); // sam status tez idzie do CEIDG
        Assert.False(k.PustyDlaCeidg());
        k.Wartosci["miasto"] = new List<string> { "Warszawa", "Kraków" };
        k.DataOd = "2020-01-01";
        k.Limit = 10;
        k.Strona = 2;

        // The System.Text.Json round trip must keep every field; DataDo, never set, stays empty.
        var zJsona = JsonSerializer.Deserialize<Kryteria>(JsonSerializer.Serialize(k))!;
        Assert.Equal(k.Opis(), zJsona.Opis());
        Assert.Equal(new[] { "Warszawa", "Kraków" }, zJsona.Wartosci["miasto"]);
        Assert.Equal(new[] { "AKTYWNY" }, zJsona.Status);
        Assert.Equal((10, 2, "2020-01-01", ""), (zJsona.Limit, zJsona.Strona, zJsona.DataOd, zJsona.DataDo));
        Assert.Contains("Kraków", zJsona.Opis());
        Assert.Contains("2020-01-01", zJsona.Opis());
    }

    static Firma Przyklad(string nazwa, string miasto) =>
        new Firma { Id = nazwa, Nazwa = nazwa, Nip = "5252248481", Miasto = miasto, Zrodlo = "CEIDG", Status = "AKTYWNY" };

    [Fact]
    public void Eksport_SchowekCsvIJson()
    {
        // A semicolon, quotes and a tab in the names test the escaping of each format.
        var firmy = new List<Firma> { Przyklad("Firma; \"Zielona\"", "Łódź"), Przyklad("Druga\tfirma", "Kraków") };

        // A header plus two rows; the tab inside "Druga\tfirma" must not add a column, so the
        // header and the last row split into the same number of fields.
        var schowek = Eksport.DoSchowka(firmy).Split(Environment.NewLine, StringSplitOptions.RemoveEmptyEntries);
        Assert.Equal(3, schowek.Length);
        Assert.StartsWith("Nazwa\t", schowek[0]);
        Assert.Equal(schowek[0].Split('\t').Length, schowek[2].Split('\t').Length);

        var plik = Path.GetTempFileName();
        Eksport.ZapiszCsv(plik, firmy);
        var bajty = File.ReadAllBytes(plik);
        // The CSV starts with the UTF-8 byte order mark.
        Assert.Equal(new byte[] { 0xEF, 0xBB, 0xBF }, bajty.Take(3));
        var wiersze = File.ReadAllLines(plik, Encoding.UTF8);
        Assert.StartsWith("Nazwa;", wiersze[0]);
        // The semicolon forces quoting and the inner quotes are doubled: Firma; "Zielona" becomes
        // "Firma; ""Zielona""".
        Assert.StartsWith("\"Firma; \"\"Zielona\"\"\";", wiersze[1]);
        Assert.Contains(";Łódź;", wiersze[1]);

        Eksport.ZapiszJson(plik, firmy);
        var tekst = File.ReadAllText(plik);
        Assert.Contains("Łódź", tekst);
        var wczytane = JsonSerializer.Deserialize<List<Firma>>(tekst)!;
        Assert.Equal(firmy.Select(f => f.Nazwa), wczytane.Select(f => f.Nazwa));
        File.Delete(plik);
    }

    [Fact]
    public void Zakladki_ZapisIOdczytWProfilu()
    {
        var katalog = Profil.Nowy();
        // A fresh profile has no bookmarks file, and that reads as an empty list.
        Assert.Empty(Zakladki.Wczytaj());

        var z = Zakladka.Z(Przyklad("Usługi Nowak", "Rzeszów"));
        z.Notatka = "oddzwonić";
        Zakladki.Zapisz(new List<Zakladka> { z });
        var wczytane = Zakladki.Wczytaj();
        Assert.Equal("oddzwonić", Assert.Single(wczytane).Notatka);
        Assert.True(File.Exists(Path.Combine(katalog, "zakladki.json")));
        // Ta sama firma z innego zrodla to ta sama zakladka.
        var zVat = Zakladka.Z(new Firma { Nazwa = "USŁUGI NOWAK", Nip = "5252248481", Zrodlo = "Wykaz VAT" });
        Assert.Equal(wczytane[0].Klucz(), zVat.Klucz());
        // Without a NIP the key differs, so the same name alone doesn't match the bookmark.
        Assert.NotEqual(zVat.Klucz(), Zakladka.Z(new Firma { Nazwa = "USŁUGI NOWAK" }).Klucz());

        File.WriteAllText(Path.Combine(katalog, "zakladki.json"), "{ uszkodzony");
        // A damaged file reads as an empty list instead of throwing.
        Assert.Empty(Zakladki.Wczytaj());
    }

    [Fact]
    public void Zestawienia_NajliczniejszeIPozostale()
    {
        // MIASTO1 joins Miasto1 regardless of case, which gives 13 groups: 12 bars plus
        // "(pozostałe: 1)". Udzial is relative to the largest bar, so 2 gives 1.0 and 1 gives 0.5.
        var firmy = Enumerable.Range(1, 13).Select(i => Przyklad("F" + i, "Miasto" + i)).ToList();
        firmy.Add(Przyklad("F14", "MIASTO1"));
        var miasto = Zestawienia.Policz(firmy).Single(g => g.Tytul == "Miasto");
        Assert.Equal(13, miasto.Slupki.Count);
        Assert.Equal(("Miasto1", 2, 1.0), (miasto.Slupki[0].Nazwa, miasto.Slupki[0].Ile, miasto.Slupki[0].Udzial));
        Assert.Equal("(pozostałe: 1)", miasto.Slupki[12].Nazwa);
        Assert.Equal(0.5, miasto.Slupki[1].Udzial);
        Assert.DoesNotContain(Zestawienia.Policz(firmy), g => g.Tytul == "Województwo"); // same puste
        // Wiele malych miast: pozostale (8) sa dluzsze niz najliczniejsze (2), a pasek i tak miesci sie w 0–1.
        var male = Enumerable.Range(1, 20).Select(i => Przyklad("M" + i, "Wies" + i)).Append(Przyklad("M0", "Wies1")).ToList();
        var slupki = Zestawienia.Policz(male).Single(g => g.Tytul == "Miasto").Slupki;
        Assert.Equal((8, 1.0), (slupki[12].Ile, slupki[12].Udzial));
        Assert.Equal(0.25, slupki[0].Udzial);

        var tekst = Zestawienia.Tekst(firmy);
        Assert.Contains("Liczba wpisów: 14", tekst);
        Assert.Contains("Miasto1", tekst);
        // An empty list gives no groups at all.
        Assert.Empty(Zestawienia.Policz(new List<Firma>()));
    }

    [Fact]
    public void ImportNumerow_RozpoznajeIOdrzuca()
    {
        // Semicolons, commas, spaces and newlines all separate numbers. The second 5252248481
        // repeats the dashed one (Powtorzone 1), 5252248482 fails the checksum and abc123 isn't a
        // number.
        var w = ImportNumerow.ZTekstu("525-224-84-81; 123456785\n12345678512347, abc123\n5252248482 5252248481");
        Assert.Equal(new[] { "5252248481" }, w.Nipy);
        Assert.Equal(new[] { "123456785", "12345678512347" }, w.Regony);
        Assert.Equal(new[] { "abc123", "5252248482" }, w.Odrzucone);
        Assert.Equal(1, w.Powtorzone);
    }

    [Fact]
    public void Porownanie_RozneBezWzgleduNaWielkoscLiter()
    {
        var wiersze = Porownanie.Zbuduj(new List<Firma> { Przyklad("Alfa", "warszawa"), Przyklad("Beta", "Warszawa") });
        Assert.True(wiersze.Single(w => w.Pole == "Nazwa").Rozne);
        Assert.False(wiersze.Single(w => w.Pole == "Miasto").Rozne);
        // With only two firms, column C is empty in every row.
        Assert.All(wiersze, w => Assert.Equal("", w.C));
    }
}
