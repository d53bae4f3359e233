/*
 * Drives a WPF panel that collects the settings for a bulk text change of one KPiR field and hands
 * them to its owner as a ParametryZmianOpisu object. The Pole property selects the field, and
 * Loaded uses it to relabel the options and rebuild the token buttons. The condition combo's Tag
 * picks one condition panel through paneleWarunkow, and the operation combo's Tag shows the search
 * box or disables the value editors. Dictionaries are loaded from the Helper provider only when a
 * category panel or dictionary mode needs them. The run button raises Uruchom; the owner then
 * calls ZbudujParametry to validate and read the form, and OpisParametrow to describe it.
 */
using QuabeLia;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace NexoRachmistrzOpisyKPiR
{
    /// <summary>
    /// Panel edycji masowej zmiany tekstu dowolnego pola (opis KPiR / uwagi KPiR). Samodzielnie
    /// buduje parametry, wyszukuje w słownikach i waliduje dane — do głównego okna oddaje gotowy
    /// obiekt <see cref="QuabeLia.ParametryZmianOpisu"/> przez metodę <see cref="ZbudujParametry"/>.
    /// </summary>
    public partial class PanelZmianyTekstu : UserControl
    {
        /// <summary>
        /// Defaults to Opis, so a panel whose Pole is never set behaves as the description editor.
        /// </summary>
        public static readonly DependencyProperty PoleProperty = DependencyProperty.Register(
            nameof(Pole), typeof(EPoleTekstoweKPiR), typeof(PanelZmianyTekstu),
            new PropertyMetadata(EPoleTekstoweKPiR.Opis));

        /// <summary>
        /// The metadata has no change callback, so setting Pole after Loaded does not relabel the
        /// options. Only the step-3 label follows it, on the next operation change.
        /// </summary>
        public EPoleTekstoweKPiR Pole
        {
            get => (EPoleTekstoweKPiR)GetValue(PoleProperty);
            set => SetValue(PoleProperty, value);
        }

        /// <summary>Dostawca helpera nexo — provider, nie gotowy obiekt.</summary>
        public Func<RachmistrzHelper> Helper { get; set; }

        /// <summary>Panele formatek parametru warunku (tryb „ustaw gdy obecna wartość..."), po jednej per wariant.</summary>
        private readonly Dictionary<string, FrameworkElement> paneleWarunkow;

        public PanelZmianyTekstu()
        {
            InitializeComponent();
            // Several condition tags share panelWarunekTekst, so one free-text box serves all of
            // them. A tag missing from this map gets no panel and no condition value.
            paneleWarunkow = new Dictionary<string, FrameworkElement>
            {
                ["UstawGdyWartosc"] = panelWarunekTekst,
                ["UstawGdyPodmiotNip"] = panelWarunekTekst,
                ["UstawGdyPodmiotNazwa"] = panelWarunekTekst,
                ["UstawGdyPodmiotSymbol"] = panelWarunekTekst,
                ["UstawGdyPodmiotGrupa"] = panelWarunekTekst,
                ["UstawGdyPodmiotCecha"] = panelWarunekTekst,
                ["UstawGdyPozycjaSymbol"] = panelWarunekTekst,
                ["UstawGdyPozycjaNazwa"] = panelWarunekTekst,
                ["UstawGdyPozycjaGrupa"] = panelWarunekTekst,
                ["UstawGdyPozycjaCecha"] = panelWarunekTekst,
                ["UstawGdyKategoriaDokumentu"] = panelWarunekKatDokumentu,
                ["UstawGdyKategorieKsiegowa"] = panelWarunekKatKsiegowa,
                ["UstawGdyPodmiotId"] = panelWarunekPodmiot,
                ["UstawGdyPozycjaId"] = panelWarunekAsortyment
            };
            // Called here so the panels match the initial combo selections even before Loaded
            // runs.
            AktualizujWidocznoscPaneli();
        }

        // ---------- Inicjalizacja ----------

        /// <summary>Znaczniki wstawiane do pola tekstowego niezależnie od wybranego pola.</summary>
        private static readonly String[] ZnacznikiWspolne = { "[PodmiotNazwa]", "[PodmiotNip]", "[NumerDokumentu]", "[PozycjeDokumentu]", "[UwagiDokumentu]" };

        /// <summary>Ustawia etykiety/wybory zależne od wybranego pola.</summary>
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Every label below is chosen from this flag, so any Pole value other than Opis is
            // treated like the remarks field.
            bool jestOpis = Pole == EPoleTekstoweKPiR.Opis;
            String pole = jestOpis ? "opis" : "uwagi";
            String polu = jestOpis ? "opisie" : "uwagach";
            lblNaglowek.Text = $"Zaznacz wpisy w tabeli powyżej, aby masowo zmienić ich {pole}";
            cbiGdyWartosc.Content = jestOpis ? "Gdy obecny opis jest równy..." : "Gdy obecne uwagi są równe...";
            cbiUstaw.Content = jestOpis ? "Ustaw nowy opis" : "Ustaw nowe uwagi";
            cbiDopiszPo.Content = jestOpis ? "Dopisz po obecnym opisie" : "Dopisz po obecnych uwagach";
            cbiDopiszPrzed.Content = jestOpis ? "Dopisz przed obecnym opisem" : "Dopisz przed obecnymi uwagami";
            cbiZamien.Content = $"Zamień tekst w {polu}";
            // PobierzZUwag ma sens tylko dla pola opisu (źródło: uwagi wpisu)
            cbiPobierzZUwag.Visibility = jestOpis ? Visibility.Visible : Visibility.Collapsed;
            lblNowaWartosc.Text = jestOpis ? "3. Nowy opis / tekst" : "3. Nowe uwagi / tekst";
            btnUruchom.Content = jestOpis ? "Uruchom masową zmianę opisów" : "Uruchom masową zmianę uwag";

            // znaczniki: uniwersalne + bieżące pole (bez podwójnego [OpisKPiR]/[UwagiKPiR])
            panelZnaczniki.Children.Clear();
            // Clearing first keeps a repeated Loaded event from adding the buttons a second time.
            foreach (var z in ZnacznikiWspolne)
                DodajPrzyciskZnacznika(z);
            // Only the other field's token is added, so the edited field has no token that would
            // insert its own value.
            DodajPrzyciskZnacznika(jestOpis ? "[UwagiKPiR]" : "[OpisKPiR]");
            // Re-applied because the step-3 label depends on Pole, which may have been set after
            // the constructor ran.
            AktualizujWidocznoscPaneli();
        }

        private void DodajPrzyciskZnacznika(String znacznik)
        {
            var btn = new Button
            {
                Content = znacznik,
                Margin = new Thickness(2, 0, 2, 0),
                Padding = new Thickness(4, 1, 4, 1),
                FontSize = 10,
                Background = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                Foreground = new SolidColorBrush(Color.FromRgb(51, 65, 85)),
                BorderThickness = new Thickness(0),
                Cursor = Cursors.Hand,
                ToolTip = "Wstawia znacznik w miejscu kursora; przy zmianie zostanie zastąpiony daną wpisu"
            };
            // The lambda captures this button's token string, so each button inserts its own text.
            btn.Click += (s, e) => WstawZnacznik(znacznik);
            panelZnaczniki.Children.Add(btn);
        }

        private void WstawZnacznik(String znacznik)
        {
            // SelectionStart is the caret position. When text is selected, the token goes in
            // before the selection, which is kept rather than replaced.
            int pozycja = tbNowyTekst.SelectionStart;
            tbNowyTekst.Text = tbNowyTekst.Text.Insert(pozycja, znacznik);
            // Moves the caret to just after the token. Example: text "abc" with the caret at 1 and
            // token "[X]" becomes "a[X]bc", with the caret at 4.
            tbNowyTekst.SelectionStart = pozycja + znacznik.Length;
            tbNowyTekst.Focus();
        }

        // ---------- Panele i widoczność ----------

        private void cbWarunek_SelectionChanged(object sender, SelectionChangedEventArgs e) => AktualizujWidocznoscPaneli();
        private void cbOperacja_SelectionChanged(object sender, SelectionChangedEventArgs e) => AktualizujWidocznoscPaneli();

        /// <summary>
        /// The null-conditional chain yields null when the combo does not exist yet or nothing is
        /// selected. Enum.TryParse in ZbudujParametry then fails on that null.
        /// </summary>
        private String WarunekTag => (cbWarunek?.SelectedItem as ComboBoxItem)?.Tag?.ToString();
        private String OperacjaTag => (cbOperacja?.SelectedItem as ComboBoxItem)?.Tag?.ToString();

        /// <summary>
        /// A null tag is mapped to "" because Dictionary.TryGetValue throws on a null key. Unmapped
        /// tags yield null, which hides every condition panel.
        /// </summary>
        private FrameworkElement AktywnyPanelWarunku =>
            paneleWarunkow != null && paneleWarunkow.TryGetValue(WarunekTag ?? "", out var p) ? p : null;

        private void AktualizujWidocznoscPaneli()
        {
            // Guards calls that arrive before the constructor has built the map or before the
            // named elements exist.
            if (paneleWarunkow == null || panelSzukany == null) return;
            var aktywny = AktywnyPanelWarunku;
            // Distinct is needed because panelWarunekTekst appears under many keys.
            foreach (var panel in paneleWarunkow.Values.Distinct())
                panel.Visibility = panel == aktywny ? Visibility.Visible : Visibility.Collapsed;
            // Category dictionaries are fetched only when a category condition is shown.
            // LadujSlowniki skips combos that already have items.
            if (aktywny == panelWarunekKatDokumentu || aktywny == panelWarunekKatKsiegowa)
                LadujSlowniki();
            AktualizujWidocznoscOperacji();
        }

        private void AktualizujWidocznoscOperacji()
        {
            // Tags are compared with enum member names, so the XAML Tag values must spell the
            // EParametryZmianOpisuOperacja names exactly.
            bool jestZamien = OperacjaTag == nameof(EParametryZmianOpisuOperacja.Zamien);
            bool jestZUwag = OperacjaTag == nameof(EParametryZmianOpisuOperacja.PobierzZUwag);
            panelSzukany.Visibility = jestZamien ? Visibility.Visible : Visibility.Collapsed;
            // For Zamien the text box holds the replacement, and for PobierzZUwag the value comes
            // from the remarks. Otherwise the label follows Pole, as in Loaded.
            lblNowaWartosc.Text = jestZamien ? "3. Nowy tekst (zamiennik)" :
                jestZUwag ? "3. Nowy opis (pobierany z uwag wpisu)" :
                (Pole == EPoleTekstoweKPiR.Opis ? "3. Nowy opis / tekst" : "3. Nowe uwagi / tekst");
            // „Pobierz z uwag" nie używa ustawianej wartości ani wstawianych znaczników
            tbNowyTekst.IsEnabled = !jestZUwag;
            cbNowyTekstSlownik.IsEnabled = !jestZUwag;
            chbUzyjSlownika.IsEnabled = !jestZUwag;
            panelZnaczniki.IsEnabled = !jestZUwag;
        }

        /// <summary>
        /// The provider is invoked on every check, so a helper that appears later is picked up. A
        /// null Helper property also counts as not ready.
        /// </summary>
        private bool SferaGotowa(bool pokazKomunikat)
        {
            if (Helper?.Invoke() != null) return true;
            if (pokazKomunikat)
                MessageBox.Show("Sfera nexo nie jest uruchomiona.", "Brak Sfery", MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        // ---------- Słowniki (pobierane leniwie, raz) ----------

        private void LadujSlowniki()
        {
            // Uses the silent check, so switching to a category condition without a helper leaves
            // the combos empty and shows no warning.
            if (!SferaGotowa(false)) return;
            try
            {
                var helper = Helper();
                // Each combo is filled only while its ItemsSource is null, so each list is fetched
                // once. If one call throws, the combos after it stay empty until the next attempt.
                if (cbWarunekKategoriaDokumentu.ItemsSource == null)
                    cbWarunekKategoriaDokumentu.ItemsSource = helper.PobierzKategorieDokumentow();
                if (cbWarunekKategoriaKsiegowa.ItemsSource == null)
                    cbWarunekKategoriaKsiegowa.ItemsSource = helper.PobierzKategorieKsiegowe();
                // The dictionary picker for the new text is filled with the same accounting
                // categories as the condition combo.
                if (cbNowyTekstSlownik.ItemsSource == null)
                    cbNowyTekstSlownik.ItemsSource = helper.PobierzKategorieKsiegowe();
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Błąd podczas pobierania słowników z nexo:\n\n{OpisWyjatku.Pelny(ex)}", "Błąd", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private void chbUzyjSlownika_Changed(object sender, RoutedEventArgs e)
        {
            // The handler can fire while XAML is being loaded, before these elements exist.
            if (tbNowyTekst == null || cbNowyTekstSlownik == null) return;
            if (chbUzyjSlownika.IsChecked == true)
            {
                // Without a helper the checkbox is reverted and the method returns before the text
                // box is hidden.
                if (!SferaGotowa(true))
                {
                    chbUzyjSlownika.IsChecked = false;
                    return;
                }
                LadujSlowniki();
                // ZbudujParametry always reads tbNowyTekst. The combo only copies its choice into
                // it, so hiding the box keeps the chosen value.
                tbNowyTekst.Visibility = Visibility.Collapsed;
                cbNowyTekstSlownik.Visibility = Visibility.Visible;
            }
            else
            {
                tbNowyTekst.Visibility = Visibility.Visible;
                cbNowyTekstSlownik.Visibility = Visibility.Collapsed;
            }
        }

        private void cbNowyTekstSlownik_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Copies the chosen entry's Nazwa into the text box. A null selection or one of
            // another type leaves the text unchanged.
            if (cbNowyTekstSlownik.SelectedItem is DbRetUni slownik)
                tbNowyTekst.Text = slownik.Nazwa;
        }

        // ---------- Wyszukiwanie podmiotu / asortymentu (w wątku w tle) ----------

        private async void btnWarunekPodmiotSzukaj_Click(object sender, RoutedEventArgs e)
            => await SzukajAsync(tbWarunekPodmiotSzukaj, btnWarunekPodmiotSzukaj, cbWarunekPodmiot, "podmiot", f => Helper().SzukajPodmiotySlownik(f));

        /// <summary>
        /// Enter runs the same search as the button. Marking the key handled stops it from being
        /// processed further.
        /// </summary>
        private async void tbWarunekPodmiotSzukaj_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            await SzukajAsync(tbWarunekPodmiotSzukaj, btnWarunekPodmiotSzukaj, cbWarunekPodmiot, "podmiot", f => Helper().SzukajPodmiotySlownik(f));
        }

        private async void btnWarunekAsortymentSzukaj_Click(object sender, RoutedEventArgs e)
            => await SzukajAsync(tbWarunekAsortymentSzukaj, btnWarunekAsortymentSzukaj, cbWarunekAsortyment, "asortyment", f => Helper().SzukajAsortymentSlownik(f));

        private async void tbWarunekAsortymentSzukaj_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key != Key.Enter) return;
            e.Handled = true;
            await SzukajAsync(tbWarunekAsortymentSzukaj, btnWarunekAsortymentSzukaj, cbWarunekAsortyment, "asortyment", f => Helper().SzukajAsortymentSlownik(f));
        }

        /// <summary>
        /// Shared by both searches. It validates the phrase, disables the controls, runs the lookup
        /// on a thread-pool thread and fills the combo back on the UI thread after the await.
        /// </summary>
        private async System.Threading.Tasks.Task SzukajAsync(TextBox pole, Button przycisk, ComboBox wyniki, String co,
            Func<String, List<DbRetUni>> szukaj)
        {
            if (!SferaGotowa(true)) return;
            // The trimmed phrase is both searched for and shown in messages. A blank phrase stops
            // before any lookup.
            String fraza = pole.Text.Trim();
            if (String.IsNullOrWhiteSpace(fraza))
            {
                MessageBox.Show($"Wpisz frazę wyszukiwania ({co}).", "Brak frazy", MessageBoxButton.OK, MessageBoxImage.Information);
                return;
            }
            przycisk.IsEnabled = false;
            wyniki.IsEnabled = false;
            // Clearing the old results means an empty or failed search leaves no stale selection
            // for WczytajId to read.
            wyniki.ItemsSource = null;
            try
            {
                // The lambda captures the trimmed phrase rather than the text box, so typing
                // during the search does not change it. The provider lambdas call Helper() inside
                // szukaj, so the provider also runs on the background thread.
                var znalezione = await System.Threading.Tasks.Task.Run(() => szukaj(fraza));
                wyniki.ItemsSource = znalezione;
                if (znalezione.Count > 0)
                {
                    wyniki.IsEnabled = true;
                    // Preselecting the first match lets a single-result search feed
                    // ZbudujParametry without another click.
                    wyniki.SelectedIndex = 0;
                    wyniki.IsDropDownOpen = true; // od razu rozwiń listę wyników
                }
                else
                {
                    MessageBox.Show($"Nie znaleziono: {co} pasujący do frazy „{fraza}”.", "Brak wyników", MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Błąd podczas wyszukiwania ({co}):\n\n{OpisWyjatku.Pelny(ex)}", "Błąd", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            finally
            {
                // Only the button is re-enabled here. The result combo was enabled only if matches
                // were found.
                przycisk.IsEnabled = true;
            }
        }

        // ---------- Gotowość obiektu parametrów ----------

        /// <summary>Uruchamia masową zmianę tekstu — właściciel zdarzenia czyta parametry przez <see cref="ZbudujParametry"/>.</summary>
        private void btnUruchom_Click(object sender, RoutedEventArgs e) => Uruchom?.Invoke(this, e);

        /// <summary>Zgłoszony, gdy użytkownik zażąda masowej zmiany — właściciel wykonuje ją przez <see cref="ZbudujParametry"/>.</summary>
        public event RoutedEventHandler Uruchom;
        public Button PrzyciskUruchom => btnUruchom;

        /// <summary>
        /// Buduje parametry masowej zmiany z aktualnych formatek. Gdy parametry nie są poprawne,
        /// zwraca <c>null</c> i w <paramref name="blad"/> komunikat dla użytkownika;
        /// pusty <paramref name="blad"/> to decyzja potwierdzona już w panelu (np. puste pole).
        /// </summary>
        public ParametryZmianOpisu ZbudujParametry(out String blad)
        {
            // Both tags must parse as enum names. A condition that parses but has no map entry
            // gets no panel, so no condition value is read for it.
            if (!Enum.TryParse(WarunekTag, out EParametryZmianOpisuWarunek warunek) ||
                !Enum.TryParse(OperacjaTag, out EParametryZmianOpisuOperacja operacja))
            {
                blad = "Wybierz warunek i operację.";
                return null;
            }
            // Both text boxes are copied even when hidden, so SzukanyTekst is filled for every
            // operation, not only Zamien.
            var p = new ParametryZmianOpisu
            {
                Warunek = warunek,
                Operacja = operacja,
                UstawWartosc = tbNowyTekst.Text,
                SzukanyTekst = tbSzukany.Text
            };
            // The ?? chain stops at the first failure. A condition error is therefore reported
            // before the operation checks, and the empty-text confirmation is asked only when the
            // condition is valid.
            blad = WczytajWartoscWarunku(p) ?? SprawdzOperacje(p);
            return blad == null ? p : null;
        }

        private String WczytajWartoscWarunku(ParametryZmianOpisu p)
        {
            var panel = AktywnyPanelWarunku;
            if (panel == panelWarunekTekst)
            {
                p.GdyWartosc = tbWarunekTekst.Text;
                // Only UstawGdyPozycjaGrupa accepts a blank value, which is passed on as typed.
                // Every other text condition rejects whitespace.
                bool dozwolonaPusta = p.Warunek == EParametryZmianOpisuWarunek.UstawGdyPozycjaGrupa;
                return String.IsNullOrWhiteSpace(p.GdyWartosc) && !dozwolonaPusta ? "Wpisz wartość warunku." : null;
            }
            if (panel == panelWarunekKatKsiegowa)
            {
                // Accounting categories are keyed by Guid and go to GdyWartoscGuid, while the
                // other pickers use int ids in GdyWartoscId. A value of the wrong type counts as
                // no selection.
                if (cbWarunekKategoriaKsiegowa.SelectedValue is not Guid id) return "Wybierz kategorię księgową.";
                p.GdyWartoscGuid = id;
                return null;
            }
            if (panel == panelWarunekKatDokumentu)
                return WczytajId(cbWarunekKategoriaDokumentu, p, "Wybierz kategorię dokumentu.");
            if (panel == panelWarunekPodmiot)
                return WczytajId(cbWarunekPodmiot, p, "Wyszukaj i wybierz podmiot.");
            if (panel == panelWarunekAsortyment)
                return WczytajId(cbWarunekAsortyment, p, "Wyszukaj i wybierz asortyment.");
            // A condition without a panel needs no value and passes.
            return null;
        }

        /// <summary>
        /// The pattern fails for null, so an empty or unfilled combo returns the given message.
        /// Example: a SelectedValue of 42 sets GdyWartoscId to 42 and returns null.
        /// </summary>
        private static String WczytajId(ComboBox combo, ParametryZmianOpisu p, String bladBrakuWyboru)
        {
            if (combo.SelectedValue is not int id) return bladBrakuWyboru;
            p.GdyWartoscId = id;
            return null;
        }

        private String SprawdzOperacje(ParametryZmianOpisu p)
        {
            // Uses IsNullOrEmpty, so a whitespace-only search text is accepted here, unlike the
            // blank check for UstawWartosc below.
            if (p.Operacja == EParametryZmianOpisuOperacja.Zamien && String.IsNullOrEmpty(p.SzukanyTekst))
                return "Wpisz szukany tekst, który ma zostać zastąpiony.";
            // Only UstawWartosc asks for confirmation. Blank text for the other operations passes
            // silently, and answering No yields an empty string that makes ZbudujParametry return
            // null.
            if (p.Operacja == EParametryZmianOpisuOperacja.UstawWartosc && String.IsNullOrWhiteSpace(p.UstawWartosc) &&
                MessageBox.Show("Nowy tekst jest pusty — pole zostanie wyczyszczone we wszystkich zaznaczonych wpisach. Czy na pewno?",
                    "Pusty tekst", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                return ""; // puste = anulowano, bez komunikatu
            return null;
        }

        /// <summary>Opis parametrów masowej zmiany — do nagłówka okna postępu.</summary>
        public String OpisParametrow()
        {
            // Uses the visible Content of the selected items, so the description follows the
            // field-specific labels set in Loaded.
            String warunek = (cbWarunek.SelectedItem as ComboBoxItem)?.Content?.ToString();
            String operacja = (cbOperacja.SelectedItem as ComboBoxItem)?.Content?.ToString();
            String wartoscWarunku = WartoscWarunkuDoOpisu();
            // Example: condition "Gdy obecny opis jest równy..." with value abc and operation
            // "Ustaw nowy opis" gives: warunek: Gdy obecny opis jest równy... „abc”; operacja:
            // Ustaw nowy opis. The new text is appended afterwards.
            String opis = $"warunek: {warunek}{(wartoscWarunku is null ? "" : $" „{wartoscWarunku}”")}; operacja: {operacja}";
            if (OperacjaTag == nameof(EParametryZmianOpisuOperacja.Zamien))
                opis += $"; szukany: „{tbSzukany.Text}”";
            // The new text is left out for PobierzZUwag, whose value comes from the entry's
            // remarks.
            if (OperacjaTag != nameof(EParametryZmianOpisuOperacja.PobierzZUwag))
                opis += $"; nowy tekst: „{tbNowyTekst.Text}”";
            return opis;
        }

        /// <summary>Nazwa wartości wybranego warunku (do opisu parametrów).</summary>
        private String WartoscWarunkuDoOpisu()
        {
            var panel = AktywnyPanelWarunku;
            // A null here drops the quoted value from the description.
            if (panel == null) return null;
            if (panel == panelWarunekTekst) return tbWarunekTekst.Text;
            if (panel == panelWarunekKatDokumentu) return (cbWarunekKategoriaDokumentu.SelectedItem as DbRetUni)?.Nazwa;
            if (panel == panelWarunekKatKsiegowa) return (cbWarunekKategoriaKsiegowa.SelectedItem as DbRetUni)?.Nazwa;
            if (panel == panelWarunekPodmiot) return (cbWarunekPodmiot.SelectedItem as DbRetUni)?.Nazwa;
            // The fall-through covers panelWarunekAsortyment, the only map value not tested above.
            return (cbWarunekAsortyment.SelectedItem as DbRetUni)?.Nazwa;
        }
    }
}
