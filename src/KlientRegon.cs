/*
 * Searches the REGON registry by company name over SOAP 1.2 and turns each returned record into a
 * Firma. Every request goes through WywolajAsync, which wraps a body in the envelope from Koperta
 * and adds the session id held in sid. ZalogujAsync fills sid by sending klucz. SzukajNazwaAsync
 * logs in when there is no session, and if a search yields no readable report it logs in once more
 * and repeats the search. The report comes back as escaped XML text: WynikZtresci extracts and
 * decodes it, and NaFirme maps it field by field.
 */
using System.Net.Http;
using System.Security;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace CeidgExplorer;

/// <summary>
/// Rejestr REGON (GUS) — publiczne usługi BIR 1.1 po SOAP.
/// Klucz API do odczytu jest nadawany bezpłatnie przez stronę api.stat.gov.pl.
/// </summary>
public class KlientRegon
{
    public static string Baza = "https://wyszukiwarkaregon.stat.gov.pl/wsBIR/UslugaBIRzewnPubl.svc";
    private const string Ns = "http://CIS/BIR/PUBL/2014/07";

    private readonly HttpClient http = new();
    private string klucz = "";
    /// <summary>
    /// Session id from the last successful login. When it is empty, WywolajAsync sends no sid
    /// header.
    /// </summary>
    private string sid = "";

    public KlientRegon()
    { http.Timeout = TimeSpan.FromSeconds(30); }

    public string Klucz
    {
        get => klucz;
        // Clearing sid here forces the next search to log in again with the new key.
        set { klucz = (value ?? "").Trim(); sid = ""; }
    }

    public bool MaKlucz => klucz != "";

    /// <summary>
    /// Builds a SOAP 1.2 envelope with WS-Addressing Action and To headers. For akcja "Zaloguj" the
    /// Action is Ns followed by /IUslugaBIRzewnPubl/Zaloguj. cialo is inserted into Body unchanged,
    /// so callers must escape their own values.
    /// </summary>
    private static string Koperta(string akcja, string cialo) =>
        "<?xml version=\"1.0\" encoding=\"utf-8\"?>" +
        "<soap:Envelope xmlns:soap=\"http://www.w3.org/2003/05/soap-envelope\" " +
        "xmlns:ns=\"" + Ns + "\" " +
        "xmlns:dat=\"" + Ns + "/DataContract\" " +
        "xmlns:a=\"http://www.w3.org/2005/08/addressing\">" +
        "<soap:Header><a:Action soap:mustUnderstand=\"1\">" +
        Ns + "/IUslugaBIRzewnPubl/" + akcja +
        "</a:Action><a:To soap:mustUnderstand=\"1\">" + Baza + "</a:To></soap:Header>" +
        "<soap:Body>" + cialo + "</soap:Body></soap:Envelope>";

    private async Task<string> WywolajAsync(string akcja, string cialo, CancellationToken ct)
    {
        var req = new HttpRequestMessage(HttpMethod.Post, Baza)
        { Content = new StringContent(Koperta(akcja, cialo), Encoding.UTF8, "application/soap+xml") };
        if (sid != "") req.Headers.TryAddWithoutValidation("sid", sid);
        HttpResponseMessage odp;
        // A TaskCanceledException while the caller's token is not cancelled comes from the
        // 30-second HttpClient timeout, so it is reported as a timeout. A real cancellation
        // propagates unchanged.
        try { odp = await http.SendAsync(req, ct); }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        { throw new BladApi(0, "Rejestr REGON nie odpowiedział w wyznaczonym czasie."); }
        catch (HttpRequestException e)
        { throw new BladApi(0, "Brak połączenia z rejestrem REGON: " + e.Message); }
        var tresc = await odp.Content.ReadAsStringAsync();
        if (!odp.IsSuccessStatusCode)
        {
            // SOAP fault: komunikat po polsku siedzi w <s:Text>
            var m = Regex.Match(tresc, "<s:Text[^>]*>([^<]*)</s:Text>");
            // The HTTP status becomes the BladApi code. The fault text, if the regex found one, is
            // appended after a dash.
            throw new BladApi((int)odp.StatusCode,
                "REGON: błąd usługi (" + (int)odp.StatusCode + ")" + (m.Success ? " — " + m.Groups[1].Value : ""));
        }
        return tresc;
    }

    private static string WynikZtresci(string tresc, string znacznik)
    {
        // Non-greedy and Singleline, so it takes the first element named znacznik even when its
        // content spans lines. The content is HTML-decoded because the report sits inside it as
        // escaped XML, e.g. &lt;dane&gt; becomes <dane>. No match yields an empty string.
        var m = Regex.Match(tresc, "<" + znacznik + ">(.*?)</" + znacznik + ">", RegexOptions.Singleline);
        return m.Success ? System.Net.WebUtility.HtmlDecode(m.Groups[1].Value).Trim() : "";
    }

    private async Task ZalogujAsync(CancellationToken ct)
    {
        // The key is XML-escaped here because Koperta does no escaping.
        var tresc = await WywolajAsync("Zaloguj",
            "<ns:Zaloguj><ns:pKluczUzytkownika>" + SecurityElement.Escape(klucz) + "</ns:pKluczUzytkownika></ns:Zaloguj>", ct);
        sid = WynikZtresci(tresc, "ZalogujResult");
        // An empty login result means the key was not accepted. It is reported with code 401, and
        // sid stays empty.
        if (sid == "") throw new BladApi(401, "GUS odrzucił klucz REGON. Darmowy klucz założysz na api.stat.gov.pl.");
    }

