/*
 * Represents one KPiR entry as a bindable row: document numbers, dates, the Podmiot, currency,
 * description and the numbered columns Pole9 to Pole19, where Pole19 is text. Only IsChecked
 * raises PropertyChanged, so a bound view refreshes only for selection changes. KwotaRazem is
 * Pole11 for Przychod and Pole12 + Pole13 + Pole16 for every other type. For example, a cost with
 * 100, 20 and 5 in those columns gives 125, and its Pole11 is ignored.
 */
using System;
using QuabeLia;

namespace QuabeLia
{
    public class WpisKPiR : System.ComponentModel.INotifyPropertyChanged
    {
        // Typ: przychody lub koszty
        public EWpisKPiRType Typ { get; set; }
        /// <summary>
        /// Every type other than Przychod is shown as a cost.
        /// </summary>
        public string TypOpis => Typ == EWpisKPiRType.Przychod ? "Przychód" : "Koszt";

        // Właściwości danych
        public int Id { get; set; }

        private bool isChecked;
        /// <summary>
        /// The equality check keeps repeated sets quiet; for example, setting true twice notifies
        /// only once.
        /// </summary>
        public bool IsChecked
        {
            get => isChecked;
            set
            {
                if (isChecked != value)
                {
                    isChecked = value;
                    PropertyChanged?.Invoke(this, new System.ComponentModel.PropertyChangedEventArgs(nameof(IsChecked)));
                }
            }
        }
        public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged;
        public string NumerDokumentu { get; set; }
        public string NumerKSeF { get; set; }
        public string RodzajNazwa { get; set; }
        public DateTime DataZapisu { get; set; }
        public DateTime DataZdarzenia { get; set; }
        public PodmiotDTO Podmiot { get; set; }
        public string Waluta { get; set; }
        public string Opis { get; set; }
        public string Pozycje { get; set; }
        public int? DokumentVATId { get; set; }

        public decimal Pole9 { get; set; }
        public decimal Pole10 { get; set; }
        public decimal Pole11 { get; set; }
        public decimal Pole12 { get; set; }
        public decimal Pole13 { get; set; }
        public decimal Pole14 { get; set; }
        public decimal Pole15 { get; set; }
        public decimal Pole16 { get; set; }
        public decimal Pole17 { get; set; }
        public decimal Pole18 { get; set; }
        public string Pole19 { get; set; }

        // Obliczana właściwość KwotaRazem
        public decimal KwotaRazem => Typ == EWpisKPiRType.Przychod
            ? Pole11
            : (Pole12 + Pole13 + Pole16);

    }
}
