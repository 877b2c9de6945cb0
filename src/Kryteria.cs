using System.Collections.Generic;
using System.Linq;

namespace CeidgExplorer
{
    /// <summary>
    /// Kryteria jednego wyszukania. Zapisywane w historii (ustawienia.json),
    /// wiec wszystko jako wlasciwosci, ktore przechodza przez JSON w obie strony.
    /// </summary>
    public class Kryteria
    {
        public int Limit { get; set; } = 25;
        /// <summary>Numer strony wynikow, od zera.</summary>
        public int Strona { get; set; }
        /// <summary>Wartosci pol formularza po kluczu DefPola.Klucz (kilka wartosci = dowolna z nich).</summary>
        public Dictionary<string, List<string>> Wartosci { get; set; } = new Dictionary<string, List<string>>();
        public string DataOd { get; set; } = "";
        public string DataDo { get; set; } = "";
        public List<string> Status { get; set; } = new List<string>();

        /// <summary>Zadnego kryterium.</summary>
        public bool Pusty()
        {
            return Wartosci.Count == 0 && BezDatIStatusow();
        }

        /// <summary>Nic, po czym szuka CEIDG — najwyzej numery KRS, ktore idą tylko do KRS.</summary>
        public bool PustyDlaCeidg()
        {
            return Wartosci.Keys.All(k => k == "krs") && BezDatIStatusow();
        }

        private bool BezDatIStatusow()
        {
            return string.IsNullOrEmpty(DataOd) && string.IsNullOrEmpty(DataDo) && (Status == null || Status.Count == 0);
        }

        /// <summary>Jedna czytelna linia do historii, np. "nip: 5252248481 · od 2020-01-01".</summary>
        public string Opis()
        {
            var czesci = Wartosci.Select(p => p.Key + ": " + string.Join(", ", p.Value)).ToList();
            if (!string.IsNullOrEmpty(DataOd)) czesci.Add("od " + DataOd);
            if (!string.IsNullOrEmpty(DataDo)) czesci.Add("do " + DataDo);
            if (Status != null && Status.Count > 0) czesci.Add("status: " + string.Join(", ", Status));
            return string.Join(" · ", czesci);
        }
    }
}
