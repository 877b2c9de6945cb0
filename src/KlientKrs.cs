/*
 * Fetches current KRS extracts from the public API and maps them to Firma records. PoNumerachAsync
 * normalizes and deduplicates a batch, then calls PoKrsAsync once per number while reporting
 * progress. PoKrsAsync first checks a 24-hour in-memory cache, then asks register P and then S
 * through PobierzAsync, which lets one request through at a time and spaces their starts at least
 * 350 ms apart. A returned body goes through ZOdpisu to NaFirme, which reads identifiers,
 * registration date and address, derives a status with Stan and keeps the JSON data section in
 * Szczegoly.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CeidgExplorer
{
    /// <summary>
    /// Klient otwartego API KRS (api-krs.ms.gov.pl).
    ///
    /// Cel: uzupelnic to, czego CEIDG nie da: date rejestracji w KRS, nazwe
    /// zapisana w rejestrze oraz informacje, ze podmiot wszedl w postepowanie
    /// likwidacyjne lub upadlosciowe.
    ///
    /// Dane odpisu trafiaja do Firma.Szczegoly, wiec nie gubimy reszty pol.
    /// Identyfikator i pola sa ustawiane tak, by pasowaly do danych z CEIDG.
    /// </summary>
    public class KlientKrs
    {
        public static string Baza = "https://api-krs.ms.gov.pl/api/krs";
        private const int PrzerwaMs = 350;

        private readonly HttpClient http;
        /// <summary>
        /// Lets one request through at a time per client instance, so concurrent callers queue and
        /// the spacing measured from ostatnieZapytanie holds for all of them.
        /// </summary>
        private readonly SemaphoreSlim brama = new SemaphoreSlim(1, 1);
        private DateTime ostatnieZapytanie = DateTime.MinValue;
        /// <summary>
        /// Keyed by the normalized 10-digit number; each value pairs the UTC time of a successful
        /// fetch with the mapped Firma. Numbers that were not found are never stored, so they are
        /// requested again on every lookup.
        /// </summary>
        private readonly Dictionary<string, Tuple<DateTime, Firma>> cache = new Dictionary<string, Tuple<DateTime, Firma>>();
        private readonly TimeSpan czasCache = TimeSpan.FromHours(24);
        /// <summary>
        /// Rejestry, w ktorych szukamy, w tej kolejnosci.
        /// </summary>
        private static readonly string[] Rejestry = new[] { "P", "S" };

        public KlientKrs()
        {
            http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(30);
            http.DefaultRequestHeaders.Add("Accept", "application/json");
        }

        public static string Normalizuj(string krs)
        {
            // Takes what Numery.SameCyfry returns and left-pads it with zeros to ten characters.
            // An empty result, or one longer than ten, gives an empty string, which every caller
            // treats as invalid. For example, "12345" becomes "0000012345".
            var cyfry = Numery.SameCyfry(krs);
            if (cyfry == "" || cyfry.Length > 10) return "";
            return cyfry.PadLeft(10, '0');
        }

        public async Task<List<Firma>> PoNumerachAsync(IList<string> numery,
                                                       CancellationToken ct,
                                                       IProgress<string> info)
        {
            var wynik = new List<Firma>();
            // Deduplicating after normalization turns inputs such as "12345" and "0000012345" into
            // a single request; invalid numbers drop out without notice.
            var czyste = (numery ?? new List<string>()).Select(Normalizuj)
                                                        .Where(n => n != "").Distinct().ToList();
            if (czyste.Count == 0) return wynik;

            for (int i = 0; i < czyste.Count; i++)
            {
                // Checked before each number, so cancellation takes effect between requests, and
                // the results gathered so far are discarded because the exception leaves the
                // method.
                ct.ThrowIfCancellationRequested();
                if (info != null)
                    info.Report(czyste.Count == 1
                                ? "Pobieram odpis z KRS…"
                                : "Pobieram odpisy z KRS (" + (i + 1) + " z " + czyste.Count + ")…");

                // A number found in neither register returns null and is left out, so the result
                // can be shorter than the input.
                var f = await PoKrsAsync(czyste[i], ct);
                if (f != null) wynik.Add(f);
            }
            return wynik;
        }

        public async Task<Firma> PoKrsAsync(string krs, CancellationToken ct)
        {
            krs = Normalizuj(krs);
            if (krs == "") return null;

            Tuple<DateTime, Firma> z;
            // An entry younger than 24 hours is returned with no HTTP call. An older entry stays
            // in the dictionary until a successful refetch overwrites it.
            if (cache.TryGetValue(krs, out z) && DateTime.UtcNow - z.Item1 < czasCache)
                return z.Item2;

            foreach (var rejestr in Rejestry)
            {
                // Registers are tried in Rejestry order. A 404 or an empty body gives null and
                // moves on to the next register, while any other HTTP failure throws out of the
                // loop and skips the remaining registers.
                var json = await PobierzAsync($"{Baza}/OdpisAktualny/{krs}?rejestr={rejestr}&format=json", ct);
                if (json == null) continue;

                Firma f;
                try { f = ZOdpisu(json, krs); }
                catch (JsonException) { throw new BladApi(0, "API KRS zwróciło odpis, którego nie da się odczytać."); }
                // ZOdpisu returns null when the root has no "odpis" property, which also counts as
                // not found in this register.
                if (f == null) continue;

                // Cached under the normalized query, not under the number read from the extract.
                cache[krs] = Tuple.Create(DateTime.UtcNow, f);
                return f;
            }
            return null;
        }

        /// <summary>
        /// Pobiera tresc odpisu. null = taki KRS nie istnieje (404), a nie blad —
        /// rozroznienie potrzebne, bo "nie ma" i "API lezy" to inne komunikaty.
        /// </summary>
        private async Task<string> PobierzAsync(string url, CancellationToken ct)
        {
            await brama.WaitAsync(ct);
            try
            {
                // Delikatna przerwa miedzy zapytaniami — API jest publiczne, nie chcemy
                // go zaryc ani dostac limitu za najezdzanie.
                var przerwa = TimeSpan.FromMilliseconds(PrzerwaMs) - (DateTime.UtcNow - ostatnieZapytanie);
                if (przerwa > TimeSpan.Zero) await Task.Delay(przerwa, ct);
                // Stamped before sending, so the gap is measured between request starts and not
                // from when a response arrives.
                ostatnieZapytanie = DateTime.UtcNow;

                HttpResponseMessage odp;
                try { odp = await http.GetAsync(url, ct); }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested)
                { throw new BladApi(0, "API KRS nie odpowiedziało w wyznaczonym czasie."); }
                catch (HttpRequestException ex)
                { throw new BladApi(0, "Brak połączenia z API KRS: " + ex.Message); }

                int kod = (int)odp.StatusCode;
                if (kod == 404) return null;
                // The 429 test comes before the generic success test so that rate limiting gets
                // its own code and message. A 404 or a blank body both return null.
                if (kod == 429) throw new BladApi(429, "API KRS: wyczerpany limit zapytań z tego łącza. Spróbuj później.");
                if (!odp.IsSuccessStatusCode) throw new BladApi(kod, "API KRS odpowiedziało kodem " + kod + ".");

                var tresc = await odp.Content.ReadAsStringAsync();
                return string.IsNullOrWhiteSpace(tresc) ? null : tresc;
            }
            finally { brama.Release(); }
        }

        // -------------------------------------------------------------------
        // Odczyt odpisu
        // -------------------------------------------------------------------

        public static Firma ZOdpisu(string json, string krsZapytany)
        {
            // The document is disposed when this block exits, which is why NaFirme clones the
            // element it keeps. A JsonException from malformed text propagates to PoKrsAsync,
            // which rewraps it.
            using (var doc = JsonDocument.Parse(json))
            {
                var root = doc.RootElement;
                var odpis = Wejdz(root, "odpis");
                if (odpis == null) return null;
                return NaFirme(odpis.Value, krsZapytany);
            }
        }

        private static Firma NaFirme(JsonElement odpis, string krsZapytany)
        {
            // Each lookup may give null, and every later step accepts null, so a partial extract
            // still yields a Firma with empty fields.
            var naglowek = Wejdz(odpis, "naglowekA");
            var dane = Wejdz(odpis, "dane");

            var dzial1 = dane != null ? Wejdz(dane.Value, "dzial1") : null;
            var podmiot = dzial1 != null ? Wejdz(dzial1.Value, "danePodmiotu") : null;
            var adres = dzial1 != null ? Wejdz(dzial1.Value, "siedzibaIAdres") : null;

            var f = new Firma { Zrodlo = "KRS" };
            // The number in the header wins and the queried number is only a fallback. Both pass
            // through Normalizuj, so Id uses the same 10-digit form as the cache key.
            f.Krs = Tekst(naglowek, "numerKRS");
            if (f.Krs == "") f.Krs = krsZapytany ?? "";
            f.Krs = Normalizuj(f.Krs);

            f.Nazwa = Tekst(podmiot, "nazwa");
            // The fallback searches the whole extract for the first "nazwa" property in document
            // order that is a string or a number.
            if (f.Nazwa == "") f.Nazwa = Glebiej(odpis, "nazwa");

            var identy = podmiot != null ? Wejdz(podmiot.Value, "identyfikatory") : null;
            f.Nip = Tekst(identy, "nip");
            f.Regon = Tekst(identy, "regon");

            // Data wpisu do KRS, inna niz data powstania firmy.
            var rejestracja = Tekst(naglowek, "dataRejestracjiWKRS");
            if (rejestracja == "") rejestracja = Tekst(naglowek, "dataRejestracjiPodmiotuWKRS");
            f.DataRozpoczecia = Data(rejestracja);

            var siedziba = adres != null ? Wejdz(adres.Value, "siedziba") : null;
            var a = adres != null ? Wejdz(adres.Value, "adres") : null;
            // When dzial1 lacks this structure, the first "adres" and "siedziba" found anywhere in
            // the extract are used instead.
            if (a == null) a = Szukaj(odpis, "adres", 0);
            if (siedziba == null) siedziba = Szukaj(odpis, "siedziba", 0);

            f.Wojewodztwo = Tekst(siedziba, "wojewodztwo");
            f.Powiat = Tekst(siedziba, "powiat");
            f.Gmina = Tekst(siedziba, "gmina");
            f.Miasto = Tekst(a, "miejscowosc");
            if (f.Miasto == "") f.Miasto = Tekst(siedziba, "miejscowosc");
            f.Kod = Tekst(a, "kodPocztowy");
            var nrDomu = Tekst(a, "nrDomu");
            var nrLokalu = Tekst(a, "nrLokalu");
            // nrDomu "12" with nrLokalu "3" gives "12/3". With no street, Trim leaves just "12/3",
            // and with no parts at all Ulica is empty.
            if (nrLokalu != "") nrDomu += "/" + nrLokalu;
            f.Ulica = (Tekst(a, "ulica") + " " + nrDomu).Trim();

            f.Status = Stan(dane, podmiot);
            f.Id = "KRS-" + f.Krs;
            // Clone detaches the element from the JsonDocument disposed in ZOdpisu, so Szczegoly
            // stays readable afterwards. The whole extract is kept only when "dane" is missing.
            f.Szczegoly = dane != null ? dane.Value.Clone() : odpis.Clone();
            return f;
        }

        /// <summary>Data z odpisu bywa "dd.MM.yyyy" — trzymamy wspolny format RRRR-MM-DD.</summary>
        public static string Data(string tekst)
        {
            // "5.3.2010" becomes "2010-03-05". Text in any other format, including an ISO date, is
            // returned trimmed and otherwise unchanged, and null becomes an empty string.
            tekst = (tekst ?? "").Trim();
            DateTime d;
            if (DateTime.TryParseExact(tekst, new[] { "dd.MM.yyyy", "d.M.yyyy" },
                                       CultureInfo.InvariantCulture, DateTimeStyles.None, out d))
                return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            return tekst;
        }

        /// <summary>
        /// Ustalenie etapu podmiotu w KRS: wykreslenie z rejestru w danych podmiotu,
        /// a poza tym po nazwach niepustych wpisow w dziale 6 (likwidacja, upadlosc,
        /// restrukturyzacja, zawieszenie, zarzad przymusowy).
        /// </summary>
        private static string Stan(JsonElement? dane, JsonElement? podmiot)
        {
            // A deregistration date in the entity data takes precedence over anything in dzial6.
            if (podmiot != null && Tekst(podmiot, "dataWykresleniaZRejestru") != "")
                return "KRS wykreślony";
            if (dane == null) return "KRS aktywny";

            var dzial6 = Wejdz(dane.Value, "dzial6");
            if (dzial6 == null || dzial6.Value.ValueKind != JsonValueKind.Object) return "KRS aktywny";

            // Dzial 6 ma wpisy o zmiennych nazwach — sprawdzamy nazwy niepustych
            // wpisow zamiast zgadywac sciezke. Polaczenie, podzial i przeksztalcenie
            // zostawiaja firme aktywna, wiec sa wyjete z dopasowan.
            foreach (var para in dzial6.Value.EnumerateObject())
            {
                // Entries holding only nulls, blank strings or empty containers are skipped, so an
                // empty placeholder section does not change the status.
                if (!MaTresc(para.Value)) continue;
                var n = para.Name.ToLowerInvariant();

                if (n.Contains("polaczenie") || n.Contains("podzial") || n.Contains("przeksztalcenie")) continue;

                // The first non-empty entry that is not skipped decides the status, and the tests
                // run in this order. A name containing both "likwidacj" and "upadlosc" therefore
                // yields bankruptcy.
                if (n.Contains("upadlosc") || n.Contains("upadlosciow")) return "KRS upadłość";
                if (n.Contains("likwidacj") || n.Contains("rozwiazan") || n.Contains("uniewaznien")) return "KRS w likwidacji";
                if (n.Contains("wykresl")) return "KRS wykreślony";
                if (n.Contains("restruktur") || n.Contains("ukladow") || n.Contains("naprawcz")) return "KRS restrukturyzacja";
                if (n.Contains("zawiesz")) return "KRS zawieszony";
                if (n.Contains("kurator") || n.Contains("komisarycz")) return "KRS zarząd przymusowy";
                // A non-empty entry that matches no keyword still marks the entity as being in
                // some proceeding rather than active.
                return "KRS postępowanie";
            }
            return "KRS aktywny";
        }

        // -------------------------------------------------------------------
        // Pomocniki
        // -------------------------------------------------------------------

        private static JsonElement? Wejdz(JsonElement e, string nazwa)
        {
            // A non-object gives null instead of throwing, which lets callers chain lookups on
            // structure they cannot be sure of.
            if (e.ValueKind != JsonValueKind.Object) return null;
            JsonElement dziecko;
            return e.TryGetProperty(nazwa, out dziecko) ? (JsonElement?)dziecko : null;
        }

        private static JsonElement? Szukaj(JsonElement e, string nazwa, int glebokosc)
        {
            if (glebokosc > 8) return null;
            if (e.ValueKind == JsonValueKind.Object)
            {
                JsonElement dziecko;
                // A direct property is preferred over deeper matches. Otherwise children,
                // including array items, are searched depth-first in document order, the first hit
                // wins, and recursion stops below depth 8.
                if (e.TryGetProperty(nazwa, out dziecko)) return dziecko;
                foreach (var para in e.EnumerateObject())
                {
                    var wynik = Szukaj(para.Value, nazwa, glebokosc + 1);
                    if (wynik != null) return wynik;
                }
            }
            else if (e.ValueKind == JsonValueKind.Array)
            {
                foreach (var dziecko in e.EnumerateArray())
                {
                    var wynik = Szukaj(dziecko, nazwa, glebokosc + 1);
                    if (wynik != null) return wynik;
                }
            }
            return null;
        }

        private static string Glebiej(JsonElement e, string nazwa)
        {
            var znaleziony = Szukaj(e, nazwa, 0);
            if (znaleziony == null) return "";
            var j = znaleziony.Value;
            if (j.ValueKind == JsonValueKind.String) return (j.GetString() ?? "").Trim();
            if (j.ValueKind == JsonValueKind.Number) return j.ToString();
            return "";
        }

        internal static string Tekst(JsonElement? e, string nazwa)
        {
            if (e == null || e.Value.ValueKind != JsonValueKind.Object) return "";
            JsonElement j;
            if (!e.Value.TryGetProperty(nazwa, out j)) return "";
            // Strings are trimmed and numbers come back as their raw JSON text, so 123 gives
            // "123". Booleans, objects, arrays and null give an empty string.
            if (j.ValueKind == JsonValueKind.String) return (j.GetString() ?? "").Trim();
            if (j.ValueKind == JsonValueKind.Number) return j.ToString();
            return "";
        }

        private static bool MaTresc(JsonElement e)
        {
            switch (e.ValueKind)
            {
                // A container has content only if some descendant does, so {} and [null, ""] count
                // as empty. Numbers and booleans, including 0 and false, always count.
                case JsonValueKind.Object: return e.EnumerateObject().Any(p => MaTresc(p.Value));
                case JsonValueKind.Array: return e.EnumerateArray().Any(MaTresc);
                case JsonValueKind.String: return !string.IsNullOrWhiteSpace(e.GetString());
                case JsonValueKind.Null:
                case JsonValueKind.Undefined: return false;
                default: return true;
            }
        }
    }
}
