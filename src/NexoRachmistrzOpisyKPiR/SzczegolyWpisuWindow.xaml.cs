/*
 * A read-only detail view of one book entry. The constructor fills three groups of text blocks:
 * general data, the counterparty and the amounts. Empty values are shown as "-". Copy buttons put
 * the text of a chosen block on the clipboard, without the currency suffix.
 */
using QuabeLia;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace NexoRachmistrzOpisyKPiR
{
    public partial class SzczegolyWpisuWindow : Window
    {
        public SzczegolyWpisuWindow(QuabeLia.WpisKPiR wpis)
        {
            InitializeComponent();
            // With a null entry, the window still opens and the fields keep whatever the XAML
            // gives them.
            if (wpis == null) return;

            WypelnijDaneOgolne(wpis);
            WypelnijKontrahenta(wpis.Podmiot);
            WypelnijKwoty(wpis);
        }

        /// <summary>
        /// Null or empty values appear as "-", which BtnCopy_Click then treats as nothing to copy.
        /// </summary>
        private static string LubKreska(string tekst) => string.IsNullOrEmpty(tekst) ? "-" : tekst;

        private void WypelnijDaneOgolne(WpisKPiR wpis)
        {
            txtTypWpisu.Text = wpis.TypOpis;
            // Income entries are shown in dark green and every other type in dark red.
            txtTypWpisu.Foreground = wpis.Typ == EWpisKPiRType.Przychod ? Brushes.DarkGreen : Brushes.DarkRed;

            txtDowod.Text = LubKreska(wpis.NumerDokumentu);
            txtDataZapisu.Text = wpis.DataZapisu.ToString("dd.MM.yyyy");
            txtDataZdarzenia.Text = wpis.DataZdarzenia.ToString("dd.MM.yyyy");
            txtKSeF.Text = LubKreska(wpis.NumerKSeF);

            txtOpis.Text = LubKreska(wpis.Opis);
            txtPozycje.Text = LubKreska(wpis.Pozycje);
        }

        private void WypelnijKontrahenta(PodmiotDTO podmiot)
        {
            if (podmiot == null)
            {
                txtKontrahentNazwa.Text = "Brak podmiotu";
                txtNip.Text = txtAdres.Text = txtKontakt.Text = txtSygnatura.Text = "-";
                return;
            }
            txtKontrahentNazwa.Text = LubKreska(podmiot.Nazwa);
            // NIPUE is used only when Nip is null. An empty Nip string is kept and so shows as
            // "-".
            txtNip.Text = LubKreska(podmiot.Nip ?? podmiot.NIPUE);
            txtSygnatura.Text = LubKreska(podmiot.Sygnatura);

            // Blank parts are dropped, and the postal code and town are joined with a space and
            // trimmed. For example, Ulica "Lipowa 1", a null KodPocztowy, Miejscowosc "Kraków" and
            // a null Kraj give "Lipowa 1, Kraków".
            string adres = string.Join(", ",
                new[] { podmiot.Ulica, (podmiot.KodPocztowy + " " + podmiot.Miejscowosc).Trim(), podmiot.Kraj }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            txtAdres.Text = LubKreska(adres);

            string kontakt = string.Join(" / ",
                new[] { podmiot.Telefon, podmiot.Email }
                .Where(s => !string.IsNullOrWhiteSpace(s)));
            txtKontakt.Text = LubKreska(kontakt);
        }

        private void WypelnijKwoty(WpisKPiR wpis)
        {
            txtPole9.Text = Zl(wpis.Pole9);
            txtPole10.Text = Zl(wpis.Pole10);
            txtPole11.Text = Zl(wpis.Pole11);

            txtPole12.Text = Zl(wpis.Pole12);
            txtPole13.Text = Zl(wpis.Pole13);
            // The purchases total is Pole12 plus Pole13. For example, 100.00 and 20.50 give
            // 120.50, formatted by Zl.
            txtPoleZakupy.Text = Zl(wpis.Pole12 + wpis.Pole13);

            txtPole14.Text = Zl(wpis.Pole14);
            txtPole15.Text = Zl(wpis.Pole15);
            txtPole16.Text = Zl(wpis.Pole16);
            // The cost sum adds Pole16 to the two purchase fields. Pole14 and Pole15 are shown but
            // not included.
            txtSumaKoszty.Text = Zl(wpis.Pole12 + wpis.Pole13 + wpis.Pole16);

            txtPole17.Text = Zl(wpis.Pole17);
            txtPole18.Text = Zl(wpis.Pole18);
        }

        /// <summary>
        /// N2 gives two decimals with the separators of the current culture, and " zł" is appended.
        /// </summary>
        private static string Zl(decimal kwota) => $"{kwota:N2} zł";

        private void btnZamknij_Click(object sender, RoutedEventArgs e) => this.Close();

        private void BtnCopy_Click(object sender, RoutedEventArgs e)
        {
            // Each copy button names its source TextBlock in Tag. A Tag that matches no TextBlock
            // name does nothing.
            if (sender is Button btn && btn.Tag is string sourceName)
            {
                if (this.FindName(sourceName) is TextBlock source)
                {
                    string val = source.Text;
                    if (string.IsNullOrEmpty(val) || val == "-") return;
                    // Removes the suffix added by Zl, so "120,50 zł" is copied as "120,50".
                    if (val.EndsWith(" zł")) val = val.Substring(0, val.Length - 3).Trim();
                    // Clipboard errors are reported in a warning box instead of being thrown out
                    // of the handler.
                    try { FunkcjeUI.SetTextToClipboardSafe(val, 10, 100); }
                    catch (System.Exception ex) { MessageBox.Show("Nie udało się skopiować do schowka: " + ex.Message, "Schowek", MessageBoxButton.OK, MessageBoxImage.Warning); }
                }
            }
        }
    }
}
