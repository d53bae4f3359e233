// ZASTĘPNIK (stand-in) API Sfery programu księgowego - encje z tymi polami, które czyta QuabeLia.
using InsERT.Moria.Dokumenty.Logistyka;
using InsERT.Mox.Validation;

namespace InsERT.Moria.ModelDanych
{
    /// <summary>Zapis w KPiR; kolumny 11 i 16 są zawsze sumą swoich składników.</summary>
    public class ZapisWKPiR : IEncjaZBledami
    {
        public int Id { get; set; }
        public DateTime DataZapisu { get; set; }
        public DateTime DataZdarzenia { get; set; }
        public string NumerDowoduKsiegowego { get; set; } = "";
        public string? NumerKSeF { get; set; }
        public RodzajZapisuWKPiR? Rodzaj { get; set; }
        public Waluta? Waluta { get; set; }
        public string OpisZdarzenia { get; set; } = "";
        public string? Uwagi { get; set; }
        public PodmiotHistoria? PodmiotZapisu { get; set; }
        public DokumentDoKsiegowania? DokumentDoKsiegowania { get; set; }
        public ZapisWEwidencjiVAT? ZapisWEwidencjiVAT { get; set; }

        public decimal PrzychodSprzedazTowarowIUslug { get; set; }
        public decimal PrzychodPozostale { get; set; }
        public decimal PrzychodRazem => PrzychodSprzedazTowarowIUslug + PrzychodPozostale;
        public decimal ZakupyTowarow { get; set; }
        public decimal ZakupyKosztyUboczne { get; set; }
        public decimal WydatkiWynagrodzenia { get; set; }
        public decimal WydatkiPozostale { get; set; }
        public decimal WydatkiRazem => WydatkiWynagrodzenia + WydatkiPozostale;
        public decimal Inne { get; set; }
        public decimal WartoscKosztuKwalifikowanego { get; set; }

        /// <summary>Błędy ostatniej walidacji: (komunikat, pole).</summary>
        internal IReadOnlyList<(string Komunikat, string Pole)> BledyPol { get; set; } = Array.Empty<(string, string)>();

        public IReadOnlyList<string> Errors => Array.Empty<string>();

        public ILookup<string, string> MemberErrors => BledyPol.ToLookup(b => b.Komunikat, b => b.Pole);

        internal ZapisWKPiR Kopia() => (ZapisWKPiR)MemberwiseClone();
    }

    public class RodzajZapisuWKPiR
    {
        public string Nazwa { get; set; } = "";
    }

    public class Waluta
    {
        public string Symbol { get; set; } = "";
    }

    public class ZapisWEwidencjiVAT
    {
        public int Id { get; set; }
    }

    public class DokumentDoKsiegowania
    {
        public PodmiotHistoria? PodmiotHistoria { get; set; }
        public DokumentHandlowy? DokumentHandlowy { get; set; }
        public ICollection<OpisKsiegowy> OpisyKsiegowe { get; set; } = new List<OpisKsiegowy>();
        public int? KategoriaDokumentuId { get; set; }
    }

    public class OpisKsiegowy
    {
        public KategoriaKsiegowa? KategoriaKsiegowa { get; set; }
    }

    public class KategoriaKsiegowa
    {
        public Guid Id { get; set; }
        public string Nazwa { get; set; } = "";
    }

    public class KategoriaDokumentu
    {
        public int Id { get; set; }
        public string Nazwa { get; set; } = "";
    }

    /// <summary>Dane podmiotu z chwili zapisu; PodmiotDlaKtoregoNajnowsza - gdy to najnowsza wersja danych.</summary>
    public class PodmiotHistoria
    {
        public Podmiot PodmiotDlaKtoregoHistoria { get; set; } = null!;
        public Podmiot? PodmiotDlaKtoregoNajnowsza { get; set; }
        public string? Nazwa { get; set; }
        public string? NazwaSkrocona { get; set; }
        public string? NIP { get; set; }
        public string? NIPUE { get; set; }
        public string? Email { get; set; }
        public string? Telefon { get; set; }
        public Sygnatura? Sygnatura { get; set; }
    }

    public class Podmiot
    {
        public int Id { get; set; }
        public bool Aktywny { get; set; } = true;
        public string NazwaSkrocona { get; set; } = "";
        public string? NIP { get; set; }
        public Sygnatura Sygnatura { get; set; } = new();
        public Adres? AdresPodstawowy { get; set; }
        public ICollection<Grupa> Grupy { get; set; } = new List<Grupa>();
        public ICollection<Cecha> Cechy { get; set; } = new List<Cecha>();

        /// <summary>NIP z 10 cyfr w postaci 123-456-78-90; inny zostaje bez zmian.</summary>
        public string NIPSformatowany
        {
            get
            {
                string cyfry = new string((NIP ?? "").Where(char.IsDigit).ToArray());
                return cyfry.Length == 10
                    ? $"{cyfry[..3]}-{cyfry[3..6]}-{cyfry[6..8]}-{cyfry[8..]}"
                    : NIP ?? "";
            }
        }
    }

    public class Sygnatura
    {
        public string PelnaSygnatura { get; set; } = "";
    }

    public class Adres
    {
        public AdresSzczegoly? Szczegoly { get; set; }
        public Panstwo? Panstwo { get; set; }
    }

    public class AdresSzczegoly
    {
        public string? Ulica { get; set; }
        public string? KodPocztowy { get; set; }
        public string? Miejscowosc { get; set; }
    }

    public class Panstwo
    {
        public string Nazwa { get; set; } = "";
    }

    public class Grupa
    {
        public string Nazwa { get; set; } = "";
    }

    public class Cecha
    {
        public string Nazwa { get; set; } = "";
    }

    public class Asortyment
    {
        public int Id { get; set; }
        public string Symbol { get; set; } = "";
        public string Nazwa { get; set; } = "";
        public bool IsInRecycleBin { get; set; }
        public Grupa? Grupa { get; set; }
        public ICollection<Cecha> Cechy { get; set; } = new List<Cecha>();
    }

    public class PozycjaDokumentu
    {
        public AsortymentWybrany? AsortymentWybrany { get; set; }
        public int? AsortymentWybranyId => AsortymentWybrany?.Asortyment?.Id;
    }

    /// <summary>Asortyment pozycji - symbol i nazwa z chwili wystawienia dokumentu.</summary>
    public class AsortymentWybrany
    {
        public string Symbol { get; set; } = "";
        public string Nazwa { get; set; } = "";
        public Asortyment? Asortyment { get; set; }
    }
}

namespace InsERT.Moria.Dokumenty.Logistyka
{
    public class DokumentHandlowy
    {
        public ICollection<InsERT.Moria.ModelDanych.PozycjaDokumentu> Pozycje { get; set; } = new List<InsERT.Moria.ModelDanych.PozycjaDokumentu>();
        public string? Uwagi { get; set; }
    }
}
