/*
 * Handles a trial limited to a fixed number of searches and paid licenses unlocked by signed
 * activation codes, keeping state as JSON in the user's application-data folder. Every public
 * method reads the file again through Wczytaj and, when it changes state, writes it back through
 * Zapisz, so nothing is held in memory between calls. The trial counter is stored XORed with a
 * constant. Codes are parsed and checked against an embedded ECDSA public key by Czytaj, and used
 * code series are recorded so each one applies once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CeidgExplorer
{
    public class DaneLicencji
    {
        public DateTime DataAktywacji { get; set; }
        public DateTime DataWygasniecia { get; set; }
        public TypLicencji Typ { get; set; }
        /// <summary>
        /// Holds the number of searches used XOR Maska, not the plain count.
        /// </summary>
        public int LicznikTrialZaszyfrowany { get; set; }
        public string Kod { get; set; } = "";
        public string OstatniaZnanaDataNtpZaszyfrowana { get; set; } = "";
        /// <summary>
        /// Series of every code applied here. Aktywuj refuses any series already listed.
        /// </summary>
        public List<string> ZuzyteKody { get; set; } = new List<string>();
    }

    public class OpisKodu
    {
        public bool Poprawny;
        public TypLicencji Typ;
        public DateTime WaznyDo;
        public int DniLicencji;
        public string Blad = "";
        public string Seria = "";
    }

    public enum TypLicencji { Trial, Miesiac, Rok }

    /// <summary>
    /// Wersja probna (4 wyszukania) i licencje z kodow aktywacyjnych. Stan w licencja.json
    /// obok ustawien. Kod to tresc "typ;waznyDo;dni;seria" z podpisem ECDSA P-256 sprzedawcy —
    /// program zna tylko klucz publiczny, wiec kod sprawdza, ale zadnego nie wystawi.
    /// </summary>
    public static class Licencja
    {
        public const int ProbyTrial = 4;
        private const string Przedrostek = "CEX-";
        private const string KluczPubliczny =
            "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAEKE8eNcvrw0hKpDswo9rXx4zfSm+TBru8GfM3/oWa5CbNCblta1KAMMJuE3QGixfavdM5EKFM4NunfqCaj3utVQ==";
        // Licznik wersji probnej nie stoi w pliku jawnie.
        private const int Maska = 0x5A3C6E91;

        private static string Katalog => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CeidgExplorer");
        private static string Plik => Path.Combine(Katalog, "licencja.json");

        public static DaneLicencji Wczytaj()
        {
            try
            {
                if (File.Exists(Plik))
                {
                    var d = JsonSerializer.Deserialize<DaneLicencji>(File.ReadAllText(Plik, Encoding.UTF8));
                    if (d != null) return d;
                }
            }
            catch { /* uszkodzony plik - traktujemy jak brak */ }
            // A missing or unreadable file gives a trial whose counter equals Maska, which decodes
            // to zero searches used.
            return new DaneLicencji { Typ = TypLicencji.Trial, LicznikTrialZaszyfrowany = Maska };
        }

        private static void Zapisz(DaneLicencji d)
        {
            try
            {
                Directory.CreateDirectory(Katalog);
                // Write errors are swallowed, so after a failed save the previous file stays in
                // place and the change is lost without notice.
                File.WriteAllText(Plik, JsonSerializer.Serialize(d, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            }
            catch { /* brak uprawnien do zapisu */ }
        }

        /// <summary>
        /// XOR with the same mask reverses the encoding: a stored 2 ^ Maska reads back as 2.
        /// </summary>
        private static int Wykorzystane(DaneLicencji d) => d.LicznikTrialZaszyfrowany ^ Maska;

        public static bool CzyAktywna(out string komunikat, out int proby)
        {
            var d = Wczytaj();
            komunikat = "";
            proby = 0;
            if (d.Typ == TypLicencji.Trial)
            {
                int uzyte = Wykorzystane(d);
                // Decoded values outside 0..4 give zero remaining. For example, 3 used leaves 1,
                // while 4 used leaves 0 and the check fails.
                proby = uzyte < 0 || uzyte > ProbyTrial ? 0 : ProbyTrial - uzyte;
                if (proby > 0) return true;
                komunikat = "Wersja próbna została wykorzystana (" + ProbyTrial + " " + OdmianaWyszukan(ProbyTrial)
                          + "). Aby dalej wyszukiwać, wpisz kod aktywacyjny.";
                return false;
            }
            // The stored code's signature is verified again on every check, so a file whose code
            // was edited no longer passes.
            if (!Czytaj(d.Kod ?? "").Poprawny)
            {
                komunikat = "Zapisana licencja jest nieprawidłowa. Wpisz kod aktywacyjny ponownie.";
                return false;
            }
            if (DateTime.Now > d.DataWygasniecia)
            {
                komunikat = string.Format("Licencja wygasła {0:dd.MM.yyyy}. Wpisz nowy kod aktywacyjny, aby przedłużyć dostęp.", d.DataWygasniecia);
                return false;
            }
            return true;
        }

        /// <summary>Liczy jedno wyszukanie — tylko w wersji probnej.</summary>
        public static void ZaliczWyszukanie()
        {
            var d = Wczytaj();
            if (d.Typ != TypLicencji.Trial) return;
            // Read-modify-write on the file: the counter is decoded, incremented and encoded
            // again.
            d.LicznikTrialZaszyfrowany = (Wykorzystane(d) + 1) ^ Maska;
            Zapisz(d);
        }

        /// <summary>Pelne dni do konca licencji (0 w ostatnim dniu, ujemne po wygasnieciu); ujemne dla wersji probnej.</summary>
        public static int DniDoKonca()
        {
            var d = Wczytaj();
            if (d.Typ == TypLicencji.Trial) return -1;
            // Compares calendar dates only, so an expiry at any hour tomorrow gives 1.
            return (d.DataWygasniecia.Date - DateTime.Today).Days;
        }

        public static string OdmianaWyszukan(int ile)
        {
            if (ile == 1) return "wyszukanie";
            int jednost = ile % 10, dziesiat = ile % 100;
            // Polish plural: 1 takes the singular, numbers ending in 2–4 other than 12–14 take
            // "wyszukania", and everything else, including 0, 5 and 13, takes "wyszukań". For
            // example, 22 gives "wyszukania".
            if (jednost >= 2 && jednost <= 4 && (dziesiat < 12 || dziesiat > 14)) return "wyszukania";
            return "wyszukań";
        }

        public static bool Aktywuj(string kod, out string komunikat)
        {
            kod = (kod ?? "").Trim();
            var opis = Czytaj(kod);
            var d = Wczytaj();
            if (!opis.Poprawny) { komunikat = opis.Blad; return false; }
            // Checks run in order: format and signature, then reuse of the series, then the
            // activation deadline. A code that is both reused and past its deadline therefore
            // reports reuse.
            if (d.ZuzyteKody.Contains(opis.Seria)) { komunikat = "Ten kod aktywacyjny został już wykorzystany."; return false; }
            // WaznyDo has no time part, so the code still activates on that whole day.
            if (DateTime.Today > opis.WaznyDo)
            {
                komunikat = string.Format("Kod można było aktywować do {0:dd.MM.yyyy}. Poproś sprzedawcę o nowy.", opis.WaznyDo);
                return false;
            }
            // Nowy kod dopisuje swoje dni do tego, co zostalo z obecnej licencji.
            var od = d.Typ != TypLicencji.Trial && d.DataWygasniecia > DateTime.Now ? d.DataWygasniecia : DateTime.Now;
            d.Typ = opis.Typ;
            d.Kod = kod;
            d.DataAktywacji = DateTime.Now;
            d.DataWygasniecia = od.AddDays(opis.DniLicencji);
            d.ZuzyteKody.Add(opis.Seria);
            Zapisz(d);
            komunikat = string.Format("Licencja aktywowana — ważna do {0:dd.MM.yyyy}.", d.DataWygasniecia);
            return true;
        }

        /// <summary>Rozbior kodu "CEX-tresc.podpis" (base64url) i sprawdzenie podpisu.</summary>
        private static OpisKodu Czytaj(string kod)
        {
            var opis = new OpisKodu();
            string[] czesci = kod.StartsWith(Przedrostek, StringComparison.OrdinalIgnoreCase)
                ? kod.Substring(Przedrostek.Length).Split('.') : new string[0];
            byte[] tresc = czesci.Length == 2 ? ZBase64Url(czesci[0]) : null;
            byte[] podpis = czesci.Length == 2 ? ZBase64Url(czesci[1]) : null;
            string[] pola = tresc == null ? new string[0] : Encoding.UTF8.GetString(tresc).Split(';');
            // The payload needs four ';' fields: "M" or "R", a yyyy-MM-dd date, a digits-only day
            // count (NumberStyles.None rejects signs and spaces) and a non-empty series. Any
            // failure here, including undecodable base64, gives the format message.
            if (podpis == null || pola.Length != 4 || (pola[0] != "M" && pola[0] != "R") ||
                !DateTime.TryParseExact(pola[1], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out opis.WaznyDo) ||
                !int.TryParse(pola[2], NumberStyles.None, CultureInfo.InvariantCulture, out opis.DniLicencji) || pola[3] == "")
            {
                opis.Blad = "Kod aktywacyjny ma nieprawidłowy format — sprawdź, czy został skopiowany w całości.";
                return opis;
            }
            using (var ecdsa = ECDsa.Create())
            {
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(KluczPubliczny), out _);
                // The signature covers the decoded payload bytes hashed with SHA-256, so changing
                // any field invalidates the code.
                if (!ecdsa.VerifyData(tresc, podpis, HashAlgorithmName.SHA256))
                {
                    opis.Blad = "Kod aktywacyjny jest nieprawidłowy — podpis sprzedawcy się nie zgadza.";
                    return opis;
                }
            }
            opis.Typ = pola[0] == "R" ? TypLicencji.Rok : TypLicencji.Miesiac;
            opis.Seria = pola[3];
            opis.Poprawny = true;
            return opis;
        }

        private static byte[] ZBase64Url(string tekst)
        {
            var b = tekst.Replace('-', '+').Replace('_', '/');
            // Restores the padding that base64url drops: a 22-character string gets two '=' and a
            // 24-character string gets none.
            b = b.PadRight(b.Length + (4 - b.Length % 4) % 4, '=');
            try { return Convert.FromBase64String(b); }
            catch (FormatException) { return null; }
        }
    }
}
