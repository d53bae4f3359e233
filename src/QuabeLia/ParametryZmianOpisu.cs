/*
 * Holds settings for a description change: the operation (default UstawWartosc) with its text, and
 * a condition (default UstawWszystkim) with an optional text, Id, Guid or search phrase to match.
 */
namespace QuabeLia
{
    public class ParametryZmianOpisu
    {
        public EParametryZmianOpisuOperacja Operacja { get; set; } = EParametryZmianOpisuOperacja.UstawWartosc;

        public string UstawWartosc { get; set; }

        public EParametryZmianOpisuWarunek Warunek { get; set; } = EParametryZmianOpisuWarunek.UstawWszystkim;

        public string? GdyWartosc { get; set; }

        public int? GdyWartoscId { get; set; }

        public Guid? GdyWartoscGuid { get; set; }

        public string? SzukanyTekst { get; set; }
    }
}
