/*
 * Runs RachmistrzHelper against a fresh BazaTestowa for every test, since xUnit creates a new
 * instance of the class per test, so each test starts from the same four records. It covers
 * listing and filtering, the dictionaries, and the bulk operations ZmienTekst, ZmienKwote and
 * PrzeniesKwote. These operations return a result per processed id with Status, Zmieniono and
 * Komunikat, and changes are read back through BazaTestowa.Wpisy to prove they reached the
 * database.
 */
namespace QuabeLia.Tests;

public class RachmistrzHelperTests
{
    private readonly BazaTestowa baza = new();
    private readonly RachmistrzHelper rachmistrz;

    public RachmistrzHelperTests() => rachmistrz = baza.Zaloguj().Rachmistrz!;

    private static List<int> Ids(IEnumerable<WpisKPiR> wpisy) => wpisy.Select(w => w.Id).ToList();

    [Fact]
    public void PobierzWpisyKPiR_FiltrujeIMapujeWpisy()
    {
        var od = new DateTime(2026, 1, 1);
        var @do = new DateTime(2026, 12, 31);

        var wszystkie = rachmistrz.PobierzWpisyKPiR(od, @do);
        Assert.Equal(new[] { 1, 2, 3 }, Ids(wszystkie));
        // Record 4 falls outside the range; of the rest, only record 1 has income columns, while
        // records 2 (purchases) and 3 (expenses) count as costs.
        Assert.Equal(new[] { 1 }, Ids(rachmistrz.PobierzWpisyKPiR(od, @do, ERodzajWpisowKPiR.Przychody)));
        Assert.Equal(new[] { 2, 3 }, Ids(rachmistrz.PobierzWpisyKPiR(od, @do, ERodzajWpisowKPiR.Koszty)));
        // Without dates every year is searched, so Alfa's prior-year record 4 appears, and the
        // expected order 4, 1 follows entry dates, not ids. Beta matches record 2 through
        // DokumentDoKsiegowania.PodmiotHistoria, although that record has no PodmiotZapisu.
        Assert.Equal(new[] { 4, 1 }, Ids(rachmistrz.PobierzWpisyKPiR(podmioty: rachmistrz.SzukajPodmiotowIds("Alfa"))));
        Assert.Equal(new[] { 2 }, Ids(rachmistrz.PobierzWpisyKPiR(podmioty: rachmistrz.SzukajPodmiotowIds("Beta"))));

        var wpis = wszystkie[0];
        Assert.Equal(EWpisKPiRType.Przychod, wpis.Typ);
        Assert.Equal(("FS/1/2026", "Przychód", "PLN", 77), (wpis.NumerDokumentu, wpis.RodzajNazwa, wpis.Waluta, wpis.DokumentVATId));
        // Columns 9 and 10 hold 1000 and 200, and column 11 and KwotaRazem both hold their sum,
        // 1200.
        Assert.Equal((1000m, 200m, 1200m, 1200m), (wpis.Pole9, wpis.Pole10, wpis.Pole11, wpis.KwotaRazem));
        Assert.Equal("Usługa, Towar 50 kg", wpis.Pozycje);
        // Nazwa is the contractor's short name, not the history's full name, and city and country
        // come from AdresPodstawowy.
        Assert.Equal(("Alfa", "5250001111", "Warszawa", "Polska", "ALFA"),
            (wpis.Podmiot.Nazwa, wpis.Podmiot.Nip, wpis.Podmiot.Miejscowosc, wpis.Podmiot.Kraj, wpis.Podmiot.Sygnatura));
        Assert.Equal("Beta", wszystkie[1].Podmiot.Nazwa);
        // Record 3's expenses 100 + 40 give 140 in column 16, and with no contractor anywhere its
        // Podmiot is null.
        Assert.Equal((EWpisKPiRType.Koszt, 140m), (wszystkie[2].Typ, wszystkie[2].Pole16));
        Assert.Null(wszystkie[2].Podmiot);
    }

