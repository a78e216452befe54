/*
 * Appends timestamped lines to a log file in the user's roaming application-data folder. Once the
 * existing file is larger than 1 MiB, the next call deletes it and starts a new one. Any failure
 * while writing is printed to the console and nowhere else.
 */
using System;
using System.IO;


namespace BatteryCareUpdater
{
    class Files
    {
        /// <summary>
        /// Nothing here creates this folder. If it is absent, CreateText or AppendText throws, and
        /// the catch only prints the error.
        /// </summary>
        private static string pathUserFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\BatteryCare";
        private static string filenameLog = "log.txt";

        public Files()
        {

        }

        public static void escreveLog(string str)
        {
            string path = pathUserFolder + "\\" + filenameLog;
            DateTime currentDT = System.DateTime.Now;
            FileInfo f = new FileInfo(path);
            StreamWriter sWriter;
            try
            {
                // Verifica se o ficheiro já existe
                if (!File.Exists(path))
                {
                    sWriter = File.CreateText(path);
                }
                else
                {
                    // 1048576 bytes is 1 MiB. The size is checked before writing, so the file can
                    // go past this limit by one line before it is reset.
                    if (f.Length > 1048576)
                    {
                        File.Delete(path);
                        sWriter = File.CreateText(path);
                    }
                    else
                    {
                        sWriter = File.AppendText(path);
                    }
                }
                
                sWriter.WriteLine(currentDT.ToShortDateString()+" "+currentDT.ToLongTimeString()+" UPDATER -> " + str);
                sWriter.Close();

            }
            catch (Exception e)
            {
                Console.WriteLine("ERRO AO GUARDAR: " + e);
            }
        }
    }
}
