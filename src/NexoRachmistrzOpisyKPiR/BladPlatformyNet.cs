using System.IO;
using System.Text.RegularExpressions;

namespace NexoRachmistrzOpisyKPiR
{
    public static class BladPlatformyNet
    {
        // Wzorzec: System.Runtime, Version=xx.y.z.w w tekscie wyjatku ladowania assembly
        private static readonly Regex WersjaSystemRuntime =
            new Regex(@"System\.Runtime, Version=(\d+)\.\d+\.\d+\.\d+");

        /// <summary>
        /// Diagnostycznie odrozniona odmiana bledu: podmiot nexo dostarczyl biblioteki
        /// skompilowane pod nowsza platforme .NET niz ta, na ktorej dziala zainstalowany
        /// program. Zwraca null gdy wyjatek niczego takiego nie dowodzi.
        /// </summary>
        public static string Opisz(Exception ex)
        {
            int? wymagana = WymaganyNet(ex);
            if (!wymagana.HasValue)
                return null;
            return "Nie można uruchomić współpracy z nexo.\n\n" +
                   "Biblioteki wybranego podmiotu nexo działają na platformie .NET " +
                   wymagana.ToString() + ", a ta wersja programu (" + UstawieniaGlobalne.Wersja +
                   ") działa na .NET " + Environment.Version.Major.ToString() + ". " +
                   "Tak dzieje się po aktualizacji nexo do wydania opartego na nowszej platformie.\n\n" +
                   "Ponowne dostosowanie do wersji podmiotu ani uruchomienie jako administrator " +
                   "NIE rozwiąże problemu.\n\n" +
                   "Co zrobić:\n" +
                   "1. Pobierz i zainstaluj aktualną wersję programu:\n   " + UstawieniaGlobalne.LinkPobierz + "\n" +
                   "2. Uruchom nowy program i użyj przycisku \"Dostosuj do wersji podmiotu\".\n" +
                   "3. Dopiero potem kliknij \"Uruchom\".";
        }

        /// <summary>
        /// Wersja platformy, ktorej biblioteki chca zaladowac, liczona z tekstu wyjatku —
        /// tylko gdy jest WYZSZA od tej zainstalowanej. Gdy to blad czego innego (brak
        /// pliku, nieznany typ), zwraca null i uzytkownik widzi surowy komunikat .NET.
        /// </summary>
        private static int? WymaganyNet(Exception ex)
        {
            int zainstalowana = Environment.Version.Major;
            for (Exception? wyjatek = ex; wyjatek != null; wyjatek = wyjatek.InnerException)
            {
                string? tekst = null;
                if (wyjatek is FileNotFoundException fnf)
                    tekst = fnf.FileName + " " + fnf.Message;
                else if (wyjatek is FileLoadException flex)
                    tekst = flex.FileName + " " + flex.Message;
                if (tekst == null)
                    continue;
                Match m = WersjaSystemRuntime.Match(tekst);
                if (m.Success && int.TryParse(m.Groups[1].Value, out int wymagana) &&
                    wymagana > zainstalowana)
                    return wymagana;
            }
            return null;
        }
    }
}
