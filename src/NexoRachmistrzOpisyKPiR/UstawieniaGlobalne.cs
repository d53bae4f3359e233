/*
 * Holds the add-on's program-wide state and helpers: version and name constants, the data and log
 * paths, the license and demo flags, license clients kept per NIP, status brushes, and helpers
 * that start processes. A license check runs through CzyWaznaLicencja, which rejects a blank or
 * "demo" NIP. It then calls PobierzLicencjeZPonowieniami, which tries the add-on license and then
 * an all-inclusive one. CzyAktywna judges the result against PodanyKlucz. OpisPowoduDemo turns
 * PowodDemo and PowodDemoSzczegoly, both set elsewhere, into a message. ElevateApp restarts the
 * program through the Windows elevation prompt and shuts down the current instance.
 */
using System.Diagnostics;
using System.IO;
using System.Windows;
using ApiNexoDodatki;
using QuabeLia;
using System.Collections.Concurrent;
using System.Linq;
using System.Runtime.Versioning;
using System.Security.Principal;
using System.Windows.Media;

namespace NexoRachmistrzOpisyKPiR
{
  public static class UstawieniaGlobalne
  {
    public const string Wersja = "1.0.0",
                        NazwaProduktu = "Zbiorcze opisy KPiR dla Rachmistrza nexo PRO";

    public const int MinimalnaWersjaNexo = 62;

    public static string[] InfoOWersji;

    public static string LinkKup = "https://sklep.example/moduly/nexo/rachmistrz_zbiorcze_opisy_kpir.html#kup",
                         LinkPobierz = "https://sklep.example/moduly/nexo/rachmistrz_zbiorcze_opisy_kpir.html#pobieranie",
                         LinkAllInclusive = "https://sklep.example/moduly/nexo/all_inclusive.html";

    public static string PodanyKlucz = "";
    /// <summary>
    /// Volatile, so a write from another thread is seen by later reads here; it starts true, so the
    /// program runs as demo until something clears it.
    /// </summary>
    public static volatile bool Demo = true;
    public static EPowodDemo PowodDemo = EPowodDemo.BrakKluczaLubNip;
    public static string PowodDemoSzczegoly = "";

    public static readonly string SciezkaDoDanych = Path.Combine
    (
      System.Environment.GetFolderPath(System.Environment.SpecialFolder.ApplicationData),
      "ZENRILOR",
      "Rachmistrz nexo PRO - Zbiorcze opisy KPiR"
    );
    public const int LimitWpisowDemo = 5;

    public static string SciezkaLogow => Path.Combine(SciezkaDoDanych, "Logi");

    // Pojedynczy (domyslny) klient licencji - wspolny katalog danych.
    public static ApiZenrilor ApiZenrilor = new ApiZenrilor(SciezkaDoDanych);

    // Klienci licencji w izolowanych katalogach per NIP podmiotu (tworzone leniwie)
    // - kazdy licencjowany podmiot ma wlasny cache licencji w swoim katalogu.
    private static readonly ConcurrentDictionary<string, ApiZenrilor> _klienciLicencji = new ConcurrentDictionary<string, ApiZenrilor>();

    /// <summary>
    /// Keeps only the digits, so "123-45 6" gives "123456"; a null NIP or one with no digits gives
    /// "demo", and all such callers share one license directory.
    /// </summary>
    private static string KluczKatalogNipu(string nip)
    {
      string cyfry = new string((nip ?? "").Where(char.IsDigit).ToArray());
      return string.IsNullOrEmpty(cyfry) ? "demo" : cyfry;
    }
    /// <summary>
    /// Keyed by the digits-only form, so "123-456" and "123456" share one client and one cache
    /// directory under Licencje; GetOrAdd stores only one client per key even if two threads race.
    /// </summary>
    public static ApiZenrilor ApiDlaNipu(string nip) => _klienciLicencji.GetOrAdd(KluczKatalogNipu(nip), k => new ApiZenrilor(Path.Combine(SciezkaDoDanych, "Licencje", k)));

    public static NexoHelper NexoHelper = null;
    public static bool NexoUruchomione = false;

    public static readonly Brush KolorBledu = new SolidColorBrush(Color.FromArgb(255, 211, 5, 5));
    public static readonly Brush KolorOstrzezenia = new SolidColorBrush(Color.FromArgb(255, 241, 147, 9));
    public static readonly Brush KolorSukces = new SolidColorBrush(Color.FromArgb(255, 8, 139, 32));

