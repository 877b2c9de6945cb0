using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace CeidgExplorer
{
    /// <summary>
    /// Wyniki na zewnatrz: schowek dla Excela (tabulatory), plik CSV (sredniki,
    /// UTF-8 z BOM, zeby Excel poznal polskie litery) i plik JSON.
    /// </summary>
    public static class Eksport
    {
        private static readonly string[] Naglowki =
        {
            "Nazwa", "Właściciel", "NIP", "REGON", "KRS", "Status", "Data rozpoczęcia",
            "Ulica", "Kod", "Miasto", "Gmina", "Powiat", "Województwo", "Źródło"
        };

        private static string[] Pola(Firma f)
        {
            return new[] { f.Nazwa, f.Wlasciciel, f.Nip, f.Regon, f.Krs, f.Status, f.DataRozpoczecia,
                           f.Ulica, f.Kod, f.Miasto, f.Gmina, f.Powiat, f.Wojewodztwo, f.Zrodlo };
        }

        /// <summary>Tekst do wklejenia w Excela: wiersz naglowka, potem wiersz na firme, kolumny po tabulatorze.</summary>
        public static string DoSchowka(IList<Firma> firmy)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join("\t", Naglowki));
            foreach (var f in firmy)
                // Tabulator albo koniec wiersza w wartosci rozjechalby kolumny.
                sb.AppendLine(string.Join("\t", Pola(f).Select(w => (w ?? "").Replace('\t', ' ').Replace('\r', ' ').Replace('\n', ' '))));
            return sb.ToString();
        }

        public static void ZapiszCsv(string sciezka, IList<Firma> firmy)
        {
            var sb = new StringBuilder();
            sb.AppendLine(string.Join(";", Naglowki));
            foreach (var f in firmy) sb.AppendLine(string.Join(";", Pola(f).Select(Csv)));
            File.WriteAllText(sciezka, sb.ToString(), new UTF8Encoding(true));
        }

        public static void ZapiszJson(string sciezka, IList<Firma> firmy)
        {
            File.WriteAllText(sciezka, JsonSerializer.Serialize(firmy,
                new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }),
                new UTF8Encoding(false));
        }

        /// <summary>Pole CSV w cudzyslowie, gdy zawiera srednik, cudzyslow albo koniec wiersza.</summary>
        private static string Csv(string w)
        {
            w = w ?? "";
            if (w.IndexOfAny(new[] { ';', '"', '\n', '\r' }) < 0) return w;
            return "\"" + w.Replace("\"", "\"\"") + "\"";
        }
    }
}