    /// <summary>
    /// Always performs a fresh login, so a successful check also leaves a new session in sid.
    /// </summary>
    public async Task SprawdzAsync(CancellationToken ct) => await ZalogujAsync(ct);

    /// <summary>Szuka firm po nazwie w rejestrze REGON.</summary>
    public async Task<List<Firma>> SzukajNazwaAsync(string nazwa, CancellationToken ct,
                                                    IProgress<string>? info)
    {
        // Without a key, REGON is skipped and an empty list is returned rather than an error.
        if (!MaKlucz) return new List<Firma>();
        if (sid == "") await ZalogujAsync(ct);
        var wynik = await SzukajRazAsync(nazwa, ct, info);
        // A null result means the report was empty or unparseable, which is treated as an expired
        // session. The method re-logs in and retries once; a second null gives an empty list.
        if (wynik == null) { await ZalogujAsync(ct); wynik = await SzukajRazAsync(nazwa, ct, info); }
        return wynik ?? new List<Firma>();
    }

    private async Task<List<Firma>?> SzukajRazAsync(string nazwa, CancellationToken ct,
                                                    IProgress<string>? info)
    {
        info?.Report("Szukam w rejestrze REGON (GUS)…");
        var cialo = "<ns:DaneSzukajPodmioty><ns:pParametryWyszukiwania>" +
                    "<dat:NazwaPodmiotu>" + SecurityElement.Escape(nazwa) + "</dat:NazwaPodmiotu>" +
                    "</ns:pParametryWyszukiwania></ns:DaneSzukajPodmioty>";
        var tresc = await WywolajAsync("DaneSzukajPodmioty", cialo, ct);
        var dane = WynikZtresci(tresc, "DaneSzukajPodmiotyResult");
        if (dane == "") return null; // sesja mogła wygasnąć
        XElement raport;
        try { raport = XElement.Parse(dane); }
        catch { return null; }
        var lista = new List<Firma>();
        // Records are the dane children of the report root. ErrorCode 4 is skipped. Any other
        // non-empty code aborts the whole search with the Polish message, or with the bare code
        // when no message is given.
        foreach (var d in raport.Elements("dane"))
        {
            var kod = Pole(d, "ErrorCode");
            if (kod == "4") continue;                      // brak danych
            if (kod != "") throw new BladApi(0, "REGON: " + (Pole(d, "ErrorMessagePl") != "" ? Pole(d, "ErrorMessagePl") : "błąd " + kod));
            lista.Add(NaFirme(d));
        }
        return lista;
    }

    private static string Pole(XElement e, string nazwa)
    {
        var el = e.Element(nazwa);
        return el != null ? el.Value.Trim() : "";
    }

    private static Firma NaFirme(XElement d)
    {
        var f = new Firma { Zrodlo = "REGON" };
        f.Nazwa = Pole(d, "Nazwa");
        f.Nip = Pole(d, "Nip");
        f.Regon = Pole(d, "Regon");
        f.Wojewodztwo = Pole(d, "Wojewodztwo");
        f.Powiat = Pole(d, "Powiat");
        f.Gmina = Pole(d, "Gmina");
        f.Miasto = Pole(d, "Miejscowosc");
        f.Kod = Pole(d, "KodPocztowy");
        // With Ulica "Długa", NrNieruchomosci "5" and NrLokalu "3" this gives "Długa 5/3". Without
        // a street, the Trim leaves "5/3". With none of the three fields, the result is an empty
        // string.
        var numer = Pole(d, "NrNieruchomosci") + (Pole(d, "NrLokalu") != "" ? "/" + Pole(d, "NrLokalu") : "");
        f.Ulica = (Pole(d, "Ulica") + " " + numer).Trim();
        var typ = Pole(d, "Typ");
        // A non-empty end date takes precedence over the type, so a closed P or F entity shows as
        // ended. Unknown types are shown raw.
        if (Pole(d, "DataZakonczeniaDzialalnosci") != "") f.Status = "zakończona";
        else if (typ == "P") f.Status = "spółka / jedn. prawna";
        else if (typ == "F") f.Status = "działalność fizyczna";
        else f.Status = typ;
        // Jednostki lokalne (LP, LF) dostają w identyfikatorze dodatkowo SilosID.
        f.Id = "REGON-" + f.Regon + (typ == "LP" || typ == "LF" ? "-" + Pole(d, "SilosID") : "");

        // Copies every non-empty child element into a dictionary keyed by local name, then
        // serializes it to JSON. Clone keeps the element usable apart from its JsonDocument. A
        // repeated element name would make ToDictionary throw.
        var slownik = d.Elements().Where(x => x.Value.Trim() != "")
                       .ToDictionary(x => x.Name.LocalName, x => x.Value.Trim());
        f.Szczegoly = JsonDocument.Parse(JsonSerializer.Serialize(slownik)).RootElement.Clone();
        return f;
    }
}
