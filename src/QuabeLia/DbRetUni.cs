using System;
using QuabeLia;

namespace QuabeLia
{
    /// <summary>
    /// Klasa pomocnicza do przechowywania informacji zwróconych przez zapytania SQL.
    /// </summary>
    public class DbRetUni
    {

        /// <summary>
        /// Opcjonalny identyfikator istotny przy wyszukiwaniu po ID elementów np. limitów
        /// </summary>
        public int? Id { get; set; }
        /// <summary>
        /// Pole przechowuje GUID elementu, jeżeli go posiada, wymagane przy wyszukiwaniu wielu obiektów, np. produkty, narzuty
        /// </summary>
        public Guid? Guid { get; set; }
        /// <summary>
        /// pole symbol
        /// </summary>
        public string Symbol { get; set; }
        /// <summary>
        /// pole nazwa, używane także przez ToString
        /// </summary>
        public string Nazwa { get; set; }

        /// <summary>
        /// Podaje pole z nazwą
        /// </summary>
        /// <returns>Nazwa</returns>
        public override string ToString()
        {
            // Returns an empty string rather than null when Nazwa is unset, so list and combo
            // displays never show a null.
            return Nazwa ?? "";
        }

        /// <summary>
        /// Wypełnia obiekt wartościami jak dla pozycji Brak
        /// </summary>
        public void UzupelnijJako_Brak()
        {
            // Id 0 marks the "Brak" (none) entry; it must stay distinct from -1 used by
            // UzupelnijJako_Dowolny.
            Id = 0;
            Symbol = "Brak";
            Nazwa = "Brak";
        }

        /// <summary>
        /// Wypełnia obiekt wartościami jak dla pozycji Dowolny
        /// </summary>
        public void UzupelnijJako_Dowolny()
        {
            // Id -1 marks the "Dowolny" (any) entry, kept apart from 0 for "Brak" so callers can
            // tell the two sentinels from real ids.
            Id = -1;
            Symbol = "Dowolny";
            Nazwa = "Dowolny";
        }
    }
}