    [Fact]
    public void Slowniki_SzeregujaTrafieniaIPodajaKategorie()
    {
        // NIP przed sygnaturą, sygnatura przed nazwą; podmiot nieaktywny i asortyment w koszu pominięte
        Assert.Equal(new[] { "ALFA - Alfa", "KLIENT-50 - Beta", "GAMMA - Gamma 50" },
            rachmistrz.SzukajPodmiotySlownik("50").Select(x => x.Nazwa));
        Assert.Equal(new[] { (int?)10, 11 }, rachmistrz.SzukajAsortymentSlownik("50").Select(x => x.Id));
        Assert.Empty(rachmistrz.SzukajPodmiotySlownik(" "));

        Assert.Equal(new[] { (2, "Paliwo"), (1, "Zakupy") }, rachmistrz.PobierzKategorieDokumentow().Select(k => (k.Id!.Value, k.Nazwa)));
        var ksiegowe = rachmistrz.PobierzKategorieKsiegowe();
        Assert.Equal(new[] { "Biuro", "Reklama" }, ksiegowe.Select(k => k.Nazwa));
        Assert.Equal(BazaTestowa.KategoriaReklama, ksiegowe[1].Guid);
    }

    [Fact]
    public void ZmienTekst_ZmieniaWpisySpelniajaceWarunekZeZnacznikami()
    {
        // The NIP condition is written with dashes yet matches Alfa's plain 5250001111, so
        // formatting plays no part in the comparison; Beta's record 2 is skipped with Status true.
        var parametry = new ParametryZmianOpisu
        {
            Warunek = EParametryZmianOpisuWarunek.UstawGdyPodmiotNip,
            GdyWartosc = "525-000-11-11",
            UstawWartosc = "[PodmiotNazwa] / [NumerDokumentu]: [PozycjeDokumentu] ([UwagiDokumentu], [UwagiKPiR])"
        };

        var wyniki = rachmistrz.ZmienTekst(new List<int> { 1, 2 }, EPoleTekstoweKPiR.Opis, parametry);

        Assert.True(wyniki[0].Zmieniono);
        Assert.Equal((true, false, "Pominięto - warunek niespełniony"), (wyniki[1].Status, wyniki[1].Zmieniono, wyniki[1].Komunikat));
        var wpisy = BazaTestowa.Wpisy(rachmistrz);
        // [PodmiotNazwa] gives the history's full name, [PozycjeDokumentu] the position names,
        // [UwagiDokumentu] the trade document's remarks and [UwagiKPiR] the record's own Uwagi.
        Assert.Equal("Alfa Sp. z o.o. / FS/1/2026: Usługa, Towar 50 kg (pilne, uwagi 1)", wpisy[1].Opis);
        Assert.Equal("Zakup", wpisy[2].Opis);

        // The second run produces text equal to the stored one, so it succeeds without a change.
        var drugiRaz = rachmistrz.ZmienTekst(new List<int> { 1 }, EPoleTekstoweKPiR.Opis, parametry);
        Assert.Equal((true, false), (drugiRaz[0].Status, drugiRaz[0].Zmieniono));
    }

    [Fact]
    public void ZmienTekst_ZglaszaBledyKazdegoWpisuOsobno()
    {
        var zamienBezSzukanego = rachmistrz.ZmienTekst(new List<int> { 1, 2 }, EPoleTekstoweKPiR.Uwagi,
            new ParametryZmianOpisu { Operacja = EParametryZmianOpisuOperacja.Zamien, UstawWartosc = "x" });
        var zUwagDoUwag = rachmistrz.ZmienTekst(new List<int> { 1 }, EPoleTekstoweKPiR.Uwagi,
            new ParametryZmianOpisu { Operacja = EParametryZmianOpisuOperacja.PobierzZUwag });
        var pustyOpis = rachmistrz.ZmienTekst(new List<int> { 2 }, EPoleTekstoweKPiR.Opis,
            new ParametryZmianOpisu { UstawWartosc = "" });

        Assert.Equal(2, zamienBezSzukanego.Count);
        Assert.All(zamienBezSzukanego.Concat(zUwagDoUwag), w => Assert.StartsWith("Błąd: ", w.Komunikat));
        // An empty Opis fails the save-time check of OpisZdarzenia, and the message carries that
        // field name. A failed Zapisz leaves the database untouched, so record 2 still reads
        // "Zakup".
        Assert.False(pustyOpis[0].Status);
        Assert.StartsWith("Błąd zapisu: ", pustyOpis[0].Komunikat);
        Assert.Contains("OpisZdarzenia", pustyOpis[0].Komunikat);
        Assert.Equal("Zakup", BazaTestowa.Wpisy(rachmistrz)[2].Opis);
    }

