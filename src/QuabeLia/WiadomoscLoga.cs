/*
 * Carries one log entry, either a text message with its ERodzajInfo kind or a progress update with
 * done and total operation counts. Each constructor fills only its own pair of properties and
 * leaves the other pair at default values.
 */
using System.Runtime.CompilerServices;

namespace QuabeLia
{
    public class WiadomoscLoga
    {
        public string Wiadomosc { get; private set; }

        public ERodzajInfo RodzajInfo { get; private set; }

        public WiadomoscLoga(string wiadomosc, ERodzajInfo rodzajInfo)
        {
            Wiadomosc = wiadomosc;
            RodzajInfo = rodzajInfo;
        }
        // Dodatkowy konstruktor do obsługi paska postępu
        public int WykonanaOperacja { get; set; }

        public int SumaOperacji { get; set; }

        public WiadomoscLoga(int operacja, int sumaOperacji)
        {
            WykonanaOperacja = operacja;
            SumaOperacji = sumaOperacji;
        }
    }
}
