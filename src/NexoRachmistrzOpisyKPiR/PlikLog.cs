/*
 * Appends timestamped, labelled lines to a per-day text file in a given directory. The constructor
 * fixes the file path once, using the date at construction, so an instance kept past midnight
 * keeps writing to the same file. Loguj builds the line, then, under a lock shared by every
 * instance, tries to append it up to three times. It gives up silently when the write keeps
 * failing.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using QuabeLia;

namespace NexoRachmistrzOpisyKPiR
{
    /// <summary>Prosty logger do pliku tekstowego (zwykły plik tekstowy).</summary>
    public class PlikLog
    {
        /// <summary>
        /// Static, so appends from all PlikLog instances in the process are serialized, even when
        /// they target different files.
        /// </summary>
        private static readonly object _lock = new object();

        private const int MaxProb = 3;

        private readonly string _sciezkaPliku; // bez setera - ustawiana raz w konstruktorze
        public string SciezkaPliku => _sciezkaPliku;

        public PlikLog(string katalogLogow, string prefiks = "operacje")
        {
            // A failure here is swallowed; later appends then fail too and the message is dropped
            // in Loguj.
            try { Directory.CreateDirectory(katalogLogow); } catch { }
            // File name is the prefix, an underscore, the date as yyyy-MM-dd and ".txt".
            _sciezkaPliku = Path.Combine(katalogLogow, $"{prefiks}_{DateTime.Now:yyyy-MM-dd}.txt");
        }

        public void Loguj(string wiadomosc, ERodzajInfo rodzaj = ERodzajInfo.Zwykly)
        {
            string linia = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss}] [{Etykieta(rodzaj)}] {wiadomosc}";
            lock (_lock)
            {
                // Próby z krótką pauzą - gdy plik chwilowo zajęty (np. podgląd w edytorze),
                // zamiast rzucać wyjątek gubimy wiadomość po cichu
                for (int proba = 1; proba <= MaxProb; proba++)
                {
                    // Trace: IOException on attempts 1 and 2 sleeps 30 ms each; on attempt 3 the
                    // filter is false, so the bare catch returns. At most 60 ms of waiting, then
                    // the line is lost.
                    try
                    {
                        File.AppendAllText(_sciezkaPliku, linia + Environment.NewLine, new UTF8Encoding(true));
                        return;
                    }
                    catch (IOException) when (proba < MaxProb)
                    {
                        Thread.Sleep(30);
                    }
                    catch
                    {
                        return; // nie da się zapisać - wyjdź
                    }
                }
            }
        }

        private static string Etykieta(ERodzajInfo r)
        {
            // Zwykly and any unlisted value fall to the default "INFO".
            switch (r)
            {
                case ERodzajInfo.Blad: return "BŁĄD";
                case ERodzajInfo.Ostrzezenie: return "OSTRZ";
                case ERodzajInfo.Sukces: return "OK";
                case ERodzajInfo.Naglowek: return "----";
                default: return "INFO";
            }
        }
    }
}
