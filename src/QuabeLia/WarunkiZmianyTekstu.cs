/*
 * Decides whether a KPiR entry meets a configured condition and builds the new text for its event
 * description or its remarks. A caller reads the current text with PobierzTekst, tests it with
 * CzySpelniaWarunek, derives the replacement with WyliczNowyTekst and writes it back with
 * UstawTekst. Conditions on the party go to WarunekPodmiotu and conditions on the document items
 * go to WarunekPozycji, chosen by membership in two static sets. The rest are handled inline. Text
 * comparisons trim both sides and ignore case.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using InsERT.Moria.ModelDanych;

namespace QuabeLia;

/// <summary>
/// Rodzaje wpisow KPiR.
/// </summary>
public enum ERodzajWpisowKPiR { Wszystkie = 0, Przychody = 1, Koszty = 2 }
/// <summary>
/// Rodzaj zmienianego pola tekstowego wpisu KPiR.
/// </summary>
public enum EPoleTekstoweKPiR { Opis = 1, Uwagi = 2 }

public enum ECzescKwoty { Calosc = 0, Kwota = 1, Procent = 2 }

/// <summary>
/// Co zrobic z tekstem po spelnieniu warunku.
/// </summary>
public enum EParametryZmianOpisuOperacja
{
    UstawWartosc = 1,
    DopiszPo = 2,
    DopiszPrzed = 3,
    Zamien = 4,
    /// <summary>
    /// Valid only when the description is the target field; for remarks WyliczNowyTekst throws
    /// ArgumentException.
    /// </summary>
    PobierzZUwag = 5,
}

/// <summary>
/// Warunki zmiany opisu zdarzenia i uwag wpisu KPiR.
/// </summary>
public enum EParametryZmianOpisuWarunek
{
    /// <summary>
    /// Matches every entry, whatever its text or document.
    /// </summary>
    UstawWszystkim = 1,
    UstawGdyKategorieKsiegowa = 2,
    UstawGdyWartosc = 3,
    UstawGdyPodmiotId = 4,
    UstawGdyPodmiotNip = 5,
    UstawGdyPodmiotNazwa = 6,
    UstawGdyPodmiotGrupa = 7,
    UstawGdyPodmiotCecha = 8,
    UstawGdyPozycjaId = 9,
    UstawGdyPozycjaSymbol = 10,
    UstawGdyPozycjaNazwa = 11,
    UstawGdyPozycjaGrupa = 12,
    UstawGdyPozycjaCecha = 13,
    UstawGdyKategoriaDokumentu = 14,
    UstawGdyPodmiotSymbol = 15,
}

/// <summary>
/// Logika warunkow i modyfikacji opisu zdarzenia / uwag wpisu KPiR.
/// </summary>
internal static class WarunkiZmianyTekstu
{
    /// <summary>
    /// A condition in this set goes to WarunekPodmiotu, whose switch sends any value without its
    /// own arm to the feature-name check. A value added here therefore needs its own arm there.
    /// </summary>
    private static readonly HashSet<EParametryZmianOpisuWarunek> WarunkiPodmiotu = new()
    {
        EParametryZmianOpisuWarunek.UstawGdyPodmiotId,
        EParametryZmianOpisuWarunek.UstawGdyPodmiotNazwa,
        EParametryZmianOpisuWarunek.UstawGdyPodmiotNip,
        EParametryZmianOpisuWarunek.UstawGdyPodmiotSymbol,
        EParametryZmianOpisuWarunek.UstawGdyPodmiotGrupa,
        EParametryZmianOpisuWarunek.UstawGdyPodmiotCecha,
    };

    /// <summary>
    /// A condition in this set goes to WarunekPozycji, whose last arm handles any remaining value
    /// as a feature-name match.
    /// </summary>
    private static readonly HashSet<EParametryZmianOpisuWarunek> WarunkiPozycji = new()
    {
        EParametryZmianOpisuWarunek.UstawGdyPozycjaId,
        EParametryZmianOpisuWarunek.UstawGdyPozycjaSymbol,
        EParametryZmianOpisuWarunek.UstawGdyPozycjaNazwa,
        EParametryZmianOpisuWarunek.UstawGdyPozycjaGrupa,
        EParametryZmianOpisuWarunek.UstawGdyPozycjaCecha,
    };

    /// <summary>
    /// Any field value other than Opis reads the remarks.
    /// </summary>
    public static string PobierzTekst(ZapisWKPiR dane, EPoleTekstoweKPiR pole)
        => pole == EPoleTekstoweKPiR.Opis ? dane.OpisZdarzenia : dane.Uwagi;

    public static void UstawTekst(ZapisWKPiR dane, EPoleTekstoweKPiR pole, string tekst)
    {
        if (pole == EPoleTekstoweKPiR.Opis)
        {
            dane.OpisZdarzenia = tekst;
        }
        else
        {
            dane.Uwagi = tekst;
        }
    }

    /// <summary>
    /// The two sets are checked before the inline switch, so a party or item condition never
    /// reaches it. Unknown values throw ArgumentException. Only UstawGdyWartosc uses obecnyTekst,
    /// and the category check is false when GdyWartoscGuid has no value.
    /// </summary>
    public static bool CzySpelniaWarunek(ZapisWKPiR dane, ParametryZmianOpisu p, string? obecnyTekst)
    {
        if (WarunkiPodmiotu.Contains(p.Warunek))
        {
            return WarunekPodmiotu(RachmistrzHelper.PodmiotWpisu(dane), p);
        }
        if (WarunkiPozycji.Contains(p.Warunek))
        {
            return WarunekPozycji(dane.DokumentDoKsiegowania?.DokumentHandlowy?.Pozycje, p);
        }

        return p.Warunek switch
        {
            EParametryZmianOpisuWarunek.UstawWszystkim => true,
            EParametryZmianOpisuWarunek.UstawGdyWartosc => RownyTekst(obecnyTekst, p.GdyWartosc),
            EParametryZmianOpisuWarunek.UstawGdyKategorieKsiegowa => p.GdyWartoscGuid.HasValue
                && (dane.DokumentDoKsiegowania?.OpisyKsiegowe?.Any(o => o.KategoriaKsiegowa?.Id == p.GdyWartoscGuid.Value) ?? false),
            EParametryZmianOpisuWarunek.UstawGdyKategoriaDokumentu => dane.DokumentDoKsiegowania?.KategoriaDokumentuId != null
                && dane.DokumentDoKsiegowania.KategoriaDokumentuId == p.GdyWartoscId,
            _ => throw new ArgumentException($"Nieobsługiwany warunek: {p.Warunek}"),
        };
    }

    /// <summary>
    /// Id, names, NIP and symbol are read from the historical party record, while groups and
    /// features come from PodmiotDlaKtoregoNajnowsza. A null party makes the group and feature
    /// checks false through the "== true" comparisons.
    /// </summary>
    private static bool WarunekPodmiotu(PodmiotHistoria? podmiot, ParametryZmianOpisu p)
    {
        Podmiot? dzis = podmiot?.PodmiotDlaKtoregoNajnowsza;
        return p.Warunek switch
        {
            EParametryZmianOpisuWarunek.UstawGdyPodmiotId => podmiot?.PodmiotDlaKtoregoHistoria?.Id == p.GdyWartoscId,
            EParametryZmianOpisuWarunek.UstawGdyPodmiotNazwa => RownyTekst(podmiot?.Nazwa, p.GdyWartosc)
                || RownyTekst(podmiot?.NazwaSkrocona, p.GdyWartosc),
            EParametryZmianOpisuWarunek.UstawGdyPodmiotNip => RownyNip(podmiot?.NIP, p.GdyWartosc),
            EParametryZmianOpisuWarunek.UstawGdyPodmiotSymbol =>
                RownyTekst(podmiot?.Sygnatura?.PelnaSygnatura, p.GdyWartosc),
            EParametryZmianOpisuWarunek.UstawGdyPodmiotGrupa => dzis?.Grupy?.Any(g => RownyTekst(g.Nazwa, p.GdyWartosc)) == true,
            _ => dzis?.Cechy?.Any(c => RownyTekst(c.Nazwa, p.GdyWartosc)) == true,
        };
    }

    /// <summary>
    /// Null items give false, and an empty collection also gives false through Any. A condition
    /// matches when at least one item meets it.
    /// </summary>
    private static bool WarunekPozycji(ICollection<PozycjaDokumentu>? pozycje, ParametryZmianOpisu p)
    {
        if (pozycje == null)
        {
            return false;
        }

        return p.Warunek switch
        {
            EParametryZmianOpisuWarunek.UstawGdyPozycjaId => pozycje.Any(x => x.AsortymentWybranyId == p.GdyWartoscId),
            EParametryZmianOpisuWarunek.UstawGdyPozycjaSymbol => pozycje.Any(x => RownyTekst(x.AsortymentWybrany?.Symbol, p.GdyWartosc)),
            EParametryZmianOpisuWarunek.UstawGdyPozycjaNazwa => pozycje.Any(x => RownyTekst(x.AsortymentWybrany?.Nazwa, p.GdyWartosc)),
            EParametryZmianOpisuWarunek.UstawGdyPozycjaGrupa => pozycje.Any(x => RownyTekst(x.AsortymentWybrany?.Asortyment?.Grupa?.Nazwa, p.GdyWartosc)),
            _ => pozycje.Any(x => x.AsortymentWybrany?.Asortyment?.Cechy?.Any(c => RownyTekst(c.Nazwa, p.GdyWartosc)) == true),
        };
    }

    /// <summary>
    /// Null counts as an empty string, so null equals "   ". For example, " abc " equals "ABC".
    /// </summary>
    private static bool RownyTekst(string? a, string? b)
        => string.Equals((a ?? "").Trim(), (b ?? "").Trim(), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Porownuje NIP-y ignorujac myslniki i inne niecyfrowe znaki.
    /// </summary>
    private static bool RownyNip(string? a, string? b)
    {
        // Keeps only the digits, so "123-456-78-90" becomes "1234567890".
        string cyfry(string? s) => new string((s ?? "").Where(char.IsDigit).ToArray());
        string ca = cyfry(a);
        // An empty digit string never matches, so a party without a NIP never meets a NIP filter,
        // even one that is also empty.
        return ca.Length > 0 && ca == cyfry(b);
    }

    /// <summary>
    /// Placeholders in UstawWartosc are filled first and the operation is applied afterwards.
    /// Example: old text "Faktura", value " [NumerDokumentu]", DopiszPo and document number "FS 12"
    /// give "Faktura FS 12". PobierzZUwag ignores the filled value and returns the remarks. Zamien
    /// throws ArgumentException when SzukanyTekst is null or empty.
    /// </summary>
    public static string WyliczNowyTekst(ZapisWKPiR dane, EPoleTekstoweKPiR pole, ParametryZmianOpisu p, string staryTekst)
    {
        string nowy = PodstawZnaczniki(p.UstawWartosc ?? "", dane, pole);
        return p.Operacja switch
        {
            EParametryZmianOpisuOperacja.UstawWartosc => nowy,
            EParametryZmianOpisuOperacja.DopiszPo => staryTekst + nowy,
            EParametryZmianOpisuOperacja.DopiszPrzed => nowy + staryTekst,
            EParametryZmianOpisuOperacja.Zamien => string.IsNullOrEmpty(p.SzukanyTekst)
                ? throw new ArgumentException("Operacja „Zamień” wymaga podania szukanego tekstu.")
                : staryTekst.Replace(p.SzukanyTekst!, nowy),
            EParametryZmianOpisuOperacja.PobierzZUwag => pole == EPoleTekstoweKPiR.Opis
                ? (dane.Uwagi ?? "")
                : throw new ArgumentException("Operacja „Pobierz z uwag” dotyczy tylko opisu zdarzenia."),
            _ => throw new ArgumentException($"Nieobsługiwana operacja: {p.Operacja}"),
        };
    }

    private static string PodstawZnaczniki(string wzor, ZapisWKPiR dane, EPoleTekstoweKPiR pole)
    {
        // Without '[' there can be no placeholder, so the party lookup is skipped.
        if (string.IsNullOrEmpty(wzor) || wzor.IndexOf('[') < 0)
        {
            return wzor;
        }

        // Each placeholder is replaced with its value or with an empty string, and tokens it
        // doesn't recognize stay in the text. The party name falls back to the short name only
        // when Nazwa is null.
        var podmiot = RachmistrzHelper.PodmiotWpisu(dane);
        string wynik = wzor
            .Replace("[PodmiotNazwa]", podmiot?.Nazwa ?? podmiot?.NazwaSkrocona ?? "")
            .Replace("[PodmiotNip]", podmiot?.NIP ?? "")
            .Replace("[NumerDokumentu]", dane.NumerDowoduKsiegowego ?? "")
            .Replace("[PozycjeDokumentu]", RachmistrzHelper.PozycjeDokumentu(dane) ?? "")
            .Replace("[UwagiDokumentu]", dane.DokumentDoKsiegowania?.DokumentHandlowy?.Uwagi ?? "");
        // Each field can pull in the other field's text, but a token for its own text is left
        // unchanged.
        return pole == EPoleTekstoweKPiR.Opis
            ? wynik.Replace("[UwagiKPiR]", dane.Uwagi ?? "")
            : wynik.Replace("[OpisKPiR]", dane.OpisZdarzenia ?? "");
    }
}
