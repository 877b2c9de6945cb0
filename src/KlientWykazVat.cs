/*
 * Looks up NIP or REGON numbers in the Ministry of Finance VAT register API, which needs no key,
 * and turns each returned subject into a Firma with Zrodlo "Wykaz VAT" and the whole subject JSON
 * in Szczegoly. Both public methods go through PoNumerachAsync, which reduces numbers to digits,
 * removes duplicates, splits them into batches of 30 and sends one dated GET per batch through
 * PobierzAsync. Network and HTTP failures become BladApi; there is no request limiter or lock
 * here.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using static CeidgExplorer.KlientKrs;

namespace CeidgExplorer
{
    /// <summary>
    /// Klient wykazu podatnikow VAT Ministerstwa Finansow (wl-api.mf.gov.pl, bez klucza).
    ///
    /// Znajduje takze spolki, ktorych CEIDG nie zna — po NIP-ie albo REGON-ie.
    /// Dane podmiotu trafiaja w calosci do Firma.Szczegoly.
    /// </summary>
    public class KlientWykazVat
    {
        /// <summary>
        /// Static and writable, so a change applies to every client.
        /// </summary>
        public static string Baza = "https://wl-api.mf.gov.pl";
        /// <summary>Tyle numerow przyjmuje API w jednym zapytaniu.</summary>
        private const int NaZapytanie = 30;

        private readonly HttpClient http;

        public KlientWykazVat()
        {
            http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(30);
            http.DefaultRequestHeaders.Add("Accept", "application/json");
        }

        public Task<List<Firma>> PoNipachAsync(List<string> nipy, CancellationToken ct, IProgress<string> info)
        {
            return PoNumerachAsync("nips", nipy, ct, info);
        }

        public Task<List<Firma>> PoRegonachAsync(List<string> regony, CancellationToken ct, IProgress<string> info)
        {
            return PoNumerachAsync("regons", regony, ct, info);
        }

        private async Task<List<Firma>> PoNumerachAsync(string rodzaj, List<string> numery,
                                                         CancellationToken ct, IProgress<string> info)
        {
            var wynik = new List<Firma>();
            // Example: ["525-224-84-81", "5252248481", ""] becomes ["5252248481"]; a null list
            // gives no batches, no request and an empty result. Checksums are not checked here.
            var czyste = (numery ?? new List<string>()).Select(Numery.SameCyfry).Where(n => n != "").Distinct().ToList();
            // Ceiling division: 31 numbers give (31 + 29) / 30 = 2 batches, of 30 and 1.
            int paczek = (czyste.Count + NaZapytanie - 1) / NaZapytanie;
            for (int i = 0; i < paczek; i++)
            {
                // Cancellation is checked between batches; throwing discards subjects already
                // gathered.
                ct.ThrowIfCancellationRequested();
                info?.Report(paczek == 1 ? "Sprawdzam w wykazie VAT…"
                                         : "Sprawdzam w wykazie VAT (" + (i + 1) + " z " + paczek + ")…");
                var paczka = czyste.Skip(i * NaZapytanie).Take(NaZapytanie);
                // Invariant culture keeps the date in Gregorian ASCII digits whatever the system
                // culture.
                var url = Baza + "/api/search/" + rodzaj + "/" + string.Join(",", paczka) +
                          "?date=" + DateTime.Today.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
                var tresc = await PobierzAsync(url, ct);
                // A success body that is not JSON throws JsonException from Parse.
                using (var doc = JsonDocument.Parse(tresc))
                {
                    // A batch without result.entries is skipped silently. One number can list
                    // several subjects, so the result may hold more entries than numbers, and
                    // duplicates are not removed here.
                    if (!doc.RootElement.TryGetProperty("result", out var r) ||
                        !r.TryGetProperty("entries", out var wpisy) || wpisy.ValueKind != JsonValueKind.Array) continue;
                    // Numer spoza wykazu ma wpis bez podmiotow.
                    foreach (var wpis in wpisy.EnumerateArray())
                        if (wpis.TryGetProperty("subjects", out var podmioty) && podmioty.ValueKind == JsonValueKind.Array)
                            foreach (var p in podmioty.EnumerateArray()) wynik.Add(NaFirme(p));
                }
            }
            return wynik;
        }

        private async Task<string> PobierzAsync(string url, CancellationToken ct)
        {
            HttpResponseMessage odp;
            // A timeout surfaces as TaskCanceledException with ct not cancelled and becomes
            // BladApi with Kod 0; a real cancel propagates.
            try { odp = await http.GetAsync(url, ct); }
            catch (TaskCanceledException) when (!ct.IsCancellationRequested)
            { throw new BladApi(0, "Wykaz VAT nie odpowiedział w wyznaczonym czasie."); }
            catch (HttpRequestException ex)
            { throw new BladApi(0, "Brak połączenia z wykazem VAT: " + ex.Message); }

            int kod = (int)odp.StatusCode;
            var tresc = await odp.Content.ReadAsStringAsync();
            // Error branch below: a JSON body with message X and code Y gives "Wykaz VAT: X (Y)";
            // without message, or with a body that is not JSON, it gives "Wykaz VAT odpowiedział
            // kodem 400." for a 400.
            if (odp.IsSuccessStatusCode) return tresc;
            string komunikat = "", kodWl = "";
            try
            {
                using (var doc = JsonDocument.Parse(tresc))
                {
                    komunikat = Tekst(doc.RootElement, "message");
                    kodWl = Tekst(doc.RootElement, "code");
                }
            }
            catch (JsonException) { }
            throw new BladApi(kod, komunikat != ""
                ? "Wykaz VAT: " + komunikat + (kodWl != "" ? " (" + kodWl + ")" : "")
                : "Wykaz VAT odpowiedział kodem " + kod + ".");
        }

        private static Firma NaFirme(JsonElement p)
        {
            var f = new Firma { Zrodlo = "Wykaz VAT" };
            f.Nazwa = Tekst(p, "name");
            f.Nip = Tekst(p, "nip");
            f.Regon = Tekst(p, "regon");
            f.Krs = Tekst(p, "krs");
            var status = Tekst(p, "statusVat");
            // Example: statusVat "Czynny" becomes "VAT czynny"; an empty status stays empty.
            f.Status = status != "" ? "VAT " + status.ToLowerInvariant() : "";
            f.DataRozpoczecia = Tekst(p, "registrationLegalDate");
            // "UL. OGRODOWA 12/3, 00-896 WARSZAWA" — ulica, potem kod i miejscowosc.
            var adres = Tekst(p, "workingAddress");
            // The working address wins; the residence address is used only when it is empty.
            if (adres == "") adres = Tekst(p, "residenceAddress");
            // The lazy first group means the earliest NN-NNN followed by whitespace splits street
            // from city; an address with no postal code goes whole into Ulica.
            var m = Regex.Match(adres, @"^(.*?),?\s*(\d{2}-\d{3})\s+(.+)$");
            if (m.Success)
            {
                f.Ulica = m.Groups[1].Value.Trim();
                f.Kod = m.Groups[2].Value;
                f.Miasto = m.Groups[3].Value.Trim();
            }
            else f.Ulica = adres;
            // Subjects found both by NIP and by REGON share this Id, so Zbior.Dolacz keeps one;
            // subjects with an empty NIP all get "VAT-" and likewise collapse to the first.
            f.Id = "VAT-" + f.Nip;
            // Clone keeps the element valid after PoNumerachAsync disposes the document.
            f.Szczegoly = p.Clone();
            return f;
        }
    }
}
