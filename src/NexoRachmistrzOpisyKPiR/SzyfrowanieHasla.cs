using System;
using System.Security.Cryptography;
using System.Text;

namespace NexoRachmistrzOpisyKPiR
{
    /// <summary>Ochrona haseł w pliku ustawień - szyfrowanie powiązane z kontem systemu
    /// (Windows DPAPI, bez ręcznego zarządzania kluczem): plik skopiowany na inny komputer
    /// nie odszyfruje się, zwykły podgląd pliku (Notatnik) nie pokaże jawnego hasła.</summary>
    public static class SzyfrowanieHasla
    {
        private static readonly byte[] _entropia = Encoding.UTF8.GetBytes("ENTROPIA_PLACEHOLDER");

        /// <summary>Zwraca tekst do zapisu w XML (Base64) albo "" gdy hasło puste lub błąd.</summary>
        public static string Zaszyfruj(string jawne)
        {
            // Empty input and any encryption failure both give "", so a failed encryption saves as
            // no password.
            if (string.IsNullOrEmpty(jawne)) return "";
            try
            {
                // CurrentUser scope plus the fixed entropy: only the same Windows account, with
                // the same entropy bytes, can decrypt; changing them makes existing saved
                // passwords unreadable.
                byte[] cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(jawne), _entropia, DataProtectionScope.CurrentUser);
                return Convert.ToBase64String(cipher);
            }
            catch { return ""; }
        }

        /// <summary>Odtwarza hasło z Base64 ze wiadomości zaszyfrowanej DPAPI (Zaszyfruj).</summary>
        public static string Odszyfruj(string zaszyfrowaneBase64)
        {
            if (string.IsNullOrEmpty(zaszyfrowaneBase64)) return "";
            try
            {
                // Bad Base64 or a foreign account both end in the catch and yield "", never an
                // exception.
                byte[] jawna = ProtectedData.Unprotect(Convert.FromBase64String(zaszyfrowaneBase64), _entropia, DataProtectionScope.CurrentUser);
                return Encoding.UTF8.GetString(jawna);
            }
            catch { return ""; }
        }
    }
}
