/*
 * Manages one InsERT nexo Sfera session and formats exception chains. UruchomSfere connects for
 * the Rachmistrz product after ending any earlier session. ZalogujOperatoraSfery then logs an
 * operator in, and only afterwards builds the Podmioty and Rachmistrz helpers from Sfera.
 * ZakonczSfere closes the connection and clears all three. A failed connect or login disposes the
 * handle and leaves Sfera null before rethrowing. OpisWyjatku renders an exception and its inner
 * exceptions as multi-line or one-line text.
 */
using QuabeLia;
using InsERT.Mox.Product;
using InsERT.Moria.API;
using InsERT.Moria.Klienci;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;

namespace QuabeLia
{
    #region Core

    public class NexoHelper
    {
        public static readonly Exception BrakSfery = new Exception("Nie można wykonać operacji, ponieważ sfera nie jest uruchomiona.");
        public Uchwyt? Sfera { get; private set; }
        public PodmiotyHelper? Podmioty { get; private set; }
        public RachmistrzHelper? Rachmistrz { get; private set; }

        #region Sfera management

        /// <summary>
        /// With autentykacja true, user and pass are ignored. With false, they are passed (defaults
        /// "sa" and an empty password) together with a false flag.
        /// </summary>
        public void UruchomSfere(string serwer, string baza, bool autentykacja = true, string user = "sa", string pass = "")
        {
            try
            {
                // A second call therefore reconnects rather than keeping the old session open.
                ZakonczSfere();

                DanePolaczenia danePolaczenia;

                if (autentykacja)
                {
                    danePolaczenia = DanePolaczenia.Jawne(
                        serwer,
                        baza,
                        true);
                }
                else
                {
                    danePolaczenia = DanePolaczenia.Jawne(
                        serwer,
                        baza,
                        false,
                        user,
                        pass);
                }

                var managerPolaczen = new MenedzerPolaczen
                {
                    DostepDoUI = false
                };

                Sfera = managerPolaczen.Polacz(danePolaczenia,
                    ProductId.Rachmistrz, default, default, default, default, default);
            }
            catch (Exception)
            {
                Sfera?.Dispose();
                Sfera = null;
                throw;
            }
        }

        /// <summary>
        /// Needs UruchomSfere to have succeeded first. The password is checked before logging in,
        /// so a wrong password gives ArgumentException, while a refused login with a correct
        /// password gives a plain Exception.
        /// </summary>
        public void ZalogujOperatoraSfery(string login, string loginPass)
        {
            if (Sfera is null)
                throw BrakSfery;

            try
            {
                if (!Sfera.SprawdzHaslo(login, loginPass))
                {
                    throw new ArgumentException("Nieprawidłowe hasło użytkownika.");
                }
                if (!Sfera.ZalogujOperatora(login, loginPass))
                {
                    throw new Exception("Nie udało się zalogować mimo poprawnego hasła. Być może przekroczono " +
                                        "ilość stanowisk nexo.");
                }
                Podmioty = new PodmiotyHelper(this);
                Rachmistrz = new RachmistrzHelper(this);                
            }
            catch (Exception)
            {
                // Any login failure ends the whole session, so the caller must call UruchomSfere
                // again before retrying.
                Sfera.Dispose();
                Sfera = null;
                throw;
            }
        }

        /// <summary>
        /// Does nothing when no session exists. Errors from closing or disposing are swallowed, and
        /// the finally block clears Sfera and both helpers in every case.
        /// </summary>
        public void ZakonczSfere()
        {
            if (Sfera is null) return;
            try
            {
                Sfera.PodajPolaczenie().Close();
                Sfera.Dispose();                
            }
            catch { }
            finally
            {
                Sfera = null;
                Podmioty = null;
                Rachmistrz = null;
            }
        }
        #endregion

        #region Utility

        public bool CzySferaUruchomiona()
        {
            return Sfera is not null;
        }

        /// <summary>
        /// Needs a running Sfera, since it reads the database name straight from the current
        /// connection.
        /// </summary>
        public string PobierzNazweDb()
        {
            return Sfera.PodajPolaczenie().Database;
        }
        #endregion
    }

    #endregion

    #region FormatExceptions

    public static class OpisWyjatku
    {
        /// <summary>
        /// Pełny opis wyjątku, z wszystkimi zagnieżdżonymi InnerException.
        /// </summary>
        public static string Pelny(Exception? ex)
        {
            if (ex == null) return "";
            var sb = new System.Text.StringBuilder();
            sb.Append(ex.Message);
            int depth = 0;
            // Follows at most 10 inner exceptions, numbered from 1, each after a blank line, e.g.
            // "Przyczyna 1 (IOException): ...".
            for (var inner = ex.InnerException; inner != null && depth < 10; inner = inner.InnerException, depth++)
            {
                sb.Append("\n\nPrzyczyna ").Append(depth + 1)
                  .Append(" (").Append(inner.GetType().Name).Append("): ")
                  .Append(inner.Message);

                // Dla FileNotFound / FileLoad - dorzuć nazwę brakującego pliku
                string? missing = inner switch
                {
                    System.IO.FileNotFoundException fnfe => fnfe.FileName,
                    System.IO.FileLoadException      fle => fle.FileName,
                    _                                      => null,
                };
                // Adds the file name only when it is set and not already part of the message.
                if (!string.IsNullOrEmpty(missing) && !inner.Message.Contains(missing!))
                    sb.Append("\nPlik: ").Append(missing);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Pełny opis wyjątku w jednej linii (separator " | "), np. do logu.
        /// </summary>
        public static string WJednejLinii(Exception? ex)
        {
            // Removes \r first, then turns each blank-line separator between causes into " | " and
            // any remaining newline, such as the one before "Plik:", into a space.
            return Pelny(ex)
                .Replace("\r", "")
                .Replace("\n\n", " | ")
                .Replace("\n", " ");
        }
    }

    #endregion
}
