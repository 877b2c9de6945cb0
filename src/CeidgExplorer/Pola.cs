namespace CeidgExplorer
{
    /// <summary>Definicja jednego pola formularza kryteriów.</summary>
    public class DefPola
    {
        public string Grupa { get; set; } = "";
        /// <summary>Nazwa parametru zapytania CEIDG (nip, miasto, …).</summary>
        public string Klucz { get; set; } = "";
        public string Etykieta { get; set; } = "";
        public string Podpowiedz { get; set; } = "";
        /// <summary>Kilka wartości po przecinku.</summary>
        public bool Wielokrotne { get; set; }
        /// <summary>Lista rozwijana zamiast pola tekstowego.</summary>
        public bool Combo { get; set; }
        public string[] Lista { get; set; } = new string[0];
    }

    /// <summary>Wiersz panelu szczegółów: nazwa pola i jego wartość.</summary>
    public class Para
    {
        public string Nazwa { get; set; } = "";
        public string Wartosc { get; set; } = "";
    }
}
