// ZASTĘPNIK (stand-in) klienta licencji, aktualizacji i zgłoszeń producenta - nie jest to
// biblioteka producenta. Serwer licencji zawsze odmawia (program pracuje w trybie demo),
// serwer aktualizacji odpowiada z pliku Wersje\<symbol>.txt w katalogu klienta, a zgłoszenia
// i logi zapisywane są do plików w katalogu klienta.
namespace ApiNexoDodatki
{
    /// <summary>Dane programu przekazywane do serwera licencji i w zgłoszeniach.</summary>
    public class DaneProgramu
    {
        public string Symbol { get; set; } = "";
        public string Wersja { get; set; } = "";
        public string Nazwa { get; set; } = "";
    }

    public class Licencja
    {
        public string Klucz { get; set; } = "";
        public DateTime WaznaDo { get; set; }
        public DateTime DataDzis { get; set; }
        public bool Zablokowana { get; set; }
        public string ZablokowanaPowod { get; set; } = "";
        public bool CzyBezterminowa { get; set; }
    }

    public class ApiZenrilor
    {
        private readonly string katalog;

        public ApiZenrilor(string katalog) => this.katalog = katalog;

        /// <summary>Zawsze odmowa: odpowiedź bez klucza, czyli brak licencji dla NIP - niezależnie od danych.</summary>
        public Licencja PobierzLicencjeNexo(string nip, string symbol, string klucz, bool wymus) => BrakLicencji();

        /// <summary>Zawsze odmowa, jak <see cref="PobierzLicencjeNexo"/>.</summary>
        public Licencja PobierzLicencjeAllInNexo(string nip, bool wymus) => BrakLicencji();

        private static Licencja BrakLicencji() => new Licencja { DataDzis = DateTime.Today };

        /// <summary>Odpowiedź z pliku Wersje\&lt;symbol&gt;.txt w katalogu klienta, linia na element
        /// (najnowsza wersja, komunikat); bez pliku pusta tablica - brak informacji.</summary>
        public string[] PobierzInfoWersji(string symbol)
        {
            string plik = Path.Combine(katalog, "Wersje", symbol + ".txt");
            return File.Exists(plik) ? File.ReadAllLines(plik) : Array.Empty<string>();
        }

        public bool WyslijLog(string symbol, string nip, string wersja, string opis, string zrodlo, string tresc)
            => Zapisz("log", ("Symbol", symbol), ("NIP", nip), ("Wersja", wersja), ("Opis", opis), ("Źródło", zrodlo), ("Treść", tresc));

        public bool WyslijSugestie(string tresc, string wersja, string symbol, string kategoria, string nip, string email, string telefon, string typ)
            => Zapisz("zgloszenie", ("Typ", typ), ("Symbol", symbol), ("Wersja", wersja), ("Kategoria", kategoria),
                ("NIP", nip), ("E-mail", email), ("Telefon", telefon), ("Treść", tresc));

        /// <summary>Zapisuje wiadomość do osobnego pliku w katalogu Wyslane; true tylko po udanym zapisie.</summary>
        private bool Zapisz(string rodzaj, params (string Pole, string? Wartosc)[] pola)
        {
            try
            {
                string folder = Path.Combine(katalog, "Wyslane");
                Directory.CreateDirectory(folder);
                string plik = Path.Combine(folder, $"{rodzaj}_{DateTime.Now:yyyyMMdd_HHmmss}_{Guid.NewGuid():N}.txt");
                File.WriteAllLines(plik, pola.Select(p => $"{p.Pole}: {p.Wartosc}"));
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
