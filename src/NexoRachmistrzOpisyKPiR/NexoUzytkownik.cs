/*
 * Pairs a login with a display name. ToString returns Nazwa, so anything that shows items through
 * ToString displays the name.
 */
using QuabeLia;

using Microsoft.Data.SqlClient;

using System.Windows;

namespace NexoRachmistrzOpisyKPiR
{
    public class NexoUzytkownik
    {
        public string? Login { get; set; }
        public string? Nazwa { get; set; }

        public NexoUzytkownik()
        {
        }

        public NexoUzytkownik(string? login, string? nazwa)
        {
            Login = login;
            Nazwa = nazwa;
        }

        public override string? ToString() => Nazwa;
    }
}
