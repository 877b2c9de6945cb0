using System.Net;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace CeidgExplorer.Testy;

[Collection("Rejestry")]
public class KrsRegonTesty
{
    static readonly CancellationToken Bez = CancellationToken.None;
    readonly ZastepstwoRejestrow rejestry;

    public KrsRegonTesty(ZastepstwoRejestrow rejestry) { this.rejestry = rejestry; }

    [Fact]
    public async Task Krs_RejestrPIS_LikwidacjaUpadloscINieznany()
    {
        // Of the five numbers, 0000000001 is the one not asserted below and the only one left out,
        // so four firms come back; 867446 is found as 0000867446.
        var firmy = await new KlientKrs().PoNumerachAsync(
            new List<string> { "867446", "0000439920", "0000000001", "817438", "491192" }, Bez, null!);
        Assert.Equal(4, firmy.Count);

        var spolka = firmy.Single(f => f.Krs == "0000867446");
        Assert.Equal(("KRS-0000867446", "7625937962", "255533368", "KRS aktywny"), (spolka.Id, spolka.Nip, spolka.Regon, spolka.Status));
        Assert.Matches(@"^\d{4}-\d{2}-\d{2}$", spolka.DataRozpoczecia);
        Assert.NotEqual("", spolka.Ulica);
        Assert.Matches(@"^\d{2}-\d{3}$", spolka.Kod);

        Assert.StartsWith("STOWARZYSZENIE", firmy.Single(f => f.Krs == "0000439920").Nazwa);
        Assert.Equal("KRS w likwidacji", firmy.Single(f => f.Krs == "0000817438").Status);
        Assert.Equal("KRS upadłość", firmy.Single(f => f.Krs == "0000491192").Status);
    }

    [Fact]
    public async Task Krs_OdpowiedzNieJsonToBladANieBrakNumeru()
    {
        // Port 0 lets the system choose a free port; the listener is stopped at once so that
        // HttpListener can bind the same port.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        var adres = "http://127.0.0.1:" + ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        using var serwer = new HttpListener();
        serwer.Prefixes.Add(adres + "/");
        serwer.Start();
        // Answers every request with an HTML page; the loop is not awaited and ends when the
        // listener is disposed and GetContextAsync throws.
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var r = (await serwer.GetContextAsync()).Response;
                r.OutputStream.Write(Encoding.UTF8.GetBytes("<html>Przerwa techniczna</html>"));
                r.Close();
            }
        });
        // KlientKrs.Baza is static, so it is restored in finally; otherwise later tests would call
        // the HTML server.
        var baza = KlientKrs.Baza;
        KlientKrs.Baza = adres;
        try { await Assert.ThrowsAsync<BladApi>(() => new KlientKrs().PoKrsAsync("867446", Bez)); }
        finally { KlientKrs.Baza = baza; }
    }

    [Fact]
    public async Task Regon_SzukaPoCzesciNazwy()
    {
        var regon = new KlientRegon { Klucz = ZastepstwoRejestrow.KluczRegon };
        var firmy = await regon.SzukajNazwaAsync("piekarni", Bez, null);
        Assert.Equal(3, firmy.Count);
        var krawczyk = firmy.Single(f => f.Nip == "1641559612");
        Assert.Equal(("REGON", "REGON-758155997", "Kraków", "działalność fizyczna"),
                     (krawczyk.Zrodlo, krawczyk.Id, krawczyk.Miasto, krawczyk.Status));
        Assert.Empty(await regon.SzukajNazwaAsync("xyzzy", Bez, null));
    }

    [Fact]
    public async Task Regon_ZlyKluczIWygaslaSesja()
    {
        // A wrong key is refused already at SprawdzAsync, with 401.
        var blad = await Assert.ThrowsAsync<BladApi>(() => new KlientRegon { Klucz = "zly" }.SprawdzAsync(Bez));
        Assert.Equal(401, blad.Kod);

        var regon = new KlientRegon { Klucz = ZastepstwoRejestrow.KluczRegon };
        Assert.NotEmpty(await regon.SzukajNazwaAsync("usługi", Bez, null));
        rejestry.Restart(); // serwer nie zna juz sid - klient loguje sie jeszcze raz
        Assert.NotEmpty(await regon.SzukajNazwaAsync("usługi", Bez, null));
    }
}
