// Zastępstwo rejestrów (CEIDG, wykaz VAT, KRS, REGON) dla testów — uruchomienie samodzielne:
// dotnet run --project stubs/Rejestry -- [port] [tokenCeidg] [kluczRegon]
using System.Runtime.InteropServices;

namespace Rejestry;

internal static class Program
{
    private static int Main(string[] args)
    {
        int port = 5080;
        if (args.Length > 0 && !(int.TryParse(args[0], out port) && port >= 0 && port <= 65535))
        {
            Console.Error.WriteLine("Użycie: Rejestry [port] [tokenCeidg] [kluczRegon]  (port 0–65535, domyślnie 5080)");
            return 2;
        }
        string token = args.Length > 1 ? args[1] : "token-testowy";
        string klucz = args.Length > 2 ? args[2] : "klucz-testowy";

        // All four registries answer from this one local process and the data in firmy.json, not
        // from the public services.
        using var serwer = SerwerRejestrow.Start(port, token, klucz);
        Console.WriteLine("Zastępcze rejestry działają pod adresem " + serwer.Adres + " (" + serwer.Firmy.Count + " firm z firmy.json).");
        Console.WriteLine("Adresy bazowe do ustawienia w klientach:");
        Console.WriteLine("  CEIDG      " + serwer.Adres + Ceidg.Sciezka + "   (token: " + token + ")");
        Console.WriteLine("  Wykaz VAT  " + serwer.Adres);
        Console.WriteLine("  KRS        " + serwer.Adres + Krs.Sciezka);
        Console.WriteLine("  REGON      " + serwer.Adres + Regon.Sciezka + "   (klucz: " + klucz + ")");
        Console.WriteLine("Enter albo Ctrl+C kończy.");

        using var koniec = new ManualResetEventSlim();
        Console.CancelKeyPress += (_, e) => { e.Cancel = true; koniec.Set(); };
        using var sigterm = PosixSignalRegistration.Create(PosixSignal.SIGTERM, k => { k.Cancel = true; koniec.Set(); });
        // Bez konsoli (wejście zamknięte) ReadLine od razu zwraca null — wtedy czekamy na sygnał.
        _ = Task.Run(() => { if (Console.ReadLine() != null) koniec.Set(); });
        koniec.Wait();
        Console.WriteLine("Zatrzymano.");
        return 0;
    }
}
