/*
 * Holds the PKD 2007 activity classes and offers lookup by code and free-text search. The classes
 * are loaded lazily from a pipe-separated application resource the first time Wszystkie is read.
 * Szukaj treats input starting with a digit as a code prefix. When no code matches, it matches
 * every word of the simplified query against simplified class names. Opis maps a dotless code to
 * its name. Uprosc produces the case- and diacritic-insensitive form that both sides of the word
 * search are compared in.
 */
using System.Globalization;
using System.IO;
using System.Text;
using System.Windows;

namespace CeidgExplorer;

/// <summary>Klasa Polskiej Klasyfikacji Działalności (PKD 2007) GUS.</summary>
public class KodPkd
{
    public string Kod { get; set; } = "";
    public string Sekcja { get; set; } = "";
    public string Nazwa { get; set; } = "";

    /// <summary>Taki sam zapis jak w szablonach CEIDG (bez kropek), np. 4613Z.</summary>
    public string KodBezKropek => Kod.Replace(".", "");

    public override string ToString() => Kod + " — " + Nazwa;
}

/// <summary>Słownik PKD 2007 wczytywany z zasobu programu.</summary>
public static class Pkd
{
    /// <summary>
    /// Null until Wszystkie is first read. After Wczytaj runs it is no longer null, even when
    /// loading failed, so a missing resource is not retried.
    /// </summary>
    private static List<KodPkd>? lista;

    public static IReadOnlyList<KodPkd> Wszystkie
    {
        get
        {
            if (lista == null) Wczytaj();
            return lista!;
        }
    }

    private static void Wczytaj()
    {
        // Assigned before the try, so any failure leaves an empty list rather than null. This is
        // what lets Wszystkie use the null-forgiving operator.
        lista = new List<KodPkd>();
        try
        {
            var zas = Application.GetResourceStream(new Uri("pkd2007.txt", UriKind.Relative));
            if (zas == null) return;
            using var czyt = new StreamReader(zas.Stream, Encoding.UTF8);
            string? linia;
            while ((linia = czyt.ReadLine()) != null)
            {
                // Each line is Kod|Sekcja|Nazwa. Lines with fewer than three fields are skipped,
                // and extra fields are ignored.
                var pola = linia.Split('|');
                if (pola.Length >= 3)
                    lista.Add(new KodPkd { Kod = pola[0], Sekcja = pola[1], Nazwa = pola[2] });
            }
        }
        catch { /* brak słownika - lista PKD będzie pusta */ }
    }

    /// <summary>Nazwa sekcji z litery A–U.</summary>
    public static string NazwaSekcji(string litera) => litera switch
    {
        "A" => "Rolnictwo, leśnictwo, łowiectwo i rybactwo",
        "B" => "Górnictwo i wydobywanie",
        "C" => "Przetwórstwo przemysłowe",
        "D" => "Wytwarzanie i zaopatrywanie w energię elektryczną, gaz, parę wodną",
        "E" => "Dostawa wody; gospodarowanie ściekami i odpadami; rekultywacja",
        "F" => "Budownictwo",
        "G" => "Handel hurtowy i detaliczny; naprawa pojazdów samochodowych",
        "H" => "Transport i gospodarka magazynowa",
        "I" => "Działalność związana z zakwaterowaniem i usługami gastronomicznymi",
        "J" => "Informacja i komunikacja",
        "K" => "Działalność finansowa i ubezpieczeniowa",
        "L" => "Działalność związana z obsługą rynku nieruchomości",
        "M" => "Działalność profesjonalna, naukowa i techniczna",
        "N" => "Działalność w zakresie usług administrowania i działalność wspierająca",
        "O" => "Administracja publiczna i obrona narodowa; obowiązkowe zabezpieczenia społeczne",
        "P" => "Edukacja",
        "Q" => "Opieka zdrowotna i pomoc społeczna",
        "R" => "Działalność związana z kulturą, rozrywką i rekreacją",
        "S" => "Pozostała działalność usługowa",
        "T" => "Gospodarstwa domowe zatrudniające pracowników",
        "U" => "Organizacje i zespoły eksterytorialne",
        _ => ""
    };

    /// <summary>
    /// Szuka klas po dowolnym tekście. Najpierw jako początek kodu, potem po słowach nazwy.
    /// Dopasowuje wszystkie wyrazy, polskie znaki ignoruje.
    /// </summary>
    public static List<KodPkd> Szukaj(string fraza)
    {
        fraza = (fraza ?? "").Trim();
        if (fraza == "") return new List<KodPkd>();

        // Keeps only letters and digits, uppercased, so "46.13.z" becomes "4613Z" and can be
        // compared with KodBezKropek. Input is tried as a code only when its first kept character
        // is a digit.
        var jakKod = new string(fraza.Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (jakKod.Length > 0 && char.IsDigit(jakKod[0]))
        {
            var trafKody = Wszystkie.Where(k => k.KodBezKropek.StartsWith(jakKod, StringComparison.Ordinal))
                                    .OrderBy(k => k.Kod, StringComparer.Ordinal)
                                    .ToList();
            // When no code starts with that prefix, the same input falls through to the word
            // search.
            if (trafKody.Count > 0) return trafKody;
        }

        var wyrazy = Uprosc(fraza).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (wyrazy.Length == 0) return new List<KodPkd>();

        var wyniki = new List<Tuple<int, KodPkd>>();
        foreach (var k in Wszystkie)
        {
            var opis = Uprosc(k.Nazwa);
            // Every query word must appear somewhere in the simplified name, in any order and as a
            // substring. So "transport" also matches longer words that contain it.
            if (!wyrazy.All(s => opis.Contains(s))) continue;
            // Names starting with the first query word get weight 0 and sort ahead of the rest.
            // Ties are ordered by code.
            int waga = opis.StartsWith(wyrazy[0], StringComparison.Ordinal) ? 0 : 1;
            wyniki.Add(Tuple.Create(waga, k));
        }
        return wyniki.OrderBy(t => t.Item1).ThenBy(t => t.Item2.Kod, StringComparer.Ordinal)
                     .Select(t => t.Item2).ToList();
    }

    /// <summary>Nazwa klasy po formacie z szablonu CEIDG (np. 4613Z). Pusta gdy brak w słowniku.</summary>
    public static string Opis(string kod)
    {
        // Normalizes the argument the same way Szukaj does, so "46.13.Z", "4613z" and "4613Z" all
        // find the same class.
        var szukany = new string((kod ?? "").Where(char.IsLetterOrDigit).ToArray()).ToUpperInvariant();
        if (szukany == "") return "";
        var trafiony = Wszystkie.FirstOrDefault(x => x.KodBezKropek == szukany);
        return trafiony != null ? trafiony.Nazwa : "";
    }

    private static string Uprosc(string tekst)
    {
        // FormD splits letters such as ą into a base letter and a combining mark, and the loop
        // drops the mark. ł has no such decomposition, so it is mapped to l by hand. Lowercasing
        // first means Ł is caught as well.
        var znormalizowany = (tekst ?? "").ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var sb = new StringBuilder(znormalizowany.Length);
        foreach (var z in znormalizowany)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(z) == UnicodeCategory.NonSpacingMark) continue;
            sb.Append(z == 'ł' ? 'l' : z);
        }
        return sb.ToString().Normalize(NormalizationForm.FormC);
    }
}
