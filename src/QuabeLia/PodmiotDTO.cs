using QuabeLia;

namespace QuabeLia
{
    /// <summary>
    /// Klasa pomocniczna przechowujaca wybrane dane podmiotu zwrocone przez InsERT nexo do kombinacji z int jako identyfikatorem
    /// </summary>
    public class PodmiotDTO
    {
        /// <summary>
        /// Integer key of the partner; the other fields are nullable because the data source may
        /// omit them.
        /// </summary>
        public int Id { get; set; }

        public string? Nazwa { get; set; }

        public string? Nip { get; set; }

        public string? Email { get; set; }

        public string? Telefon { get; set; }

        public string? Ulica{ get; set; }

        public string? KodPocztowy { get; set; }

        public string? Miejscowosc { get; set; }

        public string? NIPUE { get; set; }

        public string? Kraj { get; set; }

        public string? Sygnatura { get; set; }

    }

}
