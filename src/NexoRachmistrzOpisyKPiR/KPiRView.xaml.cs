/*
 * Loads book entries from the Rachmistrz helper on a background task, filters them in memory, and
 * shows them in a grid with a footer of per-column sums. It also runs bulk text and amount changes
 * on the rows whose checkbox is set. A fetch fills wszystkieWpisy, and FiltrujIOdswiezGrid then
 * narrows that list into the grid source and rebuilds the sums and footer. Bulk operations take
 * the checked rows from the displayed list, ask for confirmation, and run a delegate in the
 * background while a DispatcherTimer drains a queue of results into the on-screen journal.
 * pobierzCts and zmianaCts serve as busy flags that keep a fetch and an operation from running
 * together. ladowanieUI blocks saving and filtering until UserControl_Loaded has read the stored
 * settings.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using QuabeLia;

namespace NexoRachmistrzOpisyKPiR
{
    public partial class KPiRView : UserControl
    {
        // ─── Helpery ─────────────────────────────────────────────────────────
        private RachmistrzHelper Rachmistrz =>
            UstawieniaGlobalne.NexoUruchomione ? UstawieniaGlobalne.NexoHelper?.Rachmistrz : null;

        /// <summary>
        /// Falls back to an empty string when no database name is known; the value appears in the
        /// header text, the confirmation dialog and the audit log line.
        /// </summary>
        private string NazwaPodmiotu => DanePolaczeniaZeStartu.Baza ?? "";
        /// <summary>
        /// Empty when the active profile has no licence NIP; the same value is passed to the
        /// licence re-check before an operation.
        /// </summary>
        private string NipLicencji => UIManager.Ustawienia.Aktywny.Licencja_NIP ?? "";

        // ─── Stan danych ─────────────────────────────────────────────────────
        private List<WpisKPiR> wszystkieWpisy = new List<WpisKPiR>();
        /// <summary>
        /// Stays true until the first Loaded has read the settings. While it is true, the save and
        /// filter methods return early, so the selection-changed events raised while settings are
        /// applied neither overwrite the stored values nor filter an empty list.
        /// </summary>
        private bool ladowanieUI = true;
        /// <summary>
        /// File log that gets full exception text and every per-entry result; lbLogi is only the
        /// shorter on-screen journal.
        /// </summary>
        private readonly PlikLog log = new PlikLog(UstawieniaGlobalne.SciezkaLogow, "operacje");

        /// <summary>
        /// Non-null only while a fetch runs, so it doubles as the busy flag read by TrwaPraca,
        /// UruchomOperacjeAsync and the fetch button itself.
        /// </summary>
        private CancellationTokenSource pobierzCts;
        /// <summary>
        /// When appending a batch would push the journal above this count, the whole ListBox is
        /// cleared first rather than trimmed from the top.
        /// </summary>
        private const int LimitPozycjiDziennika = 2000;
        /// <summary>
        /// Non-null only while a bulk operation runs; AnulujJesliTrwa and btnPobierz_Click test it
        /// to turn clicks into cancellation or to refuse a fetch.
        /// </summary>
        private CancellationTokenSource zmianaCts;
        /// <summary>
        /// Tick interval of the timer that repaints progress during an operation: 250 ms gives at
        /// most four redraws a second, however fast the background reports.
        /// </summary>
        private static readonly TimeSpan OkresOdswiezaniaPostepu = TimeSpan.FromMilliseconds(250);

        /// <summary>Sumy pól wpisów (już po filtracji) — wyświetlane w stopce listy.</summary>
        private readonly Dictionary<int, decimal> sumyPol = new Dictionary<int, decimal>();

        // ─── Konstruktor ─────────────────────────────────────────────────────
        public KPiRView()
        {
            // Must run before the assignments below, because the named XAML elements are only
            // created here.
            InitializeComponent();

            // Passed as lambdas so the panels read Rachmistrz each time they need it and see a
            // Sfera that was started or stopped after construction.
            panelOpisy.Helper = () => Rachmistrz;
            panelUwagi.Helper = () => Rachmistrz;

            // Kolumny źródłowe / docelowe przenoszenia kwoty (numer pola KPiR + nazwa)
            cbPoleKwota.ItemsSource = PolaKwotowe;
            // All three combos share one list of PoleKwotowe instances, so SelectedItem can be
            // compared by Numer across them.
            cbPoleZ.ItemsSource = PolaKwotowe;
            cbPoleDo.ItemsSource = PolaKwotowe;
            // Index 0 is column 9, so the single-amount tool starts on a revenue column.
            cbPoleKwota.SelectedIndex = 0;
            // Index 2 is column 12 and index 3 is column 13, so the default source and target are
            // both cost columns and pass the same-kind check in btnPrzeniesKwote_Click.
            cbPoleZ.SelectedIndex = 2;
            cbPoleDo.SelectedIndex = 3;
        }

        /// <summary>Kolumny KPiR wartościowe (Pole9–Pole15) udostępniane w narzędziach zmiany kwot.</summary>
        private static readonly List<PoleKwotowe> PolaKwotowe = new List<PoleKwotowe>
        {
            new PoleKwotowe { Numer = 9, Nazwa = "Sprzedaż towarów i usług (9)" },
            new PoleKwotowe { Numer = 10, Nazwa = "Pozostałe przychody (10)" },
            new PoleKwotowe { Numer = 12, Nazwa = "Zakup towarów (12)" },
            new PoleKwotowe { Numer = 13, Nazwa = "Koszty uboczne zakupu (13)" },
            new PoleKwotowe { Numer = 14, Nazwa = "Wynagrodzenia (14)" },
            new PoleKwotowe { Numer = 15, Nazwa = "Pozostałe wydatki (15)" }
        };

        /// <summary>
        /// Row type for the amount combos: Numer is the column number handed to Rachmistrz,
        /// Przychod splits columns into the revenue and cost groups, and ToString supplies the text
        /// the combo shows.
        /// </summary>
        private class PoleKwotowe
        {
            public int Numer { get; set; }
            public string Nazwa { get; set; }
            /// <summary>
            /// Only 9 and 10 count as revenue; for example 12 gives false, so an amount change on
            /// column 12 requires only cost entries to be checked.
            /// </summary>
            public bool Przychod => Numer == 9 || Numer == 10;
            public override string ToString() => Nazwa;
        }

        // ─── Zdarzenia UI ────────────────────────────────────────────────────
        private void UserControl_Loaded(object sender, RoutedEventArgs e)
        {
            // Loaded can fire again when the control is re-attached to the visual tree, so
            // settings are read only on the first pass.
            if (!ladowanieUI) return;
            WczytajUstawienia();
            ladowanieUI = false;
            // Called after ladowanieUI is cleared so the header and licence texts reflect the
            // current Sfera state.
            OdswiezStanSfery();
        }

        private void borderOperacje_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // jednorazowo: utrwal pierwszą zmierzoną wysokość panelu operacji
            if (e.NewSize.Height <= 0) return;
            // Unsubscribing first makes this run once; fixing Height then stops the panel from
            // resizing with its contents later. A zero height from an uncollapsed first layout is
            // skipped so it never gets locked in.
            borderOperacje.SizeChanged -= borderOperacje_SizeChanged;
            borderOperacje.Height = e.NewSize.Height;
        }
        /// <summary>Czy moduł ma aktywne zadanie (lista / operacja kwotowa).</summary>
        public bool TrwaPraca => pobierzCts != null || zmianaCts != null;

        /// <summary>Anuluje aktywne zadanie przy zamknięciu okna.</summary>
        public void AnulujPrace()
        {
            // Cancel only requests a stop; the running fetch or operation still finishes its own
            // finally block, which disposes and clears the token source.
            pobierzCts?.Cancel();
            zmianaCts?.Cancel();
        }

        /// <summary>
        /// Czyści wyniki w module — wywołuje główne okno po wylogowaniu lub przełączeniu profilu
        /// (wpisy należą do poprzedniej bazy).
        /// </summary>
        public void WyczyscListe()
        {
            // Replaces the reference rather than clearing, so entries of the previous database can
            // be released once the grid gets a new source.
            wszystkieWpisy = new List<WpisKPiR>();
            // Rebinding the grid empties it and resets the sums, footer and row counters.
            if (!ladowanieUI) FiltrujIOdswiezGrid();
            lbLogi.Items.Clear();
            OdswiezStanSfery();
            // Fire-and-forget is acceptable because ZwolnijPamiecAsync catches and logs its own
            // exceptions inside the background task.
            if (!ladowanieUI) _ = ZwolnijPamiecAsync("po zmianie profilu");
        }

        /// <summary>
        /// Odświeża komunikat o zgodności profilu z zalogowaną sferą. Wywoływane przez główne okno
        /// m.in. po uruchomieniu Sfery.
        /// </summary>
        public void OdswiezStanSfery()
        {
            // Returns without effect when the banner element is not available yet.
            if (borderBrakSfery == null) return;
            // Rachmistrz is null both when Nexo is not running and when it has no helper, and
            // either case shows the missing-Sfera banner.
            bool sfera = Rachmistrz != null;
            borderBrakSfery.Visibility = sfera ? Visibility.Collapsed : Visibility.Visible;
            txtPodmiot.Text = sfera
                ? $"Podmiot: {NazwaPodmiotu} (operator {DanePolaczeniaZeStartu.LoginNexo})"
                : "Podmiot: (Sfera nieuruchomiona)";
            // In demo mode the licence line turns to the error colour and shows the demo limit;
            // otherwise it shows the licensed NIP in the success colour.
            txtLicencja.Text = UstawieniaGlobalne.Demo
                ? $"Licencja: DEMO (operacje do {UstawieniaGlobalne.LimitWpisowDemo} wpisów)"
                : $"Licencja: aktywna (NIP {NipLicencji})";
            txtLicencja.Foreground = UstawieniaGlobalne.Demo
                ? UstawieniaGlobalne.KolorBledu
                : UstawieniaGlobalne.KolorSukces;
        }

        /// <summary>
        /// Wczytuje zapisane wybory użytkownika — zakres dat, rodzaj wpisów oraz widoczność
        /// i kolejność kolumn. Wywoływane raz, w <see cref="UserControl_Loaded"/>.
        /// Błąd trafia do dziennika modułu, bez okna komunikatu.
        /// </summary>
        private void WczytajUstawienia()
        {
            // An exception at any step skips the steps after it, so a failed date read also leaves
            // the column layout unrestored; the error goes only to lbLogi.
            try
            {
                var u = UIManager.Ustawienia;

                // Without saved dates the range defaults to January 1 of the current year through
                // today.
                dpDataOd.SelectedDate = u.KpiR_DataOd ?? new DateTime(DateTime.Today.Year, 1, 1);
                dpDataDo.SelectedDate = u.KpiR_DataDo ?? DateTime.Today;

                // Selects the item whose Tag equals the saved text; if none matches, the selection
                // set in XAML stays.
                foreach (ComboBoxItem item in cbFiltrTyp.Items)
                    if (item.Tag?.ToString() == u.KpiR_TypWpisu) item.IsSelected = true;

                // Columns are restored before the menu is built, so each menu checkbox starts with
                // the restored visibility.
                PrzywrocUstawieniaKolumn();
                InicjalizujMenuKolumn();
            }
            catch (Exception ex)
            {
                DodajLog("Błąd podczas wczytywania ustawień modułu: " + ex.Message, blad: true);
            }
        }

        /// <summary>
        /// Zapisuje ustawienia modułu w pamięci.
        /// </summary>
        public void ZapiszUstawienia()
        {
            // Writes only to the in-memory settings object; ZapiszUstawieniaNaDysk is the path
            // that also persists them.
            if (ladowanieUI) return; // nie nadpisuj ustawień, zanim zostaną wczytane
            var u = UIManager.Ustawienia;
            u.KpiR_DataOd = dpDataOd.SelectedDate;
            u.KpiR_DataDo = dpDataDo.SelectedDate;
            // Falls back to "Wszystkie" when nothing is selected, which matches the default branch
            // of RodzajeZFiltra.
            u.KpiR_TypWpisu = (cbFiltrTyp.SelectedItem as ComboBoxItem)?.Tag?.ToString() ?? "Wszystkie";
            ZapiszUstawieniaKolumn();
        }

        /// <summary>
        /// Zapisuje bieżący stan UI po zmianie wyboru — daty, filtra typu wpisu albo ułożenia kolumn.
        /// </summary>
        private void ZapiszUstawieniaNaDysk()
        {
            if (ladowanieUI) return;
            try
            {
                ZapiszUstawienia();
                // Persisting failures are logged as warnings and swallowed, so a date pick or
                // column change never raises from a UI event.
                UIManager.Zapisz();
            }
            catch (Exception ex)
            {
                log.Loguj("Nie udało się zapisać ustawień modułu KPiR: " + ex.Message, ERodzajInfo.Ostrzezenie);
            }
        }

        /// <summary>
        /// A date change is only saved; the new range takes effect on the next fetch.
        /// </summary>
        private void dpData_SelectedDateChanged(object sender, SelectionChangedEventArgs e) => ZapiszUstawieniaNaDysk();

        private void cbFiltrTyp_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The save comes first, so the stored type filter matches the one just applied.
            ZapiszUstawieniaNaDysk();
            // Re-filtering only narrows the fetched list, so switching to a wider type cannot show
            // entries that the previous fetch excluded.
            FiltrujIOdswiezGrid();

            // That is why a hint to fetch again is appended whenever entries are already loaded.
            if (!ladowanieUI && wszystkieWpisy.Count > 0)
                txtStatus.Text += " Zmieniono rodzaj wpisu — kliknij „Pobierz wpisy z KPiR”, aby odświeżyć listę z bazy.";
        }

        private void btnKatalogLogow_Click(object sender, RoutedEventArgs e) => UstawieniaGlobalne.OtworzKatalogLogow();

        // ─── Sfera ───────────────────────────────────────────────────────────
        private bool SferaGotowa()
        {
            // Checked on every action, because Sfera can be stopped or started while the view is
            // open.
            if (Rachmistrz == null)
            {
                MessageBox.Show(
                    "Sfera nexo nie jest uruchomiona.\n\n" +
                    "Przejdź do zakładki URUCHOM, wybierz profil (podmiot klienta) i operatora, " +
                    "a następnie kliknij „Uruchom Sferę”.",
                    "Brak Sfery", MessageBoxButton.OK, MessageBoxImage.Warning);
                return false;
            }
            return true;
        }

        // ─── Pobieranie wpisów ───────────────────────────────────────────────
        private void tbPodmiot_KeyDown(object sender, KeyEventArgs e)
        {
            // Enter in the contractor box acts like a fetch click; if a fetch is already running,
            // it cancels it.
            if (e.Key == Key.Enter) btnPobierz_Click(btnPobierz, null);
        }

        private async void btnPobierz_Click(object sender, RoutedEventArgs e)
        {
            // A second click during a fetch cancels it; the button stays disabled until the
            // finally block in PobierzWpisyAsync re-enables it, so repeated clicks cannot pile up.
            if (pobierzCts != null) { pobierzCts.Cancel(); btnPobierz.IsEnabled = false; DodajLog("Anulowanie pobierania wpisów..."); return; }
            // No fetch while a bulk operation runs, because the operation works on the displayed
            // entry list.
            if (!SferaGotowa() || zmianaCts != null) return;

            await PobierzWpisyAsync();
        }

        /// <summary>
        /// Pobiera wpisy KPiR wg bieżących parametrów filtru i przerzuca je do listy.
        /// Przed pobraniem i po nim zwalnia pamięć, żeby poprzednia i nowa lista nie zajmowały jej naraz.
        /// </summary>
        private async Task PobierzWpisyAsync()
        {
            // UI values are read here on the UI thread, before any work moves to the background.
            var dataOd = dpDataOd.SelectedDate; var dataDo = dpDataDo.SelectedDate;
            var rodzaje = RodzajeZFiltra();

            // Set before the first await, so TrwaPraca and the other handlers see the fetch as
            // busy at once.
            pobierzCts = new CancellationTokenSource();
            var token = pobierzCts.Token;
            UstawStanOperacji(trwa: true, przycisk: btnPobierz, tekstAnuluj: "Anuluj pobieranie");

            // Clears the old list and collects memory before the new one is loaded, so both are
            // not held together.
            await PrzygotujPobranieAsync();

            // Captured locally so the finally block clears the callback on the same helper, even
            // if Rachmistrz changes during the fetch.
            var helper = Rachmistrz;
            // The helper reports progress from its worker thread; BeginInvoke queues the UI update
            // without blocking that thread.
            helper.OnPostepPrac = (idx, total) => Dispatcher.BeginInvoke(new Action(() => PokazPostepPobierania(idx, total)));
            try
            {
                // Null means the contractor box was empty and no filter applies; an empty list
                // means the phrase matched no one.
                var podmiotyIds = await PodmiotyDoFiltraAsync(helper, tbPodmiot.Text.Trim(), token);

                // ważne: pusty zestaw id po wyszukaniu frazy = żaden kontrahent nie pasuje → pusta lista,
                // a nie wszystkie wpisy (podmiotyIds == null oznacza wyłącznie „filtrów nie użyto")
                if (podmiotyIds != null && podmiotyIds.Count == 0)
                {
                    // An empty result skips the database query entirely.
                    wszystkieWpisy = new List<WpisKPiR>();
                }
                else
                {
                    DodajLog($"Pobieranie wpisów KPiR od {dataOd:dd.MM.yyyy} do {dataDo:dd.MM.yyyy}...");
                    var stoper = Stopwatch.StartNew();
                    // The token goes both to the helper, which can stop mid-fetch, and to
                    // Task.Run, which only prevents a start after cancellation.
                    wszystkieWpisy = await Task.Run(() => helper.PobierzWpisyKPiR(dataOd, dataDo, rodzaje, podmiotyIds, token), token);
                    DodajLog($"Pobrano {wszystkieWpisy.Count} wpisów ({stoper.Elapsed.TotalSeconds:F1} s).");
                }
                // Runs for both branches, so the grid, sums and status always match
                // wszystkieWpisy.
                FiltrujIOdswiezGrid();
            }
            catch (OperationCanceledException)
            {
                // Cancellation is shown as an error line so it stands out in the journal.
                DodajLog("Pobieranie wpisów zostało anulowane.", blad: true);
                txtStatus.Text = "Pobieranie anulowane.";
            }
            catch (Exception ex)
            {
                ZglosBladPobierania(ex);
            }
            finally
            {
                // Detaches the callback so the helper no longer calls back into this view once the
                // fetch has ended.
                helper.OnPostepPrac = null;
                // Nulling the field clears the busy flag that TrwaPraca and the other handlers
                // test.
                pobierzCts.Dispose(); pobierzCts = null;
                // Restores the fixed button caption and re-enables the buttons that were disabled
                // when the fetch started.
                UstawStanOperacji(trwa: false, przycisk: btnPobierz, tekstNormalny: "Pobierz wpisy z KPiR");
            }

            // Placed after the finally block, so memory is collected after success, cancellation
            // and errors alike.
            await ZwolnijPamiecAsync("po pobraniu");
        }

        /// <summary>
        /// Zdejmuje dotychczasowe wpisy z pamięci przed pobraniem nowych.
        /// </summary>
        private async Task PrzygotujPobranieAsync()
        {
            wszystkieWpisy = new List<WpisKPiR>();
            // Rebinding to an empty filtered list drops the grid's reference to the previous
            // filtered copy.
            FiltrujIOdswiezGrid();                       // grid przestaje trzymać poprzednią listę
            await ZwolnijPamiecAsync("przed pobraniem");
            txtStatus.Text = "Pobieranie wpisów KPiR...";
        }

        /// <summary>Wymusza zbieranie pamięci na wątku tła i loguje jej zużycie; nigdy nie wyrzuca.</summary>
        private async Task ZwolnijPamiecAsync(string kiedy)
        {
            // The full collection runs on a pool thread so the UI thread is not blocked while it
            // completes.
            await Task.Run(() =>
            {
                try
                {
                    long przed = GC.GetTotalMemory(false);
                    // The first pass queues finalizable objects, the wait runs their finalizers,
                    // and the second pass reclaims what they released.
                    GC.Collect();
                    GC.WaitForPendingFinalizers();
                    GC.Collect();                       // drugie: zbiera obiekty zwolnione przez finalizatory
                    long po = GC.GetTotalMemory(false);
                    // Private process memory is logged beside the managed heap, because the
                    // process also holds memory outside the .NET heap.
                    long prywatna = Process.GetCurrentProcess().PrivateMemorySize64;
                    // Integer division by 1024*1024 truncates to whole megabytes; for example
                    // 157,286,400 bytes is logged as 150 MB.
                    log.Loguj($"Pamięć {kiedy}: sterta .NET {przed / (1024 * 1024)} MB → {po / (1024 * 1024)} MB, " +
                              $"pamięć prywatna procesu {prywatna / (1024 * 1024)} MB", ERodzajInfo.Debug);
                }
                catch (Exception zEx)
                {
                    // Any failure becomes a warning in the file log, which keeps callers that
                    // discard the task from seeing an exception.
                    log.Loguj("Zwalnianie pamięci nie powiodło się: " + OpisWyjatku.WJednejLinii(zEx), ERodzajInfo.Ostrzezenie);
                }
            });
        }

        /// <summary>
        /// Zwraca zestaw id kontrahentów do filtru — lub <c>null</c>, gdy filtru nie użyto (pole puste).
        /// Pusty zestaw = wyszukano frazę, ale żaden kontrahent do niej nie pasuje.
        /// </summary>
        private async Task<List<int>> PodmiotyDoFiltraAsync(RachmistrzHelper helper, string fraza, CancellationToken token)
        {
            // A whitespace-only phrase counts as no filter, so every contractor's entries are
            // fetched.
            if (string.IsNullOrWhiteSpace(fraza)) return null;

            // The token only stops the search from starting; once started, the search runs to
            // completion.
            var zestaw = await Task.Run(() => helper.SzukajPodmiotowIds(fraza), token);
            if (zestaw.Count == 0) DodajLog($"Brak kontrahentów pasujących do frazy „{fraza}” — lista pusta.", blad: true);
            else DodajLog($"Znaleziono {zestaw.Count} kontrahentów pasujących do frazy „{fraza}”.");
            return zestaw;
        }

        private void ZglosBladPobierania(Exception ex)
        {
            // The full exception with stack goes to the file, a one-line form to lbLogi, and the
            // complete description to the dialog.
            log.Loguj("Błąd pobierania wpisów: " + ex, ERodzajInfo.Blad);
            txtStatus.Text = "Błąd pobierania.";
            DodajLog("Błąd pobierania: " + OpisWyjatku.WJednejLinii(ex), blad: true);
            MessageBox.Show("Błąd podczas pobierania wpisów KPiR:\n\n" + OpisWyjatku.Pelny(ex), "Błąd", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        /// <summary>Zwraca zestaw rodzajów wpisów wg filtru TYP (Wszystkie / Przychody / Koszty).</summary>
        private ERodzajWpisowKPiR RodzajeZFiltra()
        {
            // The Tag values of the combo items decide the set; a missing selection or an unknown
            // tag falls back to Wszystkie.
            string tag = (cbFiltrTyp.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            switch (tag)
            {
                case "Przychody": return ERodzajWpisowKPiR.Przychody;
                case "Koszty": return ERodzajWpisowKPiR.Koszty;
                default: return ERodzajWpisowKPiR.Wszystkie;
            }
        }

        private void PokazPostepPobierania(int idx, int total)
        {
            PokazPostep(idx, total, "Pobieranie wpisów KPiR");
            // On the last report this replaces the running text just set by PokazPostep with a
            // completion line, for example "Pobrano 120 z 120 wpisów KPiR.".
            if (idx >= total) txtStatus.Text = $"Pobrano {idx} z {total} wpisów KPiR.";
        }

        private void PokazPostep(int idx, int total, string opis)
        {
            pbPostep.Visibility = Visibility.Visible;
            // The floor of 1 keeps a positive range when total is 0.
            pbPostep.Maximum = Math.Max(total, 1);
            pbPostep.Value = idx;
            txtStatus.Text = $"{opis}: {idx} z {total}";
        }

        /// <summary>
        /// Włącza/wyłącza stan pracy: blokuje pobieranie listy i wszystkie akcje modyfikujące,
        /// przycisk aktywny przełącza się w anulowanie.
        /// </summary>
        private void UstawStanOperacji(bool trwa, Button przycisk, string tekstAnuluj = null, string tekstNormalny = null)
        {
            // The five buttons that start work are all disabled, except the one that started this
            // job, which stays enabled to serve as its cancel button.
            foreach (var b in new[] { btnPobierz, panelOpisy.PrzyciskUruchom, panelUwagi.PrzyciskUruchom, btnZmienKwote, btnPrzeniesKwote })
                b.IsEnabled = !trwa || b == przycisk;

            if (trwa)
            {
                // The original caption is parked in Tag so the end of the job can restore it when
                // no fixed caption is given.
                przycisk.Tag = przycisk.Content;
                przycisk.Content = tekstAnuluj;
                pbPostep.Visibility = Visibility.Visible; pbPostep.Value = 0;
            }
            else
            {
                // The order of preference is the explicit caption, then the parked original, then
                // whatever is shown now.
                przycisk.Content = tekstNormalny ?? przycisk.Tag ?? przycisk.Content;
                przycisk.IsEnabled = true;
                pbPostep.Visibility = Visibility.Collapsed; pbPostep.Value = 0;
                // The status is reset only while it still holds a progress text with one of these
                // prefixes; final messages with other wording stay.
                if (txtStatus.Text.StartsWith("Pobieranie") || txtStatus.Text.StartsWith("Zmiana") || txtStatus.Text.StartsWith("Przen")) txtStatus.Text = "Gotowy";
                // Refreshes the row counters, because the job may have changed the grid source or
                // the checkbox flags.
                AktualizujPodsumowanieWierszy();
            }
        }

        /// <summary>
        /// Reads the number in the last parentheses of a header: "Zakup towarów (12)" gives 12,
        /// while a header without parentheses or with non-numeric content gives null.
        /// </summary>
        private static int? NumerPolaZNaglowka(DataGridColumn col)
        {
            string naglowek = col.Header?.ToString() ?? "";
            int p1 = naglowek.LastIndexOf('('), p2 = naglowek.LastIndexOf(')');
            return p1 >= 0 && p2 > p1 && int.TryParse(naglowek.Substring(p1 + 1, p2 - p1 - 1), out var numer) ? numer : null;
        }

        // ─── Kolumny: widoczność, kolejność, menu ────────────────────────────

        /// <summary>Odtwarza widoczność i kolejność kolumn zapisane w ustawieniach modułu.</summary>
        private void PrzywrocUstawieniaKolumn()
        {
            // Visibility is applied only when something was saved, and then any header missing
            // from the list is collapsed.
            var widoczne = UIManager.Ustawienia.KpiR_WidoczneKolumny;
            if (widoczne != null && widoczne.Count > 0)
                foreach (var col in dgvKPiR.Columns.Where(c => c.Header != null))
                    col.Visibility = widoczne.Contains(col.Header.ToString()) ? Visibility.Visible : Visibility.Collapsed;

            var kolejnosc = UIManager.Ustawienia.KpiR_KolejnoscKolumn;
            if (kolejnosc != null && kolejnosc.Count > 0)
            {
                // kolejność odtwarzana tylko, gdy zapis obejmuje wszystkie kolumny z nagłówkiem;
                // kolumna spoza zapisu (np. z nowszej wersji) zostawia układ domyślny
                var znane = dgvKPiR.Columns.Where(c => c.Header != null).ToList();
                // Each column is ranked by the position of its header in the saved order; headers
                // not found get -1 and are dropped.
                var rangi = znane.Select(col => new { Kolumna = col, Kl = kolejnosc.IndexOf(col.Header.ToString()) })
                                  .Where(x => x.Kl >= 0).OrderBy(x => x.Kl).ToList();

                // The order is applied only when every headed column was found, so a partial save
                // cannot scramble the layout.
                if (rangi.Count == znane.Count)
                {
                    // Columns without a header keep the leading display slots. For example, with
                    // 12 columns of which 11 have headers, the offset is 1 and the restored
                    // columns take indices 1 to 11.
                    int przesunZ = dgvKPiR.Columns.Count - znane.Count;
                    for (int i = 0; i < rangi.Count; i++) rangi[i].Kolumna.DisplayIndex = i + przesunZ;
                }
            }
            // The footer is rebuilt because visibility and order decide its cells.
            AktualizujStopkeSum();
        }

        /// <summary>
        /// Utrwala widoczność i kolejność kolumn. Wywoływane z <see cref="ZapiszUstawienia"/>.
        /// </summary>
        private void ZapiszUstawieniaKolumn()
        {
            // Columns are identified by header text alone; the same text is used as the key when
            // they are restored.
            var kolumny = dgvKPiR.Columns.Where(c => c.Header != null).ToList();
            UIManager.Ustawienia.KpiR_WidoczneKolumny = kolumny.Where(c => c.Visibility == Visibility.Visible).Select(c => c.Header.ToString()).ToList();
            // Saved in display order, so its positions become the ranks read back by
            // PrzywrocUstawieniaKolumn.
            UIManager.Ustawienia.KpiR_KolejnoscKolumn = kolumny.OrderBy(c => c.DisplayIndex).Select(c => c.Header.ToString()).ToList();
        }

        /// <summary>
        /// Menu kolumn: prawy klik na liście lub nagłówku oraz przycisk kolumn — checkboxy widoczności.
        /// Każda zmiana od razu trafia na dysk i przebudowuje stopkę.
        /// </summary>
        private void InicjalizujMenuKolumn()
        {
            // One menu instance is shared by the grid body, the column headers and the column
            // button, so their checkmarks stay in step.
            var cm = new ContextMenu();
            foreach (var col in dgvKPiR.Columns.Where(c => c.Header != null))
            {
                // StaysOpenOnClick lets several columns be toggled without reopening the menu.
                var item = new MenuItem { Header = col.Header.ToString(), IsCheckable = true, IsChecked = col.Visibility == Visibility.Visible, StaysOpenOnClick = true };
                // Each handler captures its own column and item, so a click toggles exactly that
                // column, saves at once and rebuilds the footer.
                item.Click += (s, e) => { col.Visibility = item.IsChecked ? Visibility.Visible : Visibility.Collapsed; ZapiszUstawieniaNaDysk(); AktualizujStopkeSum(); };
                cm.Items.Add(item);
            }
            dgvKPiR.ContextMenu = cm;

            // The new header style carries only the context menu setter, which attaches the same
            // menu when a header is right-clicked.
            var styl = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
            styl.Setters.Add(new Setter(ContextMenuProperty, cm));
            dgvKPiR.ColumnHeaderStyle = styl;
        }

        private void btnKolumny_Click(object sender, RoutedEventArgs e)
        {
            // The menu exists only after InicjalizujMenuKolumn has run during loading.
            if (dgvKPiR.ContextMenu == null) return;
            // Checkmarks are synced again from the actual column visibility before the menu opens.
            foreach (MenuItem item in dgvKPiR.ContextMenu.Items)
            {
                var col = dgvKPiR.Columns.FirstOrDefault(c => c.Header?.ToString() == item.Header?.ToString());
                if (col != null) item.IsChecked = col.Visibility == Visibility.Visible;
            }
            // Anchors the shared menu below the button for this opening.
            dgvKPiR.ContextMenu.PlacementTarget = sender as UIElement;
            dgvKPiR.ContextMenu.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            dgvKPiR.ContextMenu.IsOpen = true;
        }

        private void dgvKPiR_ColumnReordered(object sender, DataGridColumnEventArgs e)
        {
            // Display index zmienia się PO odpaleniu tego eventu — zapisujemy po nim
            Dispatcher.BeginInvoke(new Action(() => { ZapiszUstawieniaNaDysk(); AktualizujStopkeSum(); }));
        }

        private void splitterListaDziennik_DragDelta(object sender, DragDeltaEventArgs e)
        {
            // Both rows are star-sized, so their pixel heights are written back as weights. For
            // example, 400 and 200 dragged by +50 become 450 and 150, and the ratio is kept when
            // the window resizes.
            double lista = rowLista.ActualHeight + e.VerticalChange;
            double dziennik = rowDziennik.ActualHeight - e.VerticalChange;
            // The drag step is ignored when either row would drop below its MinHeight.
            if (lista < rowLista.MinHeight || dziennik < rowDziennik.MinHeight) return;
            rowLista.Height = new GridLength(lista, GridUnitType.Star);
            rowDziennik.Height = new GridLength(dziennik, GridUnitType.Star);
        }

        /// <summary>
        /// Synchronizuje przewijanie stopki z listą oraz miejsce na pasek pionowy.
        /// </summary>
        private void dgvKPiR_ScrollChanged(object sender, ScrollChangedEventArgs e)
        {
            // Horizontal scrolling of the list is copied to the footer so the sum cells stay under
            // their columns.
            if (e.HorizontalChange != 0) footerScrollViewer.ScrollToHorizontalOffset(e.HorizontalOffset);
            // While the list shows a vertical scrollbar, the footer reserves the same width on the
            // right so its cells line up with the columns.
            footerScrollViewer.Margin = e.ViewportHeight < e.ExtentHeight
                ? new Thickness(1, 0, SystemParameters.VerticalScrollBarWidth + 1, 0)
                : new Thickness(1, 0, 1, 0);
        }

        // ─── Szybkie podsumowanie ────────────────────────────────────────────
        /// <summary>
        /// Sumy pól liczone z filtrowanej listy i wyświetlane jako panel stopki.
        /// </summary>
        private void PrzeliczPodsumowanie(List<WpisKPiR> lista)
        {
            // Sums are taken over the filtered list passed in, not over everything fetched, and
            // cover fields 9 to 18 only.
            sumyPol[9]  = lista.Sum(w => w.Pole9);
            sumyPol[10] = lista.Sum(w => w.Pole10);
            sumyPol[11] = lista.Sum(w => w.Pole11);
            sumyPol[12] = lista.Sum(w => w.Pole12);
            sumyPol[13] = lista.Sum(w => w.Pole13);
            sumyPol[14] = lista.Sum(w => w.Pole14);
            sumyPol[15] = lista.Sum(w => w.Pole15);
            sumyPol[16] = lista.Sum(w => w.Pole16);
            sumyPol[17] = lista.Sum(w => w.Pole17);
            sumyPol[18] = lista.Sum(w => w.Pole18);

            txtSumaPole9.Text  = Zl(sumyPol[9]);
            txtSumaPole10.Text = Zl(sumyPol[10]);
            txtSumaPole11.Text = Zl(sumyPol[11]);
            txtSumaPole12.Text = Zl(sumyPol[12]);
            txtSumaPole13.Text = Zl(sumyPol[13]);
            txtSumaPole14.Text = Zl(sumyPol[14]);
            txtSumaPole15.Text = Zl(sumyPol[15]);
            txtSumaPole16.Text = Zl(sumyPol[16]);
            txtSumaPole17.Text = Zl(sumyPol[17]);
            txtSumaPole18.Text = Zl(sumyPol[18]);

            // Example: field 11 = 10,000, 12 = 3,000, 13 = 500 and 16 = 2,000 give costs of 5,500
            // and a result of 4,500, shown in navy; a negative result switches to the Strata label
            // in dark red.
            decimal koszty = sumyPol[12] + sumyPol[13] + sumyPol[16];
            txtSumaKosztyRazem.Text = Zl(koszty);
            decimal dochod = sumyPol[11] - koszty;
            txtSumaDochod.Text = Zl(dochod);
            lblDochod.Text = dochod >= 0 ? "Dochód (11 − suma kosztów):" : "Strata (11 − suma kosztów):";
            lblDochod.Foreground = dochod >= 0 ? Brushes.Navy : Brushes.DarkRed;
            txtSumaDochod.Foreground = dochod >= 0 ? Brushes.Navy : Brushes.DarkRed;

            // The footer reads sumyPol, so it is rebuilt after the values change.
            AktualizujStopkeSum();
        }

        /// <summary>
        /// N2 formats with the current culture's separators and two decimals.
        /// </summary>
        private static string Zl(decimal kwota) => $"{kwota:N2} zł";

        /// <summary>
        /// Przebudowuje stopkę tak, by jej komórki miały szerokości kolumn listy.
        /// </summary>
        private void AktualizujStopkeSum()
        {
            // The footer grid is rebuilt from scratch on each call rather than patched.
            gridDataGridFooter.Children.Clear();
            gridDataGridFooter.ColumnDefinitions.Clear();

            // stopka mierzy to samo co dane: wyłącznie kolumny widoczne, we właściwej kolejności
            var widoczne = dgvKPiR.Columns.Where(c => c.Visibility == Visibility.Visible).OrderBy(c => c.DisplayIndex).ToList();
            bool etykietaWstawiona = false;
            for (int i = 0; i < widoczne.Count; i++)
            {
                var col = widoczne[i];
                var cd = new ColumnDefinition();
                // Each footer column is bound to the ActualWidth of its grid column, so resizing a
                // column resizes its footer cell without a rebuild.
                BindingOperations.SetBinding(cd, ColumnDefinition.WidthProperty,
                    new Binding("ActualWidth") { Source = col });
                gridDataGridFooter.ColumnDefinitions.Add(cd);

                string tekst = "";
                HorizontalAlignment wyrownanie = HorizontalAlignment.Right;
                // Only numbers 9 to 18 have entries in sumyPol; a numbered header outside that
                // range gets an empty cell and never the label.
                int? numerPola = NumerPolaZNaglowka(col);
                if (numerPola.HasValue && sumyPol.TryGetValue(numerPola.Value, out var suma))
                    tekst = $"{suma:N2}";
                else if (!etykietaWstawiona && col.Header != null && !numerPola.HasValue && col is DataGridTextColumn)
                {
                    // pierwsza tekstowa kolumna bez pola liczbowego (numer) — wstaw etykietę „Suma:”
                    tekst = "Suma:";
                    wyrownanie = HorizontalAlignment.Center;
                    etykietaWstawiona = true;
                }

                // The last cell has no right border, so the footer edge matches the grid.
                var border = KomorkaStopki(tekst, wyrownanie, ostatnia: i == widoczne.Count - 1);
                Grid.SetColumn(border, i);
                gridDataGridFooter.Children.Add(border);
            }
        }

        private static Border KomorkaStopki(string tekst, HorizontalAlignment wyrownanie, bool ostatnia)
        {
            var border = new Border
            {
                Background = new SolidColorBrush(Color.FromRgb(248, 250, 252)),
                BorderBrush = new SolidColorBrush(Color.FromRgb(226, 232, 240)),
                BorderThickness = new Thickness(0, 0, ostatnia ? 0 : 1, 0),
                Padding = new Thickness(5, 4, 5, 4)
            };
            border.Child = new TextBlock
            {
                Text = tekst,
                FontWeight = FontWeights.Bold,
                HorizontalAlignment = wyrownanie,
                VerticalAlignment = VerticalAlignment.Center,
                FontSize = 11,
                Foreground = new SolidColorBrush(Color.FromRgb(30, 41, 59))
            };
            return border;
        }

        // ─── Filtry ──────────────────────────────────────────────────────────
        private void tbFiltr_TextChanged(object sender, TextChangedEventArgs e) => FiltrujIOdswiezGrid();

        /// <summary>
        /// Spaces are removed and commas become dots before an invariant parse: "1 234,56" gives
        /// 1234.56, while "1.234,56" becomes "1.234.56" and gives null, as does empty text.
        /// </summary>
        private static decimal? Kwota(string tekst)
        {
            return decimal.TryParse((tekst ?? "").Replace(" ", "").Replace(",", "."),
                NumberStyles.Number, CultureInfo.InvariantCulture, out var k) ? k : null;
        }

        private void FiltrujIOdswiezGrid()
        {
            // Returns early during loading, so selection events raised while settings are restored
            // do not filter anything.
            if (ladowanieUI || wszystkieWpisy == null) return;
            try
            {
                // The LINQ chain is deferred, and ToList runs it once; the grid, sums and counters
                // then all use that one list.
                var przefiltrowane = ZastosujFiltry(wszystkieWpisy).ToList();
                UstawZrodloGrida(przefiltrowane);
                PrzeliczPodsumowanie(przefiltrowane);
                AktualizujPodsumowanieWierszy();
                // The status reports the shown count against the fetched count, for example
                // "Wyświetlono 40 z 250".
                txtStatus.Text = $"Wyświetlono {przefiltrowane.Count} z {wszystkieWpisy.Count} pobranych wpisów.";
            }
            catch (Exception ex) { DodajLog("Błąd filtrowania: " + ex.Message, blad: true); }
        }

        /// <summary>
        /// Filtrowanie pobranej listy: rodzaj wpisu, nr dokumentu, opis, poz. KPiR, kontrahent
        /// oraz zakres kwoty razem.
        /// </summary>
        private IEnumerable<WpisKPiR> ZastosujFiltry(IEnumerable<WpisKPiR> q)
        {
            // Uses the same type filter as the fetch, so after a type change this narrows the
            // loaded entries.
            var rodzaje = RodzajeZFiltra();
            if (rodzaje == ERodzajWpisowKPiR.Przychody)
                q = q.Where(w => w.Typ == EWpisKPiRType.Przychod);
            else if (rodzaje == ERodzajWpisowKPiR.Koszty)
                q = q.Where(w => w.Typ == EWpisKPiRType.Koszt);

            // Text filters are combined with AND: an entry must match every non-empty box.
            q = FiltrTekstu(q, tbFiltrNumer.Text, w => w.NumerDokumentu);
            q = FiltrTekstu(q, tbFiltrOpis.Text, w => w.Opis);
            q = FiltrTekstu(q, tbFiltrPozycja.Text, w => w.Pozycje);

            // A contractor matches when the phrase is found in its name, NIP or signature; entries
            // without a contractor drop out whenever this box is filled.
            var filtrPodmiot = tbFiltrPodmiot.Text.Trim();
            if (filtrPodmiot.Length > 0)
                q = q.Where(w => w.Podmiot != null && (
                    Teksty.Zawiera(w.Podmiot.Nazwa, filtrPodmiot) ||
                    Teksty.Zawiera(w.Podmiot.Nip, filtrPodmiot) ||
                    Teksty.Zawiera(w.Podmiot.Sygnatura, filtrPodmiot)));

            // Unparseable text means no bound. Both bounds are inclusive, so a minimum above the
            // maximum leaves no rows.
            var kwotaMin = Kwota(tbFiltrKwotaMin.Text);
            var kwotaMax = Kwota(tbFiltrKwotaMax.Text);
            if (kwotaMin.HasValue)
                q = q.Where(w => w.KwotaRazem >= kwotaMin.Value);
            if (kwotaMax.HasValue)
                q = q.Where(w => w.KwotaRazem <= kwotaMax.Value);
            return q;
        }

        private static IEnumerable<WpisKPiR> FiltrTekstu(IEnumerable<WpisKPiR> q, string fraza, Func<WpisKPiR, string> pole)
        {
            fraza = fraza.Trim();
            // An empty phrase after trimming leaves the sequence untouched.
            return fraza.Length == 0 ? q : q.Where(w => Teksty.Zawiera(pole(w), fraza));
        }

        private void UstawZrodloGrida(List<WpisKPiR> lista)
        {
            // Replacing ItemsSource clears the sort descriptions and column arrows, so both are
            // captured first and put back afterwards.
            var sortowania = dgvKPiR.Items.SortDescriptions.ToList();
            var sortowaneKolumny = dgvKPiR.Columns.Select(c => c.SortDirection).ToList();

            dgvKPiR.ItemsSource = lista;
            dgvKPiR.Items.SortDescriptions.Clear();
            foreach (var opis in sortowania) dgvKPiR.Items.SortDescriptions.Add(opis);
            // Arrows are restored by column index, which relies on the column set staying the same
            // between the capture and the restore.
            for (int i = 0; i < sortowaneKolumny.Count; i++) dgvKPiR.Columns[i].SortDirection = sortowaneKolumny[i];
        }

        // ─── Zaznaczanie ─────────────────────────────────────────────────────
        private List<WpisKPiR> Wyswietlane => dgvKPiR.ItemsSource as List<WpisKPiR> ?? new List<WpisKPiR>();

        /// <summary>Wpisy zaznaczone checkboxem (znacznik — do operacji masowych).</summary>
        private List<WpisKPiR> Zaznaczone() => Wyswietlane.Where(w => w.IsChecked).ToList();

        /// <summary>Wpisy podświetlone w gridzie (multiselect).</summary>
        private List<WpisKPiR> Podswietlone() => dgvKPiR.SelectedItems.OfType<WpisKPiR>().ToList();

        /// <summary>Ustawia stan checkboxa (znacznika) dla podanych wpisów i odświeża podsumowanie.</summary>
        private void UstawZaznaczenie(IEnumerable<WpisKPiR> wpisy, bool stan)
        {
            // The flag lives on the entry objects, so an entry hidden by a filter keeps its mark;
            // operations still act only on displayed entries, through Zaznaczone.
            foreach (var w in wpisy) w.IsChecked = stan;
            AktualizujPodsumowanieWierszy();
        }

        /// <summary>
        /// Acts on the filtered rows shown in the grid, not on everything fetched.
        /// </summary>
        private void btnZaznaczWszystkie_Click(object sender, RoutedEventArgs e)
            => UstawZaznaczenie(Wyswietlane, true);

        private void btnOdznaczWszystkie_Click(object sender, RoutedEventArgs e)
            => UstawZaznaczenie(Wyswietlane, false);

        /// <summary>
        /// Highlighted rows are the grid's multiselect; this copies that selection into the
        /// checkbox marks used by operations.
        /// </summary>
        private void btnZaznaczWybrane_Click(object sender, RoutedEventArgs e)
            => UstawZaznaczenie(Podswietlone(), true);

        private void btnOdznaczWybrane_Click(object sender, RoutedEventArgs e)
            => UstawZaznaczenie(Podswietlone(), false);

        /// <summary>
        /// Refreshes the counters after a single checkbox click.
        /// </summary>
        private void CheckBox_Click(object sender, RoutedEventArgs e) => AktualizujPodsumowanieWierszy();

        // Spacja w gridzie: jeśli są podświetlone wiersze → ustaw znacznik dla nich; inaczej → przełącz bieżący
        private void dgvKPiR_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Only Space is intercepted; other keys keep their normal grid behaviour.
            if (e.Key != Key.Space) return;
            var podswietlone = Podswietlone();
            if (podswietlone.Count == 0) return; // domyślne zachowanie DataGrida (checkbox bieżącego wiersza)

            // The new state is the inverse of the first highlighted row. For example, if the first
            // of three highlighted rows is checked, all three become unchecked.
            UstawZaznaczenie(podswietlone, !podswietlone[0].IsChecked);
            // Marking the key handled stops the grid from also toggling the current row.
            e.Handled = true;
        }

        // Szczegóły wiersza (dwuklik)
        private void dgvKPiR_Row_MouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            if (sender is DataGridRow row && row.Item is WpisKPiR w)
            {
                // Opens modally, owned by the host window, so the list cannot be changed while the
                // details are shown.
                var okno = new SzczegolyWpisuWindow(w) { Owner = Window.GetWindow(this) };
                okno.ShowDialog();
            }
        }

        // ─── Status / podsumowanie ───────────────────────────────────────────
        private void AktualizujPodsumowanieWierszy()
        {
            var wszystkie = Wyswietlane;
            // Counts come from the displayed rows only.
            var zaznaczone = wszystkie.Where(w => w.IsChecked).ToList();
            int przychody = zaznaczone.Count(w => w.Typ == EWpisKPiRType.Przychod);
            // Every checked entry that is not revenue counts as a cost here.
            int koszty = zaznaczone.Count - przychody;

            txtSumaWierszy.Text = wszystkie.Count.ToString();
            txtZaznaczoneWiersze.Text = zaznaczone.Count.ToString();
            AktualizujInfoKwotowe(zaznaczone.Count, przychody, koszty);
        }

        /// <summary>
        /// Dodaje linię do dziennika modułu (ListBox linii). Po przekroczeniu limitu pozycji
        /// dziennik jest czyszczony.
        /// </summary>
        private void DodajLog(string wiadomosc, bool blad = false)
        {
            // Routes through the batch method so a single line gets the same limit handling and
            // scrolling.
            DodajLogi(new[] { (wiadomosc, blad) });
        }

        /// <summary>Dodaje serię linii jednym ruchem; przewinięcie przeskakuje na koniec raz, nie po linię.</summary>
        private void DodajLogi(IReadOnlyCollection<(string wiadomosc, bool blad)> wpisy)
        {
            // An empty batch returns before the scroll, which would otherwise be asked to show a
            // null item.
            if (wpisy.Count == 0) return;

            // For example, 1,990 existing lines plus a batch of 20 clears the journal and leaves
            // only those 20; a batch larger than the limit is still added in full.
            if (lbLogi.Items.Count + wpisy.Count > LimitPozycjiDziennika)
                lbLogi.Items.Clear();

            ListBoxItem ostatni = null;
            foreach (var (wiadomosc, blad) in wpisy)
            {
                var pozycja = new ListBoxItem
                {
                    Content = $"[{DateTime.Now:HH:mm:ss}] {wiadomosc}",
                    Foreground = blad ? Brushes.DarkRed : Brushes.Black,
                    FontWeight = blad ? FontWeights.Bold : FontWeights.Normal
                };
                ostatni = pozycja;
                lbLogi.Items.Add(pozycja);
            }
            // Scrolls once per batch, to the last line added.
            lbLogi.ScrollIntoView(ostatni);
        }

        private void lbLogi_KeyDown(object sender, KeyEventArgs e)
        {
            // Ctrl+C copies only the selected journal lines and is marked handled so the ListBox
            // does not run its own copy.
            if (e.Key == Key.C && (Keyboard.Modifiers & ModifierKeys.Control) == ModifierKeys.Control)
            {
                e.Handled = true;
                KopiujDoSchowka(lbLogi.SelectedItems);
            }
        }

        private void MenuKopiujZaznaczone_Click(object sender, RoutedEventArgs e) => KopiujDoSchowka(lbLogi.SelectedItems);
        private void btnKopiujLogi_Click(object sender, RoutedEventArgs e) => KopiujDoSchowka(lbLogi.Items);
        private void btnWyczyscLogi_Click(object sender, RoutedEventArgs e) => lbLogi.Items.Clear();

        private void KopiujDoSchowka(System.Collections.IList items)
        {
            // Nothing to copy leaves the clipboard untouched.
            if (items == null || items.Count == 0) return;
            var sb = new StringBuilder();
            foreach (var item in items)
                sb.AppendLine(item is ListBoxItem li ? li.Content?.ToString() : item.ToString());
            // A clipboard failure only shows a warning dialog and is not rethrown.
            try { FunkcjeUI.SetTextToClipboardSafe(sb.ToString()); }
            catch (Exception ex) { MessageBox.Show("Nie udało się skopiować do schowka: " + ex.Message, "Schowek", MessageBoxButton.OK, MessageBoxImage.Warning); }
        }

        // ─── Zakładka 3: Zmiana tekstów w opisach i uwagach ─────────────────

        private async void panelOpisy_Uruchom(object sender, RoutedEventArgs e)
            => await UruchomZmianeTekstuAsync(panelOpisy, EPoleTekstoweKPiR.Opis);

        /// <summary>
        /// Both text panels share one flow; only the target field differs.
        /// </summary>
        private async void panelUwagi_Uruchom(object sender, RoutedEventArgs e)
            => await UruchomZmianeTekstuAsync(panelUwagi, EPoleTekstoweKPiR.Uwagi);

        private async Task UruchomZmianeTekstuAsync(PanelZmianyTekstu panel, EPoleTekstoweKPiR pole)
        {
            // A click on the start button while any operation runs cancels that operation instead
            // of starting a new one.
            if (AnulujJesliTrwa(panel.PrzyciskUruchom)) return;

            var parametry = panel.ZbudujParametry(out var blad);
            // A null parameter set with no message returns silently, leaving the panel to have
            // shown any feedback.
            if (parametry == null) { if (!string.IsNullOrEmpty(blad)) MessageBox.Show(blad, "Uzupełnij parametry", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            string nazwaOperacji = pole == EPoleTekstoweKPiR.Opis ? "Zmiana opisów" : "Zmiana uwag";
            // A null type restriction marks a text operation, which skips the revenue/cost check
            // and the tax warning. The lambda reads Rachmistrz when it runs on the background
            // thread.
            await UruchomOperacjeAsync(panel.PrzyciskUruchom, nazwaOperacji, panel.OpisParametrow(), null,
                (ids, raportuj, token) => Rachmistrz.ZmienTekst(ids, pole, parametry, raportuj, token));
        }

        // ─── Zakładka 4: Zmiana kwot i przeniesienie kwoty ──────────────────

        private async void btnZmienKwote_Click(object sender, RoutedEventArgs e)
        {
            if (AnulujJesliTrwa(btnZmienKwote)) return;

            // A missing column selection stops here, before any amount parsing.
            if (!(cbPoleKwota.SelectedItem is PoleKwotowe pole))
            { MessageBox.Show("Wybierz kolumnę KPiR.", "Uzupełnij parametry", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            var kwota = Kwota(tbNowaKwota.Text);
            // Zero is allowed as a new amount; negative or unparseable input is rejected.
            if (kwota == null || kwota < 0) { MessageBox.Show("Wpisz poprawną kwotę (liczba nieujemna, np. 1234,56).", "Niepoprawna kwota", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            await UruchomOperacjeAsync(btnZmienKwote, "Zmiana kwoty", $"kolumna: {pole.Nazwa}; nowa kwota: {kwota:F2}",
                tylkoPrzychody: pole.Przychod, operacja: (ids, raportuj, token) => Rachmistrz.ZmienKwote(ids, pole.Numer, kwota.Value, raportuj, token));
        }

        private void cbIlePrzeniesc_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The handler can fire during InitializeComponent, before the value box exists, hence
            // the null guard.
            if (tbPrzeniesWartosc == null) return;
            string tag = (cbIlePrzeniesc.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // Only a full-amount transfer disables the value box, since it needs no number.
            tbPrzeniesWartosc.IsEnabled = tag != "Calosc";
            lblPrzeniesWartosc.Text = tag == "Kwota" ? "4. Kwota do przeniesienia (zł)" :
                                      tag == "Procent" ? "4. Procent kwoty (0–100)" : "4. Kwota (zł) / procent (%)";
        }

        /// <summary>
        /// Builds the transfer parameters from the tab's controls; on invalid input it returns null
        /// and sets blad to the message shown to the user.
        /// </summary>
        private ParametryPrzeniesienia ParametryPrzeniesieniaZOkna(out string blad)
        {
            const decimal PROCENT_MAX = 100m;   // więcej niż 100 % kwoty przenieść się nie da
            blad = null;
            var p = new ParametryPrzeniesienia { ZastapDocelowa = chbZastapDocelowa.IsChecked == true };

            string tag = (cbIlePrzeniesc.SelectedItem as ComboBoxItem)?.Tag?.ToString();
            // Enum.TryParse maps the item Tag onto ECzescKwoty by member name, so Tags must equal
            // those names; a missing Tag fails here.
            if (!Enum.TryParse(tag, out ECzescKwoty czesc)) { blad = "Wybierz, ile kwoty przenieść."; return null; }
            p.Czesc = czesc;
            // A full transfer needs no value and returns straight away with only the replace flag
            // and the part set.
            if (czesc == ECzescKwoty.Calosc) return p;

            var wartosc = Kwota(tbPrzeniesWartosc.Text);
            // An amount must be above 0, and a percent must lie in (0, 100]: "150" as a percent is
            // rejected, while "0,5" gives 0.5 %.
            if (wartosc == null || wartosc <= 0 || (czesc == ECzescKwoty.Procent && wartosc > PROCENT_MAX))
            { blad = czesc == ECzescKwoty.Kwota ? "Wpisz kwotę do przeniesienia większą od zera (np. 1234,56)." : "Wpisz procent kwoty od 0,01 do 100 (np. 75)."; return null; }
            p.Wartosc = wartosc.Value;
            return p;
        }

        private async void btnPrzeniesKwote_Click(object sender, RoutedEventArgs e)
        {
            if (AnulujJesliTrwa(btnPrzeniesKwote)) return;

            // Both combos must hold a column before the pair is checked.
            if (!(cbPoleZ.SelectedItem is PoleKwotowe z) || !(cbPoleDo.SelectedItem is PoleKwotowe @do))
            { MessageBox.Show("Wybierz kolumnę źródłową i docelową.", "Uzupełnij parametry", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Same source and target are refused, since the transfer would have nothing to move.
            if (z.Numer == @do.Numer) { MessageBox.Show("Kolumna źródłowa i docelowa muszą być różne.", "Uzupełnij parametry", MessageBoxButton.OK, MessageBoxImage.Warning); return; }
            // Mixed kinds are refused; for example 9 to 12 fails because 9 is revenue and 12 is a
            // cost.
            if (z.Przychod != @do.Przychod) { MessageBox.Show("Kwotę można przenosić tylko między kolumnami przychodów (9, 10) albo tylko między kolumnami kosztów (12–15).", "Uzupełnij parametry", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            var parametry = ParametryPrzeniesieniaZOkna(out var blad);
            // Any parameter error is shown with the message the builder produced.
            if (parametry == null) { MessageBox.Show(blad, "Uzupełnij parametry", MessageBoxButton.OK, MessageBoxImage.Warning); return; }

            await UruchomOperacjeAsync(btnPrzeniesKwote, "Przeniesienie kwoty",
                $"z kolumny: {z.Nazwa}; do kolumny: {@do.Nazwa}; {parametry.Opis()}", tylkoPrzychody: z.Przychod,
                operacja: (ids, raportuj, token) => Rachmistrz.PrzeniesKwote(ids, z.Numer, @do.Numer, parametry, raportuj, token));
        }

        // ─── Anulowanie / trwanie operacji ──────────────────────────────────

        /// <summary>
        /// Jeżeli trwa operacja — prosi ją o zakończenie i zwraca true (kliknięcie działa jak anulowanie).
        /// </summary>
        private bool AnulujJesliTrwa(Button przycisk)
        {
            // When nothing runs, the click goes on to start a new operation.
            if (zmianaCts == null) return false;
            zmianaCts.Cancel();
            // Disabling the button stops further clicks; UstawStanOperacji re-enables it when the
            // operation ends.
            przycisk.IsEnabled = false;
            // Cancellation is cooperative, so the operation stops only when it next checks the
            // token.
            DodajLog("Anulowanie operacji — zakończy się po bieżącym wpisie...");
            return true;
        }

        private async Task UruchomOperacjeAsync(Button przycisk, string nazwaOperacji, string opisParametrow,
                                                bool? tylkoPrzychody, OperacjaMasowa operacja)
        {
            // The missing-Sfera case shows a dialog, but a running fetch makes this return
            // silently.
            if (!SferaGotowa() || pobierzCts != null) return;

            var wybrane = WybraneDoOperacji(tylkoPrzychody);
            // Null means a dialog has already explained why nothing was selected.
            if (wybrane == null) return;

            // licencja/demo może się zmienić w trakcie działania programu — przed zapisem do KPiR sprawdzamy jeszcze raz
            bool demo = UstawieniaGlobalne.Demo || !await LicencjaPotwierdzonaAsync();
            // The re-check runs only when not already in demo mode, because of the short-circuit;
            // a failed check switches this run to demo.
            if (demo)
            {
                if (wybrane.Count > 5)
                {
                    DodajLog($"Wersja demo: z {wybrane.Count} zaznaczonych wpisów operacja obejmie tylko {5} pierwszych.", blad: true);
                    // Keeps the first five checked entries in display order.
                    wybrane = wybrane.Take(5).ToList();
                }
            }

            // Amount operations are told apart by having a type restriction.
            bool kwotowa = tylkoPrzychody != null;
            string ostrzezenieKwotowe = kwotowa
                ? ("\n\nUWAGA: ta operacja zmienia kwoty w księdze, czyli podstawę opodatkowania. " +
                   "Przed wykonaniem upewnij się, że masz kopię bazy danych. " +
                   "Każda zmieniona kwota (z czego na co) zostanie zapisana w dzienniku programu.")
                : "";

            // Defaults to No, so pressing Enter does not confirm a bulk change.
            var potwierdzenie = MessageBox.Show(
                $"{nazwaOperacji}: {opisParametrow}\n\n" +
                $"Operacja zmieni {wybrane.Count} {Odmiana(wybrane.Count)} bezpośrednio w KPiR podmiotu „{NazwaPodmiotu}”." +
                $"{ostrzezenieKwotowe}" + "\n\nCzy na pewno chcesz kontynuować i zapisać zmiany?",
                kwotowa ? "Potwierdź operację na kwotach KPiR" : "Potwierdź operację masową",
                MessageBoxButton.YesNo,
                MessageBoxImage.Warning,
                MessageBoxResult.No);
            if (potwierdzenie != MessageBoxResult.Yes) return;

            // The audit line is written after confirmation and before any entry is touched, so it
            // exists even if the run fails at once.
            log.Loguj((kwotowa ? "OPERACJA KWOTOWA: " : "") +
                      $"{nazwaOperacji} — {opisParametrow}; wpisów: {wybrane.Count}; podmiot: {NazwaPodmiotu}; " +
                      $"operator: {DanePolaczeniaZeStartu.LoginNexo}; profil: {UIManager.Ustawienia.Aktywny.NazwaProfilu}" +
                      (demo ? "; DEMO" : ""), ERodzajInfo.Zwykly);

            // The returned counters decide whether the list is fetched again.
            var liczniki = await WykonajOperacjeAsync(przycisk, nazwaOperacji, wybrane, operacja);

            // odśwież widok po zakończonej operacji — ale tylko gdy w bazie realnie zmieniono wpisy:
            // bez zmian (wszystkie „bez zmian” / błędy) pobieranie na nowo to sama strata czasu,
            // a bieżące zaznaczenia i ewentualny aktywny filtr się resetują
            if (Rachmistrz != null && liczniki.Zmienione > 0)
                await PobierzWpisyAsync();
            else if (Rachmistrz != null)
            {
                // Checked marks and filters are kept, so the same selection can be retried at
                // once.
                DodajLog("Operacja nie zapisała zmian w bazie — lista i zaznaczenia zostają bez ponownego pobierania.");
                await ZwolnijPamiecAsync("po operacji bez zmian");
            }
        }

        /// <summary>
        /// Zaznaczone wpisy pasujące do rodzaju operacji; null = komunikat pokazany użytkownikowi.
        /// Operacje tekstowe (tylkoPrzychody == null) nie sprawdzają rodzaju wpisów.
        /// </summary>
        private List<WpisKPiR> WybraneDoOperacji(bool? tylkoPrzychody)
        {
            // Reads only the displayed rows whose checkbox is set; highlighted rows count only
            // after they have been marked.
            var zaznaczone = Zaznaczone();
            if (zaznaczone.Count == 0)
            {
                MessageBox.Show("Zaznacz wpisy (checkbox w pierwszej kolumnie albo podświetl wiersze i wciśnij Spację), na których chcesz wykonać operację.",
                                "Brak zaznaczonych wpisów", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            // Text operations accept any mix of entry kinds.
            if (tylkoPrzychody == null) return zaznaczone;

            bool sa_przychody = zaznaczone.Any(w => w.Typ == EWpisKPiRType.Przychod);
            bool sa_koszty = zaznaczone.Any(w => w.Typ == EWpisKPiRType.Koszt);
            // Example: three revenue entries and one cost entry with a revenue column is rejected;
            // the same set is also rejected for a cost column, since it contains both kinds.
            if (sa_przychody && sa_koszty || (tylkoPrzychody == true && sa_koszty) || (tylkoPrzychody == false && sa_przychody))
            {
                MessageBox.Show(tylkoPrzychody == true
                        ? "Wybrana kolumna dotyczy przychodów — zaznacz tylko wpisy przychodowe."
                        : "Wybrana kolumna dotyczy kosztów — zaznacz tylko wpisy kosztowe.",
                                "Niezgodny rodzaj wpisów", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            return zaznaczone;
        }

        /// <summary>
        /// Przed operacją potwierdza (w tle) licencję. Gdy się to nie uda — operacja idzie w trybie demo.
        /// </summary>
        private async Task<bool> LicencjaPotwierdzonaAsync()
        {
            // The status text stays visible while the check runs on a pool thread, so the UI keeps
            // responding.
            txtStatus.Text = "Sprawdzanie licencji...";
            // The NIP is read on the UI thread before the background call.
            string nip = NipLicencji;
            bool ok = await Task.Run(() => UstawieniaGlobalne.CzyWaznaLicencja(nip));
            txtStatus.Text = "Gotowy";
            if (ok) return true;

            MessageBox.Show("Nie udało się potwierdzić licencji. Być może w trakcie działania programu licencja wygasła, " +
                            "nastąpił problem z połączeniem internetowym lub serwer licencji jest chwilowo niedostępny.\n\n" +
                            $"Operacja zostanie wykonana w trybie demo (najwyżej {UstawieniaGlobalne.LimitWpisowDemo} wpisów). " +
                            "Jeżeli posiadasz aktywną licencję, sprawdź jej status w zakładce URUCHOM.",
                            "Licencja", MessageBoxButton.OK, MessageBoxImage.Warning);
            // Failure leaves a warning in the file log beside the dialog.
            log.Loguj("Re-check licencji przed operacją nie powiódł się — operacja w trybie demo.", ERodzajInfo.Ostrzezenie);
            return false;
        }

        /// <summary>
        /// Wykonuje operację na całej zaznaczonej liście w tle; wątek UI odmalowuje postęp i dziennik
        /// okresowo, z zegara.
        /// </summary>
        private async Task<LicznikiOperacji> WykonajOperacjeAsync(Button przycisk, string nazwaOperacji, List<WpisKPiR> wybrane, OperacjaMasowa operacja)
        {
            // Set before the first await, so cancellation clicks and fetch attempts see the
            // operation as running.
            zmianaCts = new CancellationTokenSource();
            var token = zmianaCts.Token;
            // The id list keeps the order of the selection, which is the order the operation
            // receives.
            var ids = wybrane.Select(w => w.Id).ToList();
            var liczniki = new LicznikiOperacji { Razem = ids.Count };
            // Each Id must be unique, since ToDictionary throws on a duplicate key.
            var wpisyPoId = wybrane.ToDictionary(w => w.Id); // do logowania zmian: numer i data dokumentu zamiast samego identyfikatora

            // Raportowanie: wątek tła zlicza wyniki i kolejkuje linie dziennika, wątek UI odmalowuje je okresowo.
            var kolejkaDziennika = new ConcurrentQueue<(string wiadomosc, bool blad)>();
            // Runs on the background thread and touches only the counters, the file log and the
            // concurrent queue, never UI elements.
            Action<QuabeLia.WynikOperacji, int, int> raportuj = (wynik, idx, total) =>
            {
                // A result with a false Status is an error, a true Status with Zmieniono is a
                // change, and anything else is unchanged; only changes trigger the later refetch.
                if (!wynik.Status) liczniki.Bledy++;
                else if (wynik.Zmieniono) liczniki.Zmienione++;
                else liczniki.BezZmian++;
                liczniki.Postep = idx;

                // Lines show the document number and date when the id belongs to the selection,
                // otherwise the raw id.
                string dokument = wpisyPoId.TryGetValue(wynik.IdObiektu, out var w)
                    ? $"[{w.NumerDokumentu} z {w.DataZapisu:dd.MM.yyyy}]" : $"[ID {wynik.IdObiektu}]";
                // The file gets every result, with unchanged ones at Debug level.
                log.Loguj(dokument + " " + wynik.Komunikat,
                          wynik.Status ? (wynik.Zmieniono ? ERodzajInfo.Sukces : ERodzajInfo.Debug) : ERodzajInfo.Blad);
                if (wynik.Status && !wynik.Zmieniono) return; // bez zmian — tylko postęp, nie ma sensu spamować dziennika
                kolejkaDziennika.Enqueue((dokument + ": " + wynik.Komunikat, !wynik.Status));
            };

            // The button becomes a cancel button first, since this also resets the progress value
            // to 0.
            UstawStanOperacji(trwa: true, przycisk: przycisk, tekstAnuluj: "Anuluj operację");
            // Maximum is set after that reset, to the number of entries to process.
            pbPostep.Maximum = ids.Count;
            DodajLog($"Rozpoczęto: {nazwaOperacji} dla {ids.Count} wpisów (w dzienniku okna tylko zmiany i błędy, pominięte liczy pasek stanu; wszystko jest w pliku logu).");

            // Background priority lets input and rendering run ahead of the repaint ticks.
            var zegar = new DispatcherTimer(DispatcherPriority.Background) { Interval = OkresOdswiezaniaPostepu };
            zegar.Tick += (s, e) => PokazPaczkeWynikow(nazwaOperacji, liczniki, kolejkaDziennika);
            zegar.Start();

            bool anulowano = false;
            try
            {
                // The delegate's returned list is not used; all counts come from raportuj.
                await Task.Run(() => operacja(ids, raportuj, token), token);
                // An operation may notice cancellation and return normally, so the token is
                // checked rather than relying only on the exception.
                anulowano = token.IsCancellationRequested;
            }
            catch (OperationCanceledException) { anulowano = true; }
            catch (Exception ex)
            {
                DodajLog("Błąd krytyczny operacji: " + OpisWyjatku.WJednejLinii(ex), blad: true);
                log.Loguj($"Błąd krytyczny operacji: {ex}", ERodzajInfo.Blad);
                // The dialog notes that entries changed before the error stay saved, since each
                // one is written as it is processed.
                MessageBox.Show("Operacja została przerwana błędem:\n\n" + OpisWyjatku.Pelny(ex) + "\n\nWpisy zmienione przed błędem pozostają zapisane — szczegóły w dzienniku.",
                                "Błąd operacji", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // The timer stops before the final drain, so no tick races it and nothing is left
                // in the queue.
                zegar.Stop();
                PokazPaczkeWynikow(nazwaOperacji, liczniki, kolejkaDziennika); // końcowa paczka wyników
                // Nulling the field ends the busy state, which allows the refetch in
                // UruchomOperacjeAsync.
                zmianaCts.Dispose(); zmianaCts = null;
            }

            // Example: "Zakończono: Zmiana kwoty. Zmieniono: 8, bez zmian/pominięto: 2, błędy: 0."
            string podsumowanie = $"{(anulowano ? "Anulowano" : "Zakończono")}: {nazwaOperacji}. " +
                                         $"Zmieniono: {liczniki.Zmienione}, bez zmian/pominięto: {liczniki.BezZmian}, błędy: {liczniki.Bledy}.";
            // Errors or cancellation make the summary a highlighted line and a warning in the
            // file.
            DodajLog(podsumowanie, blad: liczniki.Bledy > 0 || anulowano);
            log.Loguj(podsumowanie, liczniki.Bledy > 0 || anulowano ? ERodzajInfo.Ostrzezenie : ERodzajInfo.Sukces);

            // With no fixed caption given, the button gets back the caption parked in its Tag.
            UstawStanOperacji(trwa: false, przycisk: przycisk);
            return liczniki;
        }

        /// <summary>Liczniki wyników operacji, aktualizowane z wątku tła.</summary>
        private class LicznikiOperacji
        {
            /// <summary>
            /// Written by the background callback and read by the UI timer without locks; the final
            /// values are read after the task has been awaited.
            /// </summary>
            public int Zmienione, BezZmian, Bledy;
            /// <summary>
            /// volatile so each timer tick reads the latest index written by the worker.
            /// </summary>
            public volatile int Postep;
            /// <summary>
            /// Set once before the work starts and used as the progress bar maximum.
            /// </summary>
            public int Razem;
        }

        /// <summary>
        /// Odświeża pasek postępu i przenosi do dziennika linie zebrane w kolejce.
        /// </summary>
        private void PokazPaczkeWynikow(string nazwaOperacji, LicznikiOperacji liczniki,
                                        ConcurrentQueue<(string wiadomosc, bool blad)> kolejka)
        {
            // Shows the running counts in the status text together with the bar position.
            PokazPostep(liczniki.Postep, liczniki.Razem, $"{nazwaOperacji} (zmieniono {liczniki.Zmienione}, pominięto {liczniki.BezZmian}, błędy {liczniki.Bledy})");

            // Drains all queued lines into one batch so the journal scrolls once per tick.
            var paczka = new List<(string wiadomosc, bool blad)>();
            while (kolejka.TryDequeue(out var wpis)) paczka.Add(wpis);
            DodajLogi(paczka);
        }

        /// <summary>
        /// Operacja na KPiR wykonywana przez Rachmistrza (w tle); raportuje postęp i wyniki.
        /// </summary>
        private delegate List<QuabeLia.WynikOperacji> OperacjaMasowa(List<int> ids,
            Action<QuabeLia.WynikOperacji, int, int> raportuj, CancellationToken token);

        /// <summary>
        /// Picks the word form for a count: 1 gives wpis, 2 to 4 and 22 to 24 give wpisy, while 0,
        /// 5, 11 to 14, 25 and 112 give wpisów.
        /// </summary>
        private static string Odmiana(int n)
        {
            if (n == 1) return "wpis";
            int reszta = n % 10, reszta100 = n % 100;
            return reszta >= 2 && reszta <= 4 && (reszta100 < 12 || reszta100 > 14) ? "wpisy" : "wpisów";
        }

        private void AktualizujInfoKwotowe(int zaznaczone, int przychody, int koszty)
        {
            // New brushes are built on every call.
            var szary = new SolidColorBrush(Color.FromRgb(100, 116, 139));
            var zielony = new SolidColorBrush(Color.FromRgb(16, 185, 129));
            var ciemnozielony = new SolidColorBrush(Color.FromRgb(11, 94, 79));
            var czerwony = new SolidColorBrush(Color.FromRgb(239, 68, 68));

            string info; Brush kolor;
            // Both kinds checked is flagged in red, since amount operations refuse mixed
            // selections.
            if (zaznaczone == 0) { info = "Zaznacz wpisy, aby wykonać operację"; kolor = szary; }
            else if (przychody > 0 && koszty > 0) { info = "Zaznaczono przychody i koszty naraz — operacje kwotowe wymagają jednego rodzaju"; kolor = czerwony; }
            else if (przychody > 0) { info = $"Zaznaczono przychody ({przychody}) — dostępne kolumny 9 i 10"; kolor = zielony; }
            else { info = $"Zaznaczono koszty ({koszty}) — dostępne kolumny 12–15"; kolor = ciemnozielony; }

            // Both amount tabs show the same hint, so the user sees it whichever tab is open.
            txtKwotaInfo.Text = info; txtKwotaInfo.Foreground = kolor;
            txtPrzeniesInfo.Text = info; txtPrzeniesInfo.Foreground = kolor;
        }
    }
}
