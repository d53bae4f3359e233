/*
 * Result of an operation on one object. Komunikat starts as an empty string rather than null,
 * while Numer has no default.
 */
using QuabeLia;

namespace QuabeLia
{
    public class WynikOperacji
    {
        public int IdObiektu { get; set; }
        public string Numer { get; set; }
        public string Komunikat { get; set; } = string.Empty;
        public bool Status { get; set; }
        public bool Zmieniono { get; set; }
    }
}
