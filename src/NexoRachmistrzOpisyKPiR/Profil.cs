using System.IO;
using System.Xml.Serialization;

namespace NexoRachmistrzOpisyKPiR
{
    /// <summary>Profil połączeń - jeden wariant połączenia do SQL-a i do Nexo
    /// (np. baza firmowa, baza testowa, serwer produkcyjny itp.).</summary>
    public class Profil
    {
        public string NazwaProfilu { get; set; } = "Domyślny";

        public string SQL_Server { get; set; } = @"localhost\INSERTNEXO";
        public string SQL_Database { get; set; } = "";
        public string SQL_User { get; set; } = "sa";

        // (hasło SQL, hasło operatora ERP) - zaszyfrowane w pliku ustawień (nie jawnie)
        public string SQL_PassEnc { get; set; } = "";
        /// <summary>
        /// The plain password is never serialized; only the encrypted SQL_PassEnc reaches the XML.
        /// </summary>
        [XmlIgnore]
        public string SQL_Pass
        {
            // Returns "" when the stored value cannot be decrypted, e.g. on another account or
            // computer.
            get => SzyfrowanieHasla.Odszyfruj(SQL_PassEnc);
            set => SQL_PassEnc = SzyfrowanieHasla.Zaszyfruj(value);
        }
        public bool SQL_Authentication { get; set; } // false = SQL auth, true = Windows auth
        public bool SQL_ConfiguredOk { get; set; }

        public string ERP_Operator { get; set; } = ""; // Login operatora Nexo

        // Hasło zapisujemy do pliku ustawień (zaszyfrowane)
        public string ERP_OperatorPassEnc { get; set; } = "";
        /// <summary>
        /// Same scheme as SQL_Pass: plain text only in memory, the encrypted form in the file.
        /// </summary>
        [XmlIgnore]
        public string ERP_OperatorPass
        {
            get => SzyfrowanieHasla.Odszyfruj(ERP_OperatorPassEnc);
            set => ERP_OperatorPassEnc = SzyfrowanieHasla.Zaszyfruj(value);
        }
        /// <summary>Czy hasło operatora ma być zapisane w ustawieniach.</summary>
        public bool ERP_ZapisujHaslo { get; set; }

        /// <summary>Kopia w pamięci - edytujemy, a do ustawień zapisujemy dopiero po „Zastosuj".</summary>
        public Profil Klonuj()
        {
            // Copies via XML, so only serialized properties survive; encrypted passwords are
            // copied as stored ciphertext.
            var s = new XmlSerializer(typeof(Profil));
            using var ms = new MemoryStream();
            s.Serialize(ms, this);
            ms.Position = 0;
            return (Profil)s.Deserialize(ms)!;
        }

        public override string ToString() => NazwaProfilu; // żeby ComboBox pokazywał nazwę, nie nazwę klasy

        /// <summary>
        /// Stored in plain text in the settings file, unlike the passwords.
        /// </summary>
        public string Licencja_NIP { get; set; } = "demo";
        public string Licencja_Klucz { get; set; } = "demo";
    }
}