    private static readonly ApiNexoDodatki.DaneProgramu DaneDodatku = new ApiNexoDodatki.DaneProgramu();

    public static DaneProgramu Pobierz_DaneDodatku()
    {
      // The same shared instance is refilled and returned on every call, so every caller holds the
      // same object.
      DaneDodatku.Symbol = "rachKPiROpisy_nexo";
      DaneDodatku.Wersja = Wersja;
      DaneDodatku.Nazwa = "Rachmistrz nexo PRO - Zbiorcze opisy KPiR";
      return DaneDodatku;
    }

    // Licencja pozyskiwana ponawianymi probami (chwilowy brak sieci lub chwilowa
    // niedostepnosc serwera licencji nie powoduje zejscia na demo). Przy niepowodzeniu zwraca null.
    private static Licencja PobierzLicencjeZPonowieniami(string nip)
    {
      string symbol = Pobierz_DaneDodatku().Symbol;
      // Up to five attempts with the entered key. A null result moves straight to the next
      // attempt, while an exception waits 3 seconds first, so at most 15 seconds are spent waiting
      // before the fallback.
      for (int proba = 0; proba < 5; proba++)
      {
        try
        {
          Licencja lic = ApiDlaNipu(nip).PobierzLicencjeNexo(nip, symbol, PodanyKlucz, false);
          if (lic is not null) return lic;
        }
        catch
        {
          System.Threading.Thread.Sleep(3000);
        }
      }
      // Sciezka All inclusive - klucz licencji musi byc zgodny z podanym kluczem
      try
      {
        // Reached only after all five attempts give nothing; any exception here is swallowed and
        // the method returns null.
        Licencja lic = ApiDlaNipu(nip).PobierzLicencjeAllInNexo(nip, false);
        // An all-inclusive license counts only when its key, normalized, equals the entered key.
        if (lic is not null && !string.IsNullOrEmpty(lic.Klucz) &&
          NormalizujKlucz(lic.Klucz) == NormalizujKlucz(PodanyKlucz)) return lic;
      }
      catch
      {
      }
      return null;
    }

    public static bool CzyWaznaLicencja(string nip)
    {
      // A blank NIP, or "demo" in any letter case, is rejected without any license request.
      if (string.IsNullOrWhiteSpace(nip) || nip.Equals("demo", System.StringComparison.OrdinalIgnoreCase)) return false;
      return CzyAktywna(PobierzLicencjeZPonowieniami(nip));
    }

    /// <summary>
    /// Null gives false. Otherwise the keys must match after normalization, WaznaDo must not be
    /// before the DataDzis carried on the license itself, and the license must not be blocked.
    /// </summary>
    public static bool CzyAktywna(Licencja lic) =>
      lic is not null && !string.IsNullOrEmpty(lic.Klucz) &&
      NormalizujKlucz(lic.Klucz) == NormalizujKlucz(PodanyKlucz) &&
      lic.WaznaDo >= lic.DataDzis && !lic.Zablokowana;

    /// <summary>
    /// Spaces are removed anywhere, Trim then drops other outer whitespace, and the result is
    /// upper-cased, so " ab c-1 " becomes "ABC-1".
    /// </summary>
    public static string NormalizujKlucz(string klucz) => (klucz ?? "").Replace(" ", "").Trim().ToUpperInvariant();

    // Porownanie NIP-u: tylko cyfry (pomija warianty myslnikow/spacji).
    public static bool NipZgodny(string a, string b)
    {
      string ca = new string((a ?? "").Where(char.IsDigit).ToArray());
      string cb = new string((b ?? "").Where(char.IsDigit).ToArray());
      // Two NIPs with no digits never match, while "123-456" and "123 456" do.
      return ca.Length > 0 && ca == cb;
    }

