// ZASTĘPNIK (stand-in) API Sfery programu księgowego - nie jest to biblioteka producenta.
// Napisany z wywołań w QuabeLia (NexoHelper, PodmiotyHelper, RachmistrzHelper), tylko z tym,
// czego one używają. Dane baz trzymane są w pamięci procesu (BazaDanych).
using InsERT.Moria.Asortymenty;
using InsERT.Moria.DokumentyDoKsiegowania;
using InsERT.Moria.Klienci;
using InsERT.Moria.KsiegowoscUproszczona;
using InsERT.Moria.Sfera;
using InsERT.Mox.Product;

namespace InsERT.Mox.Product
{
    /// <summary>Produkt, jako który uruchamiana jest Sfera.</summary>
    public enum ProductId { Rachmistrz }
}

namespace InsERT.Moria.Sfera
{
    /// <summary>Serwer i baza (podmiot), z którymi łączy się Sfera.</summary>
    public class DanePolaczenia
    {
        public string Serwer { get; private init; } = "";
        public string Baza { get; private init; } = "";

        /// <summary>Login i hasło SQL zastępnik pomija - baza w pamięci nie ma kont SQL.</summary>
        public static DanePolaczenia Jawne(string serwer, string baza, bool autentykacjaWindows, string? uzytkownik = null, string? haslo = null)
            => new DanePolaczenia { Serwer = serwer, Baza = baza };
    }

    public class MenedzerPolaczen
    {
        public bool DostepDoUI { get; set; }

        /// <summary>Łączy z bazą wypełnioną wcześniej przez <see cref="BazaDanych.Utworz"/>;
        /// pozostałe opcje program zostawia domyślne, a zastępnik ich nie używa.</summary>
        public InsERT.Moria.API.Uchwyt Polacz(DanePolaczenia dane, ProductId produkt,
            object? opcja1, object? opcja2, object? opcja3, object? opcja4, object? opcja5)
        {
            BazaDanych baza = BazaDanych.Znajdz(dane.Serwer, dane.Baza)
                ?? throw new InvalidOperationException($"Nie można połączyć się z bazą „{dane.Baza}” na serwerze „{dane.Serwer}”.");
            return new InsERT.Moria.API.Uchwyt(baza);
        }
    }
}

namespace InsERT.Moria.API
{
    /// <summary>Uruchomiona Sfera: logowanie operatora i dostęp do obiektów biznesowych bazy.</summary>
    public sealed class Uchwyt : IDisposable
    {
        private readonly BazaDanych baza;
        private readonly PolaczenieSfery polaczenie;
        private bool zalogowano;

        internal Uchwyt(BazaDanych baza)
        {
            this.baza = baza;
            polaczenie = new PolaczenieSfery(baza.Nazwa);
        }

        public bool SprawdzHaslo(string login, string haslo)
            => baza.Operatorzy.TryGetValue(login ?? "", out string? zapisane) && zapisane == haslo;

        public bool ZalogujOperatora(string login, string haslo) => zalogowano = SprawdzHaslo(login, haslo);

        public PolaczenieSfery PodajPolaczenie() => polaczenie;

        public T PodajObiektTypu<T>() where T : class
        {
            object menedzer = typeof(T) == typeof(IPodmioty) ? new MenedzerPodmiotow(Baza)
                : typeof(T) == typeof(IAsortymenty) ? new MenedzerAsortymentow(Baza)
                : throw new NotSupportedException($"Zastępnik Sfery nie udostępnia obiektu typu {typeof(T).Name}.");
            return (T)menedzer;
        }

        public IZapisyWKPiR ZapisyWKPiR() => new MenedzerZapisowWKPiR(Baza);

        public IKategorieDokumentow KategorieDokumentow() => new MenedzerKategoriiDokumentow(Baza);

        public IKategorieKsiegowe KategorieKsiegowe() => new MenedzerKategoriiKsiegowych(Baza);

        /// <summary>Dane są dostępne tylko po zalogowaniu operatora i przed zamknięciem połączenia.</summary>
        private BazaDanych Baza => zalogowano && !polaczenie.Zamkniete
            ? baza
            : throw new InvalidOperationException("Sfera: brak zalogowanego operatora albo połączenie zostało zamknięte.");

        public void Dispose() => polaczenie.Close();
    }

    /// <summary>Połączenie z bazą podmiotu.</summary>
    public sealed class PolaczenieSfery
    {
        internal PolaczenieSfery(string baza) => Database = baza;

        public string Database { get; }

        internal bool Zamkniete { get; private set; }

        public void Close() => Zamkniete = true;
    }
}
