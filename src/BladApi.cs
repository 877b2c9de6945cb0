using System;

namespace CeidgExplorer
{
    /// <summary>Blad rejestru z kodem HTTP; Kod 0 = brak polaczenia lub przekroczony czas.</summary>
    public class BladApi : Exception
    {
        public int Kod { get; }

        public BladApi(int kod, string komunikat) : base(komunikat)
        {
            Kod = kod;
        }
    }
}