    /// <summary>Tresc komunikatu o przyczynie trybu demonstracyjnego (do wyswietlenia / do logu).</summary>
    public static string OpisPowoduDemo()
    {
      // Licencjonowany and WielokrotneSprobyZlegoKlucza have no case and fall to the default,
      // giving an empty message.
      switch (PowodDemo)
      {
        case EPowodDemo.BladPobrania:
          return "Nie udało się pobrać danych licencji (brak połączenia, firewall/proxy lub serwer " +
                 "licencji chwilowo niedostępny). Program działa w trybie demo." +
                 (string.IsNullOrEmpty(PowodDemoSzczegoly) ? "" : " Szczegóły: " + PowodDemoSzczegoly);
        case EPowodDemo.BlednyKlucz:
          return "Wpisany klucz licencyjny nie pasuje do licencji dla podanego NIP (być może to " +
                 "klucz z innego dodatku).";
        case EPowodDemo.Zablokowana:
          return "Licencja jest zablokowana" +
                 (string.IsNullOrEmpty(PowodDemoSzczegoly) ? "" : " — " + PowodDemoSzczegoly) + ".";
        case EPowodDemo.Wygasla:
          return "Licencja wygasła" + (string.IsNullOrEmpty(PowodDemoSzczegoly)
                 ? "" : " (ważna do " + PowodDemoSzczegoly + ")") + ".";
        case EPowodDemo.BrakLicencji:
          return "Nie odnaleziono licencji dla podanego NIP.";
        case EPowodDemo.NiezgodnyNip:
          return "Licencja jest wystawiona na inny NIP niż uruchomiony podmiot nexo" +
                 (string.IsNullOrEmpty(PowodDemoSzczegoly) ? "" : " (" + PowodDemoSzczegoly + ")") + ".";
        case EPowodDemo.BrakKluczaLubNip:
          return "Nie podano NIP/klucza licencji — tryb demonstracyjny.";
        default:
          return "";
      }
    }

    public static void OtworzKatalogLogow()
    {
      try
      {
        // Creates the folder first so the shell always has a directory to open.
        Directory.CreateDirectory(SciezkaLogow);
        Process.Start(new ProcessStartInfo { FileName = SciezkaLogow, UseShellExecute = true });
      }
      catch (System.Exception e)
      {
        System.Windows.MessageBox.Show("Nie udało się otworzyć katalogu logów:\n" + SciezkaLogow + "\n\n" + e.Message,
          "Błąd", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
      }
    }

    public static void OtworzLink(string adres)
    {
      try
      {
        // Failures are shown in a message box instead of being thrown to the caller.
        System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(adres) { UseShellExecute = true });
      }
      catch (System.Exception e)
      {
        System.Windows.MessageBox.Show("Nie udało się otworzyć adresu:\n" + adres + "\n\n" + e.Message,
          "Błąd", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
      }
    }

    [SupportedOSPlatform("windows")]
    public static bool IsAdministrator()
    {
      // The identity is disposed once the role check returns.
      using var identity = WindowsIdentity.GetCurrent();
      return new WindowsPrincipal(identity).IsInRole(WindowsBuiltInRole.Administrator);
    }

    [SupportedOSPlatform("windows")]
    public static void ElevateApp()
    {
      string exePath = System.Environment.ProcessPath;
      if (string.IsNullOrEmpty(exePath))
      {
        System.Windows.MessageBox.Show("Nie można odnaleźć ścieżki do ponownego uruchomienia aplikacji.");
        return;
      }

      try
      {
        // Passes "dostosuj" and this process's id, e.g. "dostosuj 4321". Shutdown runs only if
        // starting the new process did not throw; a refused elevation prompt throws, so the
        // message is shown and this instance keeps running.
        RunAsElevated(exePath, $"dostosuj {System.Environment.ProcessId}");
        System.Windows.Application.Current.Shutdown();
      }
      catch (System.Exception e)
      {
        System.Windows.MessageBox.Show("Nie udało się ponownie uruchomić aplikacji z wyższymi uprawnieniami: " + e.Message);
      }
    }

    [SupportedOSPlatform("windows")]
    private static void RunAsElevated(string path, string args = "")
    {
      // The "runas" verb together with UseShellExecute makes Windows ask for administrator rights
      // before starting the program.
      Process.Start(new ProcessStartInfo
      {
        FileName = path,
        Arguments = args,
        Verb = "runas",
        UseShellExecute = true,
      });
    }
  }

  /// <summary>Przyczyna pracy w trybie demo (albo jej brak - Licencjonowany).</summary>
  public enum EPowodDemo
  {
    BrakKluczaLubNip,
    BladPobrania,
    BlednyKlucz,
    Zablokowana,
    Wygasla,
    BrakLicencji,
    NiezgodnyNip,
    /// <summary>
    /// The value that marks no demo reason, that is, licensed operation.
    /// </summary>
    Licencjonowany,
    WielokrotneSprobyZlegoKlucza
  }
}
