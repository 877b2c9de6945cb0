// Zastępstwo czterech rejestrów (CEIDG, wykaz podatników VAT, KRS, REGON) dla testów — serwer HTTP
// na 127.0.0.1: nasłuch, rozdział zapytań na rejestry i wczytanie danych z firmy.json.
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace Rejestry;

public sealed class SerwerRejestrow : IDisposable
{
    private readonly HttpListener sluchacz = new();
    private readonly Ceidg ceidg;
    private readonly WykazVat wykaz;
    private readonly Krs krs;
    private readonly Regon regon;
    private Task petla = Task.CompletedTask;

    internal List<Firma> Firmy { get; }

    public int Port { get; }
    /// <summary>
    /// Plain HTTP on the loopback address only, whereas the public registries are reached over
    /// HTTPS on their own hosts.
    /// </summary>
    public string Adres => "http://127.0.0.1:" + Port;

    private SerwerRejestrow(int port, string tokenCeidg, string kluczRegon)
    {
        Port = port;
        Firmy = Dane.Wczytaj();
        ceidg = new Ceidg(this, tokenCeidg ?? "");
        wykaz = new WykazVat(this);
        krs = new Krs(this);
        regon = new Regon(this, kluczRegon ?? "");
        sluchacz.Prefixes.Add(Adres + "/");
    }

    /// <summary>Uruchamia serwer; port 0 = wolny port wskazany przez system.</summary>
    public static SerwerRejestrow Start(int port, string tokenCeidg, string kluczRegon)
    {
        if (port == 0) port = WolnyPort();
        var serwer = new SerwerRejestrow(port, tokenCeidg, kluczRegon);
        serwer.sluchacz.Start();
        serwer.petla = Task.Run(serwer.PetlaAsync);
        return serwer;
    }

    private static int WolnyPort()
    {
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        try { return ((IPEndPoint)tcp.LocalEndpoint).Port; }
        finally { tcp.Stop(); }
    }

    public void Dispose()
    {
        if (!sluchacz.IsListening) return;
        sluchacz.Stop();
        sluchacz.Close();
        try { petla.Wait(TimeSpan.FromSeconds(5)); } catch (AggregateException) { }
    }

    private async Task PetlaAsync()
    {
        while (sluchacz.IsListening)
        {
            HttpListenerContext kontekst;
            try { kontekst = await sluchacz.GetContextAsync(); }
            catch (HttpListenerException) { break; }
            catch (ObjectDisposedException) { break; }
            catch (InvalidOperationException) { break; }
            _ = Task.Run(() => Obsluz(kontekst));
        }
    }

    private void Obsluz(HttpListenerContext kontekst)
    {
        Odpowiedz odp;
        try { odp = Rozdziel(kontekst.Request); }
        catch (Exception e) { odp = Odpowiedz.Komunikat(500, "Błąd serwera zastępczego: " + e.Message); }

        var r = kontekst.Response;
        try
        {
            r.StatusCode = odp.Kod;
            if (odp.Tresc != null)
            {
                var bajty = Encoding.UTF8.GetBytes(odp.Tresc);
                r.ContentType = odp.Typ;
                r.ContentLength64 = bajty.Length;
                r.OutputStream.Write(bajty, 0, bajty.Length);
            }
            else r.ContentLength64 = 0;
        }
        catch (Exception) { } // klient zdążył się rozłączyć
        finally
        {
            try { r.Close(); } catch (Exception) { }
        }
    }

    private Odpowiedz Rozdziel(HttpListenerRequest req)
    {
        var sciezka = Sciezka(req);
        if (sciezka.StartsWith(Ceidg.Sciezka + "/", StringComparison.Ordinal))
            return ceidg.Obsluz(req, sciezka.Substring(Ceidg.Sciezka.Length));
        if (sciezka.StartsWith(WykazVat.Sciezka, StringComparison.Ordinal))
            return wykaz.Obsluz(req, sciezka.Substring(WykazVat.Sciezka.Length));
        if (sciezka.StartsWith(Krs.Sciezka + "/", StringComparison.Ordinal))
            return krs.Obsluz(req, sciezka.Substring(Krs.Sciezka.Length));
        if (string.Equals(sciezka, Regon.Sciezka, StringComparison.OrdinalIgnoreCase))
            return regon.Obsluz(req);
        return Odpowiedz.Komunikat(404, "Nie ma takiego adresu: " + sciezka);
    }

    /// <summary>
    /// Adres z pierwszej linii zapytania. HttpListener czyta ją jako Latin-1, więc nieodkodowane
    /// polskie litery (np. z curl bez --data-urlencode) składamy z powrotem z bajtów UTF-8.
    /// </summary>
    private static string Surowy(HttpListenerRequest req)
    {
        var raw = req.RawUrl ?? "/";
        return raw.Any(c => c > 0x7F && c <= 0xFF) && raw.All(c => c <= 0xFF)
            ? Encoding.UTF8.GetString(Encoding.Latin1.GetBytes(raw)) : raw;
    }

    internal static string Sciezka(HttpListenerRequest req)
    {
        var raw = Surowy(req);
        int i = raw.IndexOf('?');
        return Uri.UnescapeDataString(i < 0 ? raw : raw.Substring(0, i));
    }

    /// <summary>
    /// Parametry zapytania w kolejności podania, odkodowane (UTF-8, '+' jako spacja).
    /// </summary>
    internal static List<KeyValuePair<string, string>> Parametry(HttpListenerRequest req)
    {
        var raw = Surowy(req);
        int p = raw.IndexOf('?');
        var lista = new List<KeyValuePair<string, string>>();
        if (p < 0) return lista;
        foreach (var para in raw.Substring(p + 1).Split('&', StringSplitOptions.RemoveEmptyEntries))
        {
            int i = para.IndexOf('=');
            string nazwa = i < 0 ? para : para.Substring(0, i);
            string wartosc = i < 0 ? "" : para.Substring(i + 1);
            lista.Add(new(Odkoduj(nazwa), Odkoduj(wartosc)));
        }
        return lista;
    }

    private static string Odkoduj(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));

    internal static string Parametr(HttpListenerRequest req, string nazwa) =>
        Parametry(req).Where(p => p.Key == nazwa).Select(p => p.Value).FirstOrDefault();
}
