/*
 * Main window of a desktop tool that searches Polish business registers. It builds the criteria
 * form from a static field table and turns the form into Kryteria. One search runs through the
 * CEIDG client and then, depending on keys and settings, through the KRS client, the VAT taxpayer
 * list and the REGON client, merging everything into one result list. Shared state is the result
 * list with its set of seen keys, the current CEIDG page and one CancellationTokenSource that
 * every network step cancels and replaces before it starts, so the Cancel button always reaches
 * the latest step. After a successful search the remaining CEIDG pages are pulled in, and results
 * can be filtered, exported, compared, summarised or bookmarked in overlays toggled by Visibility,
 * with a licence check gating searches and imports.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Microsoft.Win32;

namespace CeidgExplorer
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Settings are loaded once, when the window is constructed; later changes are written back
        /// through ust.Zapisz and pushed into the clients by hand in the constructor and in
        /// UstawieniaZapisz_Click.
        /// </summary>
        readonly Ustawienia ust = Ustawienia.Wczytaj();
        /// <summary>
        /// The CEIDG client gets its token, environment and per-minute limit from the settings in
        /// the constructor and again after each save in the settings overlay.
        /// </summary>
        readonly KlientCeidg klient = new KlientCeidg();
        /// <summary>
        /// The REGON client is only queried when its key is set and the REGON option is on; see
        /// Szukaj_Click and DopytajRegon.
        /// </summary>
        readonly KlientRegon regon = new KlientRegon();
        readonly KlientWykazVat wykaz = new KlientWykazVat();
        readonly KlientKrs krs = new KlientKrs();

        /// <summary>
        /// Maps each field key from Definicje to the control built for it, so criteria can be read
        /// and written by key through TekstPola and UstawPole.
        /// </summary>
        readonly Dictionary<string, Control> kontrolki = new Dictionary<string, Control>();
        /// <summary>
        /// Status checkboxes in Statusy order; each Tag holds the raw status string sent as a
        /// criterion.
        /// </summary>
        readonly List<CheckBox> polaStatusu = new List<CheckBox>();

        // Pola z numerami: do API idą z nich same cyfry.
        static readonly HashSet<string> PolaNumeryczne = new HashSet<string>
            { "nip", "regon", "krs", "nip_sc", "regon_sc" };

        /// <summary>
        /// Drives both the form layout and criteria collection. Entries of one Grupa must stay next
        /// to each other, because BudujFormularz writes a group heading whenever the group name
        /// changes. Wielokrotne means the text is split into several values on commas, semicolons
        /// and line breaks.
        /// </summary>
        static readonly DefPola[] Definicje =
        {
            new DefPola { Grupa = "Identyfikatory", Klucz = "nip", Etykieta = "NIP", Podpowiedz = "np. 5252248481 (kilka po przecinku)", Wielokrotne = true },
            new DefPola { Grupa = "Identyfikatory", Klucz = "regon", Etykieta = "REGON", Podpowiedz = "9 lub 14 cyfr", Wielokrotne = true },
            new DefPola { Grupa = "Identyfikatory", Klucz = "krs", Etykieta = "KRS", Podpowiedz = "np. 0000006865 (kilka po przecinku)", Wielokrotne = true },
            new DefPola { Grupa = "Identyfikatory", Klucz = "nip_sc", Etykieta = "NIP spółki cywilnej", Podpowiedz = "NIP s.c., do której należy firma", Wielokrotne = true },
            new DefPola { Grupa = "Identyfikatory", Klucz = "regon_sc", Etykieta = "REGON spółki cywilnej", Podpowiedz = "REGON s.c.", Wielokrotne = true },
            new DefPola { Grupa = "Przedsiębiorca", Klucz = "imie", Etykieta = "Imię", Podpowiedz = "np. Jan, Adam", Wielokrotne = true },
            new DefPola { Grupa = "Przedsiębiorca", Klucz = "nazwisko", Etykieta = "Nazwisko", Podpowiedz = "np. Kowalski, Nowak", Wielokrotne = true },
            new DefPola { Grupa = "Firma", Klucz = "nazwa", Etykieta = "Nazwa firmy", Podpowiedz = "fragment nazwy", Wielokrotne = true },
            new DefPola { Grupa = "Firma", Klucz = "pkd", Etykieta = "Kod PKD", Podpowiedz = "np. 6201Z, 4321Z", Wielokrotne = true },
            new DefPola { Grupa = "Adres", Klucz = "miasto", Etykieta = "Miasto", Podpowiedz = "np. Warszawa", Wielokrotne = true },
            new DefPola { Grupa = "Adres", Klucz = "ulica", Etykieta = "Ulica", Podpowiedz = "np. Ogrodowa", Wielokrotne = true },
            new DefPola { Grupa = "Adres", Klucz = "budynek", Etykieta = "Budynek", Podpowiedz = "np. 34", Wielokrotne = true },
            new DefPola { Grupa = "Adres", Klucz = "lokal", Etykieta = "Lokal", Podpowiedz = "np. 12", Wielokrotne = true },
            new DefPola { Grupa = "Adres", Klucz = "kod", Etykieta = "Kod pocztowy", Podpowiedz = "np. 01-234", Wielokrotne = true },
            new DefPola { Grupa = "Adres", Klucz = "gmina", Etykieta = "Gmina", Podpowiedz = "np. Piaseczno", Wielokrotne = true },
            new DefPola { Grupa = "Adres", Klucz = "powiat", Etykieta = "Powiat", Podpowiedz = "np. piaseczyński", Wielokrotne = true },
            new DefPola { Grupa = "Adres", Klucz = "wojewodztwo", Etykieta = "Województwo", Podpowiedz = "wybierz lub wpisz", Wielokrotne = true, Combo = true, Lista = new[]
            {
                "", "DOLNOŚLĄSKIE", "KUJAWSKO-POMORSKIE", "LUBELSKIE", "LUBUSKIE", "ŁÓDZKIE", "MAŁOPOLSKIE",
                "MAZOWIECKIE", "OPOLSKIE", "PODKARPACKIE", "PODLASKIE", "POMORSKIE", "ŚLĄSKIE", "ŚWIĘTOKRZYSKIE",
                "WARMIŃSKO-MAZURSKIE", "WIELKOPOLSKIE", "ZACHODNIOPOMORSKIE"
            } },
            new DefPola { Grupa = "Data rozpoczęcia działalności", Klucz = "dataod", Etykieta = "Od", Podpowiedz = "RRRR-MM-DD" },
            new DefPola { Grupa = "Data rozpoczęcia działalności", Klucz = "datado", Etykieta = "Do", Podpowiedz = "RRRR-MM-DD" },
        };

        /// <summary>
        /// Raw status values; the checkbox labels are derived from them by swapping underscores for
        /// spaces and lowercasing.
        /// </summary>
        static readonly string[] Statusy = { "AKTYWNY", "WYKRESLONY", "ZAWIESZONY", "OCZEKUJE_NA_ROZPOCZECIE_DZIALANOSCI", "WYLACZNIE_W_FORMIE_SPOLKI" };

        /// <summary>
        /// Criteria of the last started search, replaced only after the form passed validation, the
        /// numbers check and the licence check.
        /// </summary>
        Kryteria ostatnie = new Kryteria();
        // Ile łącznie firm zwróciło API dla ostatniego zestawu i gdzie stoimy.
        Strona biezaca = new Strona();

        /// <summary>
        /// The list bound to the results grid; all sources append here, and the default collection
        /// view over it carries the text filter.
        /// </summary>
        readonly List<Firma> wyniki = new List<Firma>();
        // Klucze firm już dodanych do wyników.
        readonly HashSet<string> widziane = new HashSet<string>();

        // Zakładki — firmy zapamiętane trwale, między wyszukiwaniami i wgrywaniami.
        readonly List<Zakladka> zakladki = Zakladki.Wczytaj();
        /// <summary>
        /// Companies shown in the comparison overlay, kept so the copy action can rebuild the
        /// column headers in the same order.
        /// </summary>
        List<Firma> porownywane;

        /// <summary>
        /// One source for all network work. Every step that starts a request cancels and disposes
        /// the previous one and creates a fresh source, so a new action stops an older one still
        /// running.
        /// </summary>
        CancellationTokenSource anulowanie;
        /// <summary>
        /// Raw JSON of the details currently shown, kept for copying to the clipboard; stays null
        /// until details are opened for the first time.
        /// </summary>
        JsonElement? szczegolyJson;
        /// <summary>
        /// Besides its role below, it only carries the PKD description block from the branch that
        /// builds it to the place after the PKD row inside BudujFormularz, and is reset to null
        /// there.
        /// </summary>
        TextBlock opisPkd; // pod polem Kodu PKD pokazuje nazwy wpisanych kodów

        public MainWindow()
        {
            // The theme is applied before InitializeComponent so that the controls pick up the
            // right brushes when they are created.
            Motyw.Zastosuj(ust.Ciemny);
            InitializeComponent();
            // NaN means the position was never stored. The stored corner must lie inside the
            // virtual screen with an 80-pixel margin on the right and bottom, so a window saved on
            // a monitor that is gone now does not open out of sight.
            if (!double.IsNaN(ust.OknoLewo) && !double.IsNaN(ust.OknoGora) &&
                ust.OknoLewo >= SystemParameters.VirtualScreenLeft && ust.OknoGora >= SystemParameters.VirtualScreenTop &&
                ust.OknoLewo < SystemParameters.VirtualScreenLeft + SystemParameters.VirtualScreenWidth - 80 &&
                ust.OknoGora < SystemParameters.VirtualScreenTop + SystemParameters.VirtualScreenHeight - 80)
            {
                Left = ust.OknoLewo;
                Top = ust.OknoGora;
            }
            // Stored sizes are used only when larger than the XAML minimum; otherwise the XAML
            // size stays.
            if (!double.IsNaN(ust.OknoSzerokosc) && ust.OknoSzerokosc > MinWidth) Width = ust.OknoSzerokosc;
            if (!double.IsNaN(ust.OknoWysokosc) && ust.OknoWysokosc > MinHeight) Height = ust.OknoWysokosc;
            if (ust.OknoMax) WindowState = WindowState.Maximized;
            // Push the saved keys and limits into the clients before any search can run.
            klient.Token = ust.Klucz;
            klient.Testowe = ust.Testowe;
            klient.NaMinute = ust.NaMinute;
            regon.Klucz = ust.KluczRegon;
            BudujFormularz();
            // The grid binds the live List; changes become visible through OdswiezWidok, which
            // refreshes the default view.
            Tabela.ItemsSource = wyniki;
            // Placeholder text over the quick-search box is shown only while the box is empty; the
            // same for the result filter on the next line.
            SzybkieSzukanie.TextChanged += (s, e) => PodpowiedzSzybka.Visibility = SzybkieSzukanie.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            FiltrWynikow.TextChanged += (s, e) => PodpowiedzFiltr.Visibility = FiltrWynikow.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            // PreviewKeyDown sees keys before focused controls do, so the shortcuts in
            // Okno_Klawisz work wherever the focus is.
            PreviewKeyDown += Okno_Klawisz;
            // Saves window placement and size on close.
            Closing += Okno_Zamykanie;
            OdswiezStopke();
            // Samouczek przy pierwszym uruchomieniu, potem od razu na ustawienia:
            // bez klucza nie ma po co wypełniać kryteriów.
            Loaded += (s, e) =>
            {
                // The licence check runs first: with no active licence the activation overlay
                // appears and the tutorial and key hints are skipped.
                SzybkieSzukanie.Focus();
                string komunikatLicencji;
                int proby;
                if (!Licencja.CzyAktywna(out komunikatLicencji, out proby))
                {
                    PokazAktywacje(komunikatLicencji);
                    return;
                }
                // Only on an active licence: show the trial or expiry bar, then either the
                // first-run tutorial or a hint about missing keys.
                OdswiezPasekTrial();
                if (!ust.SamouczekWidziany)
                {
                    NakladkaSamouczka.Visibility = Visibility.Visible;
                }
                else if (string.IsNullOrWhiteSpace(ust.Klucz) && string.IsNullOrWhiteSpace(ust.KluczRegon))
                {
                    // Without both keys searching falls back to the VAT list, which can only be
                    // asked by NIP or REGON.
                    Komunikat.Text = "Brak kluczy CEIDG i REGON — program działa w trybie wykazu VAT (tylko NIP/REGON). Otwórz Ustawienia, żeby wkleić klucze.";
                }
                else if (string.IsNullOrWhiteSpace(ust.Klucz))
                {
                    Komunikat.Text = "Brak klucza CEIDG — otwórz Ustawienia i wklej klucz z dane.biznes.gov.pl (lub użyj samego rejestru REGON i wykazu VAT).";
                }
            };
        }

        /// <summary>
        /// Creates the criteria panel from Definicje: a group heading on each group change, a
        /// label, then a one-cell Grid holding the input and its placeholder overlay. After the
        /// fields it adds one checkbox per status and a closing hint. Each input is registered in
        /// kontrolki by its key.
        /// </summary>
        void BudujFormularz()
        {
            string aktualnaGrupa = null;
            foreach (var pole in Definicje)
            {
                if (pole.Grupa != aktualnaGrupa)
                {
                    aktualnaGrupa = pole.Grupa;
                    // Heading is written when the group name differs from the previous field's,
                    // which is why fields of one group must be adjacent in Definicje.
                    PanelKryteriow.Children.Add(new TextBlock { Text = aktualnaGrupa.ToUpperInvariant(), Style = (Style)FindResource("NaglowekGrupy") });
                }
                PanelKryteriow.Children.Add(new TextBlock { Text = pole.Etykieta, Style = (Style)FindResource("Etykieta") });
                var rzad = new Grid { Margin = new Thickness(0, 0, 0, 8) };
                Control kontrolka;
                if (pole.Combo)
                {
                    // Editable combo box, so a voivodeship outside the list can still be typed;
                    // its first item is the empty string, which means no limit.
                    var cb = new ComboBox { IsEditable = true, ToolTip = pole.Podpowiedz };
                    foreach (var item in pole.Lista) cb.Items.Add(item);
                    cb.KeyDown += PoleEnter;
                    rzad.Children.Add(cb);
                    kontrolka = cb;
                }
                else
                {
                    var tb = new TextBox { ToolTip = pole.Podpowiedz };
                    // Placeholder drawn over the TextBox in the same Grid cell. IsHitTestVisible
                    // false lets clicks pass through to the box underneath.
                    var podp = new TextBlock
                    {
                        Text = pole.Podpowiedz,
                        Margin = new Thickness(10, 0, 0, 0),
                        VerticalAlignment = VerticalAlignment.Center,
                        IsHitTestVisible = false,
                        FontSize = 11.5
                    };
                    // A resource reference instead of a fixed brush, so the placeholder follows a
                    // theme switch made later.
                    podp.SetResourceReference(TextBlock.ForegroundProperty, "TekstSlaby");
                    tb.TextChanged += (s, e) => podp.Visibility = tb.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
                    tb.KeyDown += PoleEnter;
                    // Only the PKD field gets a live description line below it.
                    if (pole.Klucz == "pkd")
                    {
                        var opis = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(2, 2, 0, 0), Visibility = Visibility.Collapsed };
                        opis.SetResourceReference(TextBlock.ForegroundProperty, "Akcent");
                        tb.TextChanged += (s, e) =>
                        {
                            // Each code typed, separated by comma or semicolon, is looked up with
                            // Pkd.Opis; codes giving an empty description are dropped, and the
                            // line hides when none is left. For "6201Z, xyz" only the first code's
                            // name shows, provided Pkd knows it.
                            var kody = (tb.Text ?? "").Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
                                .Select(x => Pkd.Opis(x)).Where(x => x != "").ToList();
                            opis.Text = string.Join("  •  ", kody);
                            opis.Visibility = kody.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
                        };
                        // Handed over through the field so it can be added to the panel after the
                        // row that holds the text box.
                        opisPkd = opis;
                    }
                    rzad.Children.Add(tb);
                    rzad.Children.Add(podp);
                    kontrolka = tb;
                }
                // Gives screen readers and UI Automation a name for each generated control.
                AutomationProperties.SetName(kontrolka, pole.Etykieta);
                PanelKryteriow.Children.Add(rzad);
                // Adds the PKD description under its row and clears the field so later fields do
                // not add it again.
                if (opisPkd != null) { PanelKryteriow.Children.Add(opisPkd); opisPkd = null; }
                // Indexer assignment: a repeated key in Definicje would silently replace the
                // earlier control.
                kontrolki[pole.Klucz] = kontrolka;
            }
            PanelKryteriow.Children.Add(new TextBlock { Text = "STATUS WPISU", Style = (Style)FindResource("NaglowekGrupy") });
            foreach (var s in Statusy)
            {
                // Label "wykreslony" for WYKRESLONY, "oczekuje na rozpoczecie dzialanosci" for the
                // long status; the raw value travels in Tag.
                var cb = new CheckBox { Content = s.Replace('_', ' ').ToLowerInvariant(), Tag = s, ToolTip = s };
                polaStatusu.Add(cb);
                PanelKryteriow.Children.Add(cb);
            }
            PanelKryteriow.Children.Add(new TextBlock
            {
                Text = "Puste pole = bez ograniczenia. W polach z listą można podać kilka wartości po przecinku.",
                Style = (Style)FindResource("Etykieta"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(2, 14, 0, 10)
            });
        }

        /// <summary>
        /// Enter in any criteria field starts the same search as the Search button.
        /// </summary>
        void PoleEnter(object nadawca, KeyEventArgs e) { if (e.Key == Key.Enter) Szukaj_Click(null, null); }

        /// <summary>
        /// Reads a field's current text by key; an unknown key or an unexpected control type yields
        /// "", so callers never get null from here.
        /// </summary>
        string TekstPola(string klucz)
        {
            Control c;
            // Keys not present in kontrolki count as empty.
            if (!kontrolki.TryGetValue(klucz, out c)) return "";
            if (c is TextBox tb) return tb.Text;
            if (c is ComboBox cb) return cb.Text ?? "";
            return "";
        }

        /// <summary>
        /// Writes a field by key; an unknown key is ignored, which lets WypelnijZKryteriow replay
        /// saved criteria holding keys no longer on the form.
        /// </summary>
        void UstawPole(string klucz, string wartosc)
        {
            Control c;
            if (!kontrolki.TryGetValue(klucz, out c)) return;
            if (c is TextBox tb) tb.Text = wartosc;
            else if (c is ComboBox cb) cb.Text = wartosc;
        }

        /// <summary>
        /// Builds search criteria from the form, always page 0 with 25 per page. Empty fields are
        /// skipped, dates are normalised to yyyy-MM-dd, list fields are split and trimmed, and
        /// number fields keep digits only. Returns null after showing a warning when a date cannot
        /// be read; callers must stop on null.
        /// </summary>
        Kryteria ZbierzKryteria()
        {
            var k = new Kryteria { Limit = 25, Strona = 0 };
            foreach (var pole in Definicje)
            {
                string tekst = TekstPola(pole.Klucz);
                // Blank fields add nothing, so a field key is present in Wartosci only when it has
                // at least one value.
                if (string.IsNullOrWhiteSpace(tekst)) continue;
                if (pole.Klucz == "dataod" || pole.Klucz == "datado")
                {
                    // The field is already known to be non-blank here, so NormalizujDate returns
                    // either an ISO date or null, never "".
                    string iso = NormalizujDate(tekst);
                    if (iso == null)
                    {
                        MessageBox.Show(this, "Data „" + tekst + "” jest nieczytelna. Użyj formatu RRRR-MM-DD.", "Zła data", MessageBoxButton.OK, MessageBoxImage.Warning);
                        return null;
                    }
                    if (pole.Klucz == "dataod") k.DataOd = iso; else k.DataDo = iso;
                    continue;
                }
                // With list fields "Nowak; Kowalski\n" gives two values; empty pieces and pieces
                // of only spaces are dropped.
                var wartosci = pole.Wielokrotne
                    ? tekst.Split(new[] { ',', ';', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries).Select(x => x.Trim()).Where(x => x != "").ToList()
                    : new List<string> { tekst.Trim() };
                // Do API idą same cyfry numeru.
                if (PolaNumeryczne.Contains(pole.Klucz))
                {
                    // Values that had no digits at all become "" and are removed, so "NIP:
                    // 525-224-84-81, abc" yields the single value 5252248481.
                    wartosci = wartosci.Select(Numery.SameCyfry).Where(x => x != "").ToList();
                }
                // A field whose values all vanished is not added at all.
                if (wartosci.Count > 0) k.Wartosci[pole.Klucz] = wartosci;
            }
            foreach (var cb in polaStatusu)
                if (cb.IsChecked == true) k.Status.Add((string)cb.Tag);
            return k;
        }

        /// <summary>
        /// Resets every field and status box, then fills them from k. A null k only clears the
        /// form, which is how quick actions start from an empty form. List values are joined with
        /// ", ", a form ZbierzKryteria splits back into the same list.
        /// </summary>
        void WypelnijZKryteriow(Kryteria k)
        {
            foreach (var pole in Definicje) UstawPole(pole.Klucz, "");
            foreach (var cb in polaStatusu) cb.IsChecked = false;
            if (k == null) return;
            // Wartosci and Status can be null in criteria restored from history, hence the null
            // checks.
            if (k.Wartosci != null)
                foreach (var para in k.Wartosci) UstawPole(para.Key, string.Join(", ", para.Value));
            UstawPole("dataod", k.DataOd ?? "");
            UstawPole("datado", k.DataDo ?? "");
            if (k.Status != null)
                foreach (var cb in polaStatusu)
                    if (k.Status.Contains((string)cb.Tag)) cb.IsChecked = true;
        }

        /// <summary>
        /// Turns a typed date into yyyy-MM-dd. Fixed formats are tried first with the invariant
        /// culture, then a general parse in the user's culture. For example "5.3.2021" matches
        /// d.M.yyyy and becomes 2021-03-05, and "20210305" matches yyyyMMdd. Returns "" for blank
        /// input and null when nothing parses.
        /// </summary>
        static string NormalizujDate(string tekst)
        {
            tekst = (tekst ?? "").Trim();
            if (tekst == "") return "";
            string[] formaty = { "yyyy-MM-dd", "dd.MM.yyyy", "dd-MM-yyyy", "yyyyMMdd", "yyyy/MM/dd", "d.M.yyyy" };
            DateTime d;
            if (DateTime.TryParseExact(tekst, formaty, CultureInfo.InvariantCulture, DateTimeStyles.None, out d) ||
                DateTime.TryParse(tekst, CultureInfo.CurrentCulture, DateTimeStyles.None, out d))
            {
                return d.ToString("yyyy-MM-dd", CultureInfo.InvariantCulture);
            }
            return null;
        }

        /// <summary>
        /// Main search. It first routes quick-search text into the right form field, then collects
        /// and validates the criteria, checks the licence, runs CEIDG through Wykonaj and the extra
        /// sources in fixed order, writes history, counts the search for the licence and finally
        /// pulls in the remaining CEIDG pages. A failed or cancelled CEIDG step stops everything
        /// after it.
        /// </summary>
        async void Szukaj_Click(object nadawca, RoutedEventArgs e)
        {
            // Szybkie szukanie rozpoznaje, co wkleiłeś: dziesięć cyfr to NIP albo KRS,
            // dziewięć albo czternaście to REGON, reszta to nazwa. Słowo „krs” w tekście
            // wymusza KRS.
            string szybko = (SzybkieSzukanie.Text ?? "").Trim();
            if (szybko != "")
            {
                // Examples: "5252248481" has 10 digits with no leading zero, so if the checksum
                // passes it goes to NIP; "0000006865" starts with zero, so it goes to KRS; "krs
                // 6865" goes to KRS because of the word; "123456789" goes to REGON; "Kowalski 12"
                // stays a name.
                string numer = new string(szybko.Where(char.IsDigit).ToArray());
                string pole = "nazwa";
                // True when the text is digits plus optional dashes and spaces, so "123-456-78-90"
                // still counts as a bare number, but a number inside other words does not.
                bool samCyfry = numer.Length == szybko.Replace("-", "").Replace(" ", "").Length;
                bool slowoKrs = szybko.IndexOf("krs", StringComparison.OrdinalIgnoreCase) >= 0;
                if (slowoKrs && numer.Length > 0 && numer.Length <= 10)
                {
                    pole = "krs";
                }
                else if (numer.Length == 10 && samCyfry)
                {
                    // NIP nie zaczyna się zerem i ma poprawną sumę kontrolną — inaczej to KRS.
                    pole = (numer[0] == '0' || !Numery.NipPoprawny(numer)) ? "krs" : "nip";
                }
                else if (numer.Length == 9 || numer.Length == 14) { if (samCyfry) pole = "regon"; }
                // Only the chosen field is overwritten; whatever else is in the form still takes
                // part in the search. Numbers are entered as digits only, names as typed.
                UstawPole(pole, pole == "nazwa" ? szybko : numer);
                // Clearing the box after moving the text means a second Enter does not route it
                // again.
                SzybkieSzukanie.Text = "";
            }
            var k = ZbierzKryteria();
            if (k == null) return;
            // Kryteria.Pusty decides whether anything at all was given; an empty query is refused
            // before any request.
            if (k.Pusty())
            {
                MessageBox.Show(this, "Podaj przynajmniej jedno kryterium — API nie zwraca całej bazy naraz.", "Puste kryteria", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            // A No in the checksum dialog ends the search with no request sent.
            if (!SprawdzNumery(k)) return;
            string komunikatLicencji;
            int proby;
            if (!Licencja.CzyAktywna(out komunikatLicencji, out proby))
            {
                PokazAktywacje(komunikatLicencji);
                return;
            }
            // Remember these criteria and clear the result filter, so new results are not hidden
            // by a filter meant for the previous ones.
            ostatnie = k;
            FiltrWynikow.Text = "";
            // Najpierw CEIDG (chyba że bez kluczy zostaje sam wykaz VAT), potem KRS,
            // wykaz VAT, gdy nic jeszcze nie znaleziono, i na końcu REGON.
            bool mamKluczCeidg = !string.IsNullOrEmpty(ust.Klucz);
            // REGON counts only when the option is on and the client holds a key.
            bool mamKluczRegon = ust.SzukajWRegon && regon.MaKlucz;
            // With no CEIDG key and no usable REGON, the VAT list is the only source left, so
            // CEIDG is skipped.
            bool tylkoVat = !mamKluczCeidg && !mamKluczRegon && ust.WykazVat;
            bool pustoCeidg = k.PustyDlaCeidg();
            bool ok = true;
            // When CEIDG is skipped, results are cleared here, since Wykonaj is the step that
            // would otherwise start the list from zero.
            if (pustoCeidg || tylkoVat)
            {
                wyniki.Clear();
                widziane.Clear();
                biezaca = new Strona();
                OdswiezWidok();
            }
            else
            {
                // The lambda reads anulowanie only when Wykonaj runs it, after Wykonaj has put a
                // fresh source in place, so the token is the new one.
                ok = await Wykonaj(() => klient.SzukajAsync(k, anulowanie.Token, Postep()), true);
            }
            // KRS jest oficjalnym rejestrem spółek — zanim pójdziemy po cudzych indeksach, patrzymy tam.
            if (ok) await DopytajKrs(k);
            // The VAT list is asked only when CEIDG and KRS found nothing, and only by NIP and
            // REGON values.
            if (ok && wyniki.Count == 0 && ust.WykazVat) await DopytajWykazVat(k);
            // The REGON search by name runs whatever the earlier sources found, adding only
            // companies not already listed.
            if (ok && ust.SzukajWRegon && regon.MaKlucz) await DopytajRegon(k);
            // History stores the total CEIDG reported for the criteria, or the row count when
            // CEIDG gave no total (for instance when it was skipped).
            if (ok) ust.DoHistorii(k, biezaca.Ile > 0 ? biezaca.Ile : wyniki.Count);
            // Each completed search uses up one trial search, whatever the sources returned.
            if (ok) Licencja.ZaliczWyszukanie();
            OdswiezPasekTrial();
            // Runs last, so extra pages are fetched only after the other sources had their turn.
            if (ok) await DociagnijReszte();
        }

        // Wykaz podatników VAT odpytujemy po podanych NIP-ach i REGON-ach.
        async Task DopytajWykazVat(Kryteria k)
        {
            // Looks up the given NIPs and then the given REGONs in the VAT taxpayer list and
            // appends what is found. It runs under its own fresh cancellation source, so it also
            // cancels anything started before. Errors become a status message and are never thrown
            // further.
            List<string> nipy, regony;
            k.Wartosci.TryGetValue("nip", out nipy);
            k.Wartosci.TryGetValue("regon", out regony);
            bool maNipy = nipy != null && nipy.Count > 0;
            bool maRegony = regony != null && regony.Count > 0;
            // With neither kind of number there is nothing the VAT list can be asked.
            if (!maNipy && !maRegony) return;

            if (anulowanie != null) { anulowanie.Cancel(); anulowanie.Dispose(); }
            anulowanie = new CancellationTokenSource();
            Zajety(true);
            try
            {
                var znalezione = new List<Firma>();
                if (maNipy) znalezione.AddRange(await wykaz.PoNipachAsync(nipy, anulowanie.Token, Postep()));
                if (maRegony) znalezione.AddRange(await wykaz.PoRegonachAsync(regony, anulowanie.Token, Postep()));
                // Dolacz skips entries whose keys are already in widziane, so a company found both
                // by NIP and by REGON is shown once.
                Zbior.Dolacz(wyniki, widziane, znalezione);
                OdswiezWidok();
                // The message replaces the status text, so any CEIDG summary written before it
                // disappears.
                Komunikat.Text = znalezione.Count == 0
                    ? "Nie ma tego numeru ani w CEIDG, ani w wykazie VAT."
                    : string.Format("W CEIDG nie ma tego numeru (tam są tylko jednoosobowe działalności) — {0} {1} z wykazu VAT.",
                        znalezione.Count, Odmiana(znalezione.Count));
            }
            catch (OperationCanceledException) { Komunikat.Text = "Przerwano."; }
            catch (BladApi e) { Komunikat.Text = e.Message.Split('\n')[0]; }
            catch (Exception e) { Komunikat.Text = "Wykaz VAT: " + e.Message; }
            finally { Zajety(false); }
        }

        // KRS — rejestr spółek handlowych, stowarzyszeń, fundacji. Pytamy go o każdy podany
        // numer i dorzucamy tylko firmy, których NIP-u ani REGON-u nie ma jeszcze w wynikach —
        // inaczej ta sama spółka z CEIDG i z KRS stałaby w tabeli podwójnie.
        async Task DopytajKrs(Kryteria k)
        {
            // Asks KRS for each given KRS number and appends the companies whose NIP and REGON are
            // not yet present in the results. Messages are appended to the current status, so the
            // CEIDG summary stays visible.
            List<string> numery;
            // Without a KRS criterion there is nothing to ask.
            if (!k.Wartosci.TryGetValue("krs", out numery) || numery.Count == 0) return;

            if (anulowanie != null) { anulowanie.Cancel(); anulowanie.Dispose(); }
            anulowanie = new CancellationTokenSource();
            Zajety(true);
            try
            {
                var znalezione = await krs.PoNumerachAsync(numery, anulowanie.Token, Postep());
                var zajete = new HashSet<string>();
                // Collects every non-empty NIP and REGON already shown, whatever source it came
                // from.
                foreach (var f in wyniki) { if (f.Nip != "") zajete.Add(f.Nip); if (f.Regon != "") zajete.Add(f.Regon); }
                // Removes a found company when either of its identifiers is already taken, for
                // example a company that CEIDG already returned under the same NIP.
                znalezione.RemoveAll(f => (f.Nip != "" && zajete.Contains(f.Nip)) || (f.Regon != "" && zajete.Contains(f.Regon)));
                int dodane = Zbior.Dolacz(wyniki, widziane, znalezione);
                OdswiezWidok();
                if (dodane > 0)
                {
                    // The " + " joiner is skipped when the status is empty or still shows a
                    // progress message starting with "Szukam".
                    Komunikat.Text = (Komunikat.Text.Length > 0 && !Komunikat.Text.StartsWith("Szukam") ? Komunikat.Text + " + " : "")
                        + string.Format("{0} {1} z KRS.", dodane, Odmiana(dodane));
                }
                else if (wyniki.Count == 0)
                {
                    // Shown only when KRS added nothing and no other source found anything either.
                    Komunikat.Text = "Nie ma takiego numeru KRS — ani w rejestrze przedsiębiorców, ani w rejestrze stowarzyszeń.";
                }
            }
            catch (OperationCanceledException) { Komunikat.Text = "Przerwano."; }
            catch (BladApi e) { Komunikat.Text += " KRS: " + e.Message.Split('\n')[0]; }
            catch (Exception e) { Komunikat.Text += " KRS: " + e.Message; }
            finally { Zajety(false); }
        }

        // REGON zna też stowarzyszenia, fundacje, związki i jednostki samorządowe.
        // Szukamy w nim po nazwie i dorzucamy tylko tych, których nie ma jeszcze w wynikach.
        async Task DopytajRegon(Kryteria k)
        {
            // Searches REGON by every name value in turn and appends the companies whose NIP and
            // REGON are not already in the results, using the same identifier check as DopytajKrs.
            List<string> nazwy;
            if (!k.Wartosci.TryGetValue("nazwa", out nazwy) || nazwy.Count == 0) return;

            if (anulowanie != null) { anulowanie.Cancel(); anulowanie.Dispose(); }
            anulowanie = new CancellationTokenSource();
            Zajety(true);
            try
            {
                var znalezione = new List<Firma>();
                // Names are asked one after another; a failure on any name ends the loop and drops
                // what the earlier names found.
                foreach (var nazwa in nazwy) znalezione.AddRange(await regon.SzukajNazwaAsync(nazwa, anulowanie.Token, Postep()));
                var zajete = new HashSet<string>();
                foreach (var f in wyniki) { if (f.Nip != "") zajete.Add(f.Nip); if (f.Regon != "") zajete.Add(f.Regon); }
                znalezione.RemoveAll(f => (f.Nip != "" && zajete.Contains(f.Nip)) || (f.Regon != "" && zajete.Contains(f.Regon)));
                int dodane = Zbior.Dolacz(wyniki, widziane, znalezione);
                OdswiezWidok();
                // Nothing is written when REGON added nothing, so an earlier message stays
                // unchanged.
                if (dodane > 0)
                    Komunikat.Text += string.Format(" + {0} {1} z rejestru REGON (GUS).", dodane, Odmiana(dodane));
            }
            catch (OperationCanceledException) { Komunikat.Text = "Przerwano."; }
            catch (BladApi e) { Komunikat.Text += " REGON: " + e.Message.Split('\n')[0]; }
            catch (Exception e) { Komunikat.Text += " REGON: " + e.Message; }
            finally { Zajety(false); }
        }

        // Suma kontrolna odrzuca literówki, zanim zmarnują limit zapytań.
        // Możesz świadomie szukać czegoś, co nie przejdzie sumy — pytanie zamiast blokady.
        bool SprawdzNumery(Kryteria k)
        {
            // Checks NIPs, REGONs and KRS numbers from the criteria. Each failure becomes a line
            // such as "NIP 1234567890" or "REGON_SC 123", and all lines are shown in one Yes/No
            // dialog. Returns true when everything passes or the user chose to search anyway.
            var podejrzane = new List<string>();
            foreach (var pole in new[] { "nip", "nip_sc" })
            {
                List<string> nipy;
                if (k.Wartosci.TryGetValue(pole, out nipy))
                    podejrzane.AddRange(nipy.Where(n => !Numery.NipPoprawny(n)).Select(n => pole.ToUpperInvariant() + " " + n));
            }
            foreach (var pole in new[] { "regon", "regon_sc" })
            {
                List<string> regony;
                if (k.Wartosci.TryGetValue(pole, out regony))
                    podejrzane.AddRange(regony.Where(n => !Numery.RegonPoprawny(n)).Select(n => pole.ToUpperInvariant() + " " + n));
            }
            List<string> numery;
            if (k.Wartosci.TryGetValue("krs", out numery))
                podejrzane.AddRange(numery.Where(n => KlientKrs.Normalizuj(n) == "").Select(n => "KRS " + n));
            if (podejrzane.Count == 0) return true;
            return MessageBox.Show(this,
                string.Join("\n", podejrzane) + "\n\nSuma kontrolna się nie zgadza — zwykle to literówka. Szukać mimo to?",
                "Podejrzany numer", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        /// <summary>
        /// A Progress created on the UI thread posts its reports back to that thread, so clients
        /// can report from background work and the status line is updated only on the UI thread.
        /// </summary>
        IProgress<string> Postep()
        {
            return new Progress<string>(t => Komunikat.Text = t);
        }

        // Uruchamia pobieranie. czyscWyniki=true: nowe kryteria zaczynają listę od zera; czyscWyniki=false: wyniki doklejane obok.
        async Task<bool> Wykonaj(Func<Task<Strona>> praca, bool czyscWyniki)
        {
            // Runs one CEIDG query, makes its page the current one and appends its companies,
            // clearing the list first when czyscWyniki is true. Returns true on success and false
            // after cancellation or an error, which have already been reported in the status line,
            // with API errors also shown in a dialog.
            if (anulowanie != null) { anulowanie.Cancel(); anulowanie.Dispose(); }
            anulowanie = new CancellationTokenSource();
            Zajety(true);
            try
            {
                var strona = await praca();
                // The page is stored before merging, so the next-page link and the total are there
                // for DociagnijReszte.
                biezaca = strona;
                // Clearing only after the request succeeded keeps the old results on screen when
                // the new query fails.
                if (czyscWyniki) { wyniki.Clear(); widziane.Clear(); }
                // Wpisy, które już są w wynikach, są pomijane.
                int dodane = Zbior.Dolacz(wyniki, widziane, strona.Firmy);
                OdswiezWidok();
                // A page with 25 companies of which 23 were new gives "Pobrano 25 wpisów (2
                // powtórzonych pominięto). Łącznie…" followed by the total for the criteria.
                if (strona.Puste && wyniki.Count == 0)
                    Komunikat.Text = "Brak wyników — żaden wpis w CEIDG nie spełnia tych kryteriów.";
                else
                    Komunikat.Text = string.Format("Pobrano {0} {1}{2}. Łącznie w bazie dla tych kryteriów: {3}.",
                        strona.Firmy.Count, Odmiana(strona.Firmy.Count),
                        dodane < strona.Firmy.Count ? " (" + (strona.Firmy.Count - dodane) + " powtórzonych pominięto)" : "", strona.Ile);
                return true;
            }
            catch (OperationCanceledException) { Komunikat.Text = "Przerwano."; }
            catch (BladApi e) { Komunikat.Text = e.Message.Split('\n')[0]; PokazBlad(e); }
            catch (Exception e) { Komunikat.Text = "Błąd: " + e.Message; }
            finally { Zajety(false); }
            // Reached only through one of the catch blocks.
            return false;
        }

        // Wersja próbna: pasek pod menu z liczbą pozostałych wyszukiwań i przyciskiem do wpisania kodu.
        // Przy licencji pokazuje się tylko wtedy, gdy została jej najwyżej tydzień.
        void OdswiezPasekTrial()
        {
            // Shows the bar under the menu. For a paid licence it appears only with 0 to 7 days
            // left; for a trial it shows the searches left and hides when none are left.
            DaneLicencji d = Licencja.Wczytaj();
            if (d.Typ != TypLicencji.Trial)
            {
                int dni = Licencja.DniDoKonca();
                // DniDoKonca below 0 means expired or unknown; the bar stays hidden then, since
                // activation is handled elsewhere.
                if (dni >= 0 && dni <= 7)
                {
                    PasekTrial.Visibility = Visibility.Visible;
                    TekstTrial.Text = dni == 0
                        ? "Licencja wygasa dzisiaj — przedłuż ją, żeby nie stracić dostępu."
                        : string.Format("Licencja wygasa za {0} {1} — warto przedłużyć.", dni, dni == 1 ? "dzień" : "dni");
                    TekstPrzyciskuTrial.Text = "Przedłuż licencję";
                }
                else PasekTrial.Visibility = Visibility.Collapsed;
                return;
            }
            int proby;
            string komunikat;
            // Called for the count of remaining trial searches; its result and message are not
            // used here.
            Licencja.CzyAktywna(out komunikat, out proby);
            if (proby <= 0) { PasekTrial.Visibility = Visibility.Collapsed; return; }
            PasekTrial.Visibility = Visibility.Visible;
            TekstTrial.Text = string.Format("Tryb TRIAL — pozostało {0} {1}", proby, Licencja.OdmianaWyszukan(proby));
            TekstPrzyciskuTrial.Text = "Wprowadź kod aktywacyjny";
        }

        /// <summary>
        /// Kod 0 stands for a failure without an HTTP response, titled as a connection error;
        /// otherwise the title carries the code.
        /// </summary>
        void PokazBlad(BladApi b)
        {
            MessageBox.Show(this, b.Message, "CEIDG — błąd " + (b.Kod == 0 ? "połączenia" : b.Kod.ToString()), MessageBoxButton.OK, MessageBoxImage.Warning);
        }

        /// <summary>
        /// Polish plural of "wpis": 1 gives "wpis"; a last digit of 2 to 4, outside the teens 12 to
        /// 14, gives "wpisy" (2, 23, 104); everything else gives "wpisów" (0, 5, 12, 113).
        /// </summary>
        static string Odmiana(int ile)
        {
            if (ile == 1) return "wpis";
            int jednost = ile % 10, dziesiat = ile % 100;
            if (jednost >= 2 && jednost <= 4 && (dziesiat < 12 || dziesiat > 14)) return "wpisy";
            return "wpisów";
        }

        /// <summary>
        /// Progress bar, Cancel button and busy cursor follow the same flag; each network step sets
        /// it on entry and clears it in finally.
        /// </summary>
        void Zajety(bool tak)
        {
            Pasek.Visibility = tak ? Visibility.Visible : Visibility.Collapsed;
            PrzyciskAnuluj.Visibility = tak ? Visibility.Visible : Visibility.Collapsed;
            Cursor = tak ? Cursors.AppStarting : Cursors.Arrow;
        }

        /// <summary>
        /// Only signals the token; the running step reports "Przerwano" from its own catch block.
        /// </summary>
        void Anuluj_Click(object nadawca, RoutedEventArgs e) { if (anulowanie != null) anulowanie.Cancel(); }

        /// <summary>
        /// Applies the text filter to the grid's default view, refreshes it, and updates the
        /// counter and the status summary. It must run after every change to wyniki, since a plain
        /// List does not notify the grid.
        /// </summary>
        void OdswiezWidok()
        {
            ICollectionView widok = CollectionViewSource.GetDefaultView(wyniki);
            string filtr = (FiltrWynikow.Text ?? "").Trim();
            // A null filter shows every row. Otherwise a row stays when Firma.Wszystko contains
            // the filter text in any case, using the user's culture.
            widok.Filter = filtr == "" ? (Predicate<object>)null
                : o => ((Firma)o).Wszystko().IndexOf(filtr, StringComparison.CurrentCultureIgnoreCase) >= 0;
            widok.Refresh();
            // The view is counted to tell "40 wpisów na ekranie" apart from "7 z 40 po
            // odfiltrowaniu".
            int widoczne = widok.Cast<object>().Count();
            Licznik.Text = widoczne == wyniki.Count
                ? string.Format("{0} {1} na ekranie", wyniki.Count, Odmiana(wyniki.Count))
                : string.Format("{0} z {1} po odfiltrowaniu", widoczne, wyniki.Count);
            OdswiezStatystyki();
        }

        // Zestawienie: ile firm o danym statusie jest w wynikach.
        void OdswiezStatystyki()
        {
            // Counts all results by status, not only the filtered ones, largest group first. Known
            // prefixes get Polish plural labels and anything else is lowercased with spaces, for
            // example "(aktywne: 12, wykreślone: 3)". Companies with an empty status are left out.
            if (wyniki.Count == 0) { Statystyki.Text = ""; return; }
            var grupy = wyniki.GroupBy(f => f.Status.ToUpperInvariant())
                .Select(g => new { Status = g.Key, Ile = g.Count() })
                .OrderByDescending(x => x.Ile).ToList();
            var czesci = new List<string>();
            foreach (var g in grupy)
            {
                if (g.Status.StartsWith("AKTYWNY")) czesci.Add("aktywne: " + g.Ile);
                else if (g.Status.StartsWith("ZAWIESZONY")) czesci.Add("zawieszone: " + g.Ile);
                else if (g.Status.StartsWith("WYKRESLONY")) czesci.Add("wykreślone: " + g.Ile);
                else if (g.Status.StartsWith("VAT CZYNNY")) czesci.Add("VAT czynne: " + g.Ile);
                else if (g.Status.StartsWith("VAT ZWOLNIONY")) czesci.Add("VAT zwolnione: " + g.Ile);
                else if (g.Status != "") czesci.Add(g.Status.ToLowerInvariant().Replace('_', ' ') + ": " + g.Ile);
            }
            Statystyki.Text = czesci.Count > 0 ? "(" + string.Join(", ", czesci) + ")" : "";
        }

        void OdswiezStopke()
        {
            // The footer shows which CEIDG environment and request limit are set; it is refreshed
            // after every settings save.
            EtykietaSrodowiska.Text = ust.Testowe ? "środowisko testowe" : "produkcja";
            StopkaPrawa.Text = (ust.Testowe ? "test-dane.biznes.gov.pl" : "dane.biznes.gov.pl") +
                "   •   limit " + ust.NaMinute + " zapytań/min";
        }

        /// <summary>
        /// Turns a next-page link into an absolute address. A link starting with "http" is used as
        /// is; otherwise scheme, host and port are taken from klient.Baza, its path dropped, and a
        /// leading slash added when missing, so "firmy?page=2" is joined right after the host.
        /// </summary>
        string PelnyUrl(string url)
        {
            if (url.StartsWith("http", StringComparison.OrdinalIgnoreCase)) return url;
            Uri baza = new Uri(klient.Baza);
            return baza.GetLeftPart(UriPartial.Authority) + (url.StartsWith("/") ? "" : "/") + url;
        }

        // Po cichu dociąga kolejne strony i dokleja wyniki do tabeli. Czy CEIDG ma coś więcej,
        // widzimy dopiero po pierwszym zapytaniu, więc trzeba samemu doprosić.
        async Task DociagnijReszte()
        {
            // Liczą się tylko wyniki z CEIDG — inne źródła mogły już coś dołożyć do tabeli.
            int zCeidg = wyniki.Count(f => f.Zrodlo == "CEIDG");
            // Nothing to do when CEIDG gave no next link, or when the CEIDG rows already reach the
            // reported total; rows from KRS, VAT or REGON do not count towards it.
            if (string.IsNullOrEmpty(biezaca.Next) || (biezaca.Ile > 0 && zCeidg >= biezaca.Ile)) return;
            if (anulowanie != null) { anulowanie.Cancel(); anulowanie.Dispose(); }
            anulowanie = new CancellationTokenSource();
            // Token and progress are taken once, so the whole loop uses the same cancellation
            // source.
            CancellationToken ct = anulowanie.Token;
            IProgress<string> postep = Postep();
            Zajety(true);
            // stron starts at 1 because the first page is already loaded; with MaksStronHurtem 4
            // at most three more pages come in, 100 companies at 25 per page.
            int stron = 1, powtorki = 0;
            try
            {
                for (string dalej = PelnyUrl(biezaca.Next); dalej != null && stron < ust.MaksStronHurtem; )
                {
                    stron++;
                    postep.Report("Dociągam wyniki… " + zCeidg + " z " + biezaca.Ile);
                    Strona s = await klient.StronaZUrlAsync(dalej, ct, postep);
                    // Each new page becomes the current one, so its total and next link drive the
                    // next pass and the final message.
                    biezaca = s;
                    int dodane = Zbior.Dolacz(wyniki, widziane, s.Firmy);
                    zCeidg += dodane;
                    powtorki += s.Firmy.Count - dodane; // firmy już obecne w wynikach
                    OdswiezWidok();
                    // The loop stops on an empty page, a page with nothing new (so a repeated page
                    // cannot loop forever) or once the total is reached.
                    if (s.Firmy.Count == 0 || dodane == 0 || (s.Ile > 0 && zCeidg >= s.Ile)) break;
                    dalej = string.IsNullOrEmpty(s.Next) ? null : PelnyUrl(s.Next);
                }
                // When the total is still higher than what was fetched, the message points to the
                // page limit in settings; otherwise it reports all rows and how many repeats were
                // skipped.
                Komunikat.Text = biezaca.Ile > zCeidg
                    ? string.Format("Pobrano {0} z {1} — limit stron z Ustawień; zawęż kryteria, żeby zobaczyć resztę.", zCeidg, biezaca.Ile)
                    : string.Format("Pobrano wszystkie {0} {1}{2}. Filtr przeszukuje całość.", wyniki.Count, Odmiana(wyniki.Count),
                        powtorki > 0 ? " (" + powtorki + " powtórzonych pominięto)" : "");
            }
            catch (OperationCanceledException) { Komunikat.Text = "Przerwano — pobrano " + zCeidg + " z " + biezaca.Ile + ". Filtr działa na pobranych."; }
            catch (BladApi e) { Komunikat.Text = e.Message.Split('\n')[0]; PokazBlad(e); }
            catch (Exception e) { Komunikat.Text = "Błąd: " + e.Message; }
            finally { Zajety(false); }
        }

        /// <summary>
        /// Shows the details of the selected row. Details already attached to the company are shown
        /// without a request; otherwise CEIDG is asked. Answers 204 and 404 are treated as no
        /// details rather than as an error.
        /// </summary>
        async void Szczegoly_Click(object nadawca, RoutedEventArgs e)
        {
            var wybrana = Tabela.SelectedItem as Firma;
            if (wybrana == null) { Komunikat.Text = "Zaznacz wiersz, żeby zobaczyć szczegóły."; return; }
            // Companies from other sources may already carry their details; then no request is
            // made and the source is named in the status line.
            if (wybrana.Szczegoly != null)
            {
                PokazSzczegoly(wybrana, wybrana.Szczegoly.Value);
                Komunikat.Text = "Szczegóły (" + wybrana.Zrodlo + "): " + wybrana.Nazwa;
                return;
            }
            if (anulowanie != null) { anulowanie.Cancel(); anulowanie.Dispose(); }
            anulowanie = new CancellationTokenSource();
            Zajety(true);
            try
            {
                JsonElement el = await klient.SzczegolyAsync(wybrana, anulowanie.Token, Postep());
                PokazSzczegoly(wybrana, el);
                Komunikat.Text = "Szczegóły wpisu: " + wybrana.Nazwa;
            }
            catch (OperationCanceledException) { Komunikat.Text = "Przerwano."; }
            catch (BladApi b) when (b.Kod == 204 || b.Kod == 404)
            {
                Komunikat.Text = "CEIDG nie zwrócił szczegółów tego wpisu — w tabeli są wszystkie dane, jakie oddał.";
            }
            catch (BladApi b) { Komunikat.Text = b.Message.Split('\n')[0]; PokazBlad(b); }
            catch (Exception ex) { Komunikat.Text = "Błąd: " + ex.Message; }
            finally { Zajety(false); }
        }

        /// <summary>
        /// Flattens the JSON into name/value rows for the details list and keeps the raw element
        /// for copying.
        /// </summary>
        void PokazSzczegoly(Firma f, JsonElement el)
        {
            szczegolyJson = el;
            var wiersze = new List<Para>();
            Splaszcz(el, "", wiersze);
            ListaSzczegolow.ItemsSource = wiersze;
            TytulSzczegolow.Text = f.Nazwa + "   (" + f.Zrodlo + ")";
            PanelSzczegolow.Visibility = Visibility.Visible;
        }

        /// <summary>
        /// Walks the JSON depth first and adds a row per non-empty leaf. Object members extend the
        /// path with a dot, array items with a space and a 1-based number, so the second account
        /// gives "accountNumbers 2". JSON null adds nothing, and an empty array adds one row with a
        /// dash so the field is still visible.
        /// </summary>
        static void Splaszcz(JsonElement el, string sciezka, List<Para> wynik)
        {
            switch (el.ValueKind)
            {
                case JsonValueKind.Object:
                    foreach (var p in el.EnumerateObject()) Splaszcz(p.Value, sciezka == "" ? p.Name : sciezka + "." + p.Name, wynik);
                    break;
                case JsonValueKind.Array:
                    // Pusta tablica też dostaje wiersz — z wartością „—”.
                    int n = 0;
                    foreach (var x in el.EnumerateArray()) Splaszcz(x, sciezka + " " + (++n), wynik);
                    if (n == 0) wynik.Add(new Para { Nazwa = Ladnie(sciezka), Wartosc = "—" });
                    break;
                case JsonValueKind.Null:
                    break;
                default:
                    // Numbers, booleans and strings all go through ToString; blank strings add
                    // nothing.
                    string s = el.ToString();
                    if (!string.IsNullOrWhiteSpace(s)) wynik.Add(new Para { Nazwa = Ladnie(sciezka), Wartosc = s });
                    break;
            }
        }

        /// <summary>
        /// Known JSON names with their Polish labels, matched without regard to case.
        /// </summary>
        static readonly Dictionary<string, string> NazwyPol = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "name", "Nazwa" }, { "nip", "NIP" }, { "regon", "REGON" }, { "krs", "KRS" }, { "pesel", "PESEL" },
            { "statusVat", "Status VAT" }, { "workingAddress", "Adres działalności" }, { "residenceAddress", "Adres siedziby" },
            { "registrationLegalDate", "Data rejestracji VAT" }, { "registrationDenialDate", "Data odmowy rejestracji" },
            { "registrationDenialBasis", "Podstawa odmowy rejestracji" }, { "restorationDate", "Data przywrócenia" },
            { "restorationBasis", "Podstawa przywrócenia" }, { "removalDate", "Data wykreślenia z VAT" },
            { "removalBasis", "Podstawa wykreślenia" }, { "accountNumbers", "Numer konta" },
            { "hasVirtualAccounts", "Konta wirtualne" }, { "representatives", "Reprezentant" },
            { "authorizedClerks", "Pełnomocnik" }, { "partners", "Wspólnik" }, { "firstName", "Imię" },
            { "lastName", "Nazwisko" }, { "companyName", "Nazwa" }
        };

        /// <summary>
        /// Makes a readable label from a flattened path, joining the parts with arrows. An item
        /// number is split off before the lookup and put back after, so "representatives
        /// 1.firstName" becomes "Reprezentant 1 → Imię". An unknown part is split at capitals and
        /// sentence-cased: "businessAddress" becomes "Business address".
        /// </summary>
        static string Ladnie(string sciezka)
        {
            string[] czesci = sciezka.Split('.');
            var ladne = new List<string>();
            foreach (var c in czesci)
            {
                string surowa = c, liczba = "";
                int sp = c.LastIndexOf(' ');
                // Takes off the item number only when everything after the last space is digits;
                // sp > 0 leaves a leading space alone.
                if (sp > 0 && c.Substring(sp + 1).All(char.IsDigit)) { surowa = c.Substring(0, sp); liczba = c.Substring(sp); }
                string znane;
                if (NazwyPol.TryGetValue(surowa, out znane)) { ladne.Add(znane + liczba); continue; }
                // Nieznane nazwy rozbijamy na słowa (camelCase → „camel Case”).
                surowa += liczba;
                var sb = new StringBuilder();
                foreach (char ch in surowa)
                {
                    if (char.IsUpper(ch) && sb.Length > 0) sb.Append(' ');
                    sb.Append(ch);
                }
                string wynikSlowa = sb.ToString();
                // Only the first letter stays upper case, so "NIPNumber" comes out as "N i p
                // number".
                ladne.Add(wynikSlowa.Length > 0 ? char.ToUpper(wynikSlowa[0]) + wynikSlowa.Substring(1).ToLowerInvariant() : wynikSlowa);
            }
            return string.Join(" → ", ladne);
        }

        void ZamknijSzczegoly_Click(object n, RoutedEventArgs e) { PanelSzczegolow.Visibility = Visibility.Collapsed; }

        // Kopiuje surowy JSON wpisu do schowka, żeby dało się go potem przeanalizować
        // (np. w narzędziu do formatowania JSON-a), bez odtwarzania wywołania z programu.
        void KopiujSzczegoly_Click(object n, RoutedEventArgs e)
        {
            // Nothing has been opened yet, so there is nothing to copy.
            if (szczegolyJson == null) return;
            try
            {
                Clipboard.SetText(JsonSerializer.Serialize(szczegolyJson.Value,
                    new JsonSerializerOptions { WriteIndented = true, Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping }));
                Komunikat.Text = "Szczegóły skopiowane do schowka jako JSON.";
            }
            catch (Exception ex) { Komunikat.Text = "Nie udało się skopiować: " + ex.Message; }
        }

        void Tabela_MouseDoubleClick(object n, MouseButtonEventArgs e) { Szczegoly_Click(null, null); }

        /// <summary>
        /// Value of the cell under the last right click, filled when the context menu opens and
        /// read by the copy item; "" means nothing to copy.
        /// </summary>
        string wartoscKomorki = "";

        // Przy prawym klikaniu w komórkę zapamiętujemy jej wartość i podpisujemy menu nazwą kolumny.
        void Tabela_ContextMenuOtwieranie(object nadawca, ContextMenuEventArgs e)
        {
            // The copy item starts hidden and the value empty, so a right click outside a cell
            // never copies the value of a previous cell.
            MenuKopiujKomorke.Visibility = Visibility.Collapsed;
            wartoscKomorki = "";
            DependencyObject obiekt = e.OriginalSource as DependencyObject;
            while (obiekt != null && !(obiekt is DataGridCell)) obiekt = VisualTreeHelper.GetParent(obiekt);
            DataGridCell komorka = obiekt as DataGridCell;
            Firma f = komorka == null ? null : komorka.DataContext as Firma;
            if (komorka == null || f == null || komorka.Column == null) return;
            // The property name comes from SortMemberPath or, failing that, from the path of a
            // text column's Binding.
            string pole = komorka.Column.SortMemberPath;
            if (string.IsNullOrEmpty(pole))
            {
                // Bez SortMemberPath bierzemy właściwość z Bindinga kolumny.
                var tekstowa = komorka.Column as DataGridTextColumn;
                Binding wiazanie = tekstowa == null ? null : tekstowa.Binding as Binding;
                if (wiazanie != null && wiazanie.Path != null) pole = wiazanie.Path.Path;
            }
            if (string.IsNullOrEmpty(pole)) return;
            // Only a plain Firma property name resolves here; a dotted path gives null and the
            // item stays hidden.
            PropertyInfo p = typeof(Firma).GetProperty(pole);
            if (p == null) return;
            string wartosc = (p.GetValue(f) ?? "").ToString();
            if (wartosc == "") return;
            wartoscKomorki = wartosc;
            // Values over 50 characters are cut to 50 plus an ellipsis in the menu label only; the
            // full value is copied.
            string podglad = wartosc.Length > 50 ? wartosc.Substring(0, 50) + "…" : wartosc;
            MenuKopiujKomorke.Header = "Kopiuj: " + komorka.Column.Header + " = " + podglad;
            MenuKopiujKomorke.Visibility = Visibility.Visible;
        }

        void KopiujKomorke_Click(object n, RoutedEventArgs e)
        {
            // Guards against clicking the item when no value was stored.
            if (wartoscKomorki == "") return;
            try { Clipboard.SetText(wartoscKomorki); Komunikat.Text = "Skopiowano: " + wartoscKomorki; }
            catch (Exception ex) { Komunikat.Text = "Nie udało się skopiować: " + ex.Message; }
        }

        // NIP-y z zaznaczonych wierszy, jeden pod drugim — gotowe do wklejenia w inny system.
        void KopiujNip_Click(object n, RoutedEventArgs e)
        {
            // Only selected rows with a NIP are used, one per line; when none has a NIP the
            // clipboard is left alone.
            var nipy = Tabela.SelectedItems.Cast<Firma>().Select(f => f.Nip).Where(x => x != "").ToList();
            if (nipy.Count == 0) return;
            try
            {
                Clipboard.SetText(string.Join(Environment.NewLine, nipy));
                Komunikat.Text = "Skopiowano " + nipy.Count + " NIP-ów.";
            }
            catch (Exception ex) { Komunikat.Text = "Nie udało się skopiować: " + ex.Message; }
        }

        // Zaznaczone wiersze w takiej postaci, że wklejone do Excela lądują w kolumnach.
        void KopiujWiersze_Click(object n, RoutedEventArgs e)
        {
            // Eksport.DoSchowka formats the selected rows; an empty selection copies nothing.
            var zaznaczone = Tabela.SelectedItems.Cast<Firma>().ToList();
            if (zaznaczone.Count == 0) return;
            try
            {
                Clipboard.SetText(Eksport.DoSchowka(zaznaczone));
                Komunikat.Text = "Skopiowano " + zaznaczone.Count + " " + Odmiana(zaznaczone.Count) + " (wklej do Excela).";
            }
            catch (Exception ex) { Komunikat.Text = "Nie udało się skopiować: " + ex.Message; }
        }

        // Wyszukanie wszystkich wpisów przypisanych do danego NIP-u (np. wszystkich osób powiązanych z firmą).
        void SzukajPoNip_Click(object n, RoutedEventArgs e)
        {
            // Starts a new search from an empty form with only the selected row's NIP, through the
            // same path as the Search button.
            Firma f = Tabela.SelectedItem as Firma;
            if (f == null || f.Nip == "") return;
            WypelnijZKryteriow(null);
            UstawPole("nip", f.Nip);
            Szukaj_Click(null, null);
        }

        void OtworzWPrzegladarce_Click(object n, RoutedEventArgs e)
        {
            Firma f = Tabela.SelectedItem as Firma;
            if (f == null) return;
            // Each known source opens its own public search page; an unknown source leaves url
            // empty and ends with the no-link message.
            string url = "";
            bool skopiowany = false;
            if (f.Zrodlo == "CEIDG") url = "https://aplikacja.ceidg.gov.pl/ceidg/ceidg.public.ui/search.aspx";
            else if (f.Zrodlo == "Wykaz VAT") url = "https://www.podatki.gov.pl/wykaz-podatnikow-vat-wyszukiwarka";
            else if (f.Zrodlo == "REGON") url = "https://wyszukiwarkaregon.stat.gov.pl/appBIR/index.aspx";
            // Portal Rejestrów Sądowych nie pozwala wejść na stronę gotowego wyniku w przeglądarce —
            // więc otwieramy wyszukiwarkę i od razu kładziemy numer KRS do schowka.
            else if (f.Zrodlo == "KRS")
            {
                url = "https://prs.ms.gov.pl/krs/wyszukiwanie-podmiotu";
                if (f.Krs != "")
                {
                    // A clipboard failure is swallowed and only changes the message shown after
                    // the browser opens.
                    try { Clipboard.SetText(f.Krs); skopiowany = true; } catch { }
                }
            }
            if (url != "")
            {
                try
                {
                    // UseShellExecute hands the address to the system's default browser.
                    Process.Start(new ProcessStartInfo { FileName = url, UseShellExecute = true });
                    if (f.Zrodlo == "KRS" && f.Krs != "")
                        Komunikat.Text = skopiowany
                            ? "Numer KRS " + f.Krs + " skopiowany — wklej go w wyszukiwarkę Portalu Rejestrów Sądowych."
                            : "Nie udało się skopiować numeru KRS " + f.Krs + " — wpisz go w wyszukiwarkę Portalu Rejestrów Sądowych.";
                }
                catch (Exception ex) { Komunikat.Text = "Nie udało się otworzyć przeglądarki: " + ex.Message; }
            }
            else Komunikat.Text = "Brak linku dla tego wpisu.";
        }

        // Eksport bierze to, co widzi użytkownik — po ewentualnym odfiltrowaniu wyników.
        List<Firma> WidoczneWyniki()
        {
            // Same rule as the grid filter in OdswiezWidok; both must change together, or exports,
            // statistics and reports will differ from the rows on screen.
            string filtr = (FiltrWynikow.Text ?? "").Trim();
            if (filtr == "") return wyniki.ToList();
            return wyniki.Where(f => f.Wszystko().IndexOf(filtr, StringComparison.CurrentCultureIgnoreCase) >= 0).ToList();
        }

        void EksportCsv_Click(object nadawca, RoutedEventArgs e)
        {
            // Exports only what the filter leaves; an empty set stops before the dialog opens.
            var widoczne = WidoczneWyniki();
            if (widoczne.Count == 0) { Komunikat.Text = "Nie ma czego zapisać."; return; }
            var dlg = new SaveFileDialog
            {
                Filter = "Plik CSV dla Excela (*.csv)|*.csv",
                FileName = "ceidg_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv"
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                Eksport.ZapiszCsv(dlg.FileName, widoczne);
                Komunikat.Text = "Zapisano " + widoczne.Count + " " + Odmiana(widoczne.Count) + " do " + dlg.FileName;
            }
            catch (Exception ex) { Komunikat.Text = "Nie udało się zapisać pliku: " + ex.Message; }
        }

        void EksportJson_Click(object nadawca, RoutedEventArgs e)
        {
            // Same flow as the CSV export, written through Eksport.ZapiszJson.
            var widoczne = WidoczneWyniki();
            if (widoczne.Count == 0) { Komunikat.Text = "Nie ma czego zapisać."; return; }
            var dlg = new SaveFileDialog
            {
                Filter = "Plik JSON (*.json)|*.json",
                FileName = "ceidg_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".json"
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                Eksport.ZapiszJson(dlg.FileName, widoczne);
                Komunikat.Text = "Zapisano " + widoczne.Count + " " + Odmiana(widoczne.Count) + " do " + dlg.FileName;
            }
            catch (Exception ex) { Komunikat.Text = "Nie udało się zapisać pliku: " + ex.Message; }
        }

        /// <summary>
        /// Each keystroke in the filter reapplies it to the grid.
        /// </summary>
        void FiltrWynikow_TextChanged(object n, TextChangedEventArgs e) { OdswiezWidok(); }

        void SzybkieSzukanie_KeyDown(object n, KeyEventArgs e) { if (e.Key == Key.Enter) Szukaj_Click(null, null); }

        void Wyczysc_Click(object n, RoutedEventArgs e)
        {
            // Stops any running step, but the source is not replaced here; the next step creates
            // its own.
            if (anulowanie != null) anulowanie.Cancel();
            WypelnijZKryteriow(null);
            SzybkieSzukanie.Text = "";
            FiltrWynikow.Text = "";
            wyniki.Clear();
            widziane.Clear();
            // A fresh page clears the next link and total, so DociagnijReszte has nothing to
            // continue.
            biezaca = new Strona();
            OdswiezWidok();
            PanelSzczegolow.Visibility = Visibility.Collapsed;
            Komunikat.Text = "Wyczyszczono kryteria.";
        }

        void Motyw_Click(object n, RoutedEventArgs e)
        {
            // Applied at once and saved, so the next start opens with the same theme.
            ust.Ciemny = !ust.Ciemny;
            Motyw.Zastosuj(ust.Ciemny);
            ust.Zapisz();
        }

        // F5 szuka, F4 szczegóły, F1 o programie, Ctrl+E eksport, Ctrl+P PKD, Ctrl+B zakładki, Ctrl+I import, Ctrl+R statystyki, Escape zamyka nakładki.
        void Okno_Klawisz(object n, KeyEventArgs e)
        {
            // Escape closes the first visible overlay in fixed order, activation first, and closes
            // the details panel when none is open. The Ctrl shortcuts require exactly Ctrl, so
            // Ctrl+Shift+E does nothing. Handled keys are marked so focused controls do not act on
            // them too.
            if (e.Key == Key.F5) { Szukaj_Click(null, null); e.Handled = true; }
            else if (e.Key == Key.F4) { Szczegoly_Click(null, null); e.Handled = true; }
            else if (e.Key == Key.F1) { OProgramie_Click(null, null); e.Handled = true; }
            else if (e.Key == Key.Escape)
            {
                if (NakladkaAktywacji.Visibility == Visibility.Visible) ZamknijAktywacje_Click(null, null);
                else if (NakladkaPkd.Visibility == Visibility.Visible) PkdZamknij_Click(null, null);
                else if (NakladkaSamouczka.Visibility == Visibility.Visible) SamouczekZamknij_Click(null, null);
                else if (NakladkaOProgramie.Visibility == Visibility.Visible) ZamknijOProgramie_Click(null, null);
                else if (NakladkaUstawien.Visibility == Visibility.Visible) UstawieniaAnuluj_Click(null, null);
                else if (NakladkaHistorii.Visibility == Visibility.Visible) ZamknijHistorie_Click(null, null);
                else if (NakladkaImportu.Visibility == Visibility.Visible) ZamknijImport_Click(null, null);
                else if (NakladkaPorownania.Visibility == Visibility.Visible) ZamknijPorownanie_Click(null, null);
                else if (NakladkaStatystyk.Visibility == Visibility.Visible) ZamknijStatystyki_Click(null, null);
                else if (NakladkaZakladek.Visibility == Visibility.Visible) ZamknijZakladki_Click(null, null);
                else PanelSzczegolow.Visibility = Visibility.Collapsed;
            }
            else if (e.Key == Key.E && Keyboard.Modifiers == ModifierKeys.Control) { EksportCsv_Click(null, null); e.Handled = true; }
            else if (e.Key == Key.P && Keyboard.Modifiers == ModifierKeys.Control) { Pkd_Click(null, null); e.Handled = true; }
            else if (e.Key == Key.B && Keyboard.Modifiers == ModifierKeys.Control) { Zakladki_Click(null, null); e.Handled = true; }
            else if (e.Key == Key.I && Keyboard.Modifiers == ModifierKeys.Control) { Import_Click(null, null); e.Handled = true; }
            else if (e.Key == Key.R && Keyboard.Modifiers == ModifierKeys.Control) { Statystyki_Click(null, null); e.Handled = true; }
        }

        /// <summary>
        /// Stores maximized state always, but position and size only in the Normal state, so a
        /// minimized or maximized window keeps the normal bounds saved earlier.
        /// </summary>
        void Okno_Zamykanie(object n, CancelEventArgs e)
        {
            ust.OknoMax = WindowState == WindowState.Maximized;
            if (WindowState == WindowState.Normal)
            {
                ust.OknoLewo = Left; ust.OknoGora = Top;
                ust.OknoSzerokosc = Width; ust.OknoWysokosc = Height;
            }
            ust.Zapisz();
        }

        // ---- zakładki

        void Zakladki_Click(object n, RoutedEventArgs e)
        {
            // The notes box is cleared on open, since the selection is lost when the list is
            // rebound.
            OdswiezZakladki();
            PoleNotatki.Text = "";
            NakladkaZakladek.Visibility = Visibility.Visible;
        }

        void OdswiezZakladki()
        {
            // ItemsSource=null wymusza przebudowę listy.
            ListaZakladek.ItemsSource = null;
            // Rebinding the same List is how changes show, since a plain List sends no change
            // notices.
            ListaZakladek.ItemsSource = zakladki;
        }

        void ZamknijZakladki_Click(object n, RoutedEventArgs e) { NakladkaZakladek.Visibility = Visibility.Collapsed; }

        /// <summary>
        /// OriginalSource equal to the overlay itself means the click landed on the backdrop and
        /// not on its content; the same check is used by the other overlays.
        /// </summary>
        void NakladkaZakladek_MouseDown(object n, MouseButtonEventArgs e)
        {
            if (e.OriginalSource == NakladkaZakladek) NakladkaZakladek.Visibility = Visibility.Collapsed;
        }

        void DodajZakladke_Click(object n, RoutedEventArgs e)
        {
            // Adds every selected row as a bookmark, newest first. A row whose Klucz matches an
            // existing bookmark is counted as already present and skipped. The list is saved once
            // after the loop.
            var zaznaczone = Tabela.SelectedItems.Cast<Firma>().ToList();
            if (zaznaczone.Count == 0) { Komunikat.Text = "Zaznacz najpierw wiersz w tabeli."; return; }
            int dodane = 0, juz = 0;
            foreach (var f in zaznaczone)
            {
                var nowa = Zakladka.Z(f);
                if (zakladki.Any(z => z.Klucz() == nowa.Klucz())) { juz++; continue; }
                zakladki.Insert(0, nowa);
                dodane++;
            }
            Zakladki.Zapisz(zakladki);
            Komunikat.Text = dodane == 0
                ? "Te firmy są już w zakładkach."
                : string.Format("Dodano do zakładek: {0}{1}.", dodane, juz > 0 ? " (" + juz + " już było)" : "");
        }

        void UsunZakladke_Click(object nadawca, RoutedEventArgs e)
        {
            // Each delete button carries its bookmark in Tag.
            var prz = nadawca as Button;
            if (prz == null) return;
            var z = prz.Tag as Zakladka;
            if (z == null) return;
            zakladki.Remove(z);
            Zakladki.Zapisz(zakladki);
            OdswiezZakladki();
            PoleNotatki.Text = "";
        }

        void WyczyscZakladki_Click(object n, RoutedEventArgs e)
        {
            if (zakladki.Count == 0) return;
            // Bookmarks and their notes are gone once confirmed, since the empty list is saved at
            // once.
            if (MessageBox.Show(this, "Usunąć wszystkie zakładki wraz z notatkami?", "Zakładki",
                MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
            zakladki.Clear();
            Zakladki.Zapisz(zakladki);
            OdswiezZakladki();
            PoleNotatki.Text = "";
        }

        void ListaZakladek_Wybor(object n, SelectionChangedEventArgs e)
        {
            var z = ListaZakladek.SelectedItem as Zakladka;
            PoleNotatki.Text = z == null ? "" : z.Notatka;
        }

        // Notatka jest trwale przypięta do firmy — nie przepada przy czyszczeniu wyników.
        void ZapiszNotatke_Click(object n, RoutedEventArgs e)
        {
            // Saves the note on the selected bookmark. Rebinding clears the selection, so it is
            // set again afterwards to keep the note box and the list in step.
            var z = ListaZakladek.SelectedItem as Zakladka;
            if (z == null) { Komunikat.Text = "Zaznacz zakładkę, do której ma trafić notatka."; return; }
            z.Notatka = (PoleNotatki.Text ?? "").Trim();
            Zakladki.Zapisz(zakladki);
            OdswiezZakladki();
            ListaZakladek.SelectedItem = z;
            Komunikat.Text = "Zapisano notatkę do: " + z.Nazwa;
        }

        void Zakladki_DwuKlik(object n, MouseButtonEventArgs e) { ZakladkaSzukaj_Click(null, null); }

        void ZakladkaSzukaj_Click(object n, RoutedEventArgs e)
        {
            var z = ListaZakladek.SelectedItem as Zakladka;
            if (z == null) return;
            // Searches by NIP when present, else by REGON, else by name; a bookmark with none of
            // the three does nothing.
            string pole = z.Nip != "" ? "nip" : (z.Regon != "" ? "regon" : "nazwa");
            string wartosc = z.Nip != "" ? z.Nip : (z.Regon != "" ? z.Regon : z.Nazwa);
            if (wartosc == "") return;
            WypelnijZKryteriow(null);
            UstawPole(pole, wartosc);
            NakladkaZakladek.Visibility = Visibility.Collapsed;
            Szukaj_Click(null, null);
        }

        void EksportZakladek_Click(object n, RoutedEventArgs e)
        {
            // Writes bookmarks with their notes as semicolon-separated CSV in UTF-8 with a byte
            // order mark, so Excel reads Polish letters; text fields go through Csv.
            if (zakladki.Count == 0) { Komunikat.Text = "Nie ma czego zapisać."; return; }
            var dlg = new SaveFileDialog
            {
                Filter = "Plik CSV dla Excela (*.csv)|*.csv",
                FileName = "zakladki_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".csv"
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                var sb = new StringBuilder();
                sb.AppendLine("Nazwa;Wlasciciel;NIP;REGON;Status;Miasto;Zrodlo;Notatka;Dodano");
                foreach (var z in zakladki)
                    sb.AppendLine(string.Join(";", Csv(z.Nazwa), Csv(z.Wlasciciel), Csv(z.Nip), Csv(z.Regon), Csv(z.Status),
                        Csv(z.Miasto), Csv(z.Zrodlo), Csv(z.Notatka), z.Dodano.ToString("yyyy-MM-dd HH:mm")));
                File.WriteAllText(dlg.FileName, sb.ToString(), new UTF8Encoding(true));
                Komunikat.Text = "Zapisano " + zakladki.Count + " zakładek do " + dlg.FileName;
            }
            catch (Exception ex) { Komunikat.Text = "Nie udało się zapisać pliku: " + ex.Message; }
        }

        // Pole CSV w cudzysłowie, gdy zawiera średnik, cudzysłów albo koniec wiersza.
        static string Csv(string w)
        {
            // Quotes a field only when needed, doubling inner quotes: "a;b" becomes the quoted
            // "a;b", and a value with quotes has each quote doubled inside the outer pair. Null is
            // written as empty.
            w = w ?? "";
            if (w.IndexOf(';') < 0 && w.IndexOf('"') < 0 && w.IndexOf('\n') < 0 && w.IndexOf('\r') < 0) return w;
            return "\"" + w.Replace("\"", "\"\"") + "\"";
        }

        // ---- porównanie firm

        // Dwie lub trzy zaznaczone firmy położone obok siebie, żeby różnice były widoczne.
        void Porownaj_Click(object n, RoutedEventArgs e)
        {
            // Needs two or three selected rows; Porownanie.Zbuduj makes the rows and the third
            // column shows only for three companies.
            var zaznaczone = Tabela.SelectedItems.Cast<Firma>().ToList();
            if (zaznaczone.Count < 2 || zaznaczone.Count > 3)
            {
                Komunikat.Text = "Zaznacz 2 albo 3 wiersze (Ctrl+klik), żeby je porównać.";
                return;
            }
            porownywane = zaznaczone;
            TabelaPorownania.ItemsSource = Porownanie.Zbuduj(zaznaczone);
            KolumnaPorownaniaA.Header = Naglowek(zaznaczone[0]);
            KolumnaPorownaniaB.Header = Naglowek(zaznaczone[1]);
            if (zaznaczone.Count > 2)
            {
                KolumnaPorownaniaC.Header = Naglowek(zaznaczone[2]);
                KolumnaPorownaniaC.Visibility = Visibility.Visible;
            }
            else KolumnaPorownaniaC.Visibility = Visibility.Collapsed;
            NakladkaPorownania.Visibility = Visibility.Visible;
        }

        static string Naglowek(Firma f)
        {
            // Header is the name, else the owner, else the NIP; over 34 characters it is cut to 32
            // plus an ellipsis, so a 40-character name becomes 33 characters.
            string tekst = f.Nazwa != "" ? f.Nazwa : (f.Wlasciciel != "" ? f.Wlasciciel : f.Nip);
            return tekst.Length > 34 ? tekst.Substring(0, 32) + "…" : tekst;
        }

        void ZamknijPorownanie_Click(object n, RoutedEventArgs e) { NakladkaPorownania.Visibility = Visibility.Collapsed; }

        void NakladkaPorownania_MouseDown(object n, MouseButtonEventArgs e)
        {
            if (e.OriginalSource == NakladkaPorownania) NakladkaPorownania.Visibility = Visibility.Collapsed;
        }

        void KopiujPorownanie_Click(object n, RoutedEventArgs e)
        {
            // Needs both the built rows and the companies they came from; returns when no
            // comparison has been made.
            var tabela = TabelaPorownania.ItemsSource as List<WierszPorownania>;
            if (tabela == null || porownywane == null) return;
            var sb = new StringBuilder();
            sb.Append("Pole");
            foreach (var f in porownywane) sb.Append("\t" + Naglowek(f));
            sb.AppendLine();
            foreach (var w in tabela)
            {
                // Tab-separated, so it pastes into Excel cells; column C is added only when three
                // companies are compared.
                sb.Append(w.Pole + "\t" + w.A + "\t" + w.B);
                if (porownywane.Count > 2) sb.Append("\t" + w.C);
                sb.AppendLine();
            }
            try { Clipboard.SetText(sb.ToString()); Komunikat.Text = "Skopiowano porównanie (wklej do Excela)."; }
            catch (Exception ex) { Komunikat.Text = "Nie udało się skopiować: " + ex.Message; }
        }

        // ---- statystyki

        // Zestawienie liczy się z tego, co widać po filtrze — tak jak raport i eksport.
        void Statystyki_Click(object n, RoutedEventArgs e)
        {
            // Built from the filtered rows; the summary line says when the filter left out part of
            // the results.
            var dane = WidoczneWyniki();
            if (dane.Count == 0)
            {
                Komunikat.Text = "Najpierw coś wyszukaj — statystyki liczą się z wyników.";
                return;
            }
            var sekcje = Zestawienia.Policz(dane);
            ListaStatystyk.ItemsSource = sekcje;
            PodsumowanieStatystyk.Text = string.Format("{0} {1} w zestawieniu{2}.", dane.Count, Odmiana(dane.Count),
                dane.Count < wyniki.Count ? " (po filtrze; wszystkich " + wyniki.Count + ")" : "");
            NakladkaStatystyk.Visibility = Visibility.Visible;
        }

        void ZamknijStatystyki_Click(object n, RoutedEventArgs e) { NakladkaStatystyk.Visibility = Visibility.Collapsed; }

        void NakladkaStatystyk_MouseDown(object n, MouseButtonEventArgs e)
        {
            if (e.OriginalSource == NakladkaStatystyk) NakladkaStatystyk.Visibility = Visibility.Collapsed;
        }

        void KopiujRaport_Click(object n, RoutedEventArgs e)
        {
            var dane = WidoczneWyniki();
            if (dane.Count == 0) return;
            try { Clipboard.SetText(Zestawienia.Tekst(dane)); Komunikat.Text = "Skopiowano raport do schowka."; }
            catch (Exception ex) { Komunikat.Text = "Nie udało się skopiować: " + ex.Message; }
        }

        void ZapiszRaport_Click(object n, RoutedEventArgs e)
        {
            var dane = WidoczneWyniki();
            if (dane.Count == 0) return;
            var dlg = new SaveFileDialog
            {
                Filter = "Plik tekstowy (*.txt)|*.txt",
                FileName = "raport_" + DateTime.Now.ToString("yyyyMMdd_HHmm") + ".txt"
            };
            if (dlg.ShowDialog(this) != true) return;
            try
            {
                File.WriteAllText(dlg.FileName, Zestawienia.Tekst(dane), new UTF8Encoding(true));
                Komunikat.Text = "Zapisano raport do " + dlg.FileName;
            }
            catch (Exception ex) { Komunikat.Text = "Nie udało się zapisać pliku: " + ex.Message; }
        }

        // ---- import list numerów

        // Import listy numerów NIP / REGON — cały import liczy się jako jedno wyszukanie.
        void Import_Click(object n, RoutedEventArgs e)
        {
            // Opens the import overlay and refreshes its summary for whatever text is already in
            // the box.
            NakladkaImportu.Visibility = Visibility.Visible;
            PoleImportu.Focus();
            PodsumujImport();
        }

        void ZamknijImport_Click(object n, RoutedEventArgs e) { NakladkaImportu.Visibility = Visibility.Collapsed; }

        void NakladkaImportu_MouseDown(object n, MouseButtonEventArgs e)
        {
            if (e.OriginalSource == NakladkaImportu) NakladkaImportu.Visibility = Visibility.Collapsed;
        }

        void PoleImportu_TextChanged(object n, TextChangedEventArgs e) { PodsumujImport(); }

        void PodsumujImport()
        {
            // Parsing is done again on every change; the Search button is enabled only when at
            // least one valid number is recognised.
            var w = ImportNumerow.ZTekstu(PoleImportu.Text);
            int ile = w.Nipy.Count + w.Regony.Count;
            var czesci = new List<string>();
            if (w.Nipy.Count > 0) czesci.Add(w.Nipy.Count + " NIP");
            if (w.Regony.Count > 0) czesci.Add(w.Regony.Count + " REGON");
            if (w.Powtorzone > 0) czesci.Add(w.Powtorzone + " powtórzonych pominięto");
            if (w.Odrzucone.Count > 0) czesci.Add(w.Odrzucone.Count + " odrzuconych (zła suma kontrolna)");
            PodsumowanieImportu.Text = ile == 0 && w.Odrzucone.Count == 0
                ? "Wklej numery albo wczytaj plik."
                : "Rozpoznano: " + string.Join(", ", czesci) + ".";
            // Over 25 numbers means more than one request, since ImportujNumery sends 25 at a
            // time.
            if (ile > 25) PodsumowanieImportu.Text += " Numery polecą w paczkach po 25 — to potrwa dłużej.";
            PrzyciskImportuSzukaj.IsEnabled = ile > 0;
        }

        void ImportZPliku_Click(object n, RoutedEventArgs e)
        {
            var dlg = new OpenFileDialog { Filter = "Pliki z numerami (*.csv;*.txt)|*.csv;*.txt|Wszystkie pliki (*.*)|*.*" };
            if (dlg.ShowDialog(this) != true) return;
            // Reads the file as UTF-8 into the box; the summary then recounts the numbers.
            try { PoleImportu.Text = File.ReadAllText(dlg.FileName, Encoding.UTF8); PodsumujImport(); }
            catch (Exception ex) { PodsumowanieImportu.Text = "Nie udało się wczytać pliku: " + ex.Message; }
        }

        void ImportZeSchowka_Click(object n, RoutedEventArgs e)
        {
            try
            {
                if (Clipboard.ContainsText()) { PoleImportu.Text = Clipboard.GetText(); PodsumujImport(); }
                else PodsumowanieImportu.Text = "W schowku nie ma tekstu.";
            }
            catch (Exception ex) { PodsumowanieImportu.Text = "Nie udało się odczytać schowka: " + ex.Message; }
        }

        async void ImportSzukaj_Click(object n, RoutedEventArgs e)
        {
            // Parses again, checks the licence, clears the form, filter and results, then runs the
            // batches. The import overlay closes before either the activation overlay or the
            // import run.
            var w = ImportNumerow.ZTekstu(PoleImportu.Text);
            if (w.Nipy.Count == 0 && w.Regony.Count == 0)
            {
                PodsumowanieImportu.Text = "Nie znalazłem ani jednego poprawnego numeru.";
                return;
            }
            string komunikat;
            int proby;
            if (!Licencja.CzyAktywna(out komunikat, out proby))
            {
                NakladkaImportu.Visibility = Visibility.Collapsed;
                PokazAktywacje(komunikat);
                return;
            }
            NakladkaImportu.Visibility = Visibility.Collapsed;
            WypelnijZKryteriow(null);
            FiltrWynikow.Text = "";
            wyniki.Clear();
            widziane.Clear();
            OdswiezWidok();
            await ImportujNumery(w);
        }

        // Numery lecą paczkami po 25 w jednym zapytaniu (CEIDG przyjmuje wiele wartości
        // w jednym parametrze). Firmy ze wszystkich paczek trafiają do jednej tabeli.
        async Task ImportujNumery(ImportNumerow.Wynik w)
        {
            // Sends numbers in batches of 25, NIPs first, then REGONs: 60 NIPs and 10 REGONs give
            // batches of 25, 25, 10 and 10. Each batch is one CEIDG query when a key is set, and
            // the VAT list is tried when the batch added nothing. The whole import counts as one
            // search, and a cancel ends it without counting.
            var paczki = new List<Tuple<string, List<string>>>(); // pole → numery
            foreach (var p in Paczki(w.Nipy, 25)) paczki.Add(Tuple.Create("nip", p));
            foreach (var p in Paczki(w.Regony, 25)) paczki.Add(Tuple.Create("regon", p));
            bool maKluczCeidg = !string.IsNullOrEmpty(ust.Klucz);
            int nieznalezione = 0, zrobione = 0;
            foreach (var paczka in paczki)
            {
                var k = new Kryteria();
                k.Wartosci[paczka.Item1] = paczka.Item2;
                k.Limit = 25;
                Komunikat.Text = string.Format("Import: paczka {0} z {1}…", ++zrobione, paczki.Count);
                // Row count before the batch, used to tell whether the batch found anything.
                int przed = wyniki.Count;
                if (maKluczCeidg)
                {
                    if (anulowanie != null) { anulowanie.Cancel(); anulowanie.Dispose(); }
                    anulowanie = new CancellationTokenSource();
                    Zajety(true);
                    try
                    {
                        var strona = await klient.SzukajAsync(k, anulowanie.Token, Postep());
                        Zbior.Dolacz(wyniki, widziane, strona.Firmy);
                        OdswiezWidok();
                    }
                    catch (OperationCanceledException) { Komunikat.Text = "Przerwano import."; Zajety(false); return; }
                    catch (BladApi e) { Komunikat.Text = "Import — " + e.Message.Split('\n')[0]; }
                    catch (Exception e) { Komunikat.Text = "Import — błąd: " + e.Message; }
                    finally { Zajety(false); }
                }
                // Paczkę, na którą CEIDG nic nie zwrócił, sprawdzamy jeszcze w wykazie VAT.
                if (ust.WykazVat && wyniki.Count == przed) await DopytajWykazVat(k);
                // Counted per batch: a batch that added nothing adds all its numbers to the
                // not-found count, and a batch that added even one row counts all its numbers as
                // found.
                if (wyniki.Count == przed) nieznalezione += paczka.Item2.Count;
            }
            Licencja.ZaliczWyszukanie();
            OdswiezPasekTrial();
            // Found equals all numbers sent minus the not-found count; numbers rejected by the
            // checksum are reported separately.
            int laczniePoleci = w.Nipy.Count + w.Regony.Count;
            Komunikat.Text = string.Format("Import zakończony: {0} z {1} numerów znaleziono ({2} {3} w tabeli){4}.",
                laczniePoleci - nieznalezione, laczniePoleci, wyniki.Count, Odmiana(wyniki.Count),
                w.Odrzucone.Count > 0 ? ", " + w.Odrzucone.Count + " numerów odrzucono przed wysłaniem" : "");
        }

        static IEnumerable<List<string>> Paczki(List<string> zrodlo, int ile)
        {
            // Splits into consecutive slices: 60 numbers at 25 give ranges starting at 0, 25 and
            // 50, of sizes 25, 25 and 10; an empty list gives no slices.
            for (int i = 0; i < zrodlo.Count; i += ile) yield return zrodlo.GetRange(i, Math.Min(ile, zrodlo.Count - i));
        }

        // ---- historia

        void Historia_Click(object n, RoutedEventArgs e)
        {
            // Reset ItemsSource odświeża listę (tak jak w zakładkach).
            ListaHistorii.ItemsSource = null;
            // Rebinds the saved history list so entries added since the last opening show.
            ListaHistorii.ItemsSource = ust.Historia;
            NakladkaHistorii.Visibility = Visibility.Visible;
        }

        void ZamknijHistorie_Click(object n, RoutedEventArgs e) { NakladkaHistorii.Visibility = Visibility.Collapsed; }

        void NakladkaHistorii_MouseDown(object n, MouseButtonEventArgs e)
        {
            if (e.OriginalSource == NakladkaHistorii) NakladkaHistorii.Visibility = Visibility.Collapsed;
        }

        void WyczyscHistorie_Click(object n, RoutedEventArgs e)
        {
            // History is cleared and saved at once; the list is unbound and bound again on the
            // next opening.
            ust.Historia.Clear();
            ust.Zapisz();
            ListaHistorii.ItemsSource = null;
        }

        void Historia_DwuKlik(object n, MouseButtonEventArgs e) { Historia_Wybor(null, null); }

        void Historia_Wybor(object n, RoutedEventArgs e)
        {
            // Loads the saved criteria into the form without running the search.
            var wybrany = ListaHistorii.SelectedItem as WpisHistorii;
            if (wybrany == null) return;
            WypelnijZKryteriow(wybrany.Kryteria);
            NakladkaHistorii.Visibility = Visibility.Collapsed;
            Komunikat.Text = "Wczytano kryteria z historii: " + wybrany.Opis;
        }

        void UsunZHistorii_Click(object nadawca, RoutedEventArgs e)
        {
            var prz = nadawca as Button;
            if (prz == null) return;
            var wpis = prz.Tag as WpisHistorii;
            if (wpis == null) return;
            // Ustawienia removes the entry; rebinding shows the shorter list.
            ust.UsunZHistorii(wpis);
            ListaHistorii.ItemsSource = null;
            ListaHistorii.ItemsSource = ust.Historia;
        }

        // Składa raport ze stanu działającego programu, żeby można go było wkleić w odpowiedzi
        // do wsparcia. Świadomie bez klucza API i bez tego, co użytkownik już wyszukiwał.
        string DaneTechniczne()
        {
            // Builds a plain-text report of version, runtime, OS, chosen sources and limits, and
            // the settings file path. The API key appears only as saved or missing, never its
            // value.
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            var sb = new StringBuilder();
            sb.AppendLine("CEIDG Explorer " + (v == null ? "" : v.ToString(3)));
            sb.AppendLine(".NET " + Environment.Version + ", WPF, bez pakietów z NuGeta");
            sb.AppendLine("Windows " + Environment.OSVersion.Version + " (" + (Environment.Is64BitProcess ? "64-bit" : "32-bit") + ")");
            sb.AppendLine("Środowisko CEIDG: " + (ust.Testowe ? "testowe" : "produkcyjne"));
            sb.AppendLine("Wykaz VAT: " + (ust.WykazVat ? "odpytywany" : "wyłączony"));
            sb.AppendLine("REGON: " + (ust.SzukajWRegon ? (regon.MaKlucz ? "odpytywany (klucz zapisany)" : "włączony, ale brak klucza") : "wyłączony"));
            sb.AppendLine("Hamulec zapytań: " + ust.NaMinute + "/min");
            sb.AppendLine("Maks. dociąganych stron API (po 25): " + ust.MaksStronHurtem);
            sb.AppendLine("Klucz API: " + (string.IsNullOrEmpty(ust.Klucz) ? "nie wpisany" : "zapisany (DPAPI)"));
            sb.AppendLine("Plik ustawień: " + Ustawienia.SciezkaPliku);
            return sb.ToString();
        }

        void OProgramie_Click(object n, RoutedEventArgs e)
        {
            // Version shown with three parts; when the assembly has none, a fixed fallback is
            // used.
            Version v = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
            OProgramieWersja.Text = "wersja " + (v == null ? "1.0.0" : v.ToString(3))
                + "  ·  .NET " + Environment.Version.ToString(2) + " / WPF"
                + "  ·  " + (ust.Testowe ? "środowisko testowe" : "środowisko produkcyjne");
            OProgramieSciezka.Text = Ustawienia.SciezkaPliku;
            OProgramieTechnika.Text =
                "Aplikacja okienkowa WPF na .NET 6, bez ani jednego pakietu z NuGeta — "
                + "klient HTTP, rozbiór JSON-a i szyfrowanie klucza pochodzą z biblioteki standardowej, więc "
                + "projekt buduje się też na maszynie odciętej od internetu. Zapytania lecą asynchronicznie "
                + "i można je przerwać przyciskiem Anuluj. Kolorystykę przełącza podmiana pędzli w zasobach, "
                + "bez przeładowania okna. Poprawność sprawdza bateria testów odpytująca żywe API "
                + "(katalog testy) oraz skrypt sterujący oknem przez UI Automation (narzedzia).";
            OProgramieAutor.Text = Sprzedawca.Opis();
            NakladkaOProgramie.Visibility = Visibility.Visible;
        }

        // ---- PKD

        // Słownik kodów PKD 2007 — pusty filtr pokazuje całą klasyfikację.
        void Pkd_Click(object n, RoutedEventArgs e)
        {
            // Opens the PKD dictionary. An empty search box is filled with the first code from the
            // PKD criterion, so the list starts at what is already chosen.
            NakladkaPkd.Visibility = Visibility.Visible;
            if (PolePkd.Text == "")
            {
                // Startujemy od tego, co już siedzi w kryteriach — to sensowniejsze niż zawsze pusto.
                string zKryteriow = (TekstPola("pkd") ?? "").Split(',')[0].Trim();
                if (zKryteriow != "") PolePkd.Text = zKryteriow;
            }
            OdswiezPkd();
            PolePkd.Focus();
            PolePkd.SelectAll();
        }

        void PolePkd_TextChanged(object n, TextChangedEventArgs e)
        {
            PodpowiedzPkd.Visibility = PolePkd.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
            OdswiezPkd();
        }

        void OdswiezPkd()
        {
            string szukane = (PolePkd.Text ?? "").Trim();
            // This local wyniki holds PKD codes and hides the search results field of the same
            // name within the method.
            List<KodPkd> wyniki = szukane == "" ? Pkd.Wszystkie.ToList() : Pkd.Szukaj(szukane);
            TabelaPkd.ItemsSource = wyniki;
            LicznikPkd.Text = szukane == ""
                ? string.Format("Cała klasyfikacja: {0} podklas PKD 2007", wyniki.Count)
                : string.Format("Znaleziono {0} {1}", wyniki.Count, OdmianaKodu(wyniki.Count));
            // Selecting the first row gives Enter and the copy buttons a target without a click.
            if (wyniki.Count > 0) TabelaPkd.SelectedIndex = 0;
        }

        static string OdmianaKodu(int ile)
        {
            if (ile == 1) return "kod";
            int jednost = ile % 10, dziesiat = ile % 100;
            return (jednost >= 2 && jednost <= 4 && (dziesiat < 12 || dziesiat > 14)) ? "kody" : "kodów";
        }

        // Strzałka w dół schodzi do tabeli, Enter w polu wyszukiwania wstawia kod i odpala zapytanie.
        void PolePkd_KeyDown(object n, KeyEventArgs e)
        {
            // Enter inserts the selected codes and searches at once; Down moves the focus into the
            // table and selects the first row when nothing is selected.
            if (e.Key == Key.Enter)
            {
                PkdWstawISzukaj_Click(null, null);
                e.Handled = true;
            }
            else if (e.Key == Key.Down && TabelaPkd.Items.Count > 0)
            {
                TabelaPkd.Focus();
                if (TabelaPkd.SelectedIndex < 0) TabelaPkd.SelectedIndex = 0;
                e.Handled = true;
            }
        }

        void TabelaPkd_DwaKlikniecia(object n, MouseButtonEventArgs e)
        {
            // A double click only acts when it leaves a code selected.
            if (TabelaPkd.SelectedItem is KodPkd) PkdWstawISzukaj_Click(null, null);
        }

        // Zaznaczone kody; gdy lista zaznaczeń jest pusta, bierzemy bieżący wiersz.
        List<KodPkd> ZaznaczonePkd()
        {
            // Falls back to SelectedItem when SelectedItems is empty, so the current row still
            // counts.
            var wybrane = TabelaPkd.SelectedItems.Cast<KodPkd>().ToList();
            if (wybrane.Count == 0 && TabelaPkd.SelectedItem is KodPkd) wybrane.Add((KodPkd)TabelaPkd.SelectedItem);
            return wybrane;
        }

        void PkdKopiujKod_Click(object n, RoutedEventArgs e)
        {
            var wybrane = ZaznaczonePkd();
            if (wybrane.Count == 0) { LicznikPkd.Text = "Zaznacz najpierw kod."; return; }
            try
            {
                // Codes joined with ", ", the form the PKD field accepts.
                Clipboard.SetText(string.Join(", ", wybrane.Select(k => k.Kod)));
                LicznikPkd.Text = "Skopiowano " + wybrane.Count + " " + OdmianaKodu(wybrane.Count) + " do schowka.";
            }
            catch (Exception ex) { LicznikPkd.Text = "Nie udało się skopiować: " + ex.Message; }
        }

        void PkdKopiujCalosc_Click(object n, RoutedEventArgs e)
        {
            var wybrane = ZaznaczonePkd();
            if (wybrane.Count == 0) { LicznikPkd.Text = "Zaznacz najpierw kod."; return; }
            try
            {
                // Każdy kod w osobnym wierszu, z opisem po „ — ”.
                Clipboard.SetText(string.Join(Environment.NewLine, wybrane.Select(k => k.Kod + " — " + k.Nazwa)));
                LicznikPkd.Text = "Skopiowano " + wybrane.Count + " " + OdmianaKodu(wybrane.Count) + " z opisem.";
            }
            catch (Exception ex) { LicznikPkd.Text = "Nie udało się skopiować: " + ex.Message; }
        }

        /// <summary>
        /// Replaces the whole PKD criterion with the selected codes in their undotted form; returns
        /// false and leaves the criterion alone when nothing is selected.
        /// </summary>
        bool WstawPkdDoKryteriow()
        {
            var wybrane = ZaznaczonePkd();
            if (wybrane.Count == 0) { LicznikPkd.Text = "Zaznacz najpierw kod."; return false; }
            // W CEIDG kod PKD wpisuje się bez kropek („6201Z”), więc to właśnie z takiej postaci ciągniemy.
            UstawPole("pkd", string.Join(", ", wybrane.Select(k => k.KodBezKropek)));
            return true;
        }

        void PkdWstaw_Click(object n, RoutedEventArgs e)
        {
            if (!WstawPkdDoKryteriow()) return;
            NakladkaPkd.Visibility = Visibility.Collapsed;
            Komunikat.Text = "Wstawiono kod PKD do kryteriów.";
        }

        void PkdWstawISzukaj_Click(object n, RoutedEventArgs e)
        {
            if (!WstawPkdDoKryteriow()) return;
            NakladkaPkd.Visibility = Visibility.Collapsed;
            Szukaj_Click(null, null);
        }

        void PkdZamknij_Click(object n, RoutedEventArgs e) { NakladkaPkd.Visibility = Visibility.Collapsed; }

        void NakladkaPkd_MouseDown(object n, MouseButtonEventArgs e)
        {
            if (e.OriginalSource == NakladkaPkd) NakladkaPkd.Visibility = Visibility.Collapsed;
        }

        void Samouczek_Click(object n, RoutedEventArgs e) { NakladkaSamouczka.Visibility = Visibility.Visible; }

        void SamouczekZamknij_Click(object n, RoutedEventArgs e)
        {
            NakladkaSamouczka.Visibility = Visibility.Collapsed;
            // The tutorial is marked seen only once; on that first close settings open by
            // themselves when no CEIDG key is saved.
            if (!ust.SamouczekWidziany)
            {
                ust.SamouczekWidziany = true;
                ust.Zapisz();
                if (string.IsNullOrWhiteSpace(ust.Klucz))
                    Ustawienia_Click(null, null);
            }
        }

        void SamouczekUstawienia_Click(object n, RoutedEventArgs e)
        {
            NakladkaSamouczka.Visibility = Visibility.Collapsed;
            // Marks the tutorial seen and saves before opening settings.
            if (!ust.SamouczekWidziany) { ust.SamouczekWidziany = true; ust.Zapisz(); }
            Ustawienia_Click(null, null);
        }

        void ZamknijOProgramie_Click(object n, RoutedEventArgs e) { NakladkaOProgramie.Visibility = Visibility.Collapsed; }

        void NakladkaOProgramie_MouseDown(object n, MouseButtonEventArgs e)
        {
            if (e.OriginalSource == NakladkaOProgramie) NakladkaOProgramie.Visibility = Visibility.Collapsed;
        }

        void OProgramieSamouczek_Click(object n, RoutedEventArgs e)
        {
            NakladkaOProgramie.Visibility = Visibility.Collapsed;
            Samouczek_Click(null, null);
        }

        void OProgramieKopiuj_Click(object n, RoutedEventArgs e)
        {
            try { Clipboard.SetText(DaneTechniczne()); Komunikat.Text = "Skopiowano dane techniczne do schowka."; }
            catch (Exception ex) { Komunikat.Text = "Nie udało się skopiować: " + ex.Message; }
        }

        // ----- Ustawienia

        void Ustawienia_Click(object n, RoutedEventArgs e)
        {
            // Loads current settings into the overlay. The key goes into both the hidden and the
            // plain box and the overlay starts with it hidden, so switching to plain shows the
            // same text.
            PoleKlucza.Password = ust.Klucz;
            PoleKluczaJawne.Text = ust.Klucz;
            PokazKlucz.IsChecked = false;
            PoleNaMinute.Text = ust.NaMinute.ToString();
            PoleMaksStron.Text = ust.MaksStronHurtem.ToString();
            PoleTestowe.IsChecked = ust.Testowe;
            PoleWykazVat.IsChecked = ust.WykazVat;
            PoleSzukajWRegon.IsChecked = ust.SzukajWRegon;
            OdswiezOpisLicencji();
            PoleKluczaRegon.Password = ust.KluczRegon;
            PoleCiemny.IsChecked = ust.Ciemny;
            WynikTestu.Text = "";
            NakladkaUstawien.Visibility = Visibility.Visible;
            PoleKlucza.Focus();
        }

        void PokazKlucz_Zmiana(object n, RoutedEventArgs e)
        {
            // Copies the key from the visible box to the one being shown, so edits made in either
            // box are kept when switching.
            bool jawnie = PokazKlucz.IsChecked == true;
            if (jawnie) PoleKluczaJawne.Text = PoleKlucza.Password; else PoleKlucza.Password = PoleKluczaJawne.Text;
            PoleKluczaJawne.Visibility = jawnie ? Visibility.Visible : Visibility.Collapsed;
            PoleKlucza.Visibility = jawnie ? Visibility.Collapsed : Visibility.Visible;
        }

        /// <summary>
        /// Reads the key from whichever box is visible, trimmed.
        /// </summary>
        string KluczZFormularza() { return (PokazKlucz.IsChecked == true ? PoleKluczaJawne.Text : (PoleKlucza.Password ?? "")).Trim(); }

        void UstawieniaAnuluj_Click(object n, RoutedEventArgs e) { NakladkaUstawien.Visibility = Visibility.Collapsed; }

        void UstawieniaZapisz_Click(object n, RoutedEventArgs e)
        {
            // The key is taken as it is, even empty. Numbers outside 1 to 600 requests a minute or
            // 1 to 500 pages, or not numbers at all, keep the old values without a message.
            ust.Klucz = KluczZFormularza();
            int tmp;
            if (int.TryParse(PoleNaMinute.Text, out tmp) && tmp > 0 && tmp <= 600) ust.NaMinute = tmp;
            if (int.TryParse(PoleMaksStron.Text, out tmp) && tmp > 0 && tmp <= 500) ust.MaksStronHurtem = tmp;
            ust.Testowe = PoleTestowe.IsChecked == true;
            ust.WykazVat = PoleWykazVat.IsChecked == true;
            ust.SzukajWRegon = PoleSzukajWRegon.IsChecked == true;
            ust.KluczRegon = (PoleKluczaRegon.Password ?? "").Trim();
            ust.Ciemny = PoleCiemny.IsChecked == true;
            ust.Zapisz();
            // The new values are pushed into the live clients and the theme and footer updated, so
            // they apply at once.
            klient.Token = ust.Klucz;
            klient.Testowe = ust.Testowe;
            klient.NaMinute = ust.NaMinute;
            regon.Klucz = ust.KluczRegon;
            Motyw.Zastosuj(ust.Ciemny);
            OdswiezStopke();
            NakladkaUstawien.Visibility = Visibility.Collapsed;
            Komunikat.Text = "Zapisano ustawienia.";
        }

        // Sprawdzenie klucza: jedno tanie zapytanie do CEIDG + jedno do BIR-a, bez zapisywania.
        async void SprawdzKlucz_Click(object nadawca, RoutedEventArgs e)
        {
            // Tests the form values on a new client with NaMinute 0, so nothing is saved and the
            // live client is untouched. The REGON key is tried only after the CEIDG test
            // succeeded.
            var probny = new KlientCeidg { Token = KluczZFormularza(), Testowe = PoleTestowe.IsChecked == true, NaMinute = 0 };
            WynikTestu.Text = "Sprawdzam…";
            WynikTestu.SetResourceReference(TextBlock.ForegroundProperty, "TekstSlaby");
            try
            {
                // A one-row query for a common city; an empty page still counts as success when
                // the server accepted the key.
                Strona s = await probny.StronaZUrlAsync(probny.Baza + "/firmy?limit=1&miasto=Warszawa", CancellationToken.None, null);
                WynikTestu.Text = "Połączenie działa. Klucz przyjęty przez " + (probny.Testowe ? "środowisko testowe" : "produkcję")
                    + (s.Puste ? " (zapytanie próbne nie zwróciło danych, ale autoryzacja przeszła)." : ".");
                WynikTestu.SetResourceReference(TextBlock.ForegroundProperty, "Sukces");
                string kluczRegon = (PoleKluczaRegon.Password ?? "").Trim();
                if (kluczRegon != "")
                {
                    try
                    {
                        // A REGON failure is appended to the CEIDG success message instead of
                        // replacing it.
                        await new KlientRegon { Klucz = kluczRegon }.SprawdzAsync(CancellationToken.None);
                        WynikTestu.Text += " Klucz REGON przyjęty przez GUS.";
                    }
                    catch (BladApi e2) { WynikTestu.Text += " REGON: " + e2.Message; }
                    catch (Exception e2) { WynikTestu.Text += " REGON: " + e2.Message; }
                }
            }
            catch (BladApi b)
            {
                WynikTestu.Text = b.Message;
                WynikTestu.SetResourceReference(TextBlock.ForegroundProperty, "Blad");
            }
            catch (Exception ex)
            {
                WynikTestu.Text = "Błąd: " + ex.Message;
                WynikTestu.SetResourceReference(TextBlock.ForegroundProperty, "Blad");
            }
        }

        // ----- licencja

        void OdswiezOpisLicencji()
        {
            // Describes the licence in settings: remaining trial searches, or licence type with
            // its expiry date and days left.
            var d = Licencja.Wczytaj();
            int proby;
            string komunikat;
            bool aktywna = Licencja.CzyAktywna(out komunikat, out proby);
            if (d.Typ == TypLicencji.Trial)
            {
                OpisLicencji.Text = aktywna
                    ? string.Format("Wersja próbna — pozostało {0} z {1} {2}.", proby, Licencja.ProbyTrial, Licencja.OdmianaWyszukan(proby))
                    : "Wersja próbna wyczerpana — program nie wyszuka już nic bez kodu.";
                OpisLicencjiKod.Text = "Kod aktywacyjny nie został jeszcze wprowadzony.";
                return;
            }
            string okres = d.Typ == TypLicencji.Rok ? "roczna" : "miesięczna";
            // Days are rounded up, so 2.3 days left shows as 3; a negative value is shown as 0
            // while the licence is still active.
            int dni = (int)Math.Ceiling((d.DataWygasniecia - DateTime.Now).TotalDays);
            OpisLicencji.Text = aktywna
                ? string.Format("Licencja {0} — ważna do {1:dd.MM.yyyy} (pozostało {2} dni).", okres, d.DataWygasniecia, Math.Max(0, dni))
                : string.Format("Licencja {0} wygasła {1:dd.MM.yyyy}.", okres, d.DataWygasniecia);
            OpisLicencjiKod.Text = "Obecny kod: " + d.Kod;
        }

        void UstawieniaZmienKod_Click(object n, RoutedEventArgs e)
        {
            var d = Licencja.Wczytaj();
            // A trial asks for a code; a paid licence shows its expiry and says the new period is
            // added to the days left.
            PokazAktywacje(d.Typ == TypLicencji.Trial
                ? "Wpisz kod aktywacyjny, aby odblokować pełną wersję."
                : string.Format("Obecna licencja jest ważna do {0:dd.MM.yyyy}. Nowy kod nie kasuje pozostałych dni — dopisze swój okres do nich.", d.DataWygasniecia));
        }

        /// <summary>
        /// Fills and shows the activation overlay and clears its input and result from an earlier
        /// attempt.
        /// </summary>
        void PokazAktywacje(string komunikat)
        {
            KomunikatAktywacji.Text = komunikat;
            PoleKodAktywacyjny.Text = "";
            WynikAktywacji.Text = "";
            KontaktAktywacji.Text = "Kod kupisz na https://www.sklep-programu.example   ·   pomoc: pomoc@sklep-programu.example, tel. +48 500 000 000";
            NakladkaAktywacji.Visibility = Visibility.Visible;
        }

        void Aktywuj_Click(object n, RoutedEventArgs e)
        {
            // Empty input is refused before Licencja.Aktywuj is called.
            string kod = PoleKodAktywacyjny.Text.Trim();
            if (string.IsNullOrWhiteSpace(kod))
            {
                WynikAktywacji.Text = "Wpisz kod aktywacyjny.";
                WynikAktywacji.Foreground = new SolidColorBrush(Colors.Red);
                return;
            }
            string komunikat;
            if (Licencja.Aktywuj(kod, out komunikat))
            {
                var d = Licencja.Wczytaj();
                WynikAktywacji.Text = string.Format("Licencja aktywowana — ważna do {0:dd.MM.yyyy}.", d.DataWygasniecia);
                WynikAktywacji.Foreground = new SolidColorBrush(Colors.Green);
                PasekTrial.Visibility = Visibility.Collapsed;
                Komunikat.Text = string.Format("Licencja {0} aktywna do {1:dd.MM.yyyy}.",
                    d.Typ == TypLicencji.Rok ? "roczna" : "miesięczna", d.DataWygasniecia);
                // The licence description is refreshed only when settings are open, since it is
                // shown nowhere else.
                if (NakladkaUstawien.Visibility == Visibility.Visible) OdswiezOpisLicencji();
                // The success message stays for 1.5 seconds before the overlay closes; the timer
                // stops itself after one tick.
                var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1.5) };
                timer.Tick += (s, ev) => { timer.Stop(); NakladkaAktywacji.Visibility = Visibility.Collapsed; };
                timer.Start();
                return;
            }
            WynikAktywacji.Text = komunikat;
            WynikAktywacji.Foreground = new SolidColorBrush(Colors.Red);
        }

        void ZamknijAktywacje_Click(object n, RoutedEventArgs e)
        {
            string komunikat;
            int proby;
            // Closing without an active licence asks whether to shut the application, and a No
            // leaves the overlay open.
            if (!Licencja.CzyAktywna(out komunikat, out proby))
            {
                if (MessageBox.Show(this, "Bez aktywnej licencji program się zamknie. Zamknąć?", "Brak licencji",
                    MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes)
                    Application.Current.Shutdown();
            }
            else NakladkaAktywacji.Visibility = Visibility.Collapsed;
        }

        void KupLicencje_Click(object n, RoutedEventArgs e)
        {
            // A failure to start the browser is ignored.
            try { Process.Start(new ProcessStartInfo { FileName = Sprzedawca.AdresZakupu, UseShellExecute = true }); }
            catch { }
        }

        void PrzyciskTrial_Click(object n, RoutedEventArgs e)
        {
            PokazAktywacje("Wprowadź kod aktywacyjny, aby przedłużyć licencję.");
        }

        void NakladkaAktywacji_MouseDown(object n, MouseButtonEventArgs e)
        {
            string komunikat;
            int proby;
            // A backdrop click closes the overlay only with an active licence, so it cannot be
            // used to get past activation.
            if (e.OriginalSource == NakladkaAktywacji && Licencja.CzyAktywna(out komunikat, out proby))
                NakladkaAktywacji.Visibility = Visibility.Collapsed;
        }
    }
}
