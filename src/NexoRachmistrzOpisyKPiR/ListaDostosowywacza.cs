/*
 * Provides the two file-name lists that Dostosowywacz uses while unpacking. One lists files of
 * this program that are not overwritten; the other lists files whose write errors are tolerated.
 * Each call builds a fresh list, stores it in the static field and returns it, so lists handed out
 * earlier are not changed by later calls.
 */
using System.Collections.Generic;

namespace NexoRachmistrzOpisyKPiR
{
    public static class ListaDostosowywacza
    {
        private static List<string> ListaNazw = new List<string>();
        private static List<string> ListaNazwPomijanych = new List<string>();

        /// <summary>
        /// nazwaProgramu is combined with fixed endings, so "App" yields App.exe, App.pdb,
        /// App.exe.config, App.vshost.exe and App.vshost.exe.config. ExtractZip compares these with
        /// entry file names as whole names, ignoring case.
        /// </summary>
        public static List<string> PobierzListe(string nazwaProgramu)
        {
            ListaNazw = new List<string>();
            ListaNazw.Add("ApiNexoDodatki.dll");
            ListaNazw.Add("ApiNexoDodatki.pdb");
            ListaNazw.Add("EPPlus.xml");
            ListaNazw.Add("EPPlus.dll");
            ListaNazw.Add("GenericParsing.dll");
            ListaNazw.Add("ikonka2.ico");
            ListaNazw.Add(nazwaProgramu + ".exe");
            ListaNazw.Add(nazwaProgramu + ".pdb");
            ListaNazw.Add(nazwaProgramu + ".exe.config");
            ListaNazw.Add(nazwaProgramu + ".vshost.exe");
            ListaNazw.Add(nazwaProgramu + ".vshost.exe.config");
            ListaNazw.Add("System.Data.SqlServerCe.dll");
            ListaNazw.Add("unins000.dat");
            ListaNazw.Add("unins000.exe");
            ListaNazw.Add("QuabeLia.dll");
            ListaNazw.Add("QuabeLia.pdb");
            ListaNazw.Add("CzytaczMS_Allegro.dll");
            ListaNazw.Add("CzytaczMS_Allegro.pdb");
            ListaNazw.Add("UstawieniaImportu.dll");
            ListaNazw.Add("UstawieniaImportu.pdb");
            ListaNazw.Add("PreEncjeERP.dll");
            ListaNazw.Add("PreEncjeERP.pdb");
            ListaNazw.Add("Microsoft.Data.SqlClient.dll");
            ListaNazw.Add("Microsoft.Data.SqlClient.SNI.dll");
            ListaNazw.Add("Microsoft.SqlServer.Server.dll");
            return ListaNazw;
        }

        // pliki, ktorych bledy zapisu przy rozpakowaniu sa pomijane
        public static List<string> PobierzListePomijajBlad()
        {
            // These names are matched in ExtractZip as case-sensitive substrings. The three
            // SqlClient names are also on PobierzListe, which is checked first, so those files are
            // passed over before any write is tried.
            ListaNazwPomijanych = new List<string>();
            ListaNazwPomijanych.Add("d3dcompiler_47.dll");
            ListaNazwPomijanych.Add("d3dcompiler_43.dll");
            ListaNazwPomijanych.Add("Microsoft.Data.SqlClient.dll");
            ListaNazwPomijanych.Add("Microsoft.Data.SqlClient.SNI.dll");
            ListaNazwPomijanych.Add("Microsoft.SqlServer.Server.dll");
            ListaNazwPomijanych.Add("WebView2Loader.dll");
            ListaNazwPomijanych.Add("Microsoft.Web.WebView2.Core.dll");
            ListaNazwPomijanych.Add("Microsoft.Web.WebView2.Wpf.dll");
            ListaNazwPomijanych.Add("System.Security.Cryptography.ProtectedData.dll");
            ListaNazwPomijanych.Add("AngleSharp.dll");
            ListaNazwPomijanych.Add("ICSharpCode.AvalonEdit.dll");
            return ListaNazwPomijanych;
        }
    }
}
