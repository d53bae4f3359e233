/*
 * Shows the product name and version from UstawieniaGlobalne and routes the tab's user actions. A
 * clicked hyperlink goes to UstawieniaGlobalne.OtworzLink. Either report button opens a modal
 * ZgloszenieWindow of the matching kind, owned by the window that hosts this control and given the
 * active profile's licence NIP and the add-on data.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace NexoRachmistrzOpisyKPiR.OProgramie
{
    /// <summary>
    /// Zakładka „O programie”: nazwa i wersja, link do pakietu All inclusive oraz zgłoszenie
    /// błędu lub sugestii.
    /// </summary>
    public partial class OProgramie : UserControl
    {
        public OProgramie()
        {
            InitializeComponent();
            textBlockNazwa.Text = UstawieniaGlobalne.NazwaProduktu;
            textBlockWersja.Text = "Wersja: " + UstawieniaGlobalne.Wersja;
            // The Uri constructor throws on a null or malformed link, and the empty catch then
            // leaves the hyperlink with no target instead of failing construction.
            try { hyperlinkAllInclusive.NavigateUri = new Uri(UstawieniaGlobalne.LinkAllInclusive); } catch { }
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            UstawieniaGlobalne.OtworzLink(e.Uri.AbsoluteUri);
            e.Handled = true;
        }

        private void buttonZglosBlad_Click(object sender, RoutedEventArgs e) => PokazZgloszenie(ERodzajZgloszenia.Blad);

        private void buttonWyslijSugestie_Click(object sender, RoutedEventArgs e) => PokazZgloszenie(ERodzajZgloszenia.Sugestia);

        private void PokazZgloszenie(ERodzajZgloszenia rodzaj)
        {
            // Zgłoszenie dotyczy aktywnego profilu: NIP jego licencji trafia do wiadomości.
            var okno = new ZgloszenieWindow(rodzaj, UIManager.Ustawienia.Aktywny.Licencja_NIP, UstawieniaGlobalne.Pobierz_DaneDodatku())
            {
                Owner = Window.GetWindow(this)
            };
            okno.ShowDialog();
        }
    }
}
