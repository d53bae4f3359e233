/*
 * Runs the settings window of an add-on for Rachmistrz nexo PRO. It fills SQL, nexo operator and
 * licence controls from the active profile, tests the SQL connection to list entities and their
 * operators, adapts the program to an entity's nexo version on a BackgroundWorker, checks licences
 * off the UI thread, and starts the Sfera session. Per-profile data lives in UIManager.Ustawienia,
 * whose Aktywny profile most handlers read and write. UstawieniaGlobalne holds shared flags such
 * as Demo and NexoUruchomione, which kpirView also reads. Startup goes from the constructor load
 * to Window_ContentRendered and then to UruchomProfilAsync, which checks the licence and may start
 * Sfera without dialogs. The _ladowanieProfili flag mutes profile-combo events while code fills
 * controls, and a generation counter lets only the newest licence check update the labels.
 */
using ApiNexoDodatki;
using QuabeLia;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace NexoRachmistrzOpisyKPiR
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Base window title. UstawNexoUruchomione appends entity, nexo version and operator to it,
        /// UstawNexoNieuruchomione restores it, and the profile-load error box uses it as its
        /// caption.
        /// </summary>
        public const string TytulBazowy = "Zbiorcze opisy KPiR dla Rachmistrza nexo PRO";

        /// <summary>
        /// Becomes true only after the constructor has run UI_Zaladuj.
        /// WypelnijKontrolkiZAktywnegoProfilu checks it, so the first fill during construction does
        /// not start UruchomProfilAsync; Window_ContentRendered starts it instead.
        /// </summary>
        public bool UI_Zaladowane { get; private set; }

        /// <summary>
        /// General operations log under UstawieniaGlobalne.SciezkaLogow. Licence messages go to a
        /// separate "licencja" log through ZalogujLicencje.
        /// </summary>
        private readonly PlikLog log = new PlikLog(UstawieniaGlobalne.SciezkaLogow, "operacje");

        /// <summary>
        /// Set in UruchomSfereAsync just before Sfera is started, even if that start then fails.
        /// buttonDostosujDoNexo_Click refuses to adapt while it is set, and nothing in this class
        /// clears it, so only a new program run allows adaptation again.
        /// </summary>
        private bool uruchomBylKlikniety = false;
        /// <summary>
        /// Constructor argument. When true, Window_ContentRendered runs the elevated adaptation
        /// path instead of the normal profile start.
        /// </summary>
        private readonly bool _dostosuj;

        /// <summary>
        /// Runs Dostosowywacz.Dostosuj off the UI thread. Its handlers are attached once, from the
        /// constructor, in InicjalizujDostosowywacz.
        /// </summary>
        private readonly BackgroundWorker bgDostosowywania = new BackgroundWorker();

        /// <summary>
        /// Year-month-day pattern used for every licence date shown in labels and in demo-reason
        /// details.
        /// </summary>
        private const string FormatDatyLicencji = "yyyy-MM-dd";

        /// <summary>
        /// Raised by each SprawdzLicencjeAsync call. A check whose captured value no longer matches
        /// when its network call returns drops its result.
        /// </summary>
        private int _pokolenieSprawdzaniaLicencji;

        public MainWindow(bool dostosuj = false)
        {
            // Named controls exist only after InitializeComponent, so every step below that
            // touches a control has to follow it.
            InitializeComponent();
            _dostosuj = dostosuj;
            InicjalizujDostosowywacz();

            labelWersjaZainstalowana.Content = UstawieniaGlobalne.Wersja;
            expanderPolaczenieNexo.Header = $"2. Połączenie z Rachmistrzem nexo PRO (od wersji {UstawieniaGlobalne.MinimalnaWersjaNexo})";

            // If a configured link is not a valid absolute URI, the exception is ignored and the
            // hyperlink keeps whatever target the XAML gave it.
            try { hyperlinkPobierzWersje.NavigateUri = new Uri(UstawieniaGlobalne.LinkPobierz); } catch { }
            try { hyperlinkKup.NavigateUri = new Uri(UstawieniaGlobalne.LinkKup); } catch { }

            // Loading can already call buttonTestujSQL_Click with a null sender, which tests SQL
            // without saving settings, when the profile remembers a working connection.
            UI_Zaladuj();
            UI_Zaladowane = true;
        }

        // ----------------

        private void UI_Zaladuj()
        {
            // Order matters: settings are read before geometry and profile controls use them. The
            // first exception skips the remaining steps and shows the settings file path.
            try
            {
                UIManager.Wczytaj();
                PrzywrocGeometrieOkna();
                OdswiezListeProfili();
                WypelnijKontrolkiZAktywnegoProfilu();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas wczytywania ustawień użytkownika:\n\n" + ex.Message +
                    "\n\nAby nie stracić zapisanej konfiguracji, program NIE BĘDZIE teraz zapisywał ustawień. Zamknij program i sprawdź plik:\n" +
                    UIManager.SciezkaPliku + "\n\nJeśli plik jest uszkodzony, obok może znajdować się kopia z poprzedniego zapisu (UstawieniaUI.xml.bak).",
                    "Nie wczytano ustawień", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Sizes of zero or less leave the XAML size as it is. A width above zero also marks that a
        /// position was recorded earlier, so only then is a saved position considered.
        /// </summary>
        private void PrzywrocGeometrieOkna()
        {
            var ustawienia = UIManager.Ustawienia;

            if (ustawienia.Window_StateMaxim)
            {
                WindowState = WindowState.Maximized;
            }
            if (ustawienia.Window_height > 0)
            {
                Height = ustawienia.Window_height;
            }
            if (ustawienia.Window_width > 0)
            {
                Width = ustawienia.Window_width;
            }

            // A 50x50 probe at the saved top-left corner has to overlap the working area of some
            // screen. For example, a saved posX of -3000 with a single screen spanning 0 to 1920
            // overlaps nothing, so the window opens centred instead of off-screen.
            var ekran = new System.Drawing.Rectangle((int)ustawienia.Window_posX, (int)ustawienia.Window_posY, 50, 50);
            if (ustawienia.Window_width > 0 && System.Windows.Forms.Screen.AllScreens.Any(s => s.WorkingArea.IntersectsWith(ekran)))
            {
                WindowStartupLocation = WindowStartupLocation.Manual;
                Left = ustawienia.Window_posX;
                Top = ustawienia.Window_posY;
            }
            else
            {
                WindowStartupLocation = WindowStartupLocation.CenterScreen;
            }
        }

        // Zapisuje wszystko co dotyczy aktualnego profilu (kontrolki + geometria okna). Profile nie są osobnym plikiem,
        // więc UIManager.Zapisz zapisuje je wszystkie naraz.
        private void UI_Zapisz()
        {
            // Steps run in order: controls into the profile, window geometry, the KPiR view's
            // settings, then one write of the whole file. An exception in any step skips the rest,
            // including the write, and shows a warning.
            try
            {
                ZapiszKontrolkiDoProfilu();
                ZapamietajGeometrieOkna();
                kpirView.ZapiszUstawienia();
                UIManager.Zapisz();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas zapisywania ustawień użytkownika:\n\n" + ex.Message,
                    "Ustawienia", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Copies control values into the active profile object; nothing is written to disk here.
        /// </summary>
        private void ZapiszKontrolkiDoProfilu()
        {
            var profil = Aktywny;
            profil.SQL_Server = textBoxSqlSerwer.Text;
            profil.SQL_User = textBoxSqlUser.Text;
            profil.SQL_Pass = passwordBoxSqlPassword.Password;
            profil.SQL_Authentication = checkBoxAutentykacja.IsChecked ?? false;
            // The stored "connected" state comes from the label text that UstawStatusSql sets.
            // Changing that text in one place without the other breaks the auto-test when a
            // profile loads.
            profil.SQL_ConfiguredOk = labelSqlStatus.Content?.ToString() == "Połączono";

            // Entity and operator are overwritten only when something is selected, so empty combos
            // after a failed test keep the previously saved values.
            if (!string.IsNullOrWhiteSpace(PodmiotWybrany))
            {
                profil.SQL_Database = PodmiotWybrany;
            }
            if (comboBoxOperatorErp.SelectedValue != null)
            {
                profil.ERP_Operator = comboBoxOperatorErp.SelectedValue.ToString();
            }
            profil.ERP_ZapisujHaslo = checkBoxZapisujHaslo.IsChecked ?? false;
            // The operator password is kept only when the "save password" box is ticked; otherwise
            // an empty string replaces any stored one.
            profil.ERP_OperatorPass = profil.ERP_ZapisujHaslo ? passwordBoxHasloErp.Password : "";
            profil.Licencja_NIP = textBoxLicencjaNip.Text.Trim();
            profil.Licencja_Klucz = textBoxLicencjaKlucz.Text.Trim();
        }

        /// <summary>
        /// Position and size are recorded only in the Normal state, so a maximised or minimised
        /// window does not overwrite the restore bounds. The maximised flag is recorded on every
        /// call.
        /// </summary>
        private void ZapamietajGeometrieOkna()
        {
            var ustawienia = UIManager.Ustawienia;
            ustawienia.Window_StateMaxim = WindowState == WindowState.Maximized;
            if (WindowState == WindowState.Normal)
            {
                ustawienia.Window_posX = Left;
                ustawienia.Window_posY = Top;
                ustawienia.Window_height = Height;
                ustawienia.Window_width = Width;
            }
        }

        // ----------------

        private void InicjalizujDostosowywacz()
        {
            // Progress does not use ReportProgress. It arrives through Dostosowywacz.OnPostepPrac
            // and is marshalled to the UI in Dostosowywanie_OnPostepPrac.
            bgDostosowywania.WorkerReportsProgress = true;
            bgDostosowywania.DoWork += BgDostosowywania_DoWork;
            bgDostosowywania.RunWorkerCompleted += BgDostosowywania_RunWorkerCompleted;
        }

        /// <summary>
        /// Runs when the window is created with dostosuj set. Without administrator rights it stops
        /// after a message.
        /// </summary>
        private void DostosujPoPodniesieniuUprawnien()
        {
            if (!UstawieniaGlobalne.IsAdministrator())
            {
                MessageBox.Show("Program NIE został uruchomiony z uprawnieniami administratora. Poproś administratora systemu o dostęp na czas dostosowywania.", "Brak uprawnień administratora", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            // A null sender tests SQL without saving. This fills the entity combo from the
            // profile's saved entity, which the adaptation below requires; otherwise it stops with
            // the "choose entity" warning.
            buttonTestujSQL_Click(null, null);
            MessageBox.Show("Program został uruchomiony z uprawnieniami administratora. Teraz nastąpi próba dostosowywania.", "Możesz dostosować", MessageBoxButton.OK, MessageBoxImage.Information);
            buttonDostosujDoNexo_Click(null, null);
        }

        /// <summary>
        /// A null sender marks a programmatic call, which skips the pre-save. The checks then run
        /// in order: an earlier Sfera start attempt, then a selected entity.
        /// </summary>
        private void buttonDostosujDoNexo_Click(object sender, RoutedEventArgs e)
        {
            if (sender != null)
            {
                UI_Zapisz();
            }

            if (uruchomBylKlikniety)
            {
                MessageBox.Show("Nastąpiła próba uruchomienia nexo, więc przed próbą dostosowania należy uruchomić program ponownie.", "Uruchom ponownie", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            if (string.IsNullOrWhiteSpace(PodmiotWybrany))
            {
                MessageBox.Show("Wybierz podmiot, do którego wersji program ma się dostosować (najpierw „Testuj połączenie”).", "Brak podmiotu", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // With administrator rights, adaptation starts on the worker. Without them, the
                // adapted flag is saved as true and elevation is requested.
                if (UstawieniaGlobalne.IsAdministrator())
                {
                    // The sections are re-enabled in BgDostosowywania_RunWorkerCompleted.
                    UI_ZmienStan(false);
                    // The target version is the label text filled by
                    // comboBoxPodmiotNexo_SelectionChanged. It can also be a placeholder such as
                    // "(nie odczytano)".
                    Dostosowywacz.PorzadanaWersja = labelWersjaWybranegoPodmiotu.Content?.ToString();
                    // The handler is removed first, so a repeated run keeps a single subscription.
                    Dostosowywacz.OnPostepPrac -= Dostosowywanie_OnPostepPrac;
                    Dostosowywacz.OnPostepPrac += Dostosowywanie_OnPostepPrac;

                    // Connection data is copied into static storage here, on the UI thread,
                    // because DoWork reads DanePolaczeniaZeStartu and not the controls.
                    DanePolaczeniaZeStartu.Ustaw(textBoxSqlSerwer.Text, PodmiotWybrany, comboBoxOperatorErp.SelectedValue?.ToString(), passwordBoxHasloErp.Password, checkBoxAutentykacja.IsChecked ?? false, textBoxSqlUser.Text, passwordBoxSqlPassword.Password);

                    labelDostosowywanieNexo.Visibility = Visibility.Visible;
                    FunkcjeUI.Refresh(labelDostosowywanieNexo);
                    // BackgroundWorker throws InvalidOperationException if a run is still busy;
                    // the catch below shows that as a warning and stores the flag as false.
                    bgDostosowywania.RunWorkerAsync();
                }
                else
                {
                    MessageBox.Show("Do uruchomienia tej funkcji potrzebne są uprawnienia administratora systemu Windows.\n\nProgram uruchomi się teraz ponownie z żądaniem uprawnień administratora");
                    ZapiszFlageDostosowania(true);
                    UstawieniaGlobalne.ElevateApp();
                }
            }
            catch (Exception ex)
            {
                // Any exception in the block above leaves the adapted flag saved as false.
                ZapiszFlageDostosowania(false);
                MessageBox.Show(ex.Message, "Błąd", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        // Zapamiętuje, do której wersji nexo program został dostosowany (dokładna wersja zainstalowanego podmiotu).
        private void ZapiszFlageDostosowania(bool dostosowano)
        {
            // The version stored is whatever the entity-version label shows at call time, so the
            // completion handler records the version that was shown when the worker finished. Save
            // failures are only logged as warnings.
            try
            {
                UIManager.Ustawienia.Dostosowano = dostosowano;
                UIManager.Ustawienia.Dostosowano_DoWersji = labelWersjaWybranegoPodmiotu.Content?.ToString() ?? "";
                labelWersjaDostosowana.Content = string.IsNullOrWhiteSpace(UIManager.Ustawienia.Dostosowano_DoWersji) ? "(brak)" : UIManager.Ustawienia.Dostosowano_DoWersji;
                UIManager.Zapisz();
            }
            catch (Exception ex)
            {
                log.Loguj("Nie udało się zapisać flagi dostosowania: " + ex.Message, ERodzajInfo.Ostrzezenie);
            }
        }

        /// <summary>
        /// Runs on a thread-pool thread and uses only static state: the current process name, the
        /// connection data stored before RunWorkerAsync, and the active profile's NIP for the
        /// remote log.
        /// </summary>
        private void BgDostosowywania_DoWork(object sender, DoWorkEventArgs e)
        {
            try
            {
                Dostosowywacz.Dostosuj(Process.GetCurrentProcess().ProcessName, DanePolaczeniaZeStartu.Baza, DanePolaczeniaZeStartu.Serwer, DanePolaczeniaZeStartu.BazaUser, DanePolaczeniaZeStartu.BazaPassword, DanePolaczeniaZeStartu.Autentykacja);

                // An adaptation error is sent to the remote log from the worker thread; DoWork has
                // no UI, so an exception is kept as the adaptation error (unless one is already
                // set, e.g. when only the log send failed) for the completion handler to show.
                if (Dostosowywacz.BladDostosowywania != "")
                {
                    DaneProgramu dane = UstawieniaGlobalne.Pobierz_DaneDodatku();
                    UstawieniaGlobalne.ApiZenrilor.WyslijLog(dane.Symbol, UIManager.Ustawienia.Aktywny?.Licencja_NIP, dane.Wersja, "", "dostosowywacz", Dostosowywacz.BladDostosowywania);
                }
            }
            catch (Exception ex)
            {
                if (Dostosowywacz.BladDostosowywania == "")
                {
                    Dostosowywacz.BladDostosowywania = ex.Message;
                }
            }
        }

        /// <summary>
        /// Runs on the UI thread. The adapted flag is written as true after every completed run,
        /// before the outcome is inspected.
        /// </summary>
        private void BgDostosowywania_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            labelDostosowywanieNexo.Visibility = Visibility.Hidden;
            ZapiszFlageDostosowania(true);
            try
            {
                // Download errors are thrown into this method's own catch, so they appear with the
                // package hint text.
                string bledyPobierania = Dostosowywacz.BledyPobierania;
                if (bledyPobierania != "")
                {
                    throw new Exception("Nie udało się pobrać niektórych pakietów podmiotu nexo: " + bledyPobierania + "\n\nSprawdź, czy program posiada dostęp do tej ścieżki i nie jest używany przez inny proces.");
                }

                // Reaching this point means bledyPobierania is empty, so the outcome shown depends
                // only on BladDostosowywania.
                if (Dostosowywacz.BladDostosowywania == "" && bledyPobierania == "")
                {
                    MessageBox.Show("Wygląda na to, że dostosowano poprawnie", "Dostosowano", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                else
                {
                    MessageBox.Show("Wystąpił błąd podczas dostosowywania: " + Dostosowywacz.BladDostosowywania, "Błąd dostosowywania", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Wystąpił błąd podczas dostosowywania: " + ex.Message, "Błąd dostosowywania", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            // Re-enables the sections, then reloads the entity version and operator list. The
            // handler ignores both arguments, so passing nulls is enough.
            UI_ZmienStan(true);
            comboBoxPodmiotNexo_SelectionChanged(null, null); //żeby odświeżyć wersję nexo
        }

        /// <summary>
        /// Enables or disables the SQL, nexo, licence and profile sections together while
        /// adaptation runs.
        /// </summary>
        private void UI_ZmienStan(bool stan)
        {
            expanderPolaczenieZBaza.IsEnabled = stan;
            expanderPolaczenieNexo.IsEnabled = stan;
            expanderLicencja.IsEnabled = stan;
            groupBoxProfil.IsEnabled = stan;
        }

        /// <summary>
        /// Skips updates when suma is zero, which would divide by zero, or when the percentage
        /// would exceed 100. Integer division truncates: idx 3 of 12 gives 25, 1 of 3 gives 33, and
        /// 13 of 12 gives 108, which is skipped. The opis argument is not used.
        /// </summary>
        private void Dostosowywanie_OnPostepPrac(int idxForward, int suma, string opis = null)
        {
            if (suma > 0 && (idxForward * 100) / suma <= 100)
            {
                // The event is raised from the worker thread, so the bar is set through the
                // dispatcher at Render priority.
                Application.Current.Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Render, new Action(delegate { progressBar.Value = (idxForward * 100) / suma; }));
            }
        }

        // ----------------

        private void Window_ContentRendered(object sender, EventArgs e)
        {
            // The returned task is not awaited, so the version check runs alongside what follows.
            SprawdzWersjeAsync();   // sprawdzenie wersji programu/paczki nie zależy od konfiguracji — zaczynamy od tego

            // On the adaptation path, UruchomProfilAsync is not called from here.
            if (_dostosuj)
            {
                DostosujPoPodniesieniuUprawnien();
                return;
            }
            // Od tego momentu samo odczytanie ustawień potrafi zająć dłużej (TLS/internet), więc wykonujemy
            // to asynchronicznie — okno startowe pojawia się od razu.
            UruchomProfilAsync();
        }

        private void Window_Closing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // While KPiR work is running the user must confirm. No, the default, cancels closing;
            // Yes cancels the work and then continues with the save and Sfera shutdown.
            if (kpirView.TrwaPraca)
            {
                if (MessageBox.Show("Trwa operacja na wpisach KPiR. Zamknięcie programu przerwie ją po bieżącym wpisie.\n\nCzy na pewno zamknąć?", "Operacja w toku", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }
                kpirView.AnulujPrace();
            }
            UI_Zapisz();
            try
            {
                // Errors from ending Sfera are ignored so that closing is not blocked.
                UstawieniaGlobalne.NexoHelper?.ZakonczSfere();
            }
            catch { }
        }
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // Geometry is captured on every resize so the latest Normal-state bounds are known.
            // Errors are ignored, as resizing can happen while settings are in any state.
            try { ZapamietajGeometrieOkna(); } catch { }
        }
        private void textBoxSql_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // Passing the button as sender makes the test save settings afterwards, just like
                // a real click.
                buttonTestujSQL_Click(buttonTestujSQL, null);
            }
        }

        private void textBoxNexo_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // A non-null sender puts the start in click mode, which shows prompts and error
                // dialogs.
                buttonUruchomSfere_Click(buttonUruchomSfere, null);
            }
        }

        private void textBoxLicencja_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.Enter)
            {
                // A non-null sender forces the licence to be fetched from the server.
                buttonSprawdzLicencje_Click(buttonSprawdzLicencje, null);
            }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // The link opens through UstawieniaGlobalne.OtworzLink, and Handled stops the
            // Hyperlink's default navigation.
            UstawieniaGlobalne.OtworzLink(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private async void buttonSprawdzLicencje_Click(object sender, RoutedEventArgs e)
        {
            // Refused while KPiR work runs because a check changes UstawieniaGlobalne.Demo
            // mid-operation.
            if (kpirView.TrwaPraca)
            {
                MessageBox.Show("Trwa pobieranie lub operacja na wpisach KPiR — nie można teraz sprawdzić licencji.\n\nSprawdzenie przestawia stan licencji w trakcie operacji. Poczekaj na zakończenie albo anuluj ją w module KPiR.", "Trwa praca", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }
            await SprawdzLicencjeAsync(sender != null); // klik = wymuszenie pobrania z serwera
        }

        // Sprawdza stan licencji i AllIn-a w wątku tle (żądania HTTPS do zenrilor nie mogą blokować wątku UI).
        // Token _pokolenieSprawdzaniaLicencji chroni przed wyścigiem, gdy stan oceniają dwie ścieżki
        // (odświeżenie startowe i kontynuacja Sfery po uruchomieniu nexo) — liczy się wynik najnowszego sprawdzenia.
        internal async Task SprawdzLicencjeAsync(bool wymusPobranieZSerwera)
        {
            // Example: check A takes generation 1 and check B takes 2. When A's request returns, 1
            // differs from 2, so only B updates the labels.
            int mojePokolenie = ++_pokolenieSprawdzaniaLicencji;

            string nip = (textBoxLicencjaNip.Text ?? "").Trim();
            // All spaces are removed before trimming, so "AB CD" becomes "ABCD".
            string klucz = (textBoxLicencjaKlucz.Text ?? "").Replace(" ", "").Trim();
            UstawieniaGlobalne.PodanyKlucz = klucz;

            // The entered values go into the profile before any network call, so they are saved on
            // the demo path too.
            Aktywny.Licencja_NIP = nip;
            Aktywny.Licencja_Klucz = klucz;

            // An empty or "demo" field skips the server. The labels show DEMO, the demo reason is
            // set (which logs nothing for this reason), and the settings are saved.
            if (CzyDemoZWyboru(nip, klucz))
            {
                UstawEtykietyLicencji("DEMO", "", UstawieniaGlobalne.KolorOstrzezenia);
                UstawEtykietyAllIn("—", UstawieniaGlobalne.KolorOstrzezenia);
                UstawDemo(EPowodDemo.BrakKluczaLubNip, "");
                try { UIManager.Zapisz(); } catch { }
                return;
            }

            UstawEtykietyLicencji("Sprawdzanie...", "", UstawieniaGlobalne.KolorOstrzezenia);
            UstawEtykietyAllIn("Sprawdzanie...", UstawieniaGlobalne.KolorOstrzezenia);

            (Licencja lic, Licencja licAllIn, string bladPobrania) = await PobierzLicencjeAsync(nip, klucz, wymusPobranieZSerwera);
            if (mojePokolenie != _pokolenieSprawdzaniaLicencji)
            {
                return; // pojawiło się nowsze sprawdzenie — wygrywa ono
            }

            // Only the newest check reaches here; it shows its result and saves the profile.
            PokazWynikLicencji(lic, licAllIn, bladPobrania, nip, klucz, wymusPobranieZSerwera);
            try { UIManager.Zapisz(); } catch { }
        }

        /// <summary>
        /// Either field empty or whitespace, or equal to "demo" ignoring case, selects demo. For
        /// example NIP "DEMO" with any key is demo.
        /// </summary>
        private static bool CzyDemoZWyboru(string nip, string klucz)
        {
            return string.IsNullOrWhiteSpace(nip) || nip.Equals("demo", StringComparison.OrdinalIgnoreCase)
                || string.IsNullOrWhiteSpace(klucz) || klucz.Equals("demo", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns the program licence, the AllIn licence and the program fetch error. The symbol
        /// is read before Task.Run, so only the two API calls run off the UI thread.
        /// </summary>
        private static async Task<(Licencja licencja, Licencja licencjaAllIn, string blad)> PobierzLicencjeAsync(string nip, string klucz, bool wymus)
        {
            string symbol = UstawieniaGlobalne.Pobierz_DaneDodatku().Symbol;
            Licencja lic = null;
            Licencja licAllIn = null;
            string blad = null;
            // The lambda writes the captured locals; they are read only after the await, by which
            // point the lambda has finished.
            await Task.Run(() =>
            {
                try
                {
                    lic = UstawieniaGlobalne.ApiDlaNipu(nip).PobierzLicencjeNexo(nip, symbol, klucz, wymus);
                }
                catch (Exception exLic)
                {
                    blad = exLic.Message;
                }
                try
                {
                    // AllIn fetch errors are dropped, leaving licAllIn null, which
                    // PokazStatusAllIn shows as "Brak".
                    licAllIn = UstawieniaGlobalne.ApiDlaNipu(nip).PobierzLicencjeAllInNexo(nip, wymus);
                }
                catch (Exception) { }
            });

            // Brak osobnej licencji tego programu, ale podany klucz zgadza się z kluczem licencji AllIn —
            // traktujemy go wtedy jak licencję programu.
            if ((lic == null || string.IsNullOrEmpty(lic.Klucz))
                && licAllIn != null
                && !string.IsNullOrEmpty(licAllIn.Klucz)
                && UstawieniaGlobalne.NormalizujKlucz(licAllIn.Klucz) == UstawieniaGlobalne.NormalizujKlucz(klucz))
            {
                // When the AllIn key is used in place of the program licence, any program fetch
                // error is discarded.
                return (licAllIn, licAllIn, null);
            }
            return (lic, licAllIn, blad);
        }

        /// <summary>
        /// Conditions are tested in order, and the first match sets the labels and demo reason and
        /// returns: no licence object, empty key, key mismatch, expired, blocked, NIP differing
        /// from a running entity, and otherwise active. Dialogs appear only when the server fetch
        /// was forced.
        /// </summary>
        private void PokazWynikLicencji(Licencja lic, Licencja licAllIn, string bladPobrania, string nip, string klucz, bool wymusPobranieZSerwera)
        {
            if (lic == null)
            {
                UstawEtykietyLicencji("Błąd pobrania licencji", "", UstawieniaGlobalne.KolorBledu);
                UstawDemo(EPowodDemo.BladPobrania, bladPobrania);
                ZalogujLicencje("Błąd pobrania licencji (NIP " + nip + "): " + bladPobrania, ERodzajInfo.Blad);
                if (wymusPobranieZSerwera)
                {
                    PokazBladPobrania(bladPobrania);
                }
                return;
            }

            if (string.IsNullOrEmpty(lic.Klucz))
            {
                UstawEtykietyLicencji("Brak takiej licencji dla podanego NIP", "", UstawieniaGlobalne.KolorOstrzezenia);
                UstawDemo(EPowodDemo.BrakLicencji, "");
                if (wymusPobranieZSerwera)
                {
                    MessageBox.Show("Nie odnaleziono licencji dla podanego NIP.\n\nJeżeli zakupiłeś klucz, to być może wpisujesz klucz z innego dodatku (np. klucz Importera towarów w programie do opisów KPiR albo klucz zakupiony dla dodatku pod Subiekta GT).", "Brak takiej licencji", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            if (UstawieniaGlobalne.NormalizujKlucz(lic.Klucz) != UstawieniaGlobalne.NormalizujKlucz(klucz))
            {
                // The mismatch case is split by date. If WaznaDo is not before DataDzis, it
                // becomes BlednyKlucz with no detail; otherwise WielokrotneSprobyZlegoKlucza, with
                // WaznaDo formatted as the detail.
                bool niezalogowanyNaDokumentacje = lic.WaznaDo >= lic.DataDzis;
                UstawEtykietyLicencji(niezalogowanyNaDokumentacje ? "Błędny klucz licencyjny" : "Błąd licencji", "", UstawieniaGlobalne.KolorBledu);
                UstawDemo(niezalogowanyNaDokumentacje ? EPowodDemo.BlednyKlucz : EPowodDemo.WielokrotneSprobyZlegoKlucza, niezalogowanyNaDokumentacje ? "" : lic.WaznaDo.ToString(FormatDatyLicencji));
                return;
            }

            // Expiry uses DataDzis from the licence object, not the local clock. A WaznaDo equal
            // to DataDzis still counts as valid.
            if (lic.WaznaDo < lic.DataDzis)
            {
                UstawEtykietyLicencji("Wygasła", $"(do {lic.WaznaDo.ToString(FormatDatyLicencji)})", UstawieniaGlobalne.KolorBledu);
                UstawDemo(EPowodDemo.Wygasla, lic.WaznaDo.ToString(FormatDatyLicencji));
                return;
            }

            if (lic.Zablokowana)
            {
                // An empty block reason leaves the term part empty, so the label shows only
                // "Zablokowana".
                UstawEtykietyLicencji("Zablokowana", string.IsNullOrEmpty(lic.ZablokowanaPowod) ? "" : "— " + lic.ZablokowanaPowod, UstawieniaGlobalne.KolorBledu);
                UstawDemo(EPowodDemo.Zablokowana, lic.ZablokowanaPowod);
                return;
            }

            // Gdy Sfera nie jest uruchomiona, NIP podmiotu nie jest odczytywany — wtedy nie ma czego porównywać z NIP licencji.
            string nipPodmiotu = UstawieniaGlobalne.NexoUruchomione ? PobierzNipPodmiotuLubPusty() : "";
            // A NIP mismatch is reported only when the entity NIP was read; NipZgodny decides
            // whether the two values match.
            if (!string.IsNullOrEmpty(nipPodmiotu) && !UstawieniaGlobalne.NipZgodny(nip, nipPodmiotu))
            {
                UstawEtykietyLicencji("Licencja na inny NIP niż podmiot", "(podmiot: " + nipPodmiotu + ")", UstawieniaGlobalne.KolorBledu);
                UstawDemo(EPowodDemo.NiezgodnyNip, "licencja: " + nip + ", podmiot: " + nipPodmiotu);
                ZalogujLicencje("Niezgodność NIP — licencja: " + nip + ", podmiot: " + nipPodmiotu, ERodzajInfo.Blad);
                return;
            }

            // The AllIn status is filled only on this branch. The demo branches leave it at "—"
            // through UstawDemo.
            UstawEtykietyLicencji("Aktywna", OpisTerminuLic(lic), UstawieniaGlobalne.KolorSukces);
            UstawDemo(EPowodDemo.Licencjonowany, "");
            PokazStatusAllIn(licAllIn);
        }

        private static string OpisTerminuLic(Licencja lic)
        {
            // Unlimited licences show "dożywotnio"; the rest show "do " followed by WaznaDo in the
            // licence date format.
            return lic.CzyBezterminowa ? "dożywotnio" : "do " + lic.WaznaDo.ToString(FormatDatyLicencji);
        }

        private static void PokazBladPobrania(string bladPobrania)
        {
            // Two dialogs: first general connection advice, then the raw error text.
            MessageBox.Show("Program nie mógł pobrać danych licencji.\n\nSprawdź połączenie z internetem.\n\nNiektóre firewalle lub antywirusy mogą blokować połączenie z serwerem licencji. Czasem przez zaawansowane konfiguracje sieci (np. proxy) również nie udaje się ustanowić połączenia. Należy wtedy skontaktować się z administratorem sieci lokalnej lub dostawcą internetu.", "Brak połączenia", MessageBoxButton.OK, MessageBoxImage.Warning);
            MessageBox.Show("Szczegóły błędu podczas pobierania licencji:\n\n" + bladPobrania, "Szczegóły błędu", MessageBoxButton.OK, MessageBoxImage.Error);
        }

        private void PokazStatusAllIn(Licencja licAllIn)
        {
            // Four outcomes: no key gives Brak; a valid date and not blocked gives active with its
            // term; an expired date gives expired, whether blocked or not; the remaining case,
            // blocked within the date, gives blocked with its reason.
            if (licAllIn == null || string.IsNullOrWhiteSpace(licAllIn.Klucz))
            {
                UstawEtykietyAllIn("Brak", UstawieniaGlobalne.KolorOstrzezenia);
            }
            else if (licAllIn.WaznaDo >= licAllIn.DataDzis && !licAllIn.Zablokowana)
            {
                UstawEtykietyAllIn("Aktywna " + OpisTerminuLic(licAllIn), UstawieniaGlobalne.KolorSukces);
            }
            else if (licAllIn.WaznaDo < licAllIn.DataDzis)
            {
                UstawEtykietyAllIn($"Wygasła (do {licAllIn.WaznaDo.ToString(FormatDatyLicencji)})", UstawieniaGlobalne.KolorBledu);
            }
            else
            {
                UstawEtykietyAllIn("Zablokowana" + (string.IsNullOrEmpty(licAllIn.ZablokowanaPowod) ? "" : " — " + licAllIn.ZablokowanaPowod), UstawieniaGlobalne.KolorBledu);
            }
        }

        private void UstawEtykietyLicencji(string status, string termin, System.Windows.Media.Brush kolor)
        {
            // The combined label joins status and term with a space, for example "Wygasła" and
            // "(do …)". The other two labels hold them separately.
            labelLicencjaStatus.Content = string.IsNullOrEmpty(termin) ? status : status + " " + termin;
            labelLicencjaStatus.Foreground = kolor;
            labelStatusLicencji.Content = status;
            labelStatusLicencji.Foreground = kolor;
            labelStatusLicencjiDo.Content = termin;
            labelStatusLicencjiDo.Foreground = kolor;
        }

        private void UstawEtykietyAllIn(string tekst, System.Windows.Media.Brush kolor)
        {
            // The AllIn status is mirrored into two labels that show the same text and colour.
            labelLicencjaAllIn.Content = tekst;
            labelLicencjaAllIn.Foreground = kolor;
            labelStatusAllIn.Content = tekst;
            labelStatusAllIn.Foreground = kolor;
        }

        private void UstawDemo(EPowodDemo powod, string szczegoly)
        {
            // Every reason except Licencjonowany switches the program to demo and shows the "buy
            // licence" link.
            bool demo = powod != EPowodDemo.Licencjonowany;
            UstawieniaGlobalne.Demo = demo;
            UstawieniaGlobalne.PowodDemo = powod;
            UstawieniaGlobalne.PowodDemoSzczegoly = szczegoly ?? "";
            textBlockKupLicencje.Visibility = demo ? Visibility.Visible : Visibility.Collapsed;
            if (demo)
            {
                // In demo the AllIn label is reset to "—", overriding anything set earlier.
                UstawEtykietyAllIn("—", UstawieniaGlobalne.KolorOstrzezenia);
                ZmienExpanderNaCzerwono(expanderLicencja);
                // Missing key or NIP is not logged here, and a fetch error is logged by
                // PokazWynikLicencji itself.
                if (powod != EPowodDemo.BrakKluczaLubNip && powod != EPowodDemo.BladPobrania)
                {
                    ZalogujLicencje("Tryb DEMO: " + UstawieniaGlobalne.OpisPowoduDemo(), ERodzajInfo.Ostrzezenie);
                }
            }
            else
            {
                ZmienExpanderNaZielono(expanderLicencja);
            }
            // The null-conditional call allows this method to run before kpirView is available.
            kpirView?.OdswiezStanSfery();
        }

        private static void ZalogujLicencje(string wiadomosc, ERodzajInfo rodzaj)
        {
            try
            {
                // A new log object is created on each call, writing to the "licencja" file.
                // Logging failures are ignored so a licence check never fails because of them.
                new PlikLog(UstawieniaGlobalne.SciezkaLogow, "licencja").Loguj(wiadomosc, rodzaj);
            }
            catch { }
        }

        // Sprawdzenie wersji programu/paczki w wątku tle — żądanie przez TLS nie może blokować startu okna.
        // Nie dotyczy wersji nexo.
        internal async Task SprawdzWersjeAsync()
        {
            // The request runs outside the try below, so an exception from it faults the returned
            // Task instead of being swallowed here.
            string[] info = await Task.Run(() => UstawieniaGlobalne.ApiZenrilor.PobierzInfoWersji(UstawieniaGlobalne.Pobierz_DaneDodatku().Symbol));
            // The result is stored globally even when it is null or empty.
            UstawieniaGlobalne.InfoOWersji = info;
            try
            {
                // info[0] is compared with the installed version as System.Version. For example
                // "1.2.3" installed against "1.3.0" marks a newer version in the error colour. If
                // either value does not parse, the success colour is used.
                if (info != null && info.Length > 0 && !string.IsNullOrWhiteSpace(info[0]))
                {
                    textBoxWersjaNajnowszaWartosc.Text = info[0];

                    bool nowszaDostepna = Version.TryParse(UstawieniaGlobalne.Wersja, out Version w1) && Version.TryParse(info[0], out Version w2) && w2 > w1;
                    textBoxWersjaNajnowszaWartosc.Foreground = nowszaDostepna ? UstawieniaGlobalne.KolorBledu : UstawieniaGlobalne.KolorSukces;

                    // info[1], when present, is a message to show; "-" counts as none. Without a
                    // message, a newer version produces the default download prompt.
                    string info1 = (info.Length > 1) ? info[1]?.Trim() : "";
                    if (info1 == "-")
                    {
                        info1 = "";
                    }

                    string tekstInfo = !string.IsNullOrWhiteSpace(info1) ? info1 :
                        (nowszaDostepna ? $"Dostępna jest nowsza wersja ({info[0]}). Kliknij „Najnowsza wersja”, aby pobrać." : "");
                    // The info box is only ever made visible here, never hidden again.
                    if (!string.IsNullOrWhiteSpace(tekstInfo))
                    {
                        textBoxWersjaInfo.Text = tekstInfo;
                        textBoxWersjaInfo.Visibility = Visibility.Visible;
                    }
                }
            }
            catch { }
        }

        private string ConnectionString()
        {
            // Built from the current control values, not the saved profile, so tests use unsaved
            // edits.
            return PolaczenieSql.ConnectionString(textBoxSqlSerwer.Text, checkBoxAutentykacja.IsChecked ?? false, textBoxSqlUser.Text, passwordBoxSqlPassword.Password);
        }

        /// <summary>
        /// The selected entity name, or an empty string when nothing is selected.
        /// </summary>
        private string PodmiotWybrany => comboBoxPodmiotErp.SelectedItem as string ?? "";

        private void buttonTestujSQL_Click(object sender, RoutedEventArgs e)
        {
            // The entity to reselect is the current choice, or the profile's saved entity when
            // nothing is selected, for example right after a profile load.
            string podmiotZProfilu = PodmiotWybrany;
            if (string.IsNullOrWhiteSpace(podmiotZProfilu))
            {
                podmiotZProfilu = Aktywny.SQL_Database ?? "";
            }

            try
            {
                List<string> podmioty = PolaczenieSql.PodmiotyNexo(ConnectionString());
                UstawStatusSql(true);

                // The list is rebuilt from the server. WybierzPodmiot then selects an entity,
                // which raises SelectionChanged to load the version and operators.
                comboBoxPodmiotErp.Items.Clear();
                foreach (string p in podmioty)
                {
                    comboBoxPodmiotErp.Items.Add(p);
                }
                WybierzPodmiot(podmiotZProfilu);
                buttonDostosujDoNexo.IsEnabled = true;
            }
            catch (Exception ex)
            {
                // On failure, entity and operator lists are cleared and adaptation is disabled
                // until a later successful test.
                comboBoxPodmiotErp.Items.Clear();
                comboBoxOperatorErp.ItemsSource = null;
                labelWersjaWybranegoPodmiotu.Content = "(nie wybrano)";
                UstawStatusSql(false);
                buttonDostosujDoNexo.IsEnabled = false;
                System.Windows.MessageBox.Show(ex.Message, "Nie można połączyć", MessageBoxButton.OK, MessageBoxImage.Error);
            }

            // Only calls with a sender save settings; programmatic tests do not write the file.
            if (sender != null)
            {
                UI_Zapisz(); //zapisz ustawienia
            }
        }

        private void UstawStatusSql(bool polaczono)
        {
            // The "Połączono" text set here is compared elsewhere to decide whether SQL counts as
            // connected, both when saving the profile and before auto-starting Sfera.
            string status = polaczono ? "Połączono" : "Niepołączony";
            labelSqlStatus.Content = status;
            labelSqlStatus.Foreground = polaczono ? UstawieniaGlobalne.KolorSukces : UstawieniaGlobalne.KolorBledu;
            labelStatusPolaczeniaSQL.Content = status;
            labelStatusPolaczeniaSQL.Foreground = labelSqlStatus.Foreground;
            if (polaczono) { ZmienExpanderNaZielono(expanderPolaczenieZBaza); } else { ZmienExpanderNaCzerwono(expanderPolaczenieZBaza); }
        }

        private void WybierzPodmiot(string podmiot)
        {
            // An exact match is selected. An empty wanted name picks the first entity. A name
            // missing from the server, such as a renamed database, leaves nothing selected so the
            // user has to choose.
            if (comboBoxPodmiotErp.Items.Contains(podmiot))
            {
                comboBoxPodmiotErp.SelectedItem = podmiot;
            }
            else if (comboBoxPodmiotErp.Items.Count > 0 && string.IsNullOrWhiteSpace(podmiot))
            {
                comboBoxPodmiotErp.SelectedIndex = 0;
            }
        }

        private void comboBoxPodmiotNexo_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Also called with null arguments after adaptation. Each call queries SQL for the
            // version and operators.
            string podmiot = PodmiotWybrany;
            labelWersjaWybranegoPodmiotu.Content = WersjaPodmiotu(podmiot);
            ZaladujLoginyPodmiotu(podmiot);
        }

        private string WersjaPodmiotu(string podmiot)
        {
            // The placeholders returned here flow into adaptation and version checks. "(nie
            // odczytano)" does not parse as a number, so WersjaNexoWystarczajaca lets it pass.
            if (string.IsNullOrWhiteSpace(podmiot))
            {
                return "(nie wybrano)";
            }
            return PolaczenieSql.WersjaPodmiotu(ConnectionString(), podmiot) ?? "(nie odczytano)";
        }

        private void ZaladujLoginyPodmiotu(string podmiot)
        {
            List<NexoUzytkownik> operatorzy = PolaczenieSql.OperatorzyPodmiotu(ConnectionString(), podmiot);

            // ItemsSource is cleared before the new list is assigned. Names are displayed and the
            // Login is used as SelectedValue.
            comboBoxOperatorErp.ItemsSource = null;
            comboBoxOperatorErp.ItemsSource = operatorzy;
            comboBoxOperatorErp.DisplayMemberPath = nameof(NexoUzytkownik.Nazwa);
            comboBoxOperatorErp.SelectedValuePath = nameof(NexoUzytkownik.Login);
            // The profile's saved login is reselected when present, otherwise the first operator.
            // An empty list selects nothing, so CzyWybranoOperatora then blocks the Sfera start.
            NexoUzytkownik zapamietany = operatorzy.FirstOrDefault(u => u.Login == Aktywny.ERP_Operator);
            if (zapamietany != null)
            {
                comboBoxOperatorErp.SelectedItem = zapamietany;
            }
            else if (operatorzy.Count > 0)
            {
                comboBoxOperatorErp.SelectedIndex = 0;
            }
        }

        private void checkBoxAutentykacja_Checked(object sender, RoutedEventArgs e)
        {
            // Windows authentication disables the SQL user and password fields. Their values
            // remain and are still passed to the connection string and saved.
            textBoxSqlUser.IsEnabled = false;
            passwordBoxSqlPassword.IsEnabled = false;
        }

        private void checkBoxAutentykacja_Unchecked(object sender, RoutedEventArgs e)
        {
            textBoxSqlUser.IsEnabled = true;
            passwordBoxSqlPassword.IsEnabled = true;
        }

        private async void buttonUruchomSfere_Click(object sender, RoutedEventArgs e)
        {
            // A null sender means an automatic start, which returns quietly instead of showing
            // dialogs.
            await UruchomSfereAsync(sender != null);
        }

        private async Task UruchomSfereAsync(bool klik)
        {
            // Starting while KPiR work runs is refused; only click mode explains why.
            if (kpirView.TrwaPraca)
            {
                if (klik)
                {
                    MessageBox.Show("Trwa pobieranie lub operacja na wpisach KPiR — nie można teraz uruchomić Sfery ponownie.\n\nPoczekaj na zakończenie albo anuluj operację w module KPiR.", "Trwa praca", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
                return;
            }

            // Short-circuit order: when the adaptation and version checks fail, the operator check
            // and its message are skipped.
            if (!CzyMoznaUruchomicSfere(klik) || !CzyWybranoOperatora(klik))
            {
                return;
            }

            // The licence is re-checked without forcing the server, so Demo below reflects the
            // newest result.
            await SprawdzLicencjeAsync(false);
            if (UstawieniaGlobalne.Demo && klik)
            {
                if (MessageBox.Show($"Brak ważnej licencji. Program zostanie uruchomiony w wersji demo (każda operacja masowa obejmie najwyżej {UstawieniaGlobalne.LimitWpisowDemo} wpisów). Czy chcesz kontynuować?", "Czy uruchomić demo?", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
                {
                    return;
                }
            }

            labelUruchamianieNexo.Visibility = Visibility.Visible;
            FunkcjeUI.Refresh(labelUruchamianieNexo);
            // Set before the start is attempted, so even a failed start blocks adaptation until
            // restart.
            uruchomBylKlikniety = true;

            try
            {
                // Connection data is stored for the Sfera start. The operator value is non-null
                // here because CzyWybranoOperatora passed above.
                DanePolaczeniaZeStartu.Ustaw(textBoxSqlSerwer.Text, PodmiotWybrany, comboBoxOperatorErp.SelectedValue.ToString(), passwordBoxHasloErp.Password, checkBoxAutentykacja.IsChecked ?? false, textBoxSqlUser.Text, passwordBoxSqlPassword.Password);

                PolaczenieNexo.Uruchom();

                // The NIP check stops a started Sfera itself. The finally block still hides the
                // progress label on this early return.
                if (!NipZgodnyZLicencja())
                {
                    return;
                }

                UstawNexoUruchomione(klik);
                if (klik)
                {
                    UI_Zapisz();
                }
            }
            catch (Exception ex)
            {
                // Any failure marks Sfera as stopped with the error status before the message is
                // shown.
                UstawNexoNieuruchomione();
                PokazBladStartuSfery(ex, klik);
            }
            finally
            {
                labelUruchamianieNexo.Visibility = Visibility.Hidden;
            }
        }

        private bool CzyMoznaUruchomicSfere(bool klik)
        {
            // When the program was never adapted, an automatic start stops silently. A click lets
            // the user continue anyway; choosing No shows step-by-step adaptation instructions and
            // returns false.
            if (!UIManager.Ustawienia.Dostosowano)
            {
                if (!klik)
                {
                    return false;
                }
                if (MessageBox.Show("Program nie został dostosowany do wersji podmiotu nexo. Czy chcesz kontynuować uruchamianie?", "Nie dostosowano do nexo", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No) == MessageBoxResult.Yes)
                {
                    return true;
                }
                MessageBox.Show("To Twoje pierwsze uruchomienie, więc musisz dostosować program do wersji nexo. Zrobisz to następująco:\n\n" +
                    "1. Ustaw parametry połączenia z serwerem bazy danych (takie same, jak przy uruchamianiu nexo).\n" +
                    "2. Naciśnij przycisk \"Testuj połączenie\", by sprawdzić poprawność parametrów.\n" +
                    "3. Wybierz podmiot, do którego program ma się podłączyć.\n" +
                    "4. Naciśnij przycisk \"Dostosuj do wersji podmiotu\", aby dostosować program do Twojej wersji nexo.\n\n" +
                    "Po tej operacji będziesz mógł już korzystać z programu.", "Dostosuj program do nexo", MessageBoxButton.OK, MessageBoxImage.Information);
                return false;
            }

            string wersjaPodmiotu = labelWersjaWybranegoPodmiotu.Content?.ToString() ?? "";
            if (!WersjaNexoWystarczajaca(wersjaPodmiotu, klik))
            {
                return false;
            }

            string dostosowanoDoWersji = UIManager.Ustawienia.Dostosowano_DoWersji;
            // A substring test: a stored "62.1" accepts an entity "62.1.0". A stored "63.0" with
            // entity "62.1.0" asks the user on click, and fails silently otherwise.
            if (string.IsNullOrWhiteSpace(dostosowanoDoWersji) || wersjaPodmiotu.Contains(dostosowanoDoWersji))
            {
                return true; // dostosowano dokładnie do wybranej wersji
            }
            if (!klik)
            {
                return false;
            }
            return MessageBox.Show($"Wersja wybranego podmiotu ({wersjaPodmiotu}) różni się od wersji, do której dostosowany jest program ({dostosowanoDoWersji}).\n\n" +
                "Aby dostosować program do wybranej wersji nexo użyj przycisku \"Dostosuj do wersji podmiotu\".\n\nCzy na pewno chcesz kontynuować uruchamianie?", "Uwaga", MessageBoxButton.YesNo, MessageBoxImage.Warning) == MessageBoxResult.Yes;
        }

        // Program jest budowany na bibliotekach nexo od wersji 62 — niższa wersja nie ma potrzebnych metod i klas danych.
        private bool WersjaNexoWystarczajaca(string wersjaPodmiotu, bool klik)
        {
            // Example: "62.1.3" has its first dot at index 2, so "62" is parsed as 62. "(nie
            // wybrano)" has no dot, the whole text fails to parse, and the check passes. A leading
            // dot uses the whole string.
            int idxPierwszejKropki = wersjaPodmiotu.IndexOf('.');
            // Only the part before the first dot is compared with MinimalnaWersjaNexo; a version that
            // cannot be parsed is allowed through rather than blocked.
            if (!int.TryParse(idxPierwszejKropki > 0 ? wersjaPodmiotu.Substring(0, idxPierwszejKropki) : wersjaPodmiotu, out int wersjaPodmiotuGlawna) || wersjaPodmiotuGlawna >= UstawieniaGlobalne.MinimalnaWersjaNexo)
            {
                return true;
            }

            // The log entry is written in both modes; the dialog appears only on click.
            log.Loguj($"Podmiot {PodmiotWybrany} ma nexo w wersji {wersjaPodmiotu}, a program wymaga nexo od wersji {UstawieniaGlobalne.MinimalnaWersjaNexo}. Sfera nie została uruchomiona.", ERodzajInfo.Blad);
            if (klik)
            {
                MessageBox.Show($"Wybrany podmiot ma nexo w wersji {wersjaPodmiotu}.\n\n" +
                    $"Program przeznaczony jest do współpracy z nexo w wersji od {UstawieniaGlobalne.MinimalnaWersjaNexo} " +
                    "(jest budowany na bibliotekach tej wersji nexo). Należy zaktualizować nexo albo pobrać starszą wersję programu.", "Za stara wersja nexo", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            return false;
        }

        private bool CzyWybranoOperatora(bool klik)
        {
            // The selected Login is required before the Sfera start.
            if (comboBoxOperatorErp.SelectedValue != null)
            {
                return true;
            }
            if (klik)
            {
                MessageBox.Show("Nie wybrano operatora nexo.\n\nUżyj przycisku \"Testuj połączenie\", wybierz podmiot, a następnie wskaż operatora i podaj jego hasło.", "Brak operatora", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
            return false;
        }

        // Niezgodność NIP-u licencji z NIP-em wybranego podmiotu blokuje uruchomienie Sfery (praca na NIP-ie kogoś
        // innego niż licencja). Przy pustym NIP-ie licencji albo „demo” nie blokujemy.
        private bool NipZgodnyZLicencja()
        {
            // An empty or "demo" licence NIP allows the start without reading the entity.
            string nipLicencji = (Aktywny.Licencja_NIP ?? "").Trim();
            if (string.IsNullOrEmpty(nipLicencji) || nipLicencji.Equals("demo", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }

            // Read from the running Sfera; NipZgodny decides how an empty entity NIP compares.
            string nipPodmiotu = PobierzNipPodmiotuLubPusty();
            if (UstawieniaGlobalne.NipZgodny(nipLicencji, nipPodmiotu))
            {
                return true;
            }

            // Sfera is ended with the error status before the message, so the session does not
            // stay open on a mismatched NIP.
            UstawNexoNieuruchomione(true);
            log.Loguj($"Niezgodność NIP licencji ({nipLicencji}) z podmiotem {DanePolaczeniaZeStartu.Baza} ({nipPodmiotu}) — Sfera zakończona.", ERodzajInfo.Blad);
            MessageBox.Show("Niezgodność numerów NIP — uruchomienie zablokowane.\n\n" +
                "Licencja przypisana jest do NIP: " + nipLicencji + "\n" +
                "Wybrany podmiot nexo ma NIP: " + (string.IsNullOrEmpty(nipPodmiotu) ? "(nie odczytano)" : nipPodmiotu) + "\n\n" +
                "Wybierz profil/podmiot zgodny z zakupioną licencją albo wpisz „demo” w pola NIP i klucz, aby pracować w wersji demo.",
                "Niezgodność NIP licencji", MessageBoxButton.OK, MessageBoxImage.Error);
            return false;
        }

        private static string PobierzNipPodmiotuLubPusty()
        {
            try
            {
                // Any exception or missing helper gives an empty string, so callers treat the NIP
                // as unknown.
                return UstawieniaGlobalne.NexoHelper?.Podmioty?.Podmiot_PodajNIP() ?? "";
            }
            catch { return ""; }
        }

        private void UstawNexoUruchomione(bool klik)
        {
            // Marks Sfera as running in the shared flag, sets both status labels green, collapses
            // the nexo section on the change, and puts entity, nexo version and operator into the
            // title.
            UstawieniaGlobalne.NexoUruchomione = true;
            labelStatusExNexo.Content = "Połączono";
            labelStatusPolaczeniaNexo.Content = "Połączono";
            labelStatusExNexo.Foreground = UstawieniaGlobalne.KolorSukces;
            labelStatusPolaczeniaNexo.Foreground = UstawieniaGlobalne.KolorSukces;
            ZmienExpanderNaZielono(expanderPolaczenieNexo);
            Title = TytulBazowy + " — " + DanePolaczeniaZeStartu.Baza + " (nexo " + labelWersjaWybranegoPodmiotu.Content?.ToString() + "), operator: " + DanePolaczeniaZeStartu.LoginNexo;
            log.Loguj($"Uruchomiono Sferę: podmiot {DanePolaczeniaZeStartu.Baza} ({labelWersjaWybranegoPodmiotu.Content?.ToString()}), operator {DanePolaczeniaZeStartu.LoginNexo}, " +
                $"profil „{Aktywny.NazwaProfilu}”; " + (UstawieniaGlobalne.Demo ? "tryb DEMO — " + UstawieniaGlobalne.OpisPowoduDemo() : "licencja aktywna"), ERodzajInfo.Uruchomienie);
            kpirView.OdswiezStanSfery();

            // NIP podmiotu da się odczytać dopiero po wejściu do Sfery — stąd ponowne sprawdzenie licencji teraz.
            _ = SprawdzLicencjeAsync(false);

            // Demo here still holds the earlier check's result, because the recheck above has not
            // yet reached its network call. Only its synchronous demo path could have changed it
            // already.
            if (UstawieniaGlobalne.Demo && klik)
            {
                MessageBox.Show("Program działa w wersji demonstracyjnej.\n\n" +
                    $"Każda operacja masowa obejmie najwyżej {UstawieniaGlobalne.LimitWpisowDemo} pierwszych zaznaczonych wpisów.\n\n" +
                    "Powód: " + UstawieniaGlobalne.OpisPowoduDemo() + "\n\nJeśli chcesz skorzystać z pełnej funkcjonalności, zakup licencję (sekcja 3. Licencja).",
                    "Wersja demo", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        /// <summary>
        /// The default marks an error (red "Błąd"); false gives the neutral "Niepołączony" in the
        /// warning colour. The shared flag is cleared before Sfera is ended.
        /// </summary>
        private void UstawNexoNieuruchomione(bool czyBylBladUruchamiania = true)
        {
            UstawieniaGlobalne.NexoUruchomione = false;
            // Errors while ending Sfera are ignored so the status still resets.
            try { UstawieniaGlobalne.NexoHelper?.ZakonczSfere(); } catch { }
            string status = czyBylBladUruchamiania ? "Błąd" : "Niepołączony";
            System.Windows.Media.Brush kolor = czyBylBladUruchamiania ? UstawieniaGlobalne.KolorBledu : UstawieniaGlobalne.KolorOstrzezenia;
            labelStatusExNexo.Content = status;
            labelStatusPolaczeniaNexo.Content = status;
            labelStatusExNexo.Foreground = kolor;
            labelStatusPolaczeniaNexo.Foreground = kolor;
            ZmienExpanderNaCzerwono(expanderPolaczenieNexo);
            Title = TytulBazowy;
            kpirView?.OdswiezStanSfery();
        }

        private void PokazBladStartuSfery(Exception ex, bool klik)
        {
            // The full exception goes to the log. The dialog uses BladPlatformyNet's description
            // when one exists, otherwise the full exception description.
            log.Loguj("Błąd uruchomienia Sfery: " + ex?.ToString(), ERodzajInfo.Blad);
            MessageBox.Show(BladPlatformyNet.Opisz(ex) ?? QuabeLia.OpisWyjatku.Pelny(ex), "Błąd uruchomienia Sfery nexo", MessageBoxButton.OK, MessageBoxImage.Error);
            if (klik && !(ex is BladLogowaniaOperatora))
            {
                // Przy błędnym haśle operatora wskazówki o wersji nexo nie pasują.
                MessageBox.Show("Pamiętaj, że aby móc poprawnie uruchomić Sferę, musisz:\n\n" +
                    "1. Posiadać wersję PRO Rachmistrza nexo.\n" +
                    "2. Wybrany podmiot musi poprawnie uruchamiać się na TYM stanowisku. Nie wystarczy tylko wskazanie bazy danych — sprawdź, czy Rachmistrz nexo PRO na wybranej bazie uruchamia się poprawnie na TYM stanowisku.\n" +
                    "3. Jeżeli Rachmistrz nexo był ostatnio aktualizowany, zaktualizuj go na tym stanowisku i użyj przycisku \"Dostosuj do wersji podmiotu\".", "Wskazówki", MessageBoxButton.OK, MessageBoxImage.Information);
            }
        }

        // Wygląd expandera ma odpowiadać stanowi, ale zwijaniem nie sterujemy w nieskończoność — wymuszamy je
        // tylko przy zmianie stanu (z/bez połączenia), żeby nie odbierać ręcznego rozwinięcia.
        private readonly Dictionary<Expander, bool> _statusExpanderow = new Dictionary<Expander, bool>();

        private void UstawStatusExpandera(Expander expander, bool zielony)
        {
            // Alpha 20 out of 255 gives a faint green or red tint over the section.
            expander.Background = zielony
                ? new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(20, 6, 122, 27))
                : new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromArgb(20, 211, 5, 5));

            bool byloZielony;
            // The first call for an expander counts as a change. Example: red to green collapses
            // it, while green to green leaves any manual expansion as it was.
            bool zmianaStanu = !_statusExpanderow.TryGetValue(expander, out byloZielony) || byloZielony != zielony;
            _statusExpanderow[expander] = zielony;
            if (zmianaStanu)
            {
                expander.IsExpanded = !zielony; // po połączeniu zwijamy, po zmianie ustawień rozwijamy do poprawy
            }
        }

        public void ZmienExpanderNaZielono(Expander expander)
        {
            UstawStatusExpandera(expander, true);
        }

        public void ZmienExpanderNaCzerwono(Expander expander)
        {
            UstawStatusExpandera(expander, false);
        }

        // ----------------

        // Bieżący profil — wszystkie kontrolki (połączenie SQL, ERP, licencja) dotyczą właśnie jego.
        private Profil Aktywny => UIManager.Ustawienia.Aktywny;

        /// <summary>
        /// The flag mutes comboBoxProfil_SelectionChanged. Clearing ItemsSource first makes the
        /// combo rebuild even when the same list instance is assigned again, for example after a
        /// rename.
        /// </summary>
        private void OdswiezListeProfili()
        {
            _ladowanieProfili = true;
            try
            {
                Profil aktywny = Aktywny;
                comboBoxProfil.ItemsSource = null;
                comboBoxProfil.ItemsSource = UIManager.Ustawienia.Profile;
                comboBoxProfil.SelectedItem = aktywny;
            }
            finally
            {
                _ladowanieProfili = false;
            }
        }

        // Nałożenie zapisanych ustawień profilu na kontrolki — po załadowaniu, po zmianie profilu i po dodaniu lub edycji profilu.
        private void WypelnijKontrolkiZAktywnegoProfilu()
        {
            // The flag stays set while controls are filled, so programmatic changes do not trigger
            // a profile switch.
            Profil profil = Aktywny;
            _ladowanieProfili = true;
            try
            {
                textBoxSqlSerwer.Text = profil.SQL_Server;
                textBoxSqlUser.Text = profil.SQL_User;
                passwordBoxSqlPassword.Password = profil.SQL_Pass;
                checkBoxAutentykacja.IsChecked = profil.SQL_Authentication;
                textBoxLicencjaNip.Text = profil.Licencja_NIP;
                textBoxLicencjaKlucz.Text = profil.Licencja_Klucz;
                // The shared key is set from the profile before any licence check runs.
                UstawieniaGlobalne.PodanyKlucz = profil.Licencja_Klucz;

                // Entity and operator lists are cleared; they are refilled only by a SQL test.
                comboBoxPodmiotErp.Items.Clear();
                comboBoxOperatorErp.ItemsSource = null;
                passwordBoxHasloErp.Password = profil.ERP_ZapisujHaslo ? profil.ERP_OperatorPass : "";
                checkBoxZapisujHaslo.IsChecked = profil.ERP_ZapisujHaslo;
                labelWersjaWybranegoPodmiotu.Content = "(nie wybrano)";
                labelWersjaDostosowana.Content = string.IsNullOrWhiteSpace(UIManager.Ustawienia.Dostosowano_DoWersji) ? "(brak)" : UIManager.Ustawienia.Dostosowano_DoWersji;
                // Statuses are reset before the test so a successful test can turn the SQL section
                // green.
                ZresetujStatusy();

                // Auto-test with a null sender, so no settings are written during the fill.
                if (profil.SQL_ConfiguredOk)
                {
                    buttonTestujSQL_Click(null, null);
                }
            }
            finally
            {
                _ladowanieProfili = false;
            }
            // The KPiR list is cleared because it belonged to the previous profile.
            kpirView.WyczyscListe();
            if (UI_Zaladowane)
            {
                // Not awaited; licence check and Sfera auto-start continue after this method
                // returns.
                UruchomProfilAsync();
            }
        }

        // Świeży stan dla bieżącego profilu — zakończenie Sfery wykonuje już wywołujący.
        private void ZresetujStatusy()
        {
            // Demo stays on until a licence check concludes otherwise.
            UstawieniaGlobalne.Demo = true;
            UstawieniaGlobalne.PowodDemo = EPowodDemo.BrakKluczaLubNip;
            UstawieniaGlobalne.PowodDemoSzczegoly = "";
            UstawStatusSql(false);
            labelStatusExNexo.Content = "Niepołączony";
            labelStatusPolaczeniaNexo.Content = "Niepołączony";
            labelStatusExNexo.Foreground = UstawieniaGlobalne.KolorOstrzezenia;
            labelStatusPolaczeniaNexo.Foreground = UstawieniaGlobalne.KolorOstrzezenia;
            ZmienExpanderNaCzerwono(expanderPolaczenieNexo);
            UstawEtykietyLicencji("Sprawdzanie...", "", UstawieniaGlobalne.KolorOstrzezenia);
            UstawEtykietyAllIn("—", UstawieniaGlobalne.KolorOstrzezenia);
            textBlockKupLicencje.Visibility = Visibility.Visible;
            buttonDostosujDoNexo.IsEnabled = false;
        }

        // Start profilu. Wszystko co wolne (licencja, Sfera) idzie asynchronicznie — bez tego okno zastyga na czas
        // żądania do serwera licencji, gdy serwer nie odpowiada.
        private async Task UruchomProfilAsync()
        {
            // The profile is captured by reference so a switch during the awaits can be detected.
            Profil profilStartu = Aktywny;
            labelLadowanieProfilu.Visibility = Visibility.Visible;
            try
            {
                await SprawdzLicencjeAsync(false);
                if (Aktywny != profilStartu)
                {
                    return; // profil zmieniono w trakcie sprawdzania licencji
                }

                // Auto-start needs a saved, non-empty operator password, a connected SQL label,
                // and no running Sfera. It runs in silent mode.
                if (profilStartu.ERP_ZapisujHaslo && !string.IsNullOrEmpty(passwordBoxHasloErp.Password) && labelSqlStatus.Content?.ToString() == "Połączono" && !UstawieniaGlobalne.NexoUruchomione)
                {
                    await UruchomSfereAsync(false);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show("Błąd podczas wczytywania profilu:\n\n" + ex.Message, TytulBazowy, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // After a switch, the newer load owns the label, so only the matching load hides
                // it.
                if (Aktywny == profilStartu)
                {
                    labelLadowanieProfilu.Visibility = Visibility.Hidden;
                }
            }
        }

        private void comboBoxProfil_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Ignored while code fills the combo; also ignored for a non-profile selection or the
            // already active name.
            if (_ladowanieProfili)
            {
                return;
            }
            if (!(comboBoxProfil.SelectedItem is Profil profilDocelowy) || profilDocelowy.NazwaProfilu == UIManager.Ustawienia.AktywnyProfilNazwa)
            {
                return;
            }

            // While KPiR work runs, the previous profile is reselected under the flag so this
            // handler does not react to the revert.
            if (CzyTrwaPraca("zmienić profilu"))
            {
                _ladowanieProfili = true;
                try { comboBoxProfil.SelectedItem = Aktywny; }
                finally { _ladowanieProfili = false; }
                return;
            }

            PrzelaczNaProfil(profilDocelowy.NazwaProfilu);
        }

        private void PrzelaczNaProfil(string nazwa)
        {
            // The controls must be saved into the old profile before the active name changes;
            // otherwise they would be written into the new one.
            UI_Zapisz(); //zapisuje też ustawienia bieżącego profilu
            ZakonczSfereJesliDziala();

            UIManager.Ustawienia.AktywnyProfilNazwa = nazwa;
            UIManager.Zapisz();

            OdswiezListeProfili();
            WypelnijKontrolkiZAktywnegoProfilu();
        }

        /// <summary>
        /// Returns true after a warning when KPiR work is running; czego is inserted into the
        /// message text.
        /// </summary>
        private bool CzyTrwaPraca(string czego)
        {
            if (!kpirView.TrwaPraca)
            {
                return false;
            }
            MessageBox.Show("Trwa pobieranie lub operacja na wpisach KPiR — nie można teraz " + czego + ".\n\nProfil to inna firma: przełączenie zakończyłoby Sferę nexo w trakcie zapisu wpisów.\n\nPoczekaj na zakończenie albo anuluj operację w module KPiR.", "Trwa praca", MessageBoxButton.OK, MessageBoxImage.Warning);
            return true;
        }

        private void buttonNowyProfil_Click(object sender, RoutedEventArgs e)
        {
            if (CzyTrwaPraca("dodać profilu"))
            {
                return;
            }
            // A null name means cancelled or invalid, and nothing changes.
            string nazwa = ZapytajONazweProfilu("Nazwa nowego profilu (np. nazwa firmy klienta):", "");
            if (nazwa == null)
            {
                return;
            }

            // The new empty profile is added to the list before switching so PrzelaczNaProfil can
            // make it active by name.
            UI_Zapisz(); //zachowaj ustawienia bieżącego profilu przed przełączeniem
            UIManager.Ustawienia.Profile.Add(new Profil { NazwaProfilu = nazwa });
            PrzelaczNaProfil(nazwa);
        }

        private void buttonKlonujProfil_Click(object sender, RoutedEventArgs e)
        {
            if (CzyTrwaPraca("klonować profilu"))
            {
                return;
            }
            // Saving first means the clone gets the current control values, not only the last
            // saved ones.
            UI_Zapisz();
            Profil bazowy = Aktywny;
            string nazwa = ZapytajONazweProfilu("Nazwa kopii profilu:", "Kopia " + bazowy.NazwaProfilu);
            if (nazwa == null)
            {
                return;
            }

            Profil kopia = bazowy.Klonuj();
            kopia.NazwaProfilu = nazwa;
            UIManager.Ustawienia.Profile.Add(kopia);
            PrzelaczNaProfil(nazwa);
        }

        private void buttonZmienNazweProfilu_Click(object sender, RoutedEventArgs e)
        {
            Profil profil = Aktywny;
            // The current name is passed as allowed, so a change of letter case only, such as
            // "firma" to "Firma", passes the duplicate test. An unchanged name returns early.
            string nazwa = ZapytajONazweProfilu("Nowa nazwa profilu:", profil.NazwaProfilu, profil.NazwaProfilu);
            if (nazwa == null || nazwa == profil.NazwaProfilu)
            {
                return;
            }

            // Renaming does not end Sfera or reload controls; only the names and the list refresh.
            profil.NazwaProfilu = nazwa;
            UIManager.Ustawienia.AktywnyProfilNazwa = nazwa;
            UIManager.Zapisz();
            OdswiezListeProfili();
        }

        private void buttonUsunProfil_Click(object sender, RoutedEventArgs e)
        {
            if (CzyTrwaPraca("usunąć profilu"))
            {
                return;
            }
            // At least one profile has to remain, because the first remaining profile becomes
            // active after a removal.
            if (UIManager.Ustawienia.Profile.Count <= 1)
            {
                MessageBox.Show("Musi istnieć co najmniej jeden profil.", "Uwaga", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            Profil profil = Aktywny;
            if (MessageBox.Show("Usunąć profil „" + profil.NazwaProfilu + "”?\n\nUsunięte zostaną jego ustawienia: połączenie, podmiot, operator i licencja.", "Usuwanie profilu", MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes)
            {
                return;
            }

            // Sfera is ended before the profile is removed; the first remaining profile then
            // becomes active and is loaded into the controls.
            ZakonczSfereJesliDziala();
            UIManager.Ustawienia.Profile.Remove(profil);
            UIManager.Ustawienia.AktywnyProfilNazwa = UIManager.Ustawienia.Profile[0].NazwaProfilu;
            UIManager.Zapisz();
            OdswiezListeProfili();
            WypelnijKontrolkiZAktywnegoProfilu();
        }

        /// <summary>
        /// True while code sets the profile combo or profile controls, so selection handlers ignore
        /// those changes.
        /// </summary>
        private bool _ladowanieProfili;

        // Zwraca nazwę podaną przez użytkownika albo null gdy ją anulował lub nazwa jest błędna (zajęta/pusta).
        private string ZapytajONazweProfilu(string pytanie, string domyslna, string dozwolonaNazwa = null)
        {
            var okno = new InputDialogWindow(pytanie, domyslna) { Owner = this };
            if (okno.ShowDialog() != true)
            {
                return null;
            }
            // The answer is trimmed, so "  Firma  " becomes "Firma". Empty names and names
            // CzyIstniejeProfil reports as taken return null after a warning.
            string nazwa = (okno.Answer ?? "").Trim();
            if (string.IsNullOrWhiteSpace(nazwa))
            {
                MessageBox.Show("Nazwa profilu nie może być pusta.", "Błędna nazwa", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            if (!(dozwolonaNazwa != null && string.Equals(nazwa, dozwolonaNazwa, StringComparison.OrdinalIgnoreCase)) && UIManager.Ustawienia.CzyIstniejeProfil(nazwa))
            {
                MessageBox.Show("Istnieje już profil o nazwie „" + nazwa + "”. Podaj inną nazwę.", "Nazwa zajęta", MessageBoxButton.OK, MessageBoxImage.Warning);
                return null;
            }
            return nazwa;
        }

        private void ZakonczSfereJesliDziala()
        {
            // Ends Sfera only when it is running, with the neutral "Niepołączony" status rather
            // than an error.
            if (UstawieniaGlobalne.NexoUruchomione)
            {
                UstawNexoNieuruchomione(false);
            }
        }
    }
}
