// Zastępstwo usługi BIR 1.1 rejestru REGON (wyszukiwarkaregon.stat.gov.pl/wsBIR/UslugaBIRzewnPubl.svc)
// dla testów — SOAP 1.2: Zaloguj (klucz → identyfikator sesji) i DaneSzukajPodmioty po nazwie (nagłówek sid).
using System.Collections.Concurrent;
using System.Net;
using System.Xml;
using System.Xml.Linq;

namespace Rejestry;

/// <summary>
/// Answers SOAP 1.2 POST requests and takes the operation from the Action header (the text after
/// its last slash), or from the first Body element when Action is absent. It then runs either login
/// or search. Login with the configured non-empty key stores a random 20-character session id.
/// Search needs that id in the sid header and matches the server's company names by
/// case-insensitive substring. It returns the matching rows as escaped XML text inside the Result
/// element. Stored sessions are never removed or checked for age.
/// </summary>
internal sealed class Regon
{
    public const string Sciezka = "/wsBIR/UslugaBIRzewnPubl.svc";
    private const string NsUslugi = "http://CIS/BIR/PUBL/2014/07";

    private readonly SerwerRejestrow serwer;
    private readonly string klucz;
    private readonly ConcurrentDictionary<string, DateTime> sesje = new();

    public Regon(SerwerRejestrow serwer, string klucz)
    {
        this.serwer = serwer;
        this.klucz = klucz;
    }

    public Odpowiedz Obsluz(HttpListenerRequest req)
    {
        if (req.HttpMethod != "POST") return Odpowiedz.Komunikat(404, "Usługa BIR przyjmuje tylko zapytania POST (SOAP 1.2).");

        XDocument koperta;
        try
        {
            using var czytnik = new StreamReader(req.InputStream, req.ContentEncoding ?? System.Text.Encoding.UTF8);
            koperta = XDocument.Parse(czytnik.ReadToEnd());
        }
        catch (XmlException) { return Blad(400, "Nieprawidłowa koperta SOAP."); }

        // Operację wskazuje a:Action w nagłówku, a w razie braku — pierwszy element w Body.
        var akcja = koperta.Descendants().FirstOrDefault(e => e.Name.LocalName == "Action")?.Value.Trim() ?? "";
        var operacja = akcja.Contains('/') ? akcja.Substring(akcja.LastIndexOf('/') + 1) : akcja;
        if (operacja == "")
            operacja = koperta.Descendants().FirstOrDefault(e => e.Name.LocalName == "Body")?.Elements().FirstOrDefault()?.Name.LocalName ?? "";

        switch (operacja)
        {
            case "Zaloguj": return Zaloguj(Pole(koperta, "pKluczUzytkownika"));
            case "DaneSzukajPodmioty": return Szukaj(req.Headers["sid"], Pole(koperta, "NazwaPodmiotu"));
            default: return Blad(500, "Nieobsługiwana operacja: " + (operacja == "" ? "(brak)" : operacja) + ".");
        }
    }

    private Odpowiedz Zaloguj(string kluczPodany)
    {
        string sid = "";
        if (klucz != "" && kluczPodany.Trim() == klucz)
        {
            const string znaki = "abcdefghijklmnopqrstuvwxyz0123456789";
            sid = new string(Random.Shared.GetItems<char>(znaki, 20));
            sesje[sid] = DateTime.UtcNow;
        }
        return Wynik("Zaloguj", sid);
    }

    private Odpowiedz Szukaj(string sid, string nazwa)
    {
        // Nieznana sesja: pusty wynik, jak w BIR po wygaśnięciu sesji — klient loguje się ponownie.
        if (string.IsNullOrEmpty(sid) || !sesje.ContainsKey(sid)) return Wynik("DaneSzukajPodmioty", "");

        var fraza = nazwa.Trim().ToLowerInvariant();
        var znalezione = fraza == "" ? new List<Firma>()
            : serwer.Firmy.Where(f => f.Nazwa.ToLowerInvariant().Contains(fraza))
                          .OrderBy(f => f.Nazwa, StringComparer.OrdinalIgnoreCase).ToList();

        var root = new XElement("root");
        if (znalezione.Count == 0)
            root.Add(new XElement("dane",
                new XElement("ErrorCode", "4"),
                new XElement("ErrorMessagePl", "Nie znaleziono podmiotów."),
                new XElement("ErrorMessageEn", "No data found for the specified search criteria.")));
        foreach (var f in znalezione)
        {
            var a = f.Adres;
            root.Add(new XElement("dane",
                new XElement("Regon", f.Regon),
                new XElement("Nip", f.Nip),
                new XElement("StatusNip", ""),
                new XElement("Nazwa", f.Nazwa),
                new XElement("Wojewodztwo", a.Wojewodztwo),
                new XElement("Powiat", a.Powiat),
                new XElement("Gmina", a.Gmina),
                new XElement("Miejscowosc", a.Miasto),
                new XElement("KodPocztowy", a.Kod),
                new XElement("Ulica", a.Ulica),
                new XElement("NrNieruchomosci", a.Budynek),
                new XElement("NrLokalu", a.Lokal),
                new XElement("Typ", f.ZCeidg ? "F" : "P"),
                new XElement("SilosID", f.ZCeidg ? "1" : "6"),
                new XElement("DataZakonczeniaDzialalnosci", f.DataZakonczenia),
                new XElement("MiejscowoscPoczty", a.Miasto)));
        }
        return Wynik("DaneSzukajPodmioty", Ucieczka(root.ToString(SaveOptions.DisableFormatting)));
    }

    private static string Pole(XDocument koperta, string nazwa) =>
        koperta.Descendants().FirstOrDefault(e => e.Name.LocalName == nazwa)?.Value ?? "";

    /// <summary>XML wyniku wpisany jako tekst, tak jak robi to BIR (klient go odkodowuje).</summary>
    private static string Ucieczka(string s) =>
        s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;").Replace("\"", "&quot;");

    private static Odpowiedz Wynik(string operacja, string tresc) => Odpowiedz.Soap(200,
        "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\">" +
        "<s:Header><a:Action s:mustUnderstand=\"1\">" + NsUslugi + "/IUslugaBIRzewnPubl/" + operacja + "Response</a:Action></s:Header>" +
        "<s:Body><" + operacja + "Response xmlns=\"" + NsUslugi + "\">" +
        "<" + operacja + "Result>" + tresc + "</" + operacja + "Result>" +
        "</" + operacja + "Response></s:Body></s:Envelope>");

    private static Odpowiedz Blad(int kod, string komunikat) => Odpowiedz.Soap(kod,
        "<s:Envelope xmlns:s=\"http://www.w3.org/2003/05/soap-envelope\" xmlns:a=\"http://www.w3.org/2005/08/addressing\">" +
        "<s:Header><a:Action s:mustUnderstand=\"1\">http://www.w3.org/2005/08/addressing/soap/fault</a:Action></s:Header>" +
        "<s:Body><s:Fault><s:Code><s:Value>s:Sender</s:Value></s:Code>" +
        "<s:Reason><s:Text xml:lang=\"pl-PL\">" + Ucieczka(komunikat) + "</s:Text></s:Reason>" +
        "</s:Fault></s:Body></s:Envelope>");
}
