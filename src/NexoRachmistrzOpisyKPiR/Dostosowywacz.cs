/*
 * Copies the binaries installed for a subject database into this program's own directory. Dostosuj
 * builds the SQL Server connection, reads the subject's deployment manifest and hands it to
 * PobierzPakiety. PobierzPakiety fetches every listed package from the Packages table of the
 * launcher database named in the query, then the subject's own packages. Each package blob is
 * streamed to a temporary zip next to the executing assembly, unpacked over the existing files by
 * ExtractZip, and deleted. All queries share one static SqlConnection, which each method opens if
 * closed and closes again when it finishes. Dostosuj itself does not throw: callers read
 * BladDostosowywania for a fatal error, BledyPobierania for per-package errors, and OnPostepPrac
 * for progress per file.
 */
using QuabeLia;

using Microsoft.Data.SqlClient;

using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;

namespace NexoRachmistrzOpisyKPiR
{
    public static class Dostosowywacz
    {
        /// <summary>
        /// Kept between calls. Dostosuj sets it again on every run before its connection string is
        /// copied into sqlConn.
        /// </summary>
        private static SqlConnectionStringBuilder serverConnBuilder = new SqlConnectionStringBuilder();
        /// <summary>
        /// One connection object used by every query in this class. Each method opens it only when
        /// Closed and closes it in both its catch and finally blocks, so it is closed between
        /// steps.
        /// </summary>
        private static SqlConnection sqlConn = new SqlConnection();
        private static string NazwaPodmiotu = "";
        /// <summary>
        /// Holds newline-prefixed "name: message" entries, one per package step that failed. It is
        /// reset at the start of Dostosuj and again in PobierzPakiety.
        /// </summary>
        public static string BledyPobierania = "";
        /// <summary>
        /// Holds the message of the exception that stopped Dostosuj, or stays empty when the run
        /// reached the end.
        /// </summary>
        public static string BladDostosowywania = "";
        /// <summary>
        /// ExtractZip calls this after each processed entry with the running count and the number
        /// of non-empty entries. It passes no description.
        /// </summary>
        public static Dostosowywacz.PostepPrac OnPostepPrac;
        public static string PorzadanaWersja = "";
        /// <summary>
        /// idx is the count done so far and suma is the total for the current archive. The count
        /// restarts for every archive unpacked.
        /// </summary>
        public delegate void PostepPrac(int idx, int suma, string opisOperacji = null);

        // bledy zapisu plikow z listy pomijanych nie przerywaja rozpakowywania pakietu
        private static List<string> NieUsuwajLista;
        /// <summary>
        /// These are substrings matched with case-sensitive Contains, both against each entry's
        /// file name and against error messages in ExtractZip.
        /// </summary>
        private static List<string> PomijajBledyLista;

        /// <summary>
        /// The defaults point at a local named instance with SQL login sa. The steps run in a fixed
        /// order: reset the error strings, load both file lists, store the subject name, build the
        /// connection string, read the manifest and fetch the packages. An exception from any step
        /// ends up in BladDostosowywania instead of propagating.
        /// </summary>
        public static void Dostosuj(string nazwaAplikacji, string nazwaPodmiotu, string connSerwer = @"localhost\insertnexo", string connUzytkownik = "sa", string connHaslo = "", bool connAutentykacja = false)
        {
            try
            {
                BladDostosowywania = "";
                BledyPobierania = "";
                PomijajBledyLista = ListaDostosowywacza.PobierzListePomijajBlad();
                // Exact file names, compared ignoring case, that ExtractZip leaves untouched.
                // nazwaAplikacji supplies the program's own exe, pdb and config names.
                NieUsuwajLista = ListaDostosowywacza.PobierzListe(nazwaAplikacji);
                NazwaPodmiotu = nazwaPodmiotu;
                serverConnBuilder.DataSource = connSerwer;

                // With integrated security, the login and password are not set here.
                if (connAutentykacja)
                {
                    serverConnBuilder.IntegratedSecurity = true;
                }
                else
                {
                    serverConnBuilder.IntegratedSecurity = false;
                    serverConnBuilder.UserID = connUzytkownik;
                    serverConnBuilder.Password = connHaslo;
                }

                serverConnBuilder.TrustServerCertificate = true;
                serverConnBuilder.Encrypt = false;

                sqlConn.ConnectionString = serverConnBuilder.ConnectionString;

                // A missing, empty or unreadable manifest throws here. PobierzPakiety is then
                // never reached, and the message ends up in BladDostosowywania.
                DeploymentManifestXML manifest = PobierzDeploymentManifest(nazwaPodmiotu);
                PobierzPakiety(manifest);
            }
            catch (Exception ex)
            {
                BladDostosowywania = ex.Message;
            }
        }

