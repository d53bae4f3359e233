using System.Globalization;

namespace QuabeLia
{
    /// <summary>
    /// Settings for moving an amount into a target column: which part of the source to take, its
    /// value, and whether to replace or add.
    /// </summary>
    public class ParametryPrzeniesienia
    {
        // Co wziąć z kwoty źródłowej
        public ECzescKwoty Czesc { get; set; }

        // Kwota w zł lub procent
        public decimal Wartosc { get; set; }

        // Tryb operacji w kolumnie docelowej
        public bool ZastapDocelowa { get; set; } // true = ustaw; false = dodaj

        // Opis zestawienia
        // trójki parametrów
        public string Opis()
        {
            string czescOpis;
            switch (Czesc)
            {
                case ECzescKwoty.Kwota:
                    // Wartosc is a fixed amount here, e.g. 12.5 shows as "12.50 zł" (or "12,50 zł"
                    // under Polish culture).
                    czescOpis = Wartosc.ToString("F2", CultureInfo.CurrentCulture) + " zł";
                    break;
                case ECzescKwoty.Procent:
                    // Wartosc is a percentage here, e.g. 7.5 shows as "7.5% kwoty" and 10 as "10%
                    // kwoty", with no trailing zeros.
                    czescOpis = Wartosc.ToString("0.##", CultureInfo.CurrentCulture) + "% kwoty";
                    break;
                // Any other Czesc value, Wartosc is ignored and the whole amount is described.
                default:
                    czescOpis = "cała kwota";
                    break;
            }
            string tryb = ZastapDocelowa ? "zastąp kwotę" : "dodaj do kwoty";
            return $"ile: {czescOpis}; kolumna docelowa: {tryb}";
        }

    }
}
