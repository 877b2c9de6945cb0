using System;
using System.Collections.Generic;

namespace CeidgExplorer
{
    public class DaneLicencji
    {
        public DateTime DataAktywacji { get; set; }
        public DateTime DataWygasniecia { get; set; }
        public TypLicencji Typ { get; set; }
        public int LicznikTrialZaszyfrowany { get; set; }
        public string Kod { get; set; } = "";
        public string OstatniaZnanaDataNtpZaszyfrowana { get; set; } = "";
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
}
