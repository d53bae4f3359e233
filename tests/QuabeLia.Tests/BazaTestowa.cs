/*
 * Seeds a database with a random name under a fixed server for each instance. It holds one
 * operator, an own company, four contractors, three products, two categories of each kind and four
 * KPiR records, placed so the tests' filters and conditions have known matches. Zaloguj gives a
 * logged-in NexoHelper on this database, and Wpisy reads records back through RachmistrzHelper to
 * check what was actually stored.
 */
using InsERT.Moria.Dokumenty.Logistyka;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;

namespace QuabeLia.Tests;

/// <summary>
/// Baza podmiotu w zastępniku Sfery, wypełniona danymi testów; każda instancja ma własną bazę,
/// więc testy mogą biec równolegle.
/// </summary>
internal sealed class BazaTestowa
{
    public const string Serwer = @"localhost\NEXO";
    public const string Operator = "Szef";
    public const string Haslo = "tajne";
    /// <summary>
    /// A fixed Guid, unlike the other accounting category's random one, so tests can use it as a
    /// condition and compare it with the categories returned.
    /// </summary>
    public static readonly Guid KategoriaReklama = Guid.Parse("5b6a2d1e-0c3f-4e8a-9d7b-1f2e3a4b5c6d");

    /// <summary>
    /// BazaDanych.Utworz replaces a database of the same name, so a fresh name per instance keeps
    /// tests from wiping each other's data.
    /// </summary>
    public string Nazwa { get; } = "Nexo_Test_" + Guid.NewGuid().ToString("N");

    public Podmiot Alfa { get; } = new()
    {
        Id = 1, NazwaSkrocona = "Alfa", NIP = "5250001111", Sygnatura = new() { PelnaSygnatura = "ALFA" },
        Grupy = { new Grupa { Nazwa = "Hurt" } },
        AdresPodstawowy = new()
        {
            Szczegoly = new() { Ulica = "Polna 1", KodPocztowy = "00-001", Miejscowosc = "Warszawa" },
            Panstwo = new() { Nazwa = "Polska" }
        }
    };

    public Podmiot Beta { get; } = new() { Id = 2, NazwaSkrocona = "Beta", NIP = "1234567890", Sygnatura = new() { PelnaSygnatura = "KLIENT-50" } };

    public Asortyment Usluga { get; } = new() { Id = 10, Symbol = "USL-50", Nazwa = "Usługa", Grupa = new() { Nazwa = "Usługi" } };

