using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace CeidgExplorer
{
    /// <summary>
    /// Zestawienia ("statystyki") po wynikach: ile wpisow w ktorym wojewodztwie
    /// i miescie, jakie statusy, od kiedy. Liczone z juz pobranych wynikow, offline,
    /// bez skutkow ubocznych.
    ///
    /// Celowo jako czyste funkcje na danych — dzieki temu zestawienie jest
    /// weryfikowalne bez GUI i da sie je uzyc w raporcie tekstowym bez powielania logiki.
    /// </summary>
    public static class Zestawienia
    {
        /// <summary>
        /// Zbuduj pelne zestawienie z listy firm: wszystkie wymiary, kazdy z rozkladem.
        /// Nie wymaga zadnego wskazanego wymiaru — liczy wszystkie od razu.
        /// </summary>
        public static List<GrupaStatystyk> Policz(IEnumerable<Firma> firmy)
        {
            // Materializes once, so a lazy sequence is not enumerated several times.
            var lista = firmy as IList<Firma> ?? firmy.ToList();
            var grupy = new List<GrupaStatystyk>();
            if (lista.Count == 0) return grupy;

            // Woj. i miasto maja duza rozpietosc, wiec pokazujemy tylko najbardziej
            // liczne — a reszte zbiorczo jako osobny wiersz, zeby nikt nie czytal
            // zestawienia jako wyczerpujacego.
            grupy.Add(Grupa("Województwo", lista.Select(f => f.Wojewodztwo), ileNajwyzej: 12));
            grupy.Add(Grupa("Miasto", lista.Select(f => f.Miasto), ileNajwyzej: 12));
            grupy.Add(Grupa("Status", lista.Select(f => f.Status), ileNajwyzej: 10));
            grupy.Add(Grupa("Rok rozpoczęcia", lista.Select(Rok), ileNajwyzej: 12));
            grupy.Add(Grupa("Źródło danych", lista.Select(f => f.Zrodlo), ileNajwyzej: 5));

            // Puste grupy nie sa zestawieniem, tylko szumem.
            grupy.RemoveAll(g => g.Slupki.Count == 0);
            return grupy;
        }

        private static string Rok(Firma f)
        {
            var data = f.DataRozpoczecia ?? "";
            // Only a leading four-digit year counts. "2010-03-05" gives "2010", while "05.03.2010"
            // gives "" and is left out.
            if (data.Length >= 4 && data.Take(4).All(char.IsDigit)) return data.Substring(0, 4);
            return "";
        }

        private static GrupaStatystyk Grupa(string tytul, IEnumerable<string> wartosci, int ileNajwyzej)
        {
            // Wartosci puste sa pomijane.
            var czyste = wartosci.Select(w => (w ?? "").Trim()).Where(w => w != "").ToList();
            var g = new GrupaStatystyk { Tytul = tytul };
            if (czyste.Count == 0) return g;

            // Grupowanie bez wzgledu na wielkosc liter — "Rzeszow"/"RZESZOW" to to samo miasto.
            var zliczone = czyste
                .GroupBy(w => w, StringComparer.CurrentCultureIgnoreCase)
                .Select(x => new { Nazwa = x.First(), Ile = x.Count() })
                .OrderByDescending(x => x.Ile)
                .ThenBy(x => x.Nazwa)
                .ToList();

            // The scale is the larger of the top group and the summed remainder, so the remainder
            // bar can be the full-width one. Counts 5,3,2,2,2 with a limit of 2 give a remainder
            // of 6, and the top bar becomes 5/6.
            int najwiecej = Math.Max(zliczone[0].Ile, zliczone.Skip(ileNajwyzej).Sum(x => x.Ile));
            // Percentages are taken of non-empty values only. Three of eight gives "37.5%", with
            // at most one decimal in the current culture's separator.
            int suma = czyste.Count;

            foreach (var x in zliczone.Take(ileNajwyzej))
            {
                g.Slupki.Add(new SlupekStatystyki
                {
                    Nazwa = x.Nazwa,
                    Ile = x.Ile,
                    // Udzial liczony wzgledem najdluzszego paska (najliczniejszej grupy
                    // albo pozostalych), zeby ten zawsze wypelnial cala szerokosc.
                    Udzial = najwiecej == 0 ? 0 : (double)x.Ile / najwiecej,
                    Procent = (100.0 * x.Ile / suma).ToString("0.#") + "%",
                });
            }

            int reszta = zliczone.Skip(ileNajwyzej).Sum(x => x.Ile);
            // The label counts distinct leftover values, so 15 cities with a limit of 12 give
            // "(pozostałe: 3)".
            if (reszta > 0)
            {
                g.Slupki.Add(new SlupekStatystyki
                {
                    Nazwa = "(pozostałe: " + (zliczone.Count - ileNajwyzej) + ")",
                    Ile = reszta,
                    Udzial = najwiecej == 0 ? 0 : (double)reszta / najwiecej,
                    Procent = (100.0 * reszta / suma).ToString("0.#") + "%",
                });
            }
            return g;
        }

        /// <summary>
        /// Wersja tekstowa do raportu. Ta sama droga co zestawienie na ekranie,
        /// zeby liczby nie rozjechaly sie miedzy okienkiem a plikiem.
        /// </summary>
        public static string Tekst(IEnumerable<Firma> firmy)
        {
            var lista = firmy as IList<Firma> ?? firmy.ToList();
            var sb = new StringBuilder();
            sb.AppendLine("Raport z wyników — CEIDG Explorer");
            sb.AppendLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            sb.AppendLine("Liczba wpisów: " + lista.Count);
            sb.AppendLine();
            // An empty list yields only the header lines, because Policz returns no groups.
            foreach (var g in Policz(lista))
            {
                sb.AppendLine(g.Tytul);
                foreach (var s in g.Slupki)
                    sb.AppendLine(string.Format("  {0,-40} {1,6}  {2}", s.Nazwa, s.Ile, s.Procent));
                sb.AppendLine();
            }
            return sb.ToString();
        }
    }

    /// <summary>
    /// Wczytywanie numerow z tekstu i pliku.
    ///
    /// Format: jeden numer w wierszu lub rozdzielone spacja/srednikiem/przecinkiem.
    /// </summary>
    public static class ImportNumerow
    {
        public class Wynik
        {
            public List<string> Nipy = new List<string>();
            public List<string> Regony = new List<string>();
            /// <summary>Pozycje, ktorych nie udalo sie sklasyfikowac — do pokazania, nie do cichego odrzucenia.</summary>
            public List<string> Odrzucone = new List<string>();
            public int Powtorzone;
        }

        public static Wynik ZTekstu(string tekst)
        {
            var wynik = new Wynik();
            var widziane = new HashSet<string>();

            // Quotes and pipes also split entries, so quoted cells come apart into bare numbers.
            foreach (var surowy in (tekst ?? "").Split(new[] { ' ', '\t', '\r', '\n', ';', ',', '|', '"' },
                                                       StringSplitOptions.RemoveEmptyEntries))
            {
                var poz = surowy.Trim();
                if (poz == "") continue;

                // NIP lub REGON zapisany z myslnikami — wyciagamy same cyfry.
                var cyfry = new string(poz.Where(char.IsDigit).ToArray());
                // Entries with no digits are dropped silently and never listed as rejected.
                if (cyfry.Length == 0) continue;

                // Pozycja z literami w srodku to nie numer (np. nazwa firmy trafiajaca do pliku)
                if (poz.Any(z => char.IsLetter(z)))
                {
                    wynik.Odrzucone.Add(poz);
                    continue;
                }

                // Deduplication uses the digits, so "123-456-78-90" and "1234567890" are one
                // entry. A repeat is counted before validation, so a repeated invalid entry is
                // rejected only once.
                if (!widziane.Add(cyfry)) { wynik.Powtorzone++; continue; }

                // Ten digits are tried only as NIP, and 9 or 14 digits only as REGON.
                if (cyfry.Length == 10 && Numery.NipPoprawny(cyfry))
                { wynik.Nipy.Add(cyfry); continue; }

                if ((cyfry.Length == 9 || cyfry.Length == 14) && Numery.RegonPoprawny(cyfry))
                { wynik.Regony.Add(cyfry); continue; }

                wynik.Odrzucone.Add(poz);
            }
            return wynik;
        }

        public static Wynik ZPliku(string sciezka)
        {
            // Read as UTF-8. File errors propagate to the caller.
            return ZTekstu(System.IO.File.ReadAllText(sciezka, Encoding.UTF8));
        }
    }

    /// <summary>
    /// Porownanie firm.
    ///
    /// Jeden wiersz = jedna cecha firmy, kolumny = firmy przekazane (2 lub 3).
    /// Wiersz oznaczony jako rozny, gdy ktorakolwiek para wartosci sie rozni —
    /// user widzi od razu, w czym firmy sie naprawde roznia.
    /// </summary>
    public class WierszPorownania
    {
        public string Pole { get; set; } = "";
        public string A { get; set; } = "";
        public string B { get; set; } = "";
        public string C { get; set; } = "";
        public bool Rozne { get; set; }
    }

    public static class Porownanie
    {
        /// <summary>Kolejnosc wierszy w tabeli porownania.</summary>
        private static readonly string[] Pola = new[]
        {
            "Nazwa", "Właściciel", "NIP", "REGON", "Status", "Rozpoczęcie",
            "Miasto", "Ulica", "Kod", "Gmina", "Powiat", "Województwo", "Źródło"
        };

        private static string Wartosc(Firma f, string pole)
        {
            switch (pole)
            {
                case "Nazwa": return f.Nazwa;
                case "Właściciel": return f.Wlasciciel;
                case "NIP": return f.Nip;
                case "REGON": return f.Regon;
                case "Status": return f.Status;
                case "Rozpoczęcie": return f.DataRozpoczecia;
                case "Miasto": return f.Miasto;
                case "Ulica": return f.Ulica;
                case "Kod": return f.Kod;
                case "Gmina": return f.Gmina;
                case "Powiat": return f.Powiat;
                case "Województwo": return f.Wojewodztwo;
                case "Źródło": return f.Zrodlo;
                default: return "";
            }
        }

        /// <summary>
        /// Zbudowanie wierszy porownania z listy firm (porownywane sa co najwyzej trzy pierwsze).
        /// </summary>
        public static List<WierszPorownania> Zbuduj(IList<Firma> firmy)
        {
            var wiersze = new List<WierszPorownania>();
            foreach (var pole in Pola)
            {
                var w = new WierszPorownania { Pole = pole };
                w.A = firmy.Count > 0 ? Wartosc(firmy[0], pole) : "";
                w.B = firmy.Count > 1 ? Wartosc(firmy[1], pole) : "";
                w.C = firmy.Count > 2 ? Wartosc(firmy[2], pole) : "";

                // Rozne, gdy wartosci nie sa identyczne. Porownanie ignoruje
                // wielkosc liter, bo "warszawa" i "Warszawa" to ta sama
                // miejscowosc — nie chcemy sztucznego "rozny" przy zwyklej
                // wariacji pisowni.
                var wartosci = new List<string>();
                for (var i = 0; i < firmy.Count && i < 3; i++)
                    wartosci.Add(Wartosc(firmy[i], pole) ?? "");
                // Only the first three firms are compared, and null counts as "". With fewer than
                // two firms no row is marked different.
                w.Rozne = wartosci.Distinct(StringComparer.CurrentCultureIgnoreCase).Count() > 1;
                wiersze.Add(w);
            }
            return wiersze;
        }
    }

    /// <summary>Jeden wymiar zestawienia (np. "Miasto") z rozkladem na slupki.</summary>
    public class GrupaStatystyk
    {
        public string Tytul { get; set; } = "";
        public List<SlupekStatystyki> Slupki { get; set; } = new List<SlupekStatystyki>();
    }

    /// <summary>Jedna wartosc wymiaru: ile wpisow, dlugosc paska (0–1) i procent wszystkich.</summary>
    public class SlupekStatystyki
    {
        public string Nazwa { get; set; } = "";
        public int Ile { get; set; }
        public double Udzial { get; set; }
        public string Procent { get; set; } = "";
    }
}
