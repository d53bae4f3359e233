using System;
using QuabeLia;

namespace NexoRachmistrzOpisyKPiR
{
    /// <summary>
    /// Pojedyncza metoda do uruchamiania połączenia z Nexo, używana zarówno przy starcie,
    /// jak i przy ponownym wykonaniu połączenia.
    /// 
    /// Zwraca: zainicjalizowany NexoHelper z otwartą sesją operatora.
    /// Rzuca: Exception (błąd uruchamiania Sfery) lub BladLogowaniaOperatora (błąd logowania).
    /// </summary>
    public static class PolaczenieNexo
    {
        public static NexoHelper Uruchom()
        {
            // Zwalniamy ewentualny poprzedni helper ze Sferą – koniec z Zombie Process
            try { UstawieniaGlobalne.NexoHelper?.ZakonczSfere(); } catch { }

            var helper = new NexoHelper();
            // The global is set before startup, so if startup or login throws it still points at
            // this half-initialized helper and the next call will close it.
            UstawieniaGlobalne.NexoHelper = helper;

            // 1. Uruchomienie Sfery
            try
            {
                helper.UruchomSfere(
                    DanePolaczeniaZeStartu.Serwer,
                    DanePolaczeniaZeStartu.Baza,
                    DanePolaczeniaZeStartu.Autentykacja,
                    DanePolaczeniaZeStartu.BazaUser,
                    DanePolaczeniaZeStartu.BazaPassword
                );
            }
            catch (Exception ex)
            {
                // Keeps the original as inner exception; callers tell this failure from a login
                // failure by exception type.
                throw new Exception("Błąd podczas uruchamiania Sfery Rachmistrza nexo PRO:\n\n" + ex.Message, ex);
            }

            // 2. Logowanie operatora
            try
            {
                helper.ZalogujOperatoraSfery(DanePolaczeniaZeStartu.LoginNexo, DanePolaczeniaZeStartu.HasloNexo);
            }
            catch (Exception ex)
            {
                // Separate type so callers can react to bad credentials differently from a failed
                // Sfera start.
                throw new BladLogowaniaOperatora("Błąd podczas logowania operatora nexo:\n\n" + ex.Message, ex);
            }

            return helper;
        }
    }

    /// <summary>Błąd logowania operatora – pozwala rozróżnić typ wyjątku w blokach catch.</summary>
    public class BladLogowaniaOperatora : Exception
    {
        public BladLogowaniaOperatora(string wiadomosc, Exception przyczyna) : base(wiadomosc, przyczyna) { }
    }
}
