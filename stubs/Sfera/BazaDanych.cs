// ZASTĘPNIK (stand-in) API Sfery programu księgowego - własne API zastępnika do wypełnienia bazy.
using System.Collections.Concurrent;
using InsERT.Moria.ModelDanych;

namespace InsERT.Moria.Sfera
{
    /// <summary>
    /// Jedna baza (podmiot) programu księgowego trzymana w pamięci. Testy i uruchomienia tworzą ją
    /// przez <see cref="Utworz"/> i wypełniają listy; Sfera łączy się tylko z bazą, która istnieje.
    /// </summary>
    public sealed class BazaDanych
    {
        private static readonly ConcurrentDictionary<string, BazaDanych> Bazy = new(StringComparer.OrdinalIgnoreCase);

        private BazaDanych(string nazwa) => Nazwa = nazwa;

        /// <summary>Tworzy pustą bazę (zastępuje istniejącą o tej nazwie na tym serwerze).</summary>
        public static BazaDanych Utworz(string serwer, string nazwa) => Bazy[Klucz(serwer, nazwa)] = new BazaDanych(nazwa);

        internal static BazaDanych? Znajdz(string serwer, string nazwa)
            => Bazy.TryGetValue(Klucz(serwer, nazwa), out BazaDanych? baza) ? baza : null;

        private static string Klucz(string serwer, string nazwa) => serwer + "|" + nazwa;

        public string Nazwa { get; }

        /// <summary>Operatorzy: login → hasło.</summary>
        public Dictionary<string, string> Operatorzy { get; } = new();

        public Podmiot? MojaFirma { get; set; }
        public List<Podmiot> Podmioty { get; } = new();
        public List<Asortyment> Asortymenty { get; } = new();
        public List<KategoriaDokumentu> KategorieDokumentow { get; } = new();
        public List<KategoriaKsiegowa> KategorieKsiegowe { get; } = new();
        public List<ZapisWKPiR> ZapisyWKPiR { get; } = new();
    }
}
