/*
 * Checks NexoHelper's session life cycle on a BazaTestowa database. An unknown database throws and
 * leaves Sfera stopped, and a wrong password throws ArgumentException and leaves no Rachmistrz. A
 * correct login exposes the database name and helpers, which ZakonczSfere clears. The file also
 * checks the own-company NIP format and both OpisWyjatku renderings.
 */
namespace QuabeLia.Tests;

public class NexoHelperTests
{
    [Fact]
    public void UruchomSfere_ZalogujOperatora_SprawdzaBazeIHaslo()
    {
        var baza = new BazaTestowa();
        var nexo = new NexoHelper();

        Assert.ThrowsAny<Exception>(() => nexo.UruchomSfere(BazaTestowa.Serwer, "Nexo_Nieistniejacy"));
        Assert.False(nexo.CzySferaUruchomiona());

        nexo.UruchomSfere(BazaTestowa.Serwer, baza.Nazwa);
        Assert.Throws<ArgumentException>(() => nexo.ZalogujOperatoraSfery(BazaTestowa.Operator, "złe"));
        Assert.False(nexo.CzySferaUruchomiona());
        Assert.Null(nexo.Rachmistrz);

        nexo.UruchomSfere(BazaTestowa.Serwer, baza.Nazwa);
        nexo.ZalogujOperatoraSfery(BazaTestowa.Operator, BazaTestowa.Haslo);
        Assert.Equal(baza.Nazwa, nexo.PobierzNazweDb());
        Assert.NotNull(nexo.Rachmistrz);

        nexo.ZakonczSfere();
        Assert.False(nexo.CzySferaUruchomiona());
        Assert.Null(nexo.Podmioty);
    }

    [Fact]
    public void Podmiot_PodajNIP_PodajeNipWlasnejFirmy()
    {
        var nexo = new BazaTestowa().Zaloguj();

        Assert.Equal("987-654-32-10", nexo.Podmioty!.Podmiot_PodajNIP());
    }

    [Fact]
    public void OpisWyjatku_PodajePrzyczynyIBrakujacyPlik()
    {
        var ex = new Exception("Błąd Sfery", new InvalidOperationException("Brak pakietu",
            new FileNotFoundException("Nie można wczytać.", "InsERT.Moria.dll")));

        // Pelny numbers each inner exception from 1, separates levels with blank lines and puts
        // FileNotFoundException.FileName on a new line; WJednejLinii uses " | " and a space in
        // those places.
        Assert.Equal("Błąd Sfery\n\nPrzyczyna 1 (InvalidOperationException): Brak pakietu" +
                     "\n\nPrzyczyna 2 (FileNotFoundException): Nie można wczytać.\nPlik: InsERT.Moria.dll",
            OpisWyjatku.Pelny(ex));
        Assert.Equal("Błąd Sfery | Przyczyna 1 (InvalidOperationException): Brak pakietu" +
                     " | Przyczyna 2 (FileNotFoundException): Nie można wczytać. Plik: InsERT.Moria.dll",
            OpisWyjatku.WJednejLinii(ex));
        Assert.Equal("", OpisWyjatku.Pelny(null));
    }
}
