using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.Json;

namespace CeidgExplorer
{
    /// <summary>Firma zapamietana trwale, z notatka uzytkownika.</summary>
    public class Zakladka
    {
        public string Nazwa { get; set; } = "";
        public string Wlasciciel { get; set; } = "";
        public string Nip { get; set; } = "";
        public string Regon { get; set; } = "";
        public string Status { get; set; } = "";
        public string Miasto { get; set; } = "";
        public string Zrodlo { get; set; } = "";
        public string Notatka { get; set; } = "";
        public DateTime Dodano { get; set; }

        public static Zakladka Z(Firma f)
        {
            return new Zakladka
            {
                Nazwa = f.Nazwa, Wlasciciel = f.Wlasciciel, Nip = f.Nip, Regon = f.Regon,
                Status = f.Status, Miasto = f.Miasto, Zrodlo = f.Zrodlo, Dodano = DateTime.Now
            };
        }

        /// <summary>
        /// Tozsamosc firmy: NIP i REGON, a bez nich nazwa. Ta sama firma z CEIDG
        /// i z wykazu VAT to jedna zakladka.
        /// </summary>
        public string Klucz()
        {
            if (Nip != "" || Regon != "") return Nip + "|" + Regon;
            return Nazwa.ToUpperInvariant();
        }
    }

    /// <summary>Zakladki w pliku zakladki.json obok ustawien (%AppData%\CeidgExplorer).</summary>
    public static class Zakladki
    {
        private static string Katalog => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "CeidgExplorer");
        private static string Plik => Path.Combine(Katalog, "zakladki.json");

        public static List<Zakladka> Wczytaj()
        {
            try
            {
                if (File.Exists(Plik))
                    return JsonSerializer.Deserialize<List<Zakladka>>(File.ReadAllText(Plik, Encoding.UTF8)) ?? new List<Zakladka>();
            }
            catch { /* uszkodzony plik - zaczynamy od pustej listy */ }
            return new List<Zakladka>();
        }

        public static void Zapisz(List<Zakladka> zakladki)
        {
            try
            {
                Directory.CreateDirectory(Katalog);
                File.WriteAllText(Plik,
                    JsonSerializer.Serialize(zakladki, new JsonSerializerOptions { WriteIndented = true }), Encoding.UTF8);
            }
            catch { /* brak uprawnien do zapisu - zakladki nie zostana zachowane */ }
        }
    }
}
