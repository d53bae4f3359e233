// ZASTĘPNIK (stand-in) API Sfery programu księgowego - menedżery obiektów i obiekt biznesowy
// zapisu KPiR (kopia robocza, walidacja i zapis do bazy w pamięci).
using InsERT.Moria.ModelDanych;
using InsERT.Moria.Sfera;
using InsERT.Mox.BusinessObjects;
using InsERT.Mox.ObiektyBiznesowe;
using InsERT.Mox.Validation;

namespace InsERT.Mox.ObiektyBiznesowe
{
    /// <summary>Obiekt biznesowy: kopia robocza encji, zapisywana przez <see cref="Zapisz"/>.</summary>
    public interface IObiektBiznesowy : IDisposable
    {
        /// <summary>Waliduje i zapisuje; false = błędy walidacji, baza bez zmian.</summary>
        bool Zapisz();
    }

    public interface IDaneObiektow<T>
    {
        IQueryable<T> Wszystkie();
    }

    public interface IMenedzerObiektow<T>
    {
        IDaneObiektow<T> Dane { get; }
    }

    /// <summary>Odczyt z listy bazy: migawka pod blokadą, więc równoległy zapis jej nie psuje.</summary>
    internal class Menedzer<T> : IMenedzerObiektow<T>, IDaneObiektow<T>
    {
        protected readonly List<T> Lista;

        internal Menedzer(List<T> lista) => Lista = lista;

        public IDaneObiektow<T> Dane => this;

        public IQueryable<T> Wszystkie()
        {
            lock (Lista) return Lista.ToList().AsQueryable();
        }
    }
}

namespace InsERT.Mox.BusinessObjects
{
    public interface IBusinessObject
    {
        /// <summary>Encje, które nie przeszły ostatniej walidacji.</summary>
        IEnumerable<IEncjaZBledami> InvalidData { get; }
    }

    public interface IGetUnitOfWork
    {
        UnitOfWork UnitOfWork { get; }
    }

    /// <summary>Transakcja zapisu z obiektami biznesowymi, które w niej uczestniczą.</summary>
    public sealed class UnitOfWork
    {
        internal UnitOfWork(params object[] uczestnicy) => Participants = uczestnicy;

        public IReadOnlyList<object> Participants { get; }
    }
}

namespace InsERT.Mox.Validation
{
    /// <summary>Błędy encji: ogólne oraz pogrupowane wg komunikatu, z nazwami pól.</summary>
    public interface IEncjaZBledami
    {
        IReadOnlyList<string> Errors { get; }
        ILookup<string, string> MemberErrors { get; }
    }
}

namespace InsERT.Moria.Klienci
{
    public interface IMojaFirma
    {
        Podmiot Dane { get; }
    }

    public interface IPodmioty : IMenedzerObiektow<Podmiot>
    {
        IMojaFirma? ZnajdzMojaFirme();
    }

    internal sealed class MenedzerPodmiotow : Menedzer<Podmiot>, IPodmioty
    {
        private readonly BazaDanych baza;

        internal MenedzerPodmiotow(BazaDanych baza) : base(baza.Podmioty) => this.baza = baza;

        public IMojaFirma? ZnajdzMojaFirme() => baza.MojaFirma is Podmiot firma ? new MojaFirma(firma) : null;

        private sealed record MojaFirma(Podmiot Dane) : IMojaFirma;
    }
}

namespace InsERT.Moria.Asortymenty
{
    public interface IAsortymenty : IMenedzerObiektow<Asortyment>
    {
    }

    internal sealed class MenedzerAsortymentow : Menedzer<Asortyment>, IAsortymenty
    {
        internal MenedzerAsortymentow(BazaDanych baza) : base(baza.Asortymenty) { }
    }
}

namespace InsERT.Moria.DokumentyDoKsiegowania
{
    public interface IKategorieDokumentow : IMenedzerObiektow<KategoriaDokumentu>
    {
    }

    public interface IKategorieKsiegowe : IMenedzerObiektow<KategoriaKsiegowa>
    {
    }

    internal sealed class MenedzerKategoriiDokumentow : Menedzer<KategoriaDokumentu>, IKategorieDokumentow
    {
        internal MenedzerKategoriiDokumentow(BazaDanych baza) : base(baza.KategorieDokumentow) { }
    }

    internal sealed class MenedzerKategoriiKsiegowych : Menedzer<KategoriaKsiegowa>, IKategorieKsiegowe
    {
        internal MenedzerKategoriiKsiegowych(BazaDanych baza) : base(baza.KategorieKsiegowe) { }
    }
}

namespace InsERT.Moria.KsiegowoscUproszczona
{
    public interface IZapisWKPiR : IObiektBiznesowy
    {
        ZapisWKPiR Dane { get; }
    }

    public interface IZapisyWKPiR : IMenedzerObiektow<ZapisWKPiR>
    {
        /// <summary>Obiekt biznesowy z kopią roboczą zapisu przechowywanego w bazie.</summary>
        IZapisWKPiR Znajdz(ZapisWKPiR zapis);
    }

    internal sealed class MenedzerZapisowWKPiR : Menedzer<ZapisWKPiR>, IZapisyWKPiR
    {
        internal MenedzerZapisowWKPiR(BazaDanych baza) : base(baza.ZapisyWKPiR) { }

        public IZapisWKPiR Znajdz(ZapisWKPiR zapis)
        {
            lock (Lista) return new ZapisWKPiRObiekt(Lista, Przechowywany(Lista, zapis.Id).Kopia());
        }

        internal static ZapisWKPiR Przechowywany(List<ZapisWKPiR> lista, int id)
            => lista.Find(z => z.Id == id) ?? throw new InvalidOperationException($"Zapis KPiR o Id {id} nie istnieje w bazie.");
    }

    internal sealed class ZapisWKPiRObiekt : IZapisWKPiR, IBusinessObject, IGetUnitOfWork
    {
        private readonly List<ZapisWKPiR> lista;

        internal ZapisWKPiRObiekt(List<ZapisWKPiR> lista, ZapisWKPiR kopia)
        {
            this.lista = lista;
            Dane = kopia;
            UnitOfWork = new UnitOfWork(this);
        }

        public ZapisWKPiR Dane { get; }

        public UnitOfWork UnitOfWork { get; }

        public IEnumerable<IEncjaZBledami> InvalidData => Dane.BledyPol.Count > 0 ? new[] { Dane } : Array.Empty<IEncjaZBledami>();

        public bool Zapisz()
        {
            Dane.BledyPol = string.IsNullOrWhiteSpace(Dane.OpisZdarzenia)
                ? new[] { ("Opis zdarzenia gospodarczego jest wymagany.", nameof(ZapisWKPiR.OpisZdarzenia)) }
                : Array.Empty<(string, string)>();
            if (Dane.BledyPol.Count > 0) return false;

            lock (lista)
            {
                lista[lista.IndexOf(MenedzerZapisowWKPiR.Przechowywany(lista, Dane.Id))] = Dane.Kopia();
            }
            return true;
        }

        public void Dispose() { }
    }
}
