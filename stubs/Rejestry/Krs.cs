// Zastępstwo otwartego API KRS (api-krs.ms.gov.pl/api/krs) dla testów — odpis aktualny
// (/OdpisAktualny/{krs}?rejestr=P|S&format=json) spółek z rejestru przedsiębiorców i stowarzyszeń z rejestru S.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace Rejestry;

internal sealed class Krs
{
    public const string Sciezka = "/api/krs";

    private readonly SerwerRejestrow serwer;

    public Krs(SerwerRejestrow serwer) { this.serwer = serwer; }

    public Odpowiedz Obsluz(HttpListenerRequest req, string reszta)
    {
        const string odpis = "/OdpisAktualny/";
        if (!reszta.StartsWith(odpis, StringComparison.OrdinalIgnoreCase))
            return Odpowiedz.Komunikat(404, "Nie ma takiego zasobu: " + reszta);
        if (req.HttpMethod != "GET") return Odpowiedz.Komunikat(405, "Dozwolona jest tylko metoda GET.");

        var numer = reszta.Substring(odpis.Length);
        var rejestr = (SerwerRejestrow.Parametr(req, "rejestr") ?? "").ToUpperInvariant();
        if (rejestr != "P" && rejestr != "S")
            return Odpowiedz.Komunikat(400, "Parametr rejestr musi mieć wartość P albo S.");

        var f = serwer.Firmy.FirstOrDefault(x => x.Krs != "" && x.Krs == numer && x.Rodzaj == "KRS-" + rejestr);
        if (f == null) return Odpowiedz.Komunikat(404, "Nie znaleziono podmiotu o numerze KRS " + numer + " w rejestrze " + rejestr + ".");
        return Odpowiedz.Json(200, new JsonObject { ["odpis"] = Odpis(f, rejestr) });
    }

    private static JsonObject Odpis(Firma f, string rejestr)
    {
        var a = f.Adres;
        var dzial1 = new JsonObject
        {
            ["danePodmiotu"] = new JsonObject
            {
                ["formaPrawna"] = f.FormaPrawna,
                ["identyfikatory"] = new JsonObject { ["regon"] = f.Regon, ["nip"] = f.Nip },
                ["nazwa"] = f.Nazwa.ToUpperInvariant(),
                ["czyProwadziDzialalnoscZInnymiPodmiotami"] = false
            },
            ["siedzibaIAdres"] = new JsonObject
            {
                ["siedziba"] = new JsonObject
                {
                    ["kraj"] = "POLSKA",
                    ["wojewodztwo"] = a.Wojewodztwo.ToUpperInvariant(),
                    ["powiat"] = a.Powiat.ToUpperInvariant(),
                    ["gmina"] = a.Gmina.ToUpperInvariant(),
                    ["miejscowosc"] = a.Miasto.ToUpperInvariant()
                },
                ["adres"] = new JsonObject
                {
                    ["ulica"] = a.Ulica.ToUpperInvariant(),
                    ["nrDomu"] = a.Budynek,
                    ["nrLokalu"] = a.Lokal,
                    ["miejscowosc"] = a.Miasto.ToUpperInvariant(),
                    ["kodPocztowy"] = a.Kod,
                    ["poczta"] = a.Miasto.ToUpperInvariant(),
                    ["kraj"] = "POLSKA"
                }
            }
        };

        var dzial2 = new JsonObject
        {
            ["reprezentacja"] = new JsonObject
            {
                ["nazwaOrganu"] = f.Dzial6 == "likwidacja" ? "LIKWIDATORZY" : f.Dzial6 == "upadlosc" ? "SYNDYK" : "ZARZĄD",
                ["sklad"] = Dane.Tablica(f.Reprezentanci.Select(o => (JsonNode)OsobaKrs(o)))
            }
        };

        // Dział 6: wpisy są niepuste tylko przy toczącym się postępowaniu.
        var dzial6 = new JsonObject();
        if (f.Dzial6 == "likwidacja")
            dzial6["likwidacja"] = new JsonArray(new JsonObject
            {
                ["likwidatorzy"] = Dane.Tablica(f.Reprezentanci.Select(o => (JsonNode)OsobaKrs(o))),
                ["sposobReprezentacji"] = "KAŻDY LIKWIDATOR REPREZENTUJE SPÓŁKĘ SAMODZIELNIE",
                ["dataOtwarcia"] = Data(f.DataDzial6)
            });
        if (f.Dzial6 == "upadlosc")
            dzial6["postepowanieUpadlosciowe"] = new JsonArray(new JsonObject
            {
                ["dataOrzeczeniaOOgloszeniuUpadlosci"] = Data(f.DataDzial6),
                ["sposobProwadzeniaPostepowania"] = "POSTĘPOWANIE UPADŁOŚCIOWE",
                ["syndyk"] = Dane.Tablica(f.Reprezentanci.Select(o => (JsonNode)OsobaKrs(o)))
            });

        var teraz = DateTime.Now;
        // numerOstatniegoWpisu here is always 3, or 7 when Dzial6 is set, and dataCzasOdpisu and
        // stanZDnia are the current local time; the public KRS odpis reports the entity's actual
        // last entry number.
        return new JsonObject
        {
            ["rodzaj"] = "Aktualny",
            ["naglowekA"] = new JsonObject
            {
                ["rejestr"] = "Rej" + rejestr,
                ["numerKRS"] = f.Krs,
                ["dataCzasOdpisu"] = teraz.ToString("dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                ["stanZDnia"] = teraz.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture),
                ["dataRejestracjiWKRS"] = Data(f.DataRozpoczecia),
                ["numerOstatniegoWpisu"] = f.Dzial6 != "" ? 7 : 3,
                ["dataOstatniegoWpisu"] = Data(f.Dzial6 != "" ? f.DataDzial6 : f.DataRozpoczecia)
            },
            ["dane"] = new JsonObject { ["dzial1"] = dzial1, ["dzial2"] = dzial2, ["dzial6"] = dzial6 }
        };
    }

    private static JsonObject OsobaKrs(Osoba o) => new()
    {
        ["nazwisko"] = new JsonObject { ["nazwiskoICzlon"] = o.Nazwisko.ToUpperInvariant() },
        ["imiona"] = new JsonObject { ["imie"] = o.Imie.ToUpperInvariant() },
        ["funkcjaWOrganie"] = o.Funkcja
    };

    /// <summary>RRRR-MM-DD → dd.MM.yyyy, jak w odpisach.</summary>
    private static string Data(string rrrrMmDd) =>
        DateTime.TryParseExact(rrrrMmDd, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)
            ? d.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) : "";
}
