/*
 * Strips text to digits and checks Polish NIP and REGON numbers with weighted sums taken modulo
 * 11. The validators do not strip separators themselves, so dashes or spaces make them return
 * false.
 */
using System.Linq;

namespace CeidgExplorer
{
    /// <summary>Numery NIP i REGON: same cyfry i sumy kontrolne.</summary>
    public static class Numery
    {
        private static readonly int[] WagiNip = { 6, 5, 7, 2, 3, 4, 5, 6, 7 };
        private static readonly int[] WagiRegon9 = { 8, 9, 2, 3, 4, 5, 6, 7 };
        private static readonly int[] WagiRegon14 = { 2, 4, 8, 5, 0, 9, 7, 3, 6, 1, 2, 4, 8 };

        public static string SameCyfry(string tekst)
        {
            return new string((tekst ?? "").Where(char.IsDigit).ToArray());
        }

        public static bool NipPoprawny(string nip)
        {
            // Example: 5252248481 gives 5·6+2·5+5·7+2·2+2·3+4·4+8·5+4·6+8·7 = 221, and 221 % 11 =
            // 1, the last digit, so it passes; a remainder of 10 matches no digit.
            if (nip == null || nip.Length != 10 || !nip.All(char.IsDigit)) return false;
            // Reszta 10 nie daje zadnej cyfry kontrolnej — taki NIP nie istnieje.
            return Suma(nip, WagiNip) % 11 == nip[9] - '0';
        }

        public static bool RegonPoprawny(string regon)
        {
            if (regon == null || !regon.All(char.IsDigit)) return false;
            int[] wagi;
            if (regon.Length == 9) wagi = WagiRegon9;
            else if (regon.Length == 14) wagi = WagiRegon14;
            else return false;
            // The extra % 10 maps remainder 10 to check digit 0; the 14-digit weights hold a 0, so
            // the fifth digit does not affect the sum.
            return Suma(regon, wagi) % 11 % 10 == regon[regon.Length - 1] - '0';
        }

        private static int Suma(string cyfry, int[] wagi)
        {
            int suma = 0;
            // Loops over the weights, not the digits, so the check digit itself is never summed.
            for (int i = 0; i < wagi.Length; i++) suma += (cyfry[i] - '0') * wagi[i];
            return suma;
        }
    }
}
