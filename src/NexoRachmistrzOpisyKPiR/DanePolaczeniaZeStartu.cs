/*
 * Holds connection details given at program start in static properties that only Ustaw can change.
 */
namespace NexoRachmistrzOpisyKPiR
{
    // dane polaczenia podane przy starcie programu; null = uzyj domyslnych
    internal static class DanePolaczeniaZeStartu
    {
        public static string? Serwer { get; private set; }
        public static string? Baza { get; private set; }
        public static string? LoginNexo { get; private set; }
        public static string? HasloNexo { get; private set; }
        public static bool Autentykacja { get; private set; }

        // login i haslo SQL Server (domyslnie sa)
        public static string? BazaUser { get; private set; }

        public static string? BazaPassword { get; private set; }

        /// <summary>
        /// Replaces all seven values together. When only the first four are passed, the SQL Server
        /// login defaults to sa with an empty password, and Autentykacja defaults to true.
        /// </summary>
        public static void Ustaw(string serwer, string baza, string login, string loginPass,
            bool autentykacja = true, string user = "sa", string pass = "")
        {
            Serwer = serwer;
            Baza = baza;
            LoginNexo = login;
            HasloNexo = loginPass;
            Autentykacja = autentykacja;
            BazaUser = user;
            BazaPassword = pass;
        }
    }
}
