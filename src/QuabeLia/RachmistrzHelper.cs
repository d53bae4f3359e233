/*
 * Reads KPiR entries through the managers obtained in the constructor. It filters them by party,
 * date range and kind, orders them, and maps each to a WpisKPiR DTO while reporting progress
 * through OnPostepPrac. The search methods build short dictionary lists of parties, assortment and
 * categories: they fetch a capped set of rows from the database, then rank and trim it in memory.
 * Batch changes pass a list of entry ids to WykonajNaWpisach, which loads the ids in packages of
 * 500 and runs an optional read-only pre-check. It then opens the business object for each
 * remaining entry and lets a delegate change fields and save. Every processed id yields its own
 * WynikOperacji, so a failing entry or a failing package read does not stop the others.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using InsERT.Moria.Asortymenty;
using InsERT.Moria.Dokumenty.Logistyka;
using InsERT.Moria.DokumentyDoKsiegowania;
using InsERT.Moria.Klienci;
using InsERT.Moria.KsiegowoscUproszczona;
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Mox.ObiektyBiznesowe;

namespace QuabeLia
{
   /// <summary>
    /// Warstwa dostepu do KPiR. Operacje zmiany pol nie modyfikuja zapisu samodzielnie - 
    /// dostarczane sa delegaty stosujace pojedyncza zmiane na obiekcie zarzadcy.
    /// </summary>
    public class RachmistrzHelper
    {
        /// <summary>
        /// Kind name that marks an entry as revenue. The comparison is exact string equality, so an
        /// entry with a null Rodzaj or any other name counts as a cost, both in the filter and in
        /// CzyPrzychod.
        /// </summary>
        private const string NazwaRodzajuPrzychod = "Przychód";
        /// <summary>
        /// Final cap on dictionary search results, applied after in-memory ranking.
        /// LimitPobraniaSlownika (300) caps the rows fetched from the database before ranking.
        /// </summary>
        private const int LimitWynikowSlownika = 100;
        
        private readonly NexoHelper nexoHelper;
        private readonly IZapisyWKPiR zapisyWKPiRManager;
        private readonly IKategorieDokumentow kategorieDokumentowManager;
        private readonly IKategorieKsiegowe kategorieKsiegoweManager;

        /// <summary>
        /// Progress callback used only by PobierzWpisyKPiR. It is called with (0, total) before
        /// mapping and with (done, total) after each mapped entry. Batch changes report through
        /// their own raportujPostep argument instead.
        /// </summary>
        public delegate void PostepPrac(int idx, int suma);
        public PostepPrac OnPostepPrac;

        /// <summary>Numery kolumn KPiR, ktorych kwote mozna zmieniac.</summary>
        public static IReadOnlyCollection<int> EdytowalnePolaKwotowe => PolaKwotowe.Keys;

        /// <summary>
        /// The three managers are taken from Sfera once here and reused by every later call on this
        /// instance.
        /// </summary>
        public RachmistrzHelper(NexoHelper nexoHelperCore)
        {
            this.nexoHelper = nexoHelperCore;
            this.zapisyWKPiRManager = nexoHelperCore.Sfera.ZapisyWKPiR();
            this.kategorieDokumentowManager = nexoHelperCore.Sfera.KategorieDokumentow();
            this.kategorieKsiegoweManager = nexoHelperCore.Sfera.KategorieKsiegowe();
        }

#region pobieranie zestawień

        /// <summary>
        /// Pobiera wpisy KPiR z filtrami dat, rodzaju i podmiotai mapuje je na DTO.
        /// </summary>
        /// <param name="podmioty">Ids podmiotów stron wpisów (lista pusta lub null = bez filtra) -
        /// z kolumny 'podmiot wpisu' albo podmiotu z dokumentu do księgowania.</param>
        public List<WpisKPiR> PobierzWpisyKPiR(
            DateTime? dataOd = null,
            DateTime? dataDo = null,
            ERodzajWpisowKPiR rodzaje = ERodzajWpisowKPiR.Wszystkie,
            List<int>? podmioty = null,
            CancellationToken cancellationToken = default)
        {
            // Wszystkie returns a query, so the filters below are added to it and run only when
            // ToList executes.
            var zestaw = zapisyWKPiRManager.Dane.Wszystkie();

            // An entry matches if either its own party id or the party id of its document to be
            // posted is in the list. A null or empty list adds no filter.
            if (podmioty is {Count: > 0})
            {
                zestaw = zestaw.Where(z =>
                    (z.PodmiotZapisu != null && podmioty.Contains(z.PodmiotZapisu.PodmiotDlaKtoregoHistoria.Id))
                    || (z.DokumentDoKsiegowania != null && z.DokumentDoKsiegowania.PodmiotHistoria != null &&
                        podmioty.Contains(z.DokumentDoKsiegowania.PodmiotHistoria.PodmiotDlaKtoregoHistoria.Id)));
            }

            // Both date bounds are inclusive.
            if (dataOd.HasValue)
            {
                zestaw = zestaw.Where(z => z.DataZapisu >= dataOd);
            }

            if (dataDo.HasValue)
            {
                zestaw = zestaw.Where(z => z.DataZapisu <= dataDo);
            }

            // Przychody keeps only the exact revenue kind, and Koszty keeps its complement,
            // including a null kind. Together they cover every entry, and Wszystkie adds no
            // filter.
            if (rodzaje == ERodzajWpisowKPiR.Przychody)
            {
                zestaw = zestaw.Where(x => x.Rodzaj != null && x.Rodzaj.Nazwa == NazwaRodzajuPrzychod);
            }
            else if (rodzaje == ERodzajWpisowKPiR.Koszty)
            {
                zestaw = zestaw.Where(x => x.Rodzaj == null || x.Rodzaj.Nazwa != NazwaRodzajuPrzychod);
            }

            // Ordering by Id after the date gives a stable order for entries with the same
            // DataZapisu.
            var zapisy = zestaw
                .OrderBy(z => z.DataZapisu)
                .ThenBy(z => z.Id)
                .ToList();

            var wyniki = new List<WpisKPiR>(zapisy.Count);
            int suma = zapisy.Count;
            int idx = 0;
            // The initial call with 0 lets a listener learn the total before any work. When there
            // are no entries, (0, 0) is the only report.
            OnPostepPrac?.Invoke(0, suma);

            foreach (ZapisWKPiR zapis in zapisy)
            {
                // Cancellation is checked before each mapping and throws
                // OperationCanceledException, so the already mapped results are not returned.
                cancellationToken.ThrowIfCancellationRequested();
                wyniki.Add(MapujWpis(zapis));
                idx++;
                OnPostepPrac?.Invoke(idx, suma);
            }

            return wyniki;
        }

        /// <summary>
        /// Copies KPiR columns 9–19 unchanged, derives Typ from the kind name and builds the item
        /// list. Podmiot stays unset when PodmiotWpisu finds no party.
        /// </summary>
        private static WpisKPiR MapujWpis(ZapisWKPiR zapis)
        {
            var wpis = new WpisKPiR
            {
                Typ = CzyPrzychod(zapis) ? EWpisKPiRType.Przychod : EWpisKPiRType.Koszt,
                Id = zapis.Id,
                NumerDokumentu = zapis.NumerDowoduKsiegowego,
                NumerKSeF = zapis.NumerKSeF,
                RodzajNazwa = zapis.Rodzaj?.Nazwa,
                DataZapisu = zapis.DataZapisu,
                DataZdarzenia = zapis.DataZdarzenia,
                Waluta = zapis.Waluta?.Symbol,
                Opis = zapis.OpisZdarzenia,
                DokumentVATId = zapis.ZapisWEwidencjiVAT?.Id,
                Pole9 = zapis.PrzychodSprzedazTowarowIUslug,
                Pole10 = zapis.PrzychodPozostale,
                Pole11 = zapis.PrzychodRazem,
                Pole12 = zapis.ZakupyTowarow,
                Pole13 = zapis.ZakupyKosztyUboczne,
                Pole14 = zapis.WydatkiWynagrodzenia,
                Pole15 = zapis.WydatkiPozostale,
                Pole16 = zapis.WydatkiRazem,
                Pole17 = zapis.Inne,
                Pole18 = zapis.WartoscKosztuKwalifikowanego,
                Pole19 = zapis.Uwagi,
                Pozycje = PozycjeDokumentu(zapis)
            };

            PodmiotHistoria? podmiot = PodmiotWpisu(zapis);
            if (podmiot != null)
            {
                // Id falls back to 0 when the history record has no linked party. The address
                // fields stay null when any link in the chain is missing.
                wpis.Podmiot = new PodmiotDTO
                {
                    Id = podmiot.PodmiotDlaKtoregoHistoria?.Id ?? 0,
                    Nazwa = podmiot.NazwaSkrocona,
                    Nip = podmiot.NIP,
                    NIPUE = podmiot.NIPUE,
                    Email = podmiot.Email,
                    Telefon = podmiot.Telefon,
                    Ulica = podmiot.PodmiotDlaKtoregoHistoria?.AdresPodstawowy?.Szczegoly?.Ulica,
                    KodPocztowy = podmiot.PodmiotDlaKtoregoHistoria?.AdresPodstawowy?.Szczegoly?.KodPocztowy,
                    Miejscowosc = podmiot.PodmiotDlaKtoregoHistoria?.AdresPodstawowy?.Szczegoly?.Miejscowosc,
                    Kraj = podmiot.PodmiotDlaKtoregoHistoria?.AdresPodstawowy?.Panstwo?.Nazwa,
                    Sygnatura = podmiot.Sygnatura?.PelnaSygnatura
                };
            }

            return wpis;
        }

        private static bool CzyPrzychod(ZapisWKPiR zapis) =>
            zapis.Rodzaj != null && zapis.Rodzaj.Nazwa == NazwaRodzajuPrzychod;

        /// <summary>
        /// The entry's own party takes priority, and the party of the document to be posted is used
        /// only when the entry has none.
        /// </summary>
        internal static PodmiotHistoria? PodmiotWpisu(ZapisWKPiR zapis) =>
            zapis.PodmiotZapisu ?? zapis.DokumentDoKsiegowania?.PodmiotHistoria;

        internal static string? PozycjeDokumentu(ZapisWKPiR zapis)
        {
            // Returns null when there is no document, no trade document or no items. An item with
            // no chosen assortment adds an empty name, because string.Join treats null as empty,
            // for example "A, , B".
            ICollection<PozycjaDokumentu>? pozycje = zapis.DokumentDoKsiegowania?.DokumentHandlowy?.Pozycje;
            
            return (pozycje == null || pozycje.Count == 0) 
                ? null 
                : string.Join(", ", pozycje.Select(p => p.AsortymentWybrany?.Nazwa));
        }
        #endregion

        #region slowniki wyszukiwania

        /// <summary>Identyfikatory podmiotow wg frazy (NIP, symbol, skrocona nazwa) do filtra podmiotow zestawien.
        /// Tryb tylko do odczytu - po id podmiotu, bez modyfikacji.</summary>
        public List<int> SzukajPodmiotowIds(string fraza)
        {
            // A blank phrase returns an empty list instead of matching every party.
            if (string.IsNullOrWhiteSpace(fraza)) return new List<int>();
            return ZapytaniePodmiotow(fraza).Select(p => p.Id).ToList();
        }

        /// <summary>Podaje liste Kategorii Ksiegowych dla slownika.</summary>
        public List<DbRetUni> PobierzKategorieKsiegowe()
        {
            // Accounting categories fill DbRetUni.Guid, while document categories fill
            // DbRetUni.Id. Both lists are sorted by name.
            return kategorieKsiegoweManager.Dane.Wszystkie()
                .OrderBy(x => x.Nazwa)
                .Select(x => new DbRetUni { Guid = x.Id, Nazwa = x.Nazwa })
                .ToList();
        }

        /// <summary>Podaje liste Kategorii Dokumentów dla slownika.</summary>
        public List<DbRetUni> PobierzKategorieDokumentow()
        {
            return kategorieDokumentowManager.Dane.Wszystkie()
                .OrderBy(x => x.Nazwa)
                .Select(x => new DbRetUni { Id = x.Id, Nazwa = x.Nazwa })
                .ToList();
        }

        /// <summary>
        /// Shared query of active parties whose NIP, full signature or short name contains the
        /// phrase. NIP is null-checked first because a party may have none.
        /// </summary>
        private IQueryable<Podmiot> ZapytaniePodmiotow(string fraza) =>
            nexoHelper.Sfera.PodajObiektTypu<IPodmioty>().Dane.Wszystkie()
                .Where(p => p.Aktywny && ((p.NIP != null && p.NIP.Contains(fraza))
                    || p.Sygnatura.PelnaSygnatura.Contains(fraza)
                    || p.NazwaSkrocona.Contains(fraza)));
        
        /// <summary>Szukanie podmiotów wg frazy (NIP, symbol, skrocona nazwa) dla zestawienia w oknie 'Wyszukaj'.</summary>
        public List<DbRetUni> SzukajPodmiotySlownik(string fraza)
        {
            // A blank phrase returns an empty list without querying.
            if (string.IsNullOrWhiteSpace(fraza)) return new List<DbRetUni>();

            // First stage: the database returns at most 300 matches in no set order. In memory
            // each match gets a weight: 1 if its NIP contains the phrase (as judged by
            // Teksty.Zawiera), 2 if its signature does, 3 otherwise. Matches are sorted by weight
            // and then by display name, and the first 100 are kept. For phrase "12", a party with
            // NIP "5120…" comes before one that matched only by name.
            return ZapytaniePodmiotow(fraza)
                .Select(p => new { p.Id, p.NIP, p.Sygnatura.PelnaSygnatura, p.NazwaSkrocona })
                .Take(LimitPobraniaSlownika)
                .ToList()
                .Select(p => new
                {
                    p.Id,
                    Nazwa = $"{p.PelnaSygnatura} - {p.NazwaSkrocona}",
                    // Najpierw pasujace NIP, następnie sygnatury
                    Waga = Teksty.Zawiera(p.NIP, fraza) ? 1 : (Teksty.Zawiera(p.PelnaSygnatura, fraza) ? 2 : 3)
                })
                .OrderBy(x => x.Waga)
                .ThenBy(x => x.Nazwa)
                .Take(LimitWynikowSlownika)
                .Select(x => new DbRetUni { Id = x.Id, Nazwa = x.Nazwa })
                .ToList();
        }

        /// <summary>Szukanie asortymentu wg frazy (symbol, nazwa) dla zestawienia w oknie 'Wyszukaj'.</summary>
        public List<DbRetUni> SzukajAsortymentSlownik(string fraza)
        {
            if (string.IsNullOrWhiteSpace(fraza)) return new List<DbRetUni>();

            // Excludes assortment in the recycle bin and matches the phrase against the symbol or
            // the name.
            var zapytanie = nexoHelper.Sfera.PodajObiektTypu<IAsortymenty>().Dane.Wszystkie()
                .Where(a => a.IsInRecycleBin == false && (a.Symbol.Contains(fraza) || a.Nazwa.Contains(fraza)));

            // Same two-stage scheme as the party search: up to 300 rows are fetched, symbol
            // matches get weight 1 and all others 2, then rows are sorted by weight and name and
            // capped at 100.
            return zapytanie
                .Select(a => new { a.Id, a.Symbol, a.Nazwa })
                .Take(LimitPobraniaSlownika)
                .ToList()
                .Select(a => new
                {
                    a.Id,
                    Nazwa = $"{a.Symbol} - {a.Nazwa}",
                    // Najpierw pasujace symbole, następnie całą resztę
                    Waga = Teksty.Zawiera(a.Symbol, fraza) ? 1 : 2
                })
                .OrderBy(x => x.Waga)
                .ThenBy(x => x.Nazwa)
                .Take(LimitWynikowSlownika)
                .Select(x => new DbRetUni { Id = x.Id, Nazwa = x.Nazwa })
                .ToList();
        }

        #endregion
        #region zmiany wsadowe

        /// <summary>Pola edytowalne jako kwota: 9, 10, 12-15.</summary>
        private static readonly Dictionary<int, (Func<ZapisWKPiR, decimal> Odczytaj,
            Action<ZapisWKPiR, decimal> Ustaw, string Nazwa)> PolaKwotowe = new()
        {
            [9] = (z => z.PrzychodSprzedazTowarowIUslug, (z, v) => z.PrzychodSprzedazTowarowIUslug = v, "Sprzedaż (9)"),
            [10] = (z => z.PrzychodPozostale, (z, v) => z.PrzychodPozostale = v, "Pozostałe przychody (10)"),
            [12] = (z => z.ZakupyTowarow, (z, v) => z.ZakupyTowarow = v, "Zakup towarów (12)"),
            [13] = (z => z.ZakupyKosztyUboczne, (z, v) => z.ZakupyKosztyUboczne = v, "Koszty uboczne (13)"),
            [14] = (z => z.WydatkiWynagrodzenia, (z, v) => z.WydatkiWynagrodzenia = v, "Wynagrodzenia (14)"),
            [15] = (z => z.WydatkiPozostale, (z, v) => z.WydatkiPozostale = v, "Pozostałe wydatki (15)")
        };
        
        /// <summary>
        /// Number of ids read per query, which keeps each Contains list in WczytajPaczke bounded.
        /// </summary>
        private const int RozmiarPaczkiOdczytu = 500;
        private const int LimitPobraniaSlownika = 300;

        /// <summary>Zmienia tekst wybranej kolumny wpisow (jesli spelniaja warunek).</summary>
        public List<WynikOperacji> ZmienTekst(List<int> listaWpisow, EPoleTekstoweKPiR pole, ParametryZmianOpisu parametry, Action<WynikOperacji, int, int>? raportujPostep = null, CancellationToken cancellationToken = default)
        {
            // Label used in messages. Any field other than Opis is labelled "uwagi".
            string nazwaPola = pole == EPoleTekstoweKPiR.Opis ? "opis" : "uwagi";

            // The pre-check below runs on the loaded entry, so entries that fail the condition are
            // skipped without opening the business object. The text is then read again from
            // bo.Dane before it is changed.
            return WykonajNaWpisach(listaWpisow, (bo, zapis) =>
            {
                // A null text is treated as empty, so setting an empty text on an entry without
                // one reports no change.
                string stary = WarunkiZmianyTekstu.PobierzTekst(bo.Dane, pole) ?? "";
                string nowy = WarunkiZmianyTekstu.WyliczNowyTekst(bo.Dane, pole, parametry, stary);
                // Identical text returns success without saving, and Zmieniono stays unset.
                if (nowy == stary) return Wynik(zapis, true, $"Bez zmian - {nazwaPola} jest już taki sam ('{stary}')");
                WarunkiZmianyTekstu.UstawTekst(bo.Dane, pole, nowy);
                return ZapiszWpis(bo, zapis, $"Zmieniono {nazwaPola} z '{stary}' na '{nowy}'");
            }, raportujPostep, cancellationToken, zapis =>
            {
                // Returning null means the condition holds and the entry goes on to the main
                // operation.
                string tekst = WarunkiZmianyTekstu.PobierzTekst(zapis, pole) ?? "";
                if (!WarunkiZmianyTekstu.CzySpelniaWarunek(zapis, parametry, tekst))
                    return Wynik(zapis, true, "Pominięto - warunek niespełniony");
                return null;
            });
        }

        /// <summary>Zmienia kwote wybranej kolumny wpisow na podana kwote. Dostepne kolumny: 9, 10, 12-15.</summary>
        public List<WynikOperacji> ZmienKwote(List<int> listaWpisow, int nrPola, decimal kwota, Action<WynikOperacji, int, int>? raportujPostep = null, CancellationToken cancellationToken = default)
        {
            // The column number is checked before any entry is touched. An unsupported number
            // throws ArgumentException to the caller instead of producing per-entry results.
            var pole = PoleKwotowe(nrPola);
            return WykonajNaWpisach(listaWpisow, (bo, zapis) =>
            {
                decimal bylo = pole.Odczytaj(bo.Dane);
                // If the amount is already equal, nothing is saved and a success result without
                // Zmieniono is returned.
                if (bylo == kwota) return Wynik(zapis, true, $"Bez zmian - kwota w kolumnie {nrPola} już wynosi {kwota:F2}");
                pole.Ustaw(bo.Dane, kwota);
                return ZapiszWpis(bo, zapis, $"Kwota w kolumnie {nrPola} zmieniona z {bylo:F2} na {kwota:F2}");
            }, raportujPostep, cancellationToken);
        }

        /// <summary>Przenosi kwote (cala, podana kwote lub procent) z jednej kolumny kwotowej do drugiej.</summary>
        public List<WynikOperacji> PrzeniesKwote(List<int> listaWpisow, int nrPolaZ, int nrPolaDo,
            ParametryPrzeniesienia parametry, Action<WynikOperacji, int, int>? raportujPostep = null, CancellationToken cancellationToken = default)
        {
            // Same-column transfers are rejected up front and throw to the caller, like
            // unsupported column numbers.
            if (nrPolaZ == nrPolaDo) throw new ArgumentException("Kolumna źródłowa i docelowa muszą być różne.");
            var zrodlo = PoleKwotowe(nrPolaZ);
            var cel = PoleKwotowe(nrPolaDo);

            return WykonajNaWpisach(listaWpisow, (bo, zapis) =>
            {
                decimal kwotaZrodla = zrodlo.Odczytaj(bo.Dane);
                decimal kwotaCelu = cel.Odczytaj(bo.Dane);

                // A zero source is skipped before the transfer amount is computed.
                if (kwotaZrodla == 0m)
                    return Wynik(zapis, true, $"Bez zmian - kolumna {nrPolaZ} jest pusta (0,00)");

                // ECzescKwoty: cała kwota / podana kwota / procent kwoty źródłowej.
                decimal przenoszona = KwotaDoPrzeniesienia(kwotaZrodla, parametry);
                // A zero or negative transfer amount is skipped. For a whole-amount transfer this
                // also covers a negative source amount.
                if (przenoszona <= 0m)
                    return Wynik(zapis, true, $"Bez zmian - z kwoty {kwotaZrodla:F2} w kolumnie {nrPolaZ} nie ma czego przenieść ({parametry.Opis()})");
                // A fixed amount larger than the source is skipped instead of driving the source
                // negative. Example: source 100.00 and Kwota 150.00 give this result.
                if (przenoszona > kwotaZrodla)
                    return Wynik(zapis, true, $"Pominięto - w kolumnie {nrPolaZ} jest {kwotaZrodla:F2}, mniej niż {przenoszona:F2} do przeniesienia");

                decimal noweZrodlo = kwotaZrodla - przenoszona;
                // Replace mode overwrites the target, and otherwise the amount is added. Example:
                // target 20.00 and transfer 30.00 give 30.00 with replace, or 50.00 without.
                decimal noweCelu = parametry.ZastapDocelowa ? przenoszona : kwotaCelu + przenoszona;

                // Both columns are set before a single Zapisz. If that save fails, the whole
                // transfer is reported as failed.
                zrodlo.Ustaw(bo.Dane, noweZrodlo);
                cel.Ustaw(bo.Dane, noweCelu);
                return ZapiszWpis(bo, zapis,
                    $"Przeniesiono {przenoszona:F2} z kolumny {nrPolaZ} do kolumny {nrPolaDo}: " +
                    $"kolumna {nrPolaZ} {kwotaZrodla:F2} → {noweZrodlo:F2}, kolumna {nrPolaDo} {kwotaCelu:F2} → {noweCelu:F2}" +
                    (parametry.ZastapDocelowa && kwotaCelu != 0m ? " (zastąpiono)" : ""));
            }, raportujPostep, cancellationToken);
        }

        /// <summary>
        /// Percent is rounded to 2 decimals with midpoint away from zero. For example, 50% of 99.99
        /// is 49.995, which becomes 50.00, leaving 49.99 in the source. Any part other than Kwota
        /// or Procent moves the entire source amount.
        /// </summary>
        private static decimal KwotaDoPrzeniesienia(decimal zrodlo, ParametryPrzeniesienia p) => p.Czesc switch
        {
            ECzescKwoty.Kwota => p.Wartosc,
            ECzescKwoty.Procent => Math.Round(zrodlo * p.Wartosc / 100m, 2, MidpointRounding.AwayFromZero),
            _ => zrodlo                                             // cała kwota
        };

        /// <summary>
        /// Looks up column metadata and throws ArgumentException for any column outside 9, 10 and
        /// 12–15.
        /// </summary>
        private static (Func<ZapisWKPiR, decimal> Odczytaj, Action<ZapisWKPiR, decimal> Ustaw, string Nazwa) PoleKwotowe(int nrPola)
        {
            if (!PolaKwotowe.TryGetValue(nrPola, out var pole))
                throw new ArgumentException($"Kolumna KPiR nr {nrPola} nie podlega zmianie kwoty w tym programie.");
            return pole;
        }

        /// <summary>Paczkuje przesylke po 500 identyfikatorów, wczytuje je jednym zapytaniem do pamięci procesu i przetwarza kolejno.</summary>
        /// <param name="operacja">otrzymuje obiekt zarzadcy z otwartym kontekstem pisania i wczytany zapis, modyfikuje go i generuje <see cref="WynikOperacji"/>.</param>
        /// <param name="raportujPostep">(wynik operacji, kolejny numer wpisu, ilosc wszystkich) - po kazdym wpisie, np. do dzialania na watku tla.</param>
        /// <param name="wstepnie">opcjonalna kontrola warunku na odczytowej wersji wpisu w pamięci - jesli zwraca WynikOperacji, nie otwieramy w ogole obiektu zarzadcy.</param>
        private List<WynikOperacji> WykonajNaWpisach(List<int> listaWpisow, Func<IZapisWKPiR, ZapisWKPiR, WynikOperacji> operacja, Action<WynikOperacji, int, int>? raportujPostep, CancellationToken cancellationToken, Func<ZapisWKPiR, WynikOperacji>? wstepnie = null)
        {
            var wyniki = new List<WynikOperacji>(listaWpisow.Count);
            int suma = listaWpisow.Count;

            // Cancellation is checked before each package and before each entry. After a
            // cancellation the result list is shorter than the input, and unprocessed ids get no
            // result.
            for (int pos = 0; pos < suma && !cancellationToken.IsCancellationRequested; pos += RozmiarPaczkiOdczytu)
            {
                // The last package takes whatever remains. For example, 1203 ids are read as
                // packages of 500, 500 and 203.
                List<int> paczka = listaWpisow.GetRange(pos, Math.Min(RozmiarPaczkiOdczytu, suma - pos));
                // If the read of a package fails, every id in that package gets a failure result
                // carrying the read error, and the loop moves on to the next package.
                Dictionary<int, ZapisWKPiR> encje = WczytajPaczke(paczka, out string? blad);

                foreach (int wpisId in paczka)
                {
                    if (cancellationToken.IsCancellationRequested) break;
                    WynikOperacji wynik = blad is null
                        ? WykonajNaWpisie(wpisId, encje, operacja, wstepnie)
                        : new WynikOperacji { IdObiektu = wpisId, Status = false, Komunikat = $"Błąd odczytu wpisu z bazy: {blad}" };
                    wyniki.Add(wynik);
                    // Results keep the input order. The count passed is the number of results so
                    // far, out of the input total. A duplicate id is processed twice, both times
                    // from the same loaded entity.
                    raportujPostep?.Invoke(wynik, wyniki.Count, suma);
                }
            }

            return wyniki;
        }

        private Dictionary<int, ZapisWKPiR> WczytajPaczke(List<int> ids, out string? blad)
        {
            blad = null;
            try
            {
                // Ids missing from the database are simply absent from the dictionary and are
                // reported by WykonajNaWpisie.
                return zapisyWKPiRManager.Dane.Wszystkie().Where(z => ids.Contains(z.Id)).ToList().ToDictionary(z => z.Id);
            }
            catch (Exception ex)
            {
                // The exception is flattened to one line, so it can be embedded in each entry's
                // failure message.
                blad = OpisWyjatku.WJednejLinii(ex);
                return new Dictionary<int, ZapisWKPiR>();
            }
        }

        private WynikOperacji WykonajNaWpisie(int wpisId, Dictionary<int, ZapisWKPiR> encje, Func<IZapisWKPiR, ZapisWKPiR, WynikOperacji> operacja, Func<ZapisWKPiR, WynikOperacji>? wstepnie)
        {
            try
            {
                // An id with no loaded entity gets a failure result without running the pre-check
                // or the operation.
                if (!encje.TryGetValue(wpisId, out var zapis)) return new()
                {   IdObiektu = wpisId, Status = false, Komunikat = "Nie znaleziono wpisu w bazie (mógł zostać usunięty)" };
                // A non-null pre-check result is returned as is, and the business object is never
                // opened.
                WynikOperacji? wynikWstepny = wstepnie?.Invoke(zapis);
                if (wynikWstepny is not null) return wynikWstepny;

                using IZapisWKPiR bo = zapisyWKPiRManager.Znajdz(zapis);
                // The business object from Znajdz is disposed by the using declaration once the
                // operation returns or throws.
                return operacja(bo, zapis);
            }
            catch (Exception ex) 
            { 
                // Any exception, whether from Znajdz, the pre-check, the operation or the save,
                // becomes a failure result for this id only.
                return new() { IdObiektu = wpisId, Status = false, Komunikat = "Błąd: " + OpisWyjatku.WJednejLinii(ex) }; 
            } 
        }

        private static WynikOperacji ZapiszWpis(IZapisWKPiR bo, ZapisWKPiR zapis, string komunikatSukcesu)
        {
            // Zapisz reports failure by returning false, not by throwing. In that case the error
            // text comes from Rozszerzenia.PodajBledy. Zmieniono is set to true only on a
            // successful save.
            if (bo.Zapisz())
                return new WynikOperacji 
                { 
                    IdObiektu = zapis.Id, 
                    Numer = zapis.NumerDowoduKsiegowego, 
                    Status = true, 
                    Zmieniono = true,
                    Komunikat = komunikatSukcesu 
                };
            else
                return Wynik(zapis, false, "Błąd zapisu: " + Rozszerzenia.PodajBledy(bo));
        }

        /// <summary>
        /// Leaves Zmieniono at its default, so skipped, unchanged and failed entries are not marked
        /// as changed.
        /// </summary>
        private static WynikOperacji Wynik(ZapisWKPiR zapis, bool status, string komunikat) => new()
        { IdObiektu = zapis.Id, Numer = zapis.NumerDowoduKsiegowego, Status = status, Komunikat = komunikat };

        #endregion        
    }
}
