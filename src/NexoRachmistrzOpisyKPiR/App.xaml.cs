/*
 * Starts the WPF application. It sets the UI language from the current culture and installs crash
 * handlers that append to awarie.txt in the log folder. When an earlier instance is named on the
 * command line, it waits for that instance to exit. It then shows a splash window while the main
 * window is built, and runs the main window modally until the process ends.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows;

namespace NexoRachmistrzOpisyKPiR
{
    /// <summary>
    /// Logika interakcji dla klasy App.xaml
    /// </summary>
    public partial class App : Application
    {
        [System.Diagnostics.CodeAnalysis.SuppressMessage("Reliability", "CA1031:Do not catch general exception types", Justification = "outcome is propagated as a failure signal at a higher level")]
        private void Application_Startup(object sender, StartupEventArgs e)
        {
            // This must run before any element is created. It makes bindings format numbers and
            // dates with the user's culture instead of the WPF default language.
            FrameworkElement.LanguageProperty.OverrideMetadata(
                typeof(FrameworkElement),
                new FrameworkPropertyMetadata(System.Windows.Markup.XmlLanguage.GetLanguage(CultureInfo.CurrentCulture.IetfLanguageTag)));

            // nieobsluzony blad: zapis do pliku awarii i komunikat zamiast cichego zamkniecia procesu
            DispatcherUnhandledException += (s, args) =>
            {
                ZapiszAwarie("wątek UI", args.Exception);
                // Marking the exception handled stops WPF from ending the process abruptly, so the
                // message box can be shown before the explicit Shutdown.
                args.Handled = true;
                MessageBox.Show("Wystąpił nieoczekiwany błąd i program zostanie zamknięty:\n\n" + args.Exception?.Message + "\n\nSzczegóły zapisano w pliku:\n" + System.IO.Path.Combine(UstawieniaGlobalne.SciezkaLogow, "awarie.txt"), "Błąd krytyczny", MessageBoxButton.OK, MessageBoxImage.Error);
                Shutdown();
            };
            // Exceptions on background threads are only logged, because this handler cannot keep
            // the process alive.
            AppDomain.CurrentDomain.UnhandledException += (s, args) =>
            {
                ZapiszAwarie("wątek w tle", args.ExceptionObject as Exception);
            };

            // This is true whenever the arguments contain "dostosuj", and the flag is passed on to
            // MainWindow.
            bool pokaOdswiez = PoczekajNaPoprzedniaInstancje(e.Args.ToList<string>());

            // ekran powitalny na czas przygotowania okna glownego
            LoadingWindow okno = new LoadingWindow();
            okno.textBlockWersja.Text = "Wersja: " + UstawieniaGlobalne.Wersja;
            okno.Show();
            // Forces the splash window to paint before the MainWindow constructor occupies the UI
            // thread.
            okno.Refresh();

            MainWindow top = new MainWindow(pokaOdswiez);
            System.Threading.Thread.Sleep(1000);
            okno.Close();

            top.ShowDialog();

            // Ends the process as soon as the main window closes, whatever other windows or
            // foreground threads remain.
            Environment.Exit(0);
        }

        /// <summary>
        /// For the arguments "dostosuj 1234", it waits up to 5 s for process 1234 and kills it if
        /// it is still running. "dostosuj" without a number returns true at once, and arguments
        /// without "dostosuj" return false. A process that no longer exists or a refused kill is
        /// ignored, and the result is still true.
        /// </summary>
        private static bool PoczekajNaPoprzedniaInstancje(List<string> args)
        {
            int idx = args.FindIndex(x => x.Equals("dostosuj", StringComparison.OrdinalIgnoreCase));
            if (idx < 0)
                return false;
            if (idx + 1 >= args.Count || !int.TryParse(args[idx + 1], out int oldPid))
                return true;
            try
            {
                var old = System.Diagnostics.Process.GetProcessById(oldPid);
                if (!old.WaitForExit(5000))
                {
                    old.Kill();
                    old.WaitForExit();
                }
            }
            catch (Exception)
            {
            }
            return true;
        }

        /// <summary>
        /// Any logging error is swallowed so a crash handler cannot throw again. A null exception
        /// writes an entry with an empty body.
        /// </summary>
        private static void ZapiszAwarie(string zrodlo, Exception? ex)
        {
            try
            {
                Directory.CreateDirectory(UstawieniaGlobalne.SciezkaLogow);
                File.AppendAllText(
                    Path.Combine(UstawieniaGlobalne.SciezkaLogow, "awarie.txt"),
                    $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] Nieobsłużony błąd ({zrodlo}), wersja {UstawieniaGlobalne.Wersja}:{Environment.NewLine}{ex}{Environment.NewLine}{Environment.NewLine}",
                    new UTF8Encoding(true));
            }
            catch
            {
            }
        }
    }
}
