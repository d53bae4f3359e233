/*
 * Builds SQL Server connection strings and runs read-only lookups against databases whose names
 * start with "Nexo_". ConnectionString produces the string every other method takes. PodmiotyNexo
 * lists databases from the server schema and lets connection errors reach the caller.
 * OperatorzyPodmiotu and WersjaPodmiotu put the bracket-quoted database name into a three-part
 * table name and run the query through Odczytaj. Odczytaj swallows SqlException and
 * InvalidOperationException, so these two return an empty list or null when the server cannot be
 * reached.
 */
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.SqlClient;

namespace NexoRachmistrzOpisyKPiR
{
    /// <summary>Pomocnicze zapytania do SQL-a podmiotu (bezpośrednie, w trybie odczytu).</summary>
    public static class PolaczenieSql
    {
        // Limit czasu nawiązywania połączenia z SQL-em - krótszy niż domyślne 15 s pozwala szybko wykryć
        // nieistniejący serwer/źle skonfigurowany profil SQL
        private const int LimitCzasuPolaczeniaSek = 10;

        /// <summary>Buduje parametry połączenia z SQL-em.</summary>
        public static string ConnectionString(string serwer, bool autentykacjaWindows, string uzytkownik, string haslo)
        {
            var b = new SqlConnectionStringBuilder
            {
                DataSource = serwer,
                TrustServerCertificate = true,
                Encrypt = Microsoft.Data.SqlClient.SqlConnectionEncryptOption.Optional,
                ConnectTimeout = LimitCzasuPolaczeniaSek   // szybkie wykrywanie problemu z serwerem
            };
            // NeverBlock keeps the pool from entering a blocking period after a failed connect, so
            // the next attempt really reconnects instead of rethrowing the cached error.
            b.PoolBlockingPeriod = Microsoft.Data.SqlClient.PoolBlockingPeriod.NeverBlock;
            // With Windows authentication the user name and password arguments are ignored.
            if (autentykacjaWindows)
            {
                b.IntegratedSecurity = true;
            }
            else
            {
                b.IntegratedSecurity = false;
                b.UserID = uzytkownik;
                b.Password = haslo;
            }
            return b.ConnectionString;
        }

        /// <summary>Lista podmiotów (Nexo_…) dostępnych na serwerze.</summary>
        public static List<string> PodmiotyNexo(string connectionString)
        {
            // No try/catch here, unlike the Odczytaj-based methods: a failed Open throws to the
            // caller.
            using (var conn = new SqlConnection(connectionString))
            {
                conn.Open();
                using (DataTable dt = conn.GetSchema("Databases"))
                {
                    // Prefix test and sort are both ordinal and case-insensitive, so "nexo_Firma"
                    // is listed too.
                    return dt.Rows.Cast<DataRow>()
                             .Select(r => r.Field<string>("database_name"))
                             .Where(n => n.StartsWith("Nexo_", System.StringComparison.OrdinalIgnoreCase))
                             .OrderBy(n => n, System.StringComparer.OrdinalIgnoreCase)
                             .ToList();
                }
            }
        }

        /// <summary>Operatorzy (login + nazwa) z danego podmiotu (tylko nieukryci, nie w koszu).</summary>
        public static List<NexoUzytkownik> OperatorzyPodmiotu(string connectionString, string podmiot)
        {
            var lista = new List<NexoUzytkownik>();
            // Null or empty database name returns an empty list without contacting the server.
            if (string.IsNullOrEmpty(podmiot)) return lista;
            string zap = "select Login, Nazwa from " + Cytuj(podmiot) +
                         ".[ModelDanychContainer].[Uzytkownicy] WHERE Ukryty=0 AND IsInRecycleBin=0 ORDER BY Nazwa";
            // A NULL column reads as DBNull, whose ToString gives "".
            Odczytaj(connectionString, zap, r => lista.Add(new NexoUzytkownik(r["Login"].ToString(), r["Nazwa"].ToString())));
            return lista;
        }

        /// <summary>Wersja Nexo z danego podmiotu (z InsLauncher.InstalledProducts), np. "2026.1.1.104", albo null.</summary>
        public static string WersjaPodmiotu(string connectionString, string podmiot)
        {
            // Null or empty database name returns null without running a query.
            if (string.IsNullOrEmpty(podmiot)) return null;
            string zap = "select VersionMajor, VersionMinor, VersionBuild, VersionRevision from " + Cytuj(podmiot) + ".[InsLauncher].[InstalledProducts]";
            string wersja = null;
            Odczytaj(connectionString, zap, r => wersja = $"{r["VersionMajor"]}.{r["VersionMinor"]}.{r["VersionBuild"]}.{r["VersionRevision"]}");
            return wersja;
        }

        /// <summary>
        /// Runs the query, calls naWiersz once per row in reader order, and disposes reader,
        /// command and connection. Only the two caught exception types are absorbed; any other
        /// propagates.
        /// </summary>
        private static void Odczytaj(string connectionString, string zapytanie, System.Action<SqlDataReader> naWiersz)
        {
            try
            {
                using (var conn = new SqlConnection(connectionString))
                using (var cmd = new SqlCommand(zapytanie, conn))
                {
                    conn.Open();
                    using (SqlDataReader rd = cmd.ExecuteReader())
                        while (rd.Read()) naWiersz(rd);
                }
            }
            catch (SqlException) { /* baza niedostępna */ }
            catch (System.InvalidOperationException) { /* brak połączenia */ }
        }

        /// <summary>
        /// Wraps in brackets and doubles any closing bracket, e.g. "Nexo_A]B" becomes
        /// "[Nexo_A]]B]". Callers rule out null and empty beforehand.
        /// </summary>
        private static string Cytuj(string identyfikator)
            => "[" + identyfikator.Replace("]", "]]") + "]";
    }
}
