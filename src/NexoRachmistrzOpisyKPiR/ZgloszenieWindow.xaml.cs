/*
 * A form for sending an error report or a suggestion. The constructor picks the title and labels
 * from the report kind. The send handler checks that a message was typed and passes it to
 * UstawieniaGlobalne.ApiZenrilor.WyslijSugestie, along with the program version and symbol, the
 * NIP, the selected category and the contact fields. It then tells the user the outcome.
 */
using ApiNexoDodatki;
using System;
using System.Windows;

namespace NexoRachmistrzOpisyKPiR
{
    public partial class ZgloszenieWindow : Window
    {
        /// <summary>
        /// These are captured at construction and read only when sending.
        /// </summary>
        private readonly string nip;
        private readonly DaneProgramu daneProgramu;
        private readonly ERodzajZgloszenia rodzaj;

        public ZgloszenieWindow(ERodzajZgloszenia rodzaj, string nip, DaneProgramu daneProgramu)
        {
            InitializeComponent();
            this.nip = nip;
            this.daneProgramu = daneProgramu;
            this.rodzaj = rodzaj;

            // Any kind other than Blad gets the suggestion texts.
            bool czyBlad = (rodzaj == ERodzajZgloszenia.Blad);
            this.Title = czyBlad ? "Zgłoś błąd" : "Wyślij sugestię";
            labelTytul.Content = czyBlad ? "ZGŁOŚ BŁĄD" : "ZGŁOŚ SUGESTIĘ";
            labelWiadomosc.Content = czyBlad ? "Informacje na temat błędu:" : "Wiadomość:";
        }

        private void buttonAnuluj_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }

        private void buttonWyslij_Click(object sender, RoutedEventArgs e)
        {
            // A blank or whitespace-only message stops here, before any API call.
            if (string.IsNullOrWhiteSpace(textBoxWiadomosc.Text))
            {
                MessageBox.Show("Chyba zapomniałeś wpisać treść :)", "Nie wysłano", MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                // The category is the text of the selected ComboBoxItem. It is an empty string
                // when nothing is selected or the item is not a ComboBoxItem.
                string kategoria = (comboBoxKategoria.SelectedItem as System.Windows.Controls.ComboBoxItem)?.Content?.ToString() ?? "";
                // Email and phone are passed exactly as typed, possibly empty. The last argument
                // sends the report type as the text "Błąd" or "Sugestia".
                bool wyslano = UstawieniaGlobalne.ApiZenrilor.WyslijSugestie(
                    textBoxWiadomosc.Text,
                    daneProgramu.Wersja, daneProgramu.Symbol,
                    kategoria, nip,
                    textBoxEmail.Text, textBoxTelefon.Text,
                    (rodzaj == ERodzajZgloszenia.Blad) ? "Błąd" : "Sugestia" // <-- TYP
                );

                // Only success closes the window. A false result keeps the typed text so the user
                // can retry.
                if (wyslano)
                {
                    MessageBox.Show("Wygląda na to, że wiadomość została wysłana poprawnie.\n\nDziękujemy za zgłoszenie!", "Wysłano", MessageBoxButton.OK, MessageBoxImage.Information);
                    this.Close();
                }
                else
                {
                    MessageBox.Show("Niestety nie udało się wysłać zgłoszenia :(\n\nSpróbuj ponownie, a jeżeli nadal będzie pojawiał się błąd, " +
                        "to prosimy o wysłanie bezpośrednio na nasz adres mailowy: kontakt@wsparcie.example.", "Nie wysłano", MessageBoxButton.OK, MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                // Exceptions from the call are shown with their message and, like a false result,
                // leave the window open.
                MessageBox.Show("Wystąpił błąd przy wysyłaniu:\n" + ex.Message + "\n\nSpróbuj ponownie, a jeżeli nadal będzie pojawiał się błąd, to prosimy o wysłanie bezpośrednio na nasz adres mailowy: kontakt@wsparcie.example.", "Nie wysłano", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }
    }

    /// <summary>Rodzaj zgłoszenia wysyłanego z okna <see cref="ZgloszenieWindow"/>.</summary>
    public enum ERodzajZgloszenia
    {
        Blad,
        Sugestia
    }
}