    /// <summary>
    /// Each value differs from the data in case or spacing. " zakup " matches record 2's Opis,
    /// "beta sa" its history name and "klient-50" Beta's signature, while "hurt" matches Alfa's
    /// group. The three position values reach record 1 through Usluga's symbol and group and the
    /// other product's feature.
    /// </summary>
    [Theory]
    [InlineData(EParametryZmianOpisuWarunek.UstawGdyWartosc, " zakup ", 2)]
    [InlineData(EParametryZmianOpisuWarunek.UstawGdyPodmiotNazwa, "beta sa", 2)]
    [InlineData(EParametryZmianOpisuWarunek.UstawGdyPodmiotSymbol, "klient-50", 2)]
    [InlineData(EParametryZmianOpisuWarunek.UstawGdyPodmiotGrupa, "hurt", 1)]
    [InlineData(EParametryZmianOpisuWarunek.UstawGdyPozycjaSymbol, "usl-50", 1)]
    [InlineData(EParametryZmianOpisuWarunek.UstawGdyPozycjaGrupa, "usługi", 1)]
    [InlineData(EParametryZmianOpisuWarunek.UstawGdyPozycjaCecha, "import", 1)]
    public void ZmienTekst_WarunkiTekstowe(EParametryZmianOpisuWarunek warunek, string wartosc, int zmieniony)
    {
        var parametry = new ParametryZmianOpisu { Warunek = warunek, GdyWartosc = wartosc, Operacja = EParametryZmianOpisuOperacja.DopiszPo, UstawWartosc = "!" };

        var wyniki = rachmistrz.ZmienTekst(new List<int> { 1, 2, 3 }, EPoleTekstoweKPiR.Opis, parametry);

        Assert.Equal(new[] { zmieniony }, wyniki.Where(w => w.Zmieniono).Select(w => w.IdObiektu));
    }

    [Fact]
    public void ZmienTekst_WarunkiWgIdentyfikatorow()
    {
        List<int> Zmienione(ParametryZmianOpisu p)
        {
            p.Operacja = EParametryZmianOpisuOperacja.DopiszPrzed;
            p.UstawWartosc = "#";
            return rachmistrz.ZmienTekst(new List<int> { 1, 2, 3 }, EPoleTekstoweKPiR.Uwagi, p)
                .Where(w => w.Zmieniono).Select(w => w.IdObiektu).ToList();
        }

        Assert.Equal(new[] { 2 }, Zmienione(new() { Warunek = EParametryZmianOpisuWarunek.UstawGdyPodmiotId, GdyWartoscId = baza.Beta.Id }));
        Assert.Equal(new[] { 1 }, Zmienione(new() { Warunek = EParametryZmianOpisuWarunek.UstawGdyPozycjaId, GdyWartoscId = baza.Usluga.Id }));
        Assert.Equal(new[] { 1 }, Zmienione(new() { Warunek = EParametryZmianOpisuWarunek.UstawGdyKategoriaDokumentu, GdyWartoscId = 1 }));
        Assert.Equal(new[] { 1 }, Zmienione(new() { Warunek = EParametryZmianOpisuWarunek.UstawGdyKategorieKsiegowa, GdyWartoscGuid = BazaTestowa.KategoriaReklama }));
        Assert.Equal(new[] { 1, 2, 3 }, Zmienione(new()));
        // Record 1 matched four of the five calls, all but the contractor-id one, and each added
        // one "#", so its Uwagi gained four.
        Assert.Equal("####uwagi 1", BazaTestowa.Wpisy(rachmistrz)[1].Pole19);
    }

