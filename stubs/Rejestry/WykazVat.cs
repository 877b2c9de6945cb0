// Zastępstwo API wykazu podatników VAT (wl-api.mf.gov.pl) dla testów — wyszukiwanie po liście
// NIP-ów lub REGON-ów na dzień (/api/search/nips/{…}, /api/search/regons/{…}), bez klucza.
using System.Globalization;
using System.Net;
using System.Text.Json.Nodes;

namespace Rejestry;

/// <summary>
/// Answers GET queries on the VAT list for a comma-separated list of NIP or REGON numbers and a
/// date. It checks the count, the characters and the length of each number, then the date. For each
/// number it returns the test firms that have a VAT status and a start date on or before that date.
/// </summary>
internal sealed class WykazVat
{
    public const string Sciezka = "/api/search/";
    private const int NajwyzejNumerow = 30;

    private readonly SerwerRejestrow serwer;

    public WykazVat(SerwerRejestrow serwer) { this.serwer = serwer; }

    public Odpowiedz Obsluz(HttpListenerRequest req, string reszta)
    {
        bool poNip;
        if (reszta.StartsWith("nips/", StringComparison.Ordinal)) poNip = true;
        else if (reszta.StartsWith("regons/", StringComparison.Ordinal)) poNip = false;
        else return Blad(404, "WL-100", "Nie ma takiego adresu w API wykazu.");
        if (req.HttpMethod != "GET") return Blad(405, "WL-100", "Dozwolona jest tylko metoda GET.");

        var lista = reszta.Substring(reszta.IndexOf('/') + 1);
        var numery = lista.Split(',').Select(n => n.Trim()).ToList();
        string rodzaj = poNip ? "NIP" : "REGON";

        if (numery.All(n => n == "")) return Blad(400, poNip ? "WL-111" : "WL-115", "Nie podano żadnego numeru " + rodzaj + ".");
        if (numery.Count > NajwyzejNumerow)
            return Blad(400, "WL-130", "Przekroczono dopuszczalną liczbę " + NajwyzejNumerow + " numerów w jednym zapytaniu (podano " + numery.Count + ").");
        foreach (var n in numery)
        {
            if (n == "" || !n.All(char.IsAsciiDigit))
                return Blad(400, poNip ? "WL-113" : "WL-117", "Numer " + rodzaj + " \"" + n + "\" zawiera niedozwolone znaki. Dozwolone są tylko cyfry.");
            if (poNip ? n.Length != 10 : n.Length != 9 && n.Length != 14)
                return Blad(400, poNip ? "WL-112" : "WL-116", "Numer " + rodzaj + " " + n + " ma nieprawidłową długość. Wymagane " + (poNip ? "10 cyfr." : "9 lub 14 cyfr."));
        }

        var data = SerwerRejestrow.Parametr(req, "date");
        if (string.IsNullOrWhiteSpace(data)) return Blad(400, "WL-101", "Pole 'date' nie może być puste.");
        if (!DateTime.TryParseExact(data, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _))
            return Blad(400, "WL-102", "Pole 'date' ma nieprawidłowy format. Wymagany format RRRR-MM-DD.");

        var wpisy = new JsonArray();
        foreach (var n in numery)
        {
            // W wykazie są firmy ze statusem VAT, zarejestrowane najpóźniej w dniu, o który pytamy.
            var podmioty = serwer.Firmy.Where(f => (poNip ? f.Nip == n : f.Regon == n || f.Regon + "00000" == n)
                                                   && f.StatusVat != ""
                                                   && string.CompareOrdinal(f.DataRozpoczecia, data) <= 0)
                                       .Select(Podmiot);
            wpisy.Add(new JsonObject { ["identifier"] = n, ["subjects"] = Dane.Tablica(podmioty) });
        }

        return Odpowiedz.Json(200, new JsonObject
        {
            ["result"] = new JsonObject
            {
                ["entries"] = wpisy,
                ["requestDateTime"] = DateTime.Now.ToString("dd-MM-yyyy HH:mm:ss", CultureInfo.InvariantCulture),
                ["requestId"] = IdZapytania()
            }
        });
    }

    private static JsonNode Podmiot(Firma f)
    {
        string adres = Adres(f.Adres);
        // In this stub, authorizedClerks is always an empty array and hasVirtualAccounts is always
        // false, whereas the public service reports both for each subject.
        return new JsonObject
        {
            ["name"] = f.Nazwa.ToUpperInvariant(),
            ["nip"] = f.Nip,
            ["statusVat"] = f.StatusVat,
            ["regon"] = f.Regon,
            ["pesel"] = null,
            ["krs"] = Dane.AlboNull(f.Krs),
            // Osoby fizyczne mają adres działalności, spółki i stowarzyszenia adres siedziby.
            ["residenceAddress"] = f.ZCeidg ? null : adres,
            ["workingAddress"] = f.ZCeidg ? adres : null,
            ["representatives"] = Dane.Tablica(f.Reprezentanci.Select(Osoba)),
            ["authorizedClerks"] = new JsonArray(),
            ["partners"] = Dane.Tablica(f.Wspolnicy.Select(Osoba)),
            ["registrationLegalDate"] = f.DataRozpoczecia,
            ["registrationDenialDate"] = null,
            ["registrationDenialBasis"] = null,
            ["restorationDate"] = null,
            ["restorationBasis"] = null,
            ["removalDate"] = null,
            ["removalBasis"] = null,
            ["accountNumbers"] = Dane.Tablica(f.Rachunki.Select(r => (JsonNode)JsonValue.Create(r))),
            ["hasVirtualAccounts"] = false
        };
    }

    private static JsonNode Osoba(Osoba o) => new JsonObject
    {
        ["companyName"] = Dane.AlboNull(o.Nazwa),
        ["firstName"] = Dane.AlboNull(o.Imie.ToUpperInvariant()),
        ["lastName"] = Dane.AlboNull(o.Nazwisko.ToUpperInvariant()),
        ["nip"] = Dane.AlboNull(o.Nip),
        ["pesel"] = null
    };

    /// <summary>"UL. OGRODOWA 12/3, 00-896 WARSZAWA".</summary>
    private static string Adres(Adres a) =>
        ((a.Ulica != "" ? a.Ulica : a.Miasto) + " " + a.Numer).Trim().ToUpperInvariant() + ", " +
        a.Kod + " " + a.Miasto.ToUpperInvariant();

    private static string IdZapytania()
    {
        const string znaki = "abcdefghijklmnopqrstuvwxyz0123456789";
        var z = Random.Shared.GetItems<char>(znaki, 13);
        return new string(z, 0, 5) + "-" + new string(z, 5, 8);
    }

    private static Odpowiedz Blad(int kod, string kodWl, string komunikat) =>
        Odpowiedz.Json(kod, new JsonObject { ["code"] = kodWl, ["message"] = komunikat });
}
