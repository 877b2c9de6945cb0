// Zastępstwo rejestrów (CEIDG, wykaz VAT, KRS, REGON) dla testów — dane: zmyślone firmy z firmy.json,
// jeden wspólny zapis, który każdy z rejestrów przekłada na swój kształt odpowiedzi.
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Rejestry;

internal sealed class Adres
{
    public string Ulica { get; set; } = "";
    public string Budynek { get; set; } = "";
    public string Lokal { get; set; } = "";
    public string Miasto { get; set; } = "";
    public string Kod { get; set; } = "";
    public string Gmina { get; set; } = "";
    public string Powiat { get; set; } = "";
    public string Wojewodztwo { get; set; } = "";

    /// <summary>Numer budynku z lokalem: "12/3" albo "12".</summary>
    public string Numer => Lokal != "" ? Budynek + "/" + Lokal : Budynek;
}

internal sealed class SpolkaCywilna
{
    public string Nip { get; set; } = "";
    public string Regon { get; set; } = "";
}

/// <summary>Reprezentant (imię, nazwisko, funkcja) albo wspólnik (osoba lub spółka).</summary>
internal sealed class Osoba
{
    public string Imie { get; set; } = "";
    public string Nazwisko { get; set; } = "";
    public string Funkcja { get; set; } = "";
    public string Nazwa { get; set; } = "";
    public string Nip { get; set; } = "";
}

internal sealed class Firma
{
    public string Id { get; set; } = "";
    /// <summary>"CEIDG" — jednoosobowa działalność, "KRS-P" — rejestr przedsiębiorców, "KRS-S" — stowarzyszenia i fundacje.</summary>
    public string Rodzaj { get; set; } = "";
    public string Nazwa { get; set; } = "";
    public string Imie { get; set; } = "";
    public string Nazwisko { get; set; } = "";
    public string Nip { get; set; } = "";
    public string Regon { get; set; } = "";
    public string Krs { get; set; } = "";
    public string FormaPrawna { get; set; } = "";
    /// <summary>Status CEIDG (tylko działalności jednoosobowe).</summary>
    public string Status { get; set; } = "";
    public string DataRozpoczecia { get; set; } = "";
    public string DataZakonczenia { get; set; } = "";
    public Adres Adres { get; set; } = new();
    public List<string> Pkd { get; set; } = new();
    public string PkdGlowny { get; set; } = "";
    public List<SpolkaCywilna> SpolkiCywilne { get; set; } = new();
    /// <summary>"Czynny", "Zwolniony" albo "" — nie ma go w wykazie VAT.</summary>
    public string StatusVat { get; set; } = "";
    /// <summary>Wpis w dziale 6 KRS: "" — brak, "likwidacja", "upadlosc".</summary>
    public string Dzial6 { get; set; } = "";
    public string DataDzial6 { get; set; } = "";
    public List<string> Rachunki { get; set; } = new();
    public List<Osoba> Reprezentanci { get; set; } = new();
    public List<Osoba> Wspolnicy { get; set; } = new();

    public bool ZCeidg => Rodzaj == "CEIDG";
}

internal static class Dane
{
    private sealed class Plik { public List<Firma> Firmy { get; set; } = new(); }

    public static readonly JsonSerializerOptions Opcje = new()
    {
        PropertyNameCaseInsensitive = true,
        Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
    };

    /// <summary>Wczytuje firmy.json leżący obok programu (lub obok testów, które go referencjonują).</summary>
    public static List<Firma> Wczytaj()
    {
        var sciezka = Path.Combine(AppContext.BaseDirectory, "firmy.json");
        if (!File.Exists(sciezka))
            throw new FileNotFoundException("Brak pliku z danymi firm: " + sciezka, sciezka);
        var plik = JsonSerializer.Deserialize<Plik>(File.ReadAllText(sciezka), Opcje);
        return plik?.Firmy ?? new List<Firma>();
    }

    /// <summary>Wartość do JSON-a: pusty tekst jako null.</summary>
    public static JsonNode AlboNull(string s) => string.IsNullOrEmpty(s) ? null : JsonValue.Create(s);

    public static JsonArray Tablica(IEnumerable<JsonNode> elementy) => new JsonArray(elementy.ToArray());
}

/// <summary>Gotowa odpowiedź HTTP: kod, treść (null = bez treści) i jej typ.</summary>
internal sealed class Odpowiedz
{
    public int Kod;
    public string Tresc;
    public string Typ;

    public static Odpowiedz Json(int kod, JsonNode tresc) =>
        new() { Kod = kod, Tresc = tresc.ToJsonString(Dane.Opcje), Typ = "application/json; charset=utf-8" };

    public static Odpowiedz Komunikat(int kod, string komunikat) =>
        Json(kod, new JsonObject { ["message"] = komunikat });

    public static Odpowiedz Pusta(int kod) => new() { Kod = kod };

    public static Odpowiedz Soap(int kod, string koperta) =>
        new() { Kod = kod, Tresc = koperta, Typ = "application/soap+xml; charset=utf-8" };
}
