/*
 * Keeps one static UstawieniaUI object that is loaded from and saved to an XML file in the data
 * folder. Wczytaj has to run before Zapisz. It sets a flag that Zapisz checks, and no save happens
 * until a load has succeeded or found no file. Zapisz serializes to a .tmp file and swaps it in
 * with File.Replace, keeping a .bak copy. Both methods retry on IOException. UstawieniaUI is the
 * serialized shape: window geometry, connection profiles with the active profile's name, and KPiR
 * view choices.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Xml.Serialization;

namespace NexoRachmistrzOpisyKPiR
{
    public static class UIManager
    {
        /// <summary>
        /// Resolved once, on first use of UIManager, from UstawieniaGlobalne.SciezkaDoDanych.
        /// </summary>
        private static readonly string LocalPath = Path.Combine(UstawieniaGlobalne.SciezkaDoDanych, "UstawieniaUI.xml");
        public static string SciezkaPliku => LocalPath;
        /// <summary>
        /// Wczytaj replaces this object wholesale, so a reference taken earlier keeps pointing at
        /// the old settings.
        /// </summary>
        public static UstawieniaUI Ustawienia = new UstawieniaUI();

        /// <summary>
        /// Shared by both methods: with 100 ms pauses, at most four waits, 400 ms in total.
        /// </summary>
        private const int MaxProb = 5;

        // True wyłącznie po udanym wczytaniu pliku (lub po jego braku).
        // Przy błędzie odczytu zapis jest blokowany, żeby nie nadpisać istniejącej konfiguracji pustymi danymi.
        private static bool _znanaZawartoscPliku = false;

        /// <summary>
        /// Serializes Ustawienia as it is at the moment of the call. Only IOException is handled;
        /// other exceptions propagate to the caller.
        /// </summary>
        public static void Zapisz()
        {
            if (!_znanaZawartoscPliku) { Loguj("Pominięto zapis ustawień: nie udało się wcześniej wczytać pliku, więc zapis nadpisałby istniejącą konfigurację pustymi danymi. Zamknij program i sprawdź plik: " + LocalPath); return; }
            var serializer = new XmlSerializer(typeof(UstawieniaUI));
            Directory.CreateDirectory(Path.GetDirectoryName(LocalPath)!);

            // The full content goes to a side file first, so an interrupted write never leaves the
            // real file half written.
            string tmp = LocalPath + ".tmp";
            string bak = LocalPath + ".bak";

            // Próby z krótką pauzą - gdy plik chwilowo zajęty
            for (int proba = 1; proba <= MaxProb; proba++)
            {
                try
                {
                    // FileMode.Create truncates a .tmp file left behind by an earlier failed save.
                    using (var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None))
                        serializer.Serialize(fs, Ustawienia);

                    // File.Replace requires an existing destination, so the first save ever moves
                    // the file into place instead. Each Replace overwrites the previous .bak.
                    if (File.Exists(LocalPath))
                        File.Replace(tmp, LocalPath, bak, ignoreMetadataErrors: true);   // atomowa podmiana + kopia .bak
                    else
                        File.Move(tmp, LocalPath);
                    break;
                }
                catch (IOException) when (proba < MaxProb)
                {
                    Thread.Sleep(100);
                    continue;
                }
                catch (IOException ex)
                {
                    Loguj("Nie udało się zapisać ustawień (plik zajęty): " + ex.Message);
                    try { if (File.Exists(tmp)) File.Delete(tmp); } catch { }
                    break;
                }
            }
        }

        public static void Wczytaj()
        {
            // Cleared first, so a failed reload also blocks later saves.
            _znanaZawartoscPliku = false;
            if (!File.Exists(LocalPath))
            {
                Ustawienia = new UstawieniaUI();   // Domyślny
                _znanaZawartoscPliku = true;       // brak pliku = świeża instalacja, zapis jest bezpieczny
                return;
            }

            var serializer = new XmlSerializer(typeof(UstawieniaUI));

            // Próby z krótką pauzą - odczyt tuż po pisaniu pliku (walka o dostęp z programem antywirusowym itp.)
            for (int proba = 1; proba <= MaxProb; proba++)
            {
                try
                {
                    using (var fs = new FileStream(LocalPath, FileMode.Open, FileAccess.Read, FileShare.Read))
                    {
                        // A null result from the serializer falls back to defaults rather than
                        // leaving Ustawienia null.
                        Ustawienia = (UstawieniaUI?)serializer.Deserialize(fs) ?? new UstawieniaUI();
                    }
                    _znanaZawartoscPliku = true;   // wczytano poprawnie - zapis jest bezpieczny
                    break;
                }
                catch (IOException) when (proba < MaxProb)
                {
                    // On the fifth IOException the filter is false and the exception propagates. A
                    // malformed file throws InvalidOperationException, which is not caught here.
                    // In both cases the flag stays false.
                    Thread.Sleep(100);
                }
            }
        }

        /// <summary>Wpis diagnostyczny do pliku logów (jawnie błąd) - nie kładzie programu w razie braku katalogu.</summary>
        private static void Loguj(string wiadomosc)
        {
            // Writes to the log folder with the "ustawienia" prefix; the outer catch also absorbs
            // failures from building the logger.
            try { new PlikLog(UstawieniaGlobalne.SciezkaLogow, "ustawienia").Loguj(wiadomosc, QuabeLia.ERodzajInfo.Blad); }
            catch { }
        }
    }

    /// <summary>
    /// XmlSerializer writes every public read/write property; Aktywny is excluded by XmlIgnore.
    /// </summary>
    public class UstawieniaUI
    {
        public bool Dostosowano { get; set; }
        public double Window_posY { get; set; }
        public double Window_posX { get; set; }
        public double Window_width { get; set; }
        public double Window_height { get; set; }
        public bool Window_StateMaxim { get; set; }

        // Profile połączeń - do szybkiego przełączania między bazami (firmowa / testowa /
        // produkcyjna itp.) bez ręcznego wpisywania do każdej danych
        public System.Collections.Generic.List<Profil> Profile { get; set; } = new System.Collections.Generic.List<Profil>();
        public string AktywnyProfilNazwa { get; set; } = "Domyślny";

        [XmlIgnore]
        public Profil Aktywny
        {
            // The getter mutates state. It creates a "Domyślny" profile when the list is null or
            // empty. When no profile's name matches exactly (case-sensitive), it falls back to the
            // first profile and rewrites AktywnyProfilNazwa. Example: profiles "A" and "B" with
            // active name "c" returns "A" and sets the name to "A".
            get
            {
                Profile ??= new System.Collections.Generic.List<Profil>();
                if (Profile.Count == 0) Profile.Add(new Profil { NazwaProfilu = "Domyślny" });

                var p = Profile.FirstOrDefault(x => x.NazwaProfilu == AktywnyProfilNazwa);
                if (p == null)
                {
                    p = Profile[0];
                    AktywnyProfilNazwa = p.NazwaProfilu;
                }
                return p;
            }
        }

        /// <summary>
        /// Compares case-insensitively, unlike the exact match in Aktywny. A null list gives false.
        /// </summary>
        public bool CzyIstniejeProfil(string nazwa) =>
            Profile != null && Profile.Any(x => x.NazwaProfilu.Equals(nazwa, StringComparison.OrdinalIgnoreCase));

        public string Dostosowano_DoWersji { get; set; } = "";
        /// <summary>
        /// Null means no date range was stored.
        /// </summary>
        public DateTime? KpiR_DataOd { get; set; }
        public DateTime? KpiR_DataDo { get; set; }
        public System.Collections.Generic.List<string> KpiR_WidoczneKolumny { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.List<string> KpiR_KolejnoscKolumn { get; set; } = new System.Collections.Generic.List<string>();
        // Ostatnio wybrany filtr typu wpisu
        public string KpiR_TypWpisu { get; set; } = "Wszystkie";
    }
}
