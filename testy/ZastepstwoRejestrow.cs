/*
 * Starts the local registry server on a port chosen by the system and points the static base
 * addresses of the CEIDG, VAT list, KRS and REGON clients at it, so every test in the "Rejestry"
 * collection shares one server.
 */
using Rejestry;
using Xunit;

namespace CeidgExplorer.Testy;

/// <summary>stubs/Rejestry na wolnym porcie; statyczne adresy klientow wskazuja na niego.</summary>
public sealed class ZastepstwoRejestrow : IDisposable
{
    public const string Token = "token-testowy";
    public const string KluczRegon = "klucz-testowy";
    public SerwerRejestrow Serwer { get; private set; }

    public ZastepstwoRejestrow()
    {
        Serwer = SerwerRejestrow.Start(0, Token, KluczRegon);
        KlientCeidg.BazaProdukcyjna = Serwer.Adres + "/api/ceidg/v2";
        KlientWykazVat.Baza = Serwer.Adres;
        KlientKrs.Baza = Serwer.Adres + "/api/krs";
        KlientRegon.Baza = Serwer.Adres + "/wsBIR/UslugaBIRzewnPubl.svc";
    }

    /// <summary>Ten sam port, nowy proces serwera — sesje REGON przepadaja.</summary>
    public void Restart()
    {
        // The port is read before Dispose so the new server reuses it and the client addresses set
        // in the constructor stay valid.
        int port = Serwer.Port;
        Serwer.Dispose();
        Serwer = SerwerRejestrow.Start(port, Token, KluczRegon);
    }

    public void Dispose() => Serwer.Dispose();
}

[CollectionDefinition("Rejestry")]
public class KolekcjaRejestrow : ICollectionFixture<ZastepstwoRejestrow> { }
