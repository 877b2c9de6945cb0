// Zastępstwo API CEIDG v2 (dane.biznes.gov.pl/api/ceidg/v2) dla testów — wyszukiwanie działalności
// jednoosobowych po kryteriach ze stronicowaniem (/firmy) i pełny wpis (/firma/{id}), z tokenem Bearer.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace Rejestry;

internal sealed class Ceidg
{
    public const string Sciezka = "/api/ceidg/v2";
    private const int LimitDomyslny = 25;

    private static readonly string[] Statusy =
    {
        "AKTYWNY", "WYKRESLONY", "ZAWIESZONY", "OCZEKUJE_NA_ROZPOCZECIE_DZIALANOSCI", "WYLACZNIE_W_FORMIE_SPOLKI"
    };

    private readonly SerwerRejestrow serwer;
    private readonly string token;

    public Ceidg(SerwerRejestrow serwer, string token)
    {
        this.serwer = serwer;
        this.token = token;
    }

    private string Baza => serwer.Adres + Sciezka;

    public Odpowiedz Obsluz(HttpListenerRequest req, string reszta)
    {
        var naglowek = req.Headers["Authorization"];
        // Authorisation here is only a plain-text comparison, after trimming, with the single
        // token passed at startup, whereas the CEIDG service checks tokens it has issued itself.
        if (naglowek == null || naglowek.Trim() != "Bearer " + token)
            return Odpowiedz.Komunikat(401, naglowek == null
                ? "Brak tokenu autoryzacyjnego (nagłówek Authorization: Bearer …)."
                : "Nieprawidłowy lub nieaktywny token autoryzacyjny.");
        if (req.HttpMethod != "GET")
            return Odpowiedz.Komunikat(405, "Dozwolona jest tylko metoda GET.");

        if (reszta == "/firmy") return Szukaj(req);
        if (reszta.StartsWith("/firma/", StringComparison.Ordinal)) return Wpis(reszta.Substring("/firma/".Length));
        return Odpowiedz.Komunikat(404, "Nie ma takiego zasobu: " + reszta);
    }

    // -------------------------------------------------------------------
    // GET /firmy
    // -------------------------------------------------------------------