    [Fact]
    public void ZmienKwote_UstawiaKwoteKolumny()
    {
        // Column 14 takes 60 on both records. Record 3's column 16 becomes 60 + 40 = 100, while
        // record 2's column 12 stays 300.
        var wyniki = rachmistrz.ZmienKwote(new List<int> { 2, 3 }, 14, 60m);

        Assert.All(wyniki, w => Assert.True(w.Zmieniono));
        var wpisy = BazaTestowa.Wpisy(rachmistrz);
        Assert.Equal((60m, 100m), (wpisy[3].Pole14, wpisy[3].Pole16));
        Assert.Equal((60m, 300m), (wpisy[2].Pole14, wpisy[2].Pole12));

        var bezZmian = rachmistrz.ZmienKwote(new List<int> { 2 }, 12, 300m);
        Assert.Equal((true, false), (bezZmian[0].Status, bezZmian[0].Zmieniono));
        // Column 16 is a derived sum, so setting it throws instead of giving per-record results.
        Assert.Throws<ArgumentException>(() => rachmistrz.ZmienKwote(new List<int> { 2 }, 16, 1m));
    }

    [Fact]
    public void PrzeniesKwote_ProcentDodajeAZastapienieNadpisuje()
    {
        // Ten percent of 300 is 30, moved from column 12 to column 13, giving 300 - 30 = 270 and
        // 50 + 30 = 80.
        var procent = rachmistrz.PrzeniesKwote(new List<int> { 2 }, 12, 13, new ParametryPrzeniesienia { Czesc = ECzescKwoty.Procent, Wartosc = 10m });
        Assert.True(procent[0].Zmieniono);
        var wpis = BazaTestowa.Wpisy(rachmistrz)[2];
        Assert.Equal((270m, 80m), (wpis.Pole12, wpis.Pole13));

        var zaDuzo = rachmistrz.PrzeniesKwote(new List<int> { 2 }, 12, 13, new ParametryPrzeniesienia { Czesc = ECzescKwoty.Kwota, Wartosc = 1000m });
        Assert.Equal((true, false), (zaDuzo[0].Status, zaDuzo[0].Zmieniono));
        Assert.StartsWith("Pominięto", zaDuzo[0].Komunikat);

        // The whole 270 moves and replaces the target's 80 instead of adding to it, leaving 0 and
        // 270.
        var calosc = rachmistrz.PrzeniesKwote(new List<int> { 2 }, 12, 13, new ParametryPrzeniesienia { Czesc = ECzescKwoty.Calosc, ZastapDocelowa = true });
        Assert.EndsWith("(zastąpiono)", calosc[0].Komunikat);
        wpis = BazaTestowa.Wpisy(rachmistrz)[2];
        Assert.Equal((0m, 270m), (wpis.Pole12, wpis.Pole13));

        Assert.Throws<ArgumentException>(() => rachmistrz.PrzeniesKwote(new List<int> { 2 }, 13, 13, new ParametryPrzeniesienia()));
    }

    [Fact]
    public void Operacje_BrakWpisuIAnulowanie()
    {
        var brak = rachmistrz.ZmienKwote(new List<int> { 999 }, 9, 1m);
        Assert.Equal((999, false), (brak[0].IdObiektu, brak[0].Status));
        Assert.StartsWith("Nie znaleziono wpisu", brak[0].Komunikat);

        using var cts = new CancellationTokenSource();
        // The callback cancels the token on its first call, after record 1, and processing stops
        // before record 2. So one result comes back and only record 1's column 10 becomes 7.
        var wyniki = rachmistrz.ZmienKwote(new List<int> { 1, 2, 3 }, 10, 7m, (wynik, idx, suma) => cts.Cancel(), cts.Token);
        Assert.Single(wyniki);
        Assert.Equal(new[] { 7m, 0m, 0m }, BazaTestowa.Wpisy(rachmistrz).Values.Select(w => w.Pole10));
    }
}
