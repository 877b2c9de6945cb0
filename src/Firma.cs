using System.Collections.Generic;
using System.Text.Json;

namespace CeidgExplorer
{
    /// <summary>
    /// Jeden wpis z ktoregokolwiek rejestru (CEIDG, KRS, wykaz VAT, REGON) —
    /// wspolny wiersz tabeli wynikow. Pola, ktorych zrodlo nie zna, zostaja puste.
    /// </summary>
    public class Firma
    {
        public string Id { get; set; } = "";
        public string Nazwa { get; set; } = "";
        public string Wlasciciel { get; set; } = "";
        public string Nip { get; set; } = "";
        public string Regon { get; set; } = "";
        public string Krs { get; set; } = "";
        public string Status { get; set; } = "";
        public string DataRozpoczecia { get; set; } = "";
        public string Miasto { get; set; } = "";
        public string Ulica { get; set; } = "";
        public string Kod { get; set; } = "";
        public string Gmina { get; set; } = "";
        public string Powiat { get; set; } = "";
        public string Wojewodztwo { get; set; } = "";
        public string Zrodlo { get; set; } = "";
        /// <summary>Pelne dane wpisu ze zrodla; null, gdy trzeba je dopiero pobrac (CEIDG).</summary>
        public JsonElement? Szczegoly { get; set; }

        /// <summary>Caly tekst wpisu w jednym ciagu — po nim przeszukuje filtr wynikow.</summary>
        public string Wszystko()
        {
            return string.Join(" ", Nazwa, Wlasciciel, Nip, Regon, Krs, Status, DataRozpoczecia,
                               Ulica, Kod, Miasto, Gmina, Powiat, Wojewodztwo, Zrodlo);
        }
    }

    /// <summary>Jedna strona wynikow z API.</summary>
    public class Strona
    {
        public List<Firma> Firmy { get; set; } = new List<Firma>();
        /// <summary>Ile lacznie wpisow API zglasza dla zapytania.</summary>
        public int Ile { get; set; }
        /// <summary>Link do nastepnej strony (pelny albo wzgledny); pusty na ostatniej.</summary>
        public string Next { get; set; } = "";
        public bool Puste => Firmy.Count == 0;
    }

    public static class Zbior
    {
        /// <summary>Dokleja do wynikow firmy, ktorych Id jeszcze nie bylo. Zwraca, ile doklejono.</summary>
        public static int Dolacz(List<Firma> wyniki, HashSet<string> widziane, IEnumerable<Firma> nowe)
        {
            int dodane = 0;
            foreach (var f in nowe)
            {
                if (!widziane.Add(f.Id)) continue;
                wyniki.Add(f);
                dodane++;
            }
            return dodane;
        }
    }
}
