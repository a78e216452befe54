/*
 * Starts the updater window only when a process named BatteryCare is running and a language code
 * is passed as the first argument; otherwise Main returns without showing anything. A second
 * argument equal to "major" sets a flag that is passed to UpdaterInterface along with the
 * language. The unhandled-exception handler is registered before the message loop starts, so a
 * crash offers to open the website and then exits.
 */
using System;
using System.Linq;
using System.Windows.Forms;
using System.Diagnostics;

namespace BatteryCareUpdater
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {

            // The argument is checked with Contains against this whole comma-separated string, so
            // for example "en-GB" passes.
            string validLangs = "pt-PT,en-GB,de-DE,fr-FR,tr-TR,lv-LV,es-ES,it-IT,ru-RU,da-DK,pl-PL,cs-CZ,nl-NL";


            // Check if BatteryCare main application is running
            if (Process.GetProcessesByName("BatteryCare").Length != 0)
            {
                    
                    if(args.Length != 0) {

                        string lang = args[0];
                        bool isMajor = false;
                        if(args.Length >= 2)
                        {
                            // The comparison is exact and case-sensitive, so "Major" leaves
                            // isMajor false.
                            if (args[1].Equals("major"))
                            {
                                isMajor = true;
                            }
                        }

                        // Length > 1 rejects empty and one-character arguments, and a rejected
                        // code ends the program without any message.
                        if (lang.Length > 1 && validLangs.Contains(lang)) { 
                            // Add the event handler for unhandled exceptions.
                            AppDomain.CurrentDomain.UnhandledException += new System.UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);

                            // Both calls must come before any window is created, because
                            // SetCompatibleTextRenderingDefault throws once a form exists.
                            Application.EnableVisualStyles();
                            Application.SetCompatibleTextRenderingDefault(false);



                            Application.Run(new UpdaterInterface(lang, isMajor));
                        }
                    }
            }
        }
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
            // Only a Yes answer tries to open the website; either way the application exits
            // afterwards.
            if (MessageBox.Show("BatteryCare Updater could not continue the update process because of an unexpected error.\nYou will have to manually install the new version.\n\nWould you like download it from the website now?",
                "BatteryCare Updater has crashed", MessageBoxButtons.YesNo, MessageBoxIcon.Error) == DialogResult.Yes)
            {

                try
                {
                    System.Diagnostics.Process.Start("http://website.example");


                }
                catch (Exception ex)
                {
                    // If launching the browser fails, the address is shown instead.
                    MessageBox.Show("There was a problem launching the website.\nYou may use the address: http://website.example");
                }
            }

            Application.Exit();
        }
    }
}
