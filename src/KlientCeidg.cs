/*
 * Searches the CEIDG v2 registry and fetches single entries, mapping its JSON into Firma rows.
 * SzukajAsync turns Kryteria into a query string and passes the address to StronaZUrlAsync; that
 * method and SzczegolyAsync both read through PobierzAsync. PobierzAsync lets one request run at a
 * time per client through a one-slot semaphore, applies the per-minute limit, adds the Bearer
 * token and turns HTTP failures into BladApi. The timestamp queue behind the limit is shared
 * state, touched only while the semaphore is held. A 204 or a blank body becomes null, which gives
 * an empty page for searches and a BladApi for details.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using static CeidgExplorer.KlientKrs;

namespace CeidgExplorer
{
    /// <summary>
    /// Klient API CEIDG v2 (dane.biznes.gov.pl): wyszukiwanie jednoosobowych
    /// dzialalnosci po kryteriach, kolejne strony wynikow i pelny wpis firmy.
    /// Klucz (token) wydaje dane.biznes.gov.pl; idzie w naglowku Authorization: Bearer.
    /// </summary>
    public class KlientCeidg
    {
        /// <summary>
        /// Static and writable, so a change affects every client; Baza reads these on each call.
        /// </summary>
        public static string BazaProdukcyjna = "https://dane.biznes.gov.pl/api/ceidg/v2";
        public static string BazaTestowa = "https://test-dane.biznes.gov.pl/api/ceidg/v2";

        private readonly HttpClient http;
        /// <summary>
        /// One slot means a single request in flight per client; it also guards the zapytania
        /// queue, which is not thread-safe.
        /// </summary>
        private readonly SemaphoreSlim brama = new SemaphoreSlim(1, 1);
        // Chwile ostatnich zapytan — do hamulca "najwyzej NaMinute na minute".
        private readonly Queue<DateTime> zapytania = new Queue<DateTime>();

        public string Token { get; set; } = "";
        public bool Testowe { get; set; }
        /// <summary>Najwyzej tyle zapytan w kazdych 60 s; 0 = bez hamulca.</summary>
        public int NaMinute { get; set; }

        /// <summary>
        /// Evaluated on every request, so switching Testowe takes effect on the next call without a
        /// new client.
        /// </summary>
        public string Baza => Testowe ? BazaTestowa : BazaProdukcyjna;

        public KlientCeidg()
        {
            http = new HttpClient();
            // When this runs out, HttpClient throws TaskCanceledException with ct not cancelled,
            // which PobierzAsync reports as BladApi with Kod 0.
            http.Timeout = TimeSpan.FromSeconds(30);
            http.DefaultRequestHeaders.Add("Accept", "application/json");
        }

        /// <summary>
        /// Example: Wartosci {miasto: [Kraków, Gdańsk], krs: [123]}, Limit 25, Strona 0 gives
        /// "miasto=Krak%C3%B3w,Gda%C5%84sk&amp;limit=25&amp;page=0". Each value is escaped, so a
        /// comma inside a value becomes %2C and only the joining comma separates values; keys with
        /// empty lists are dropped.
        /// </summary>
        public Task<Strona> SzukajAsync(Kryteria k, CancellationToken ct, IProgress<string> info)
        {
            // Kilka wartosci jednego pola idzie po przecinku w jednym parametrze.
            // Numery KRS zna tylko KRS, wiec do CEIDG nie ida.
            var parametry = k.Wartosci.Where(p => p.Key != "krs" && p.Value.Count > 0)
                             .Select(p => p.Key + "=" + string.Join(",", p.Value.Select(Uri.EscapeDataString)))
                             .ToList();
            // Dates and statuses are appended without escaping.
            if (!string.IsNullOrEmpty(k.DataOd)) parametry.Add("dataod=" + k.DataOd);
            if (!string.IsNullOrEmpty(k.DataDo)) parametry.Add("datado=" + k.DataDo);
            if (k.Status.Count > 0) parametry.Add("status=" + string.Join(",", k.Status));
            // limit and page are always sent, even when no other criterion is set.
            parametry.Add("limit=" + k.Limit);
            parametry.Add("page=" + k.Strona);
            return StronaZUrlAsync(Baza + "/firmy?" + string.Join("&", parametry), ct, info);
        }

        /// <summary>Strona wynikow spod pelnego adresu (np. links.next z poprzedniej strony).</summary>
        public async Task<Strona> StronaZUrlAsync(string url, CancellationToken ct, IProgress<string> info)
        {
            info?.Report("Szukam w CEIDG…");
            var strona = new Strona();
            var tresc = await PobierzAsync(url, ct, info);
            // The empty page has Ile 0 and an empty Next, so callers stop paging.
            if (tresc == null) return strona; // 204 - nic nie pasuje

            using (var doc = JsonDocument.Parse(tresc))
            {
                var root = doc.RootElement;
                // A missing or non-array "firmy" leaves the page empty instead of throwing; a body
                // that is not JSON still throws JsonException from Parse.
                if (root.TryGetProperty("firmy", out var firmy) && firmy.ValueKind == JsonValueKind.Array)
                    foreach (var w in firmy.EnumerateArray()) strona.Firmy.Add(NaFirme(w));
                if (root.TryGetProperty("count", out var ile) && ile.ValueKind == JsonValueKind.Number)
                    strona.Ile = ile.GetInt32();
                if (root.TryGetProperty("links", out var linki))
                    strona.Next = Tekst(linki, "next");
            }
            return strona;
        }

        /// <summary>Pelny wpis firmy z CEIDG (PKD, adres do doreczen, daty…).</summary>
        public async Task<JsonElement> SzczegolyAsync(Firma f, CancellationToken ct, IProgress<string> info)
        {
            info?.Report("Pobieram szczegóły wpisu z CEIDG…");
            // Removes the prefix NaFirme adds, e.g. "CEIDG-abc" becomes "abc"; an Id without it is
            // sent unchanged.
            var id = f.Id.StartsWith("CEIDG-") ? f.Id.Substring(6) : f.Id;
            var tresc = await PobierzAsync(Baza + "/firma/" + Uri.EscapeDataString(id), ct, info);
            if (tresc == null) throw new BladApi(204, "CEIDG nie zwrócił szczegółów tego wpisu.");
            using (var doc = JsonDocument.Parse(tresc))
            {
                // Only the first element is used; Clone copies it out so it stays valid after the
                // using block disposes the document.
                if (doc.RootElement.TryGetProperty("firma", out var lista) && lista.ValueKind == JsonValueKind.Array
                    && lista.GetArrayLength() > 0)
                    return lista[0].Clone();
            }
            throw new BladApi(204, "CEIDG nie zwrócił szczegółów tego wpisu.");
        }

        /// <summary>
        /// Fields whose section is absent keep Firma's empty-string defaults.
        /// </summary>
        private static Firma NaFirme(JsonElement w)
        {
            var f = new Firma { Zrodlo = "CEIDG" };
            f.Id = "CEIDG-" + Tekst(w, "id");
            f.Nazwa = Tekst(w, "nazwa");
            f.Status = Tekst(w, "status");
            f.DataRozpoczecia = Tekst(w, "dataRozpoczecia");
            if (w.TryGetProperty("wlasciciel", out var wl))
            {
                // Trim keeps a lone first name or surname free of a stray space.
                f.Wlasciciel = (Tekst(wl, "imie") + " " + Tekst(wl, "nazwisko")).Trim();
                f.Nip = Tekst(wl, "nip");
                f.Regon = Tekst(wl, "regon");
            }
            if (w.TryGetProperty("adresDzialalnosci", out var a))
            {
                // Example: budynek "12", lokal "3", ulica "Ogrodowa" gives "Ogrodowa 12/3";
                // without ulica the Trim leaves "12/3", and without lokal no slash is added.
                var numer = Tekst(a, "budynek") + (Tekst(a, "lokal") != "" ? "/" + Tekst(a, "lokal") : "");
                f.Ulica = (Tekst(a, "ulica") + " " + numer).Trim();
                f.Kod = Tekst(a, "kod");
                f.Miasto = Tekst(a, "miasto");
                f.Gmina = Tekst(a, "gmina");
                f.Powiat = Tekst(a, "powiat");
                f.Wojewodztwo = Tekst(a, "wojewodztwo");
            }
            return f;
        }

        /// <summary>Tresc odpowiedzi; null = 204 (brak danych). Kazdy inny blad to BladApi.</summary>
        private async Task<string> PobierzAsync(string url, CancellationToken ct, IProgress<string> info)
        {
            // Waiting is outside the try, so a cancel before the slot is taken throws without
            // calling Release.
            await brama.WaitAsync(ct);
            try
            {
                // Run under the semaphore so queue order matches send order.
                await HamulecAsync(ct, info);
                var req = new HttpRequestMessage(HttpMethod.Get, url);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token ?? "");
                HttpResponseMessage odp;
                // The filter separates a timeout from a user cancel: a cancelled ct lets the
                // exception pass to the caller as cancellation.
                try { odp = await http.SendAsync(req, ct); }
                catch (TaskCanceledException) when (!ct.IsCancellationRequested)
                { throw new BladApi(0, "CEIDG nie odpowiedział w wyznaczonym czasie."); }
                catch (HttpRequestException ex)
                { throw new BladApi(0, "Brak połączenia z CEIDG: " + ex.Message); }

                int kod = (int)odp.StatusCode;
                // 204 returns before the body is read.
                if (kod == 204) return null;
                // The body is read before the status checks so the error branch below can quote
                // its message.
                var tresc = await odp.Content.ReadAsStringAsync();
                if (kod == 401 || kod == 403)
                    throw new BladApi(kod, "CEIDG odrzucił klucz API (" + kod + "). Sprawdź klucz w Ustawieniach i czy pasuje do wybranego środowiska (produkcja / test).");
                if (kod == 429)
                    throw new BladApi(429, "CEIDG: przekroczony limit zapytań. Odczekaj chwilę albo zmniejsz limit na minutę w Ustawieniach.");
                if (!odp.IsSuccessStatusCode)
                {
                    var opis = Komunikat(tresc);
                    throw new BladApi(kod, "CEIDG odpowiedział kodem " + kod + (opis != "" ? ": " + opis : "."));
                }
                // A success with a blank body is handled like 204.
                return string.IsNullOrWhiteSpace(tresc) ? null : tresc;
            }
            finally { brama.Release(); }
        }

        /// <summary>Czeka, az w ostatniej minucie bedzie mniej niz NaMinute zapytan.</summary>
        private async Task HamulecAsync(CancellationToken ct, IProgress<string> info)
        {
            // Zero or negative switches the limit off; stale timestamps left in the queue are
            // dropped by the next line once it is on again.
            if (NaMinute <= 0) return;
            while (zapytania.Count > 0 && DateTime.UtcNow - zapytania.Peek() >= TimeSpan.FromMinutes(1)) zapytania.Dequeue();
            // Example: NaMinute 2, requests at 0 s and 20 s, now 30 s: the 0 s stamp is removed
            // and the loop waits 30 s, then one stamp remains, below 2, so the request goes ahead.
            while (zapytania.Count >= NaMinute)
            {
                var czekaj = zapytania.Dequeue().AddMinutes(1) - DateTime.UtcNow;
                // A stamp already a minute old needs no wait; the loop just re-checks the count.
                if (czekaj <= TimeSpan.Zero) continue;
                info?.Report("Limit " + NaMinute + " zapytań na minutę — czekam " + Math.Ceiling(czekaj.TotalSeconds) + " s…");
                // A cancel here throws straight out; PobierzAsync's finally still releases the
                // semaphore.
                await Task.Delay(czekaj, ct);
            }
            // The stamp is taken before sending, so failed requests also count toward the limit.
            zapytania.Enqueue(DateTime.UtcNow);
        }

        /// <summary>Komunikat bledu z tresci odpowiedzi API (pole message), jesli jest.</summary>
        private static string Komunikat(string tresc)
        {
            try
            {
                // A body that is not JSON yields "" through the catch, so the caller falls back to
                // the bare status code.
                using (var doc = JsonDocument.Parse(tresc))
                    return Tekst(doc.RootElement, "message");
            }
            catch (JsonException) { return ""; }
        }
    }
}