    private Odpowiedz Szukaj(HttpListenerRequest req)
    {
        var parametry = SerwerRejestrow.Parametry(req);
        // Kilka wartości jednego parametru (po przecinku lub powtórzonego) to LUB; różne parametry to I.
        var wartosci = parametry.GroupBy(p => p.Key)
                                .ToDictionary(g => g.Key, g => g.Select(p => p.Value).ToList());

        int limit = LimitDomyslny, strona = 0;
        if (wartosci.TryGetValue("limit", out var l) && l[0] != "" && !(int.TryParse(l[0], out limit) && limit >= 1 && limit <= 25))
            return Odpowiedz.Komunikat(400, "Parametr limit musi być liczbą od 1 do 25.");
        if (wartosci.TryGetValue("page", out var s) && s[0] != "" && !(int.TryParse(s[0], out strona) && strona >= 0))
            return Odpowiedz.Komunikat(400, "Parametr page musi być liczbą nieujemną.");

        var warunki = new List<Func<Firma, bool>>();
        foreach (var (nazwa, surowe) in wartosci)
        {
            if (nazwa == "dataod" || nazwa == "datado")
            {
                if (surowe[0] == "") continue;
                if (!DateTime.TryParseExact(surowe[0], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
                    return Odpowiedz.Komunikat(400, "Parametr " + nazwa + " musi być datą w formacie RRRR-MM-DD.");
                var data = surowe[0];
                if (nazwa == "dataod") warunki.Add(f => string.CompareOrdinal(f.DataRozpoczecia, data) >= 0);
                else warunki.Add(f => string.CompareOrdinal(f.DataRozpoczecia, data) <= 0);
                continue;
            }

            var w = surowe.SelectMany(x => x.Split(',')).Select(x => x.Trim()).Where(x => x != "").ToList();
            if (w.Count == 0) continue;
            var male = w.Select(x => x.ToLowerInvariant()).ToList();

            switch (nazwa)
            {
                case "nip": warunki.Add(f => w.Contains(f.Nip)); break;
                case "regon": warunki.Add(f => w.Contains(f.Regon)); break;
                case "nip_sc": warunki.Add(f => f.SpolkiCywilne.Any(sc => w.Contains(sc.Nip))); break;
                case "regon_sc": warunki.Add(f => f.SpolkiCywilne.Any(sc => w.Contains(sc.Regon))); break;
                case "nazwa": warunki.Add(f => Zawiera(f.Nazwa, male)); break;
                case "miasto": warunki.Add(f => Zawiera(f.Adres.Miasto, male)); break;
                case "ulica": warunki.Add(f => Zawiera(f.Adres.Ulica, male)); break;
                case "imie": warunki.Add(f => male.Contains(f.Imie.ToLowerInvariant())); break;
                case "nazwisko": warunki.Add(f => male.Contains(f.Nazwisko.ToLowerInvariant())); break;
                case "gmina": warunki.Add(f => male.Contains(f.Adres.Gmina.ToLowerInvariant())); break;
                case "powiat": warunki.Add(f => male.Contains(f.Adres.Powiat.ToLowerInvariant())); break;
                case "wojewodztwo": warunki.Add(f => male.Contains(f.Adres.Wojewodztwo.ToLowerInvariant())); break;
                case "kod": warunki.Add(f => w.Contains(f.Adres.Kod)); break;
                case "budynek": warunki.Add(f => w.Contains(f.Adres.Budynek)); break;
                case "lokal": warunki.Add(f => w.Contains(f.Adres.Lokal)); break;
                case "pkd":
                    var kody = w.Select(Pkd).ToList();
                    warunki.Add(f => f.Pkd.Any(k => kody.Contains(Pkd(k))));
                    break;
                case "status":
                    var nieznany = w.FirstOrDefault(x => !Statusy.Contains(x));
                    if (nieznany != null)
                        return Odpowiedz.Komunikat(400, "Nieznany status: " + nieznany + ". Dozwolone: " + string.Join(", ", Statusy) + ".");
                    warunki.Add(f => w.Contains(f.Status));
                    break;
                // limit, page i nieznane parametry nie zawężają wyników
            }
        }

        // Results come only from the entries in firmy.json marked as CEIDG, not from the register
        // itself.
        var pasujace = serwer.Firmy.Where(f => f.ZCeidg && warunki.All(warunek => warunek(f)))
                                   .OrderBy(f => f.Nazwa, StringComparer.OrdinalIgnoreCase)
                                   .ThenBy(f => f.Id, StringComparer.Ordinal)
                                   .ToList();
        var naStronie = pasujace.Skip(strona * limit).Take(limit).ToList();
        if (naStronie.Count == 0) return Odpowiedz.Pusta(204);

        int ostatnia = (pasujace.Count - 1) / limit;
        var linki = new JsonObject
        {
            ["first"] = Link(parametry, 0),
            ["self"] = Link(parametry, strona),
            ["last"] = Link(parametry, ostatnia)
        };
        if (strona < ostatnia) linki["next"] = Link(parametry, strona + 1);
        if (strona > 0) linki["prev"] = Link(parametry, strona - 1);

        return Odpowiedz.Json(200, new JsonObject
        {
            ["firmy"] = Dane.Tablica(naStronie.Select(Skrot)),
            ["count"] = pasujace.Count,
            ["links"] = linki
        });
    }

    private static bool Zawiera(string tekst, List<string> fragmenty)
    {
        var t = (tekst ?? "").ToLowerInvariant();
        return fragmenty.Any(t.Contains);
    }

    private static string Pkd(string kod) => kod.Replace(".", "").Replace(" ", "").ToUpperInvariant();

    /// <summary>To samo zapytanie z inną stroną, jako pełny adres.</summary>
    private string Link(List<KeyValuePair<string, string>> parametry, int strona)
    {
        var czesci = parametry.Where(p => p.Key != "page")
                              .Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(p.Value).Replace("%2C", ","))
                              .Append("page=" + strona);
        return Baza + "/firmy?" + string.Join("&", czesci);
    }

    // -------------------------------------------------------------------
    // GET /firma/{id}
    // -------------------------------------------------------------------

    private Odpowiedz Wpis(string id)
    {
        var f = serwer.Firmy.FirstOrDefault(x => x.ZCeidg && string.Equals(x.Id, id, StringComparison.OrdinalIgnoreCase));
        if (f == null) return Odpowiedz.Komunikat(404, "Nie znaleziono wpisu o identyfikatorze " + id + ".");

        var wpis = new JsonObject
        {
            ["id"] = f.Id,
            ["nazwa"] = f.Nazwa,
            ["adresDzialalnosci"] = AdresJson(f.Adres),
            ["adresKorespondencyjny"] = AdresJson(f.Adres),
            ["wlasciciel"] = Wlasciciel(f),
            ["spolkiCywilne"] = Dane.Tablica(f.SpolkiCywilne.Select(sc => (JsonNode)new JsonObject { ["nip"] = sc.Nip, ["regon"] = sc.Regon })),
            ["pkd"] = Dane.Tablica(f.Pkd.Select(k => (JsonNode)JsonValue.Create(k))),
            ["pkdGlowny"] = f.PkdGlowny,
            ["dataRozpoczecia"] = f.DataRozpoczecia
        };
        if (f.DataZakonczenia != "") wpis["dataZakonczenia"] = f.DataZakonczenia;
        wpis["status"] = f.Status;
        wpis["link"] = Baza + "/firma/" + f.Id;
        return Odpowiedz.Json(200, new JsonObject { ["firma"] = new JsonArray(wpis) });
    }

    /// <summary>Wpis w kształcie listy wyników /firmy.</summary>
    private JsonNode Skrot(Firma f)
    {
        var o = new JsonObject
        {
            ["id"] = f.Id,
            ["nazwa"] = f.Nazwa,
            ["adresDzialalnosci"] = AdresJson(f.Adres),
            ["wlasciciel"] = Wlasciciel(f),
            ["dataRozpoczecia"] = f.DataRozpoczecia
        };
        if (f.DataZakonczenia != "") o["dataZakonczenia"] = f.DataZakonczenia;
        o["status"] = f.Status;
        o["link"] = Baza + "/firma/" + f.Id;
        return o;
    }

    private static JsonObject AdresJson(Adres a) => new()
    {
        ["ulica"] = a.Ulica,
        ["budynek"] = a.Budynek,
        ["lokal"] = a.Lokal,
        ["miasto"] = a.Miasto,
        ["wojewodztwo"] = a.Wojewodztwo,
        ["powiat"] = a.Powiat,
        ["gmina"] = a.Gmina,
        ["kraj"] = "PL",
        ["kod"] = a.Kod
    };

    private static JsonObject Wlasciciel(Firma f) => new()
    {
        ["imie"] = f.Imie,
        ["nazwisko"] = f.Nazwisko,
        ["nip"] = f.Nip,
        ["regon"] = f.Regon
    };
}
