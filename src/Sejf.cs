using System.Runtime.InteropServices;

namespace CeidgExplorer;

/// <summary>Druga połowa Sejfu: samo wywołanie DPAPI (tylko Windows).</summary>
internal static partial class Sejf
{
    // Bez okienek systemowych — program nie ma kogo pytać w tle.
    private const int CRYPTPROTECT_UI_FORBIDDEN = 0x1;

    /// <summary>Szyfruje albo odszyfrowuje bajty kluczem profilu użytkownika. null, gdy się nie uda.</summary>
    private static byte[] Przerob(byte[] dane, bool szyfruj)
    {
        // Max(1, …) keeps the allocation valid for empty input, while cbData stays 0.
        var wejscie = new DATA_BLOB { cbData = dane.Length, pbData = Marshal.AllocHGlobal(Math.Max(1, dane.Length)) };
        try
        {
            Marshal.Copy(dane, 0, wejscie.pbData, dane.Length);
            DATA_BLOB wyjscie;
            bool ok = szyfruj
                ? CryptProtectData(ref wejscie, "CeidgExplorer", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out wyjscie)
                : CryptUnprotectData(ref wejscie, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, CRYPTPROTECT_UI_FORBIDDEN, out wyjscie);
            // On failure DPAPI allocated nothing, so only the input buffer is freed, in the outer
            // finally.
            if (!ok) return null;
            try
            {
                var wynik = new byte[wyjscie.cbData];
                Marshal.Copy(wyjscie.pbData, wynik, 0, wyjscie.cbData);
                return wynik;
            }
            finally { LocalFree(wyjscie.pbData); }
        }
        catch { return null; } // np. brak crypt32.dll poza Windows
        finally { Marshal.FreeHGlobal(wejscie.pbData); }
    }
}