        /// <summary>
        /// Reads the DeploymentManifest column from the subject's InstalledProducts table and
        /// deserializes it. With several rows, the last row read wins. A blank value throws inside
        /// the loop. Errors from opening, reading or parsing are rethrown with a common prefix
        /// followed by the original message.
        /// </summary>
        private static DeploymentManifestXML PobierzDeploymentManifest(string podmiot)
        {
            DeploymentManifestXML? returnManifest = null;
            if (String.IsNullOrWhiteSpace(podmiot))
            {
                throw new Exception("Podana nazwa podmiotu jest pusta");
            }

            // The subject name is placed inside a bracketed identifier with every ']' doubled, so
            // a name such as a]b becomes [a]]b].
            string commandText = "SELECT DeploymentManifest FROM [" + podmiot.Replace("]", "]]") + "].[InsLauncher].[InstalledProducts]";

            try
            {
                if (sqlConn.State == ConnectionState.Closed)
                {
                    sqlConn.Open();
                }
                using (var command = new SqlCommand(commandText, sqlConn))
                {
                    using (var reader = command.ExecuteReader())
                    {
                        while (reader.Read())
                        {
                            XmlSerializer ser = new XmlSerializer(typeof(DeploymentManifestXML));
                            string? manifestXML = reader["DeploymentManifest"]?.ToString();
                            if (String.IsNullOrWhiteSpace(manifestXML))
                            {
                                throw new Exception("DeploymentManifest tego podmiotu jest pusty");
                            }

                            using (var sr = new StringReader(manifestXML))
                            {
                                returnManifest = (DeploymentManifestXML?)ser.Deserialize(sr);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The connection is closed before the rethrow. The finally block checks the state
                // again, so Close is not called a second time.
                if (sqlConn.State == ConnectionState.Open)
                {
                    {
                        sqlConn.Close();
                    }
                }
                throw new Exception("Błąd podczas pobierania DeploymentManifest podmiotu.\n\n" + ex.Message);
            }
            finally
            {
                if (sqlConn.State == ConnectionState.Open)
                {
                    {
                        sqlConn.Close();
                    }
                }
            }
            // A null result here means the query returned no rows; the connection is already
            // closed.
            return returnManifest ?? throw new Exception("Podmiot nie ma wpisu w tabeli zainstalowanych produktów (InsLauncher.InstalledProducts)");
        }

        /// <summary>
        /// The step fails as a whole only when the manifest lists no packages. Otherwise a failure
        /// of one package is appended to BledyPobierania and the loop goes on. The subject's own
        /// packages are fetched afterwards even when additional packages failed.
        /// </summary>
        private static void PobierzPakiety(DeploymentManifestXML manifest)
        {
            if (manifest.AdditionalPackages is null || manifest.AdditionalPackages?.AdditionalPackage is null || manifest.AdditionalPackages?.AdditionalPackage?.Count == 0)
            {
                throw new Exception("DeploymentManifest nie zawiera żadnych danych o pakietach nexo");
            }

            BledyPobierania = "";
            // Packages are unpacked into the folder of the running assembly. When that folder is
            // unknown, the empty string is used, which ExtractZip resolves against the current
            // directory.
            string pathModulu = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location)??"";
            // Packages are ordered by the VersionRevision text, then by Name, and unpacked in that
            // order. A file present in several packages ends up as the copy from the last one,
            // since extraction overwrites.
            IOrderedEnumerable<AdditionalPackage>? lista = manifest.AdditionalPackages?.AdditionalPackage?.OrderBy(x => x.VersionRevision).ThenBy(x => x.Name);
            if (lista is not null)
            {
                foreach (AdditionalPackage pakietNexo in lista.ToList<AdditionalPackage>())
                {
                    try
                    {
                        PobierzPakiet(pakietNexo, pathModulu);
                    }
                    catch (Exception ex)
                    {
                        BledyPobierania = BledyPobierania + "\n" + pakietNexo?.Name + ": " + ex.Message;
                    }
                }
            }

            // pakiety z binariami podmiotu — po pakietach dodatkowych
            try
            {
                PobierzBinarkiPodmiotu(pathModulu);
            }
            catch (Exception ex)
            {
                BledyPobierania = BledyPobierania + "\n" + NazwaPodmiotu + ": " + ex.Message;
            }
        }



        /// <summary>
        /// A package with a blank Name is skipped without error. Every row matching Name and the
        /// major, minor and build versions is streamed to a zip, unpacked and deleted; the revision
        /// is not part of the filter. For Name X with versions 1, 2 and 3, the zip is X_1_2_3.zip
        /// in pathModulu. Any failure closes the connection and is rethrown with the prefix "Błąd
        /// pobierania pakietu".
        /// </summary>
        private static void PobierzPakiet(AdditionalPackage? pakietNexo, string pathModulu)
        {
            if (!String.IsNullOrWhiteSpace(pakietNexo?.Name))
            {
                try
                {
                    string commandText = @"SELECT [Contents]
                                          FROM [InsERT_Launcher].[InsLauncher].[Packages]
                                          WHERE Name=@Name" +
                                          " AND VersionMajor=@VersionMajor" +
                                          " AND VersionMinor=@VersionMinor" +
                                          " AND VersionBuild=@VersionBuild";

                    if (sqlConn.State == ConnectionState.Closed)
                    {
                        sqlConn.Open();
                    }

                    using (var command = new SqlCommand(commandText, sqlConn))
                    {
                        command.Parameters.AddWithValue("@Name", pakietNexo.Name);
                        command.Parameters.AddWithValue("@VersionMajor", (object?)pakietNexo.VersionMajor ?? DBNull.Value);
                        command.Parameters.AddWithValue("@VersionMinor", (object?)pakietNexo.VersionMinor ?? DBNull.Value);
                        command.Parameters.AddWithValue("@VersionBuild", (object?)pakietNexo.VersionBuild ?? DBNull.Value);

                        // SequentialAccess streams the Contents column instead of buffering the
                        // whole row. This requires reading the column at ever-increasing offsets,
                        // as the loop below does.
                        using (var reader = command.ExecuteReader(CommandBehavior.SequentialAccess))
                        {
                            while (reader.Read())
                            {
                                string filePathZ = Path.Combine(pathModulu, pakietNexo.Name + "_" + pakietNexo.VersionMajor + "_" + pakietNexo.VersionMinor + "_" + pakietNexo.VersionBuild + ".zip");
                                long startIndex = 0;
                                long retval;
                                const int dozapisu = 1024 * 100;
                                var buffer = new byte[dozapisu];


                                // FileMode.Create truncates any zip of the same name left by an
                                // earlier row or run.
                                using (var fs = new FileStream(filePathZ, FileMode.Create))
                                using (var bw = new BinaryWriter(fs))
                                {
                                    startIndex = 0;

                                    // Read bytes into the buffer
                                    retval = reader.GetBytes(0, startIndex, buffer, 0, dozapisu);
                                    // A full chunk means more data may follow. For a 250000-byte
                                    // blob, there are two reads of 102400 bytes, then a read of
                                    // 45200 that ends the loop and is written as the tail. A blob
                                    // of exactly 204800 bytes ends with a read of 0, and nothing
                                    // more is written.
                                    while (retval == dozapisu)
                                    {
                                        bw.Write(buffer);
                                        bw.Flush();

                                        // Readjust the start index and read the next set of bytes into the buffer
                                        startIndex += dozapisu;
                                        retval = reader.GetBytes(0, startIndex, buffer, 0, dozapisu);
                                    }

                                    // Write the remaining buffer
                                    bw.Write(buffer, 0, (int)retval);
                                    bw.Flush();
                                }

                                try
                                {
                                    // Extraction runs only after the writer and stream are
                                    // disposed, so the archive is complete on disk.
                                    ExtractZip(filePathZ, pathModulu);
                                }
                                catch (Exception ex)
                                {
                                    // Adds the package identity to the message. The outer catch
                                    // wraps it again, so the caller sees both prefixes.
                                    throw new Exception("Nie udało się rozpakować pakietu " + pakietNexo.Name + "_" + pakietNexo.VersionMajor + "_" + pakietNexo.VersionMinor + "_" + pakietNexo.VersionBuild +
                                        ": " + ex.Message);
                                }

                                try
                                {
                                    // This is reached only after a successful extraction, so a
                                    // failed extraction leaves the zip on disk. A zip that cannot
                                    // be deleted does not fail the package.
                                    File.Delete(filePathZ);
                                }
                                catch (Exception)
                                { 
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    if (sqlConn.State == ConnectionState.Open)
                    {
                        {
                            sqlConn.Close();
                        }
                    }
                    throw new Exception("Błąd pobierania pakietu\n\n" + ex.Message);
                }
                finally
                {
                    if (sqlConn.State == ConnectionState.Open)
                    {
                        {
                            sqlConn.Close();
                        }
                    }
                }
            }
        }


        // Pakiety z binariami podmiotu, z jego wlasnej tabeli InsLauncher.Packages,
        // rozpakowywane w kolejnosci VersionRevision.
        private static void PobierzBinarkiPodmiotu(string pathModulu)
        {
            // bledy rozpakowania sa zbierane i zglaszane po odczycie wszystkich pakietow;
            // blad polaczenia lub odczytu jest zglaszany razem z nimi
            string komunikatAwaryjny = "";
            try
            {
                // Selects every row of the subject's own Packages table, lowest VersionRevision
                // first. The name is escaped as in PobierzDeploymentManifest.
                string commandText = "SELECT [Contents] FROM [" + NazwaPodmiotu.Replace("]", "]]") + "].[InsLauncher].[Packages] ORDER BY VersionRevision";

                if (sqlConn.State == ConnectionState.Closed)
                {
                    sqlConn.Open();
                }

                using (var command = new SqlCommand(commandText, sqlConn))
                {
                    using (var reader = command.ExecuteReader(CommandBehavior.SequentialAccess))
                    {
                        while (reader.Read())
                        {
                            // All rows reuse one file name. Each row's zip is overwritten,
                            // unpacked and deleted before the next row is read, so files from
                            // later revisions replace those from earlier ones.
                            string filePathZ = Path.Combine(pathModulu, NazwaPodmiotu + "_.zip");
                            long startIndex = 0;
                            long retval;
                            const int dozapisu = 1024 * 100;
                            var buffer = new byte[dozapisu];

                            // plik tymczasowy jest usuwany takze wtedy, gdy rozpakowanie sie nie powiodlo
                            using (var fs = new FileStream(filePathZ, FileMode.Create))
                            using (var bw = new BinaryWriter(fs))
                            {
                                startIndex = 0;
                                retval = reader.GetBytes(0, startIndex, buffer, 0, dozapisu);
                                while (retval == dozapisu)
                                {
                                    bw.Write(buffer);
                                    bw.Flush();
                                    startIndex += dozapisu;
                                    retval = reader.GetBytes(0, startIndex, buffer, 0, dozapisu);
                                }
                                bw.Write(buffer, 0, (int)retval);
                                bw.Flush();
                            }
                            try
                            {
                                ExtractZip(filePathZ, pathModulu);
                            }
                            catch (Exception ex)
                            {
                                // The loop goes on to the next row. The collected messages are
                                // thrown together after all rows have been read.
                                komunikatAwaryjny = komunikatAwaryjny + "\nNie udało się rozpakować pakietu binariów " + NazwaPodmiotu + "_: " + ex.Message;
                            }
                            try
                            {
                                File.Delete(filePathZ);
                            }
                            catch (Exception)
                            {
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                if (sqlConn.State == ConnectionState.Open)
                {
                    {
                        sqlConn.Close();
                    }
                }
                // komunikatAwaryjny is non-empty here only if an extraction failed before the
                // connection or read error occurred.
                throw new Exception("Błąd pobierania pakietu\n\n" + ex.Message + komunikatAwaryjny);
            }
            finally
            {
                if (sqlConn.State == ConnectionState.Open)
                {
                    {
                        sqlConn.Close();
                    }
                }
            }
            // This is reached only when the reader finished. A collected extraction failure still
            // fails the step, and PobierzPakiety records it under the subject name.
            if (!string.IsNullOrWhiteSpace(komunikatAwaryjny))
            {
                throw new Exception("Błąd pobierania pakietu" + komunikatAwaryjny);
            }
        }

        /// <summary>
        /// Writes every non-empty archive entry below modulePath, keeping the entry's relative
        /// path. Names on NieUsuwajLista are passed over, and an entry that resolves outside the
        /// base directory throws. Write attempts are retried on IOException or
        /// UnauthorizedAccessException. A final failure is ignored for names from
        /// PomijajBledyLista; any other failure stops the archive with an exception.
        /// </summary>
        private static void ExtractZip(string zipPath, string modulePath)
        {
            using (ZipArchive archive = ZipFile.Open(zipPath, ZipArchiveMode.Read))
            {
                // Length > 0 drops directory entries and empty files, and suma counts only what
                // remains.
                var entries = archive.Entries
                    .Where(e => e.Length > 0)
                    .ToList();
                int wykonano = 0;
                int suma = entries.Count;
                // Builds the full base path with exactly one trailing separator. Because of that
                // separator, a base of C:\App does not also admit C:\AppX\file.dll in the prefix
                // check below.
                string katalogBazowy = Path.TrimEndingDirectorySeparator(
                    Path.GetFullPath(string.IsNullOrEmpty(modulePath) ? "." : modulePath)) + Path.DirectorySeparatorChar;
                foreach (ZipArchiveEntry entry in entries)
                {
                    // GetFullPath resolves ".." segments. Under C:\App, an entry named ..\x.dll
                    // becomes C:\x.dll and fails the prefix check.
                    string outPath = Path.GetFullPath(Path.Combine(modulePath, entry.FullName));
                    string fileName = Path.GetFileName(outPath);

                    // An entry path ending in a separator has no file name and is skipped.
                    if (fileName.Length == 0)
                        continue;

                    // pliki samego programu nie sa nadpisywane plikami z pakietow nexo
                    if (NieUsuwajLista != null && NieUsuwajLista.Contains(fileName, StringComparer.OrdinalIgnoreCase))
                        continue;

                    // This check comes after the NieUsuwajLista test and outside the try below.
                    // Its exception therefore leaves ExtractZip even for names on
                    // PomijajBledyLista.
                    if (!outPath.StartsWith(katalogBazowy, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new Exception("Błąd podczas rozpakowywania pliku: ścieżka " + entry.FullName + " wskazuje poza katalog programu");
                    }

                    // pliki z listy pomijanych: jedna proba zapisu; pozostale pliki:
                    // do 10 prob co 500 ms, gdy plik jest zablokowany
                    bool mozePominac = (PomijajBledyLista != null
                                        && PomijajBledyLista.Any(x => fileName.Contains(x)));
                    int proby = mozePominac ? 1 : 10;
                    bool zapisano = false;
                    Exception ostatni = null;
                    try
                    {
                        // CreateDirectory does nothing when the folder already exists. Because it
                        // sits inside the try, its failure also goes through the skip test below.
                        Directory.CreateDirectory(Path.GetDirectoryName(outPath)!);
                        for (int proba = 1; proba <= proby; proba++)
                        {
                            try
                            {
                                entry.ExtractToFile(outPath, overwrite: true);
                                zapisano = true;
                                break;
                            }
                            catch (IOException ex)
                            {
                                ostatni = ex;
                                // There is no pause after the last attempt. With 10 attempts there
                                // are at most 9 waits, about 4.5 s per locked file.
                                if (proba < proby)
                                {
                                    Thread.Sleep(500);
                                }
                            }
                            catch (UnauthorizedAccessException ex)
                            {
                                ostatni = ex;
                                if (proba < proby)
                                {
                                    Thread.Sleep(500);
                                }
                            }
                        }
                        // Rethrows the last locking or access error. Exceptions of other types
                        // have already left the loop and reach the catch directly.
                        if (!zapisano && ostatni != null)
                        {
                            throw ostatni;
                        }
                    }
                    catch (Exception ex)
                    {
                        // blad pliku z listy pomijanych (lub bledu wskazujacego taki plik)
                        // jest ignorowany; pozostale przerywaja rozpakowywanie
                        bool pominac = mozePominac || (PomijajBledyLista != null
                                                        && PomijajBledyLista.Any(x => ex.Message.Contains(x)));
                        if (pominac)
                        {
                            continue;
                        }
                        throw new Exception("Błąd podczas rozpakowywania pliku: " + ex.Message);
                    }
                    finally
                    {
                        // This runs for written entries, entries whose error was skipped, and
                        // failing entries alike, before continue or throw take effect. Entries
                        // passed over earlier do not advance the count, so the last reported value
                        // can stay below suma.
                        OnPostepPrac?.Invoke(++wykonano, suma);
                    }
                }
            }
        }
    }
}