    public BazaTestowa()
    {
        BazaDanych baza = BazaDanych.Utworz(Serwer, Nazwa);
        baza.Operatorzy[Operator] = Haslo;
        // Ten digits are formatted 3-3-2-2, so Podmiot_PodajNIP is expected to give 987-654-32-10.
        baza.MojaFirma = new Podmiot { Id = 100, NazwaSkrocona = "Moja firma", NIP = "9876543210" };

        // Each contractor holds "50" in a different field: Alfa in its NIP, Beta in its signature
        // and Gamma in its short name. Delta has it too but is inactive. The dictionary search
        // test relies on this spread.
        var gamma = new Podmiot { Id = 3, NazwaSkrocona = "Gamma 50", Sygnatura = new() { PelnaSygnatura = "GAMMA" } };
        var nieaktywny = new Podmiot { Id = 4, NazwaSkrocona = "Delta 50", NIP = "5000000000", Aktywny = false };
        baza.Podmioty.AddRange(new[] { Alfa, Beta, gamma, nieaktywny });

        // In the "50" product search, Usluga matches by symbol and this product by name; the
        // product in the recycle bin has "50" only to show that it is excluded.
        var towar = new Asortyment { Id = 11, Symbol = "TOW", Nazwa = "Towar 50 kg", Cechy = { new Cecha { Nazwa = "Import" } } };
        var wKoszu = new Asortyment { Id = 12, Symbol = "X50", Nazwa = "Usunięty", IsInRecycleBin = true };
        baza.Asortymenty.AddRange(new[] { Usluga, towar, wKoszu });

        baza.KategorieDokumentow.AddRange(new[] { new KategoriaDokumentu { Id = 1, Nazwa = "Zakupy" }, new KategoriaDokumentu { Id = 2, Nazwa = "Paliwo" } });
        // Record 1 links to KategorieKsiegowe[0], so Reklama must stay first for the
        // accounting-category condition to match it.
        baza.KategorieKsiegowe.AddRange(new[] { new KategoriaKsiegowa { Id = KategoriaReklama, Nazwa = "Reklama" }, new KategoriaKsiegowa { Id = Guid.NewGuid(), Nazwa = "Biuro" } });

        var przychod = new RodzajZapisuWKPiR { Nazwa = "Przychód" };
        baza.ZapisyWKPiR.AddRange(new[]
        {
            new ZapisWKPiR
            {
                // Record 1 carries every optional link, so tags and id-based conditions all find
                // data, and its income columns sum to 1000 + 200 = 1200. Record 2 names its
                // contractor only through DokumentDoKsiegowania, and record 3 has none. Record 4
                // lies in the previous year, outside the range Wpisy reads.
                Id = 1, DataZapisu = new DateTime(2026, 1, 10), DataZdarzenia = new DateTime(2026, 1, 9), NumerDowoduKsiegowego = "FS/1/2026",
                Rodzaj = przychod, Waluta = new() { Symbol = "PLN" }, OpisZdarzenia = "Sprzedaż", Uwagi = "uwagi 1",
                PodmiotZapisu = Historia(Alfa, "Alfa Sp. z o.o."), ZapisWEwidencjiVAT = new() { Id = 77 },
                PrzychodSprzedazTowarowIUslug = 1000m, PrzychodPozostale = 200m,
                DokumentDoKsiegowania = new()
                {
                    KategoriaDokumentuId = 1,
                    OpisyKsiegowe = { new OpisKsiegowy { KategoriaKsiegowa = baza.KategorieKsiegowe[0] } },
                    DokumentHandlowy = new DokumentHandlowy
                    {
                        Uwagi = "pilne",
                        Pozycje = { Pozycja(Usluga), Pozycja(towar) }
                    }
                }
            },
            new ZapisWKPiR
            {
                Id = 2, DataZapisu = new DateTime(2026, 2, 15), NumerDowoduKsiegowego = "FZ/7/2026", Rodzaj = new() { Nazwa = "Zakup towarów" },
                OpisZdarzenia = "Zakup", ZakupyTowarow = 300m, ZakupyKosztyUboczne = 50m,
                DokumentDoKsiegowania = new() { PodmiotHistoria = Historia(Beta, "Beta SA") }
            },
            new ZapisWKPiR
            {
                Id = 3, DataZapisu = new DateTime(2026, 3, 20), NumerDowoduKsiegowego = "RK/3", OpisZdarzenia = "Koszty biura",
                WydatkiWynagrodzenia = 100m, WydatkiPozostale = 40m
            },
            new ZapisWKPiR
            {
                Id = 4, DataZapisu = new DateTime(2025, 12, 31), NumerDowoduKsiegowego = "FS/99/2025", Rodzaj = przychod,
                OpisZdarzenia = "Ubiegły rok", PodmiotZapisu = Historia(Alfa, "Alfa Sp. z o.o."), PrzychodPozostale = 5m
            }
        });
    }

    public NexoHelper Zaloguj()
    {
        var nexo = new NexoHelper();
        nexo.UruchomSfere(Serwer, Nazwa);
        nexo.ZalogujOperatoraSfery(Operator, Haslo);
        return nexo;
    }

    /// <summary>Wpisy roku 2026 po zmianach, jak je pobiera lista programu.</summary>
    public static Dictionary<int, WpisKPiR> Wpisy(RachmistrzHelper rachmistrz)
        => rachmistrz.PobierzWpisyKPiR(new DateTime(2026, 1, 1), new DateTime(2026, 12, 31)).ToDictionary(w => w.Id);

    /// <summary>
    /// The full name passed in differs from the short name, so tests can tell which of the two a
    /// field reads.
    /// </summary>
    private static PodmiotHistoria Historia(Podmiot podmiot, string nazwa) => new()
    {
        PodmiotDlaKtoregoHistoria = podmiot, PodmiotDlaKtoregoNajnowsza = podmiot, Nazwa = nazwa,
        NazwaSkrocona = podmiot.NazwaSkrocona, NIP = podmiot.NIP, Sygnatura = podmiot.Sygnatura
    };

    private static PozycjaDokumentu Pozycja(Asortyment asortyment) => new()
    {
        AsortymentWybrany = new() { Symbol = asortyment.Symbol, Nazwa = asortyment.Nazwa, Asortyment = asortyment }
    };
}
