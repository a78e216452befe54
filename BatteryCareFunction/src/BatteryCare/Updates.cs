/*
 * Fetches the latest published version and a release-notes text over HTTP, then compares a local
 * dotted version against the published one. Each download first tries a primary URL and falls back
 * to a mirror only if that request throws. getLatestVersionNumber returns the raw response body,
 * or the sentinel "nao" when it fails. verificaVersao calls it and compares the numeric parts from
 * left to right. getWhatsNew splits its text on '#' into items; the class holds only fixed URLs
 * and keeps no other state between calls.
 */
using System;
using System.Text;
using System.Net;
using System.Windows.Forms;
using BatteryCareUpdater;

namespace BatteryCare
{
    class Updates
    {
        /// <summary>
        /// Each download method uses the _ALT address only when the request to the matching primary
        /// address throws.
        /// </summary>
        private String urlUpdate = "https://updates.example/update.bcv";
        private String urlUpdate_ALT = "https://mirror.example/files/update/update.bcv";
        private String urlWhatsNew = "https://updates.example/files/whatsnew.txt";
        private String urlWhatsNew_ALT = "https://mirror.example/files/whatsnew.txt";

        public Updates(){

        }
        /// <summary>
        /// retorna a última versão do programa BatteryCare, disponibilizada para download
        /// </summary>
        public String getLatestVersionNumber()
        {
            // Sentinel returned when both servers fail; verificaVersao checks for this exact text
            // and returns -1.
            string latestVersionNumber = "nao";

            try
            {

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlUpdate);
                request.UserAgent = "Mozilla/4.0 (Compatible; Windows NT 5.1; MSIE 6.0) (compatible; MSIE 6.0; Windows NT 5.1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";

                WebResponse respo;

                try
                {
                    respo = request.GetResponse();
                }
                catch (Exception)
                {
                    Console.WriteLine("main server down");

                    // A new request with the same user agent goes to the mirror; if this one also
                    // throws, the method returns the sentinel at once.
                    request = (HttpWebRequest)WebRequest.Create(urlUpdate_ALT);
                    request.UserAgent = "Mozilla/4.0 (Compatible; Windows NT 5.1; MSIE 6.0) (compatible; MSIE 6.0; Windows NT 5.1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";

                    try
                    {
                        respo = request.GetResponse();
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Mirror server down");
                        return latestVersionNumber;
                    }
                }

                using (System.IO.StreamReader reader = new System.IO.StreamReader(respo.GetResponseStream(), Encoding.UTF8))
                {
                    // The whole body, untrimmed and unchecked, becomes the version string; parsing
                    // is left to verificaVersao.
                    string s = reader.ReadToEnd();
                    Console.WriteLine("String #" + s + "#");
                    latestVersionNumber = s;
                    reader.Close();
                }

                respo.Close();
                request.Abort();
            }
            catch (Exception e)
            {
                // A failure after the body was assigned keeps that body; earlier failures leave
                // the sentinel.
                Console.WriteLine("ERRO: " + e);
            }

            return latestVersionNumber;

        }
        public String[] getWhatsNew()
        {
            // The default is a one-element array holding an empty string, so callers get a
            // non-null array when both servers fail.
            string[] whatsNew = { "" };

            try
            {

                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(urlWhatsNew);
                request.UserAgent = "Mozilla/4.0 (Compatible; Windows NT 5.1; MSIE 6.0) (compatible; MSIE 6.0; Windows NT 5.1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";

                WebResponse respo;

                try
                {
                    respo = request.GetResponse();
                }
                catch (Exception)
                {
                    Console.WriteLine("main server down");

                    request = (HttpWebRequest)WebRequest.Create(urlWhatsNew_ALT);
                    request.UserAgent = "Mozilla/4.0 (Compatible; Windows NT 5.1; MSIE 6.0) (compatible; MSIE 6.0; Windows NT 5.1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";

                    try
                    {
                        respo = request.GetResponse();
                    }
                    catch (Exception)
                    {
                        Console.WriteLine("Mirror server down");
                        return whatsNew;
                    }
                }

                using (System.IO.StreamReader reader = new System.IO.StreamReader(respo.GetResponseStream(), Encoding.UTF8))
                {
                    string s = reader.ReadToEnd();
                    Console.WriteLine("String #" + s + "#");
                    // Items are separated by '#': the text "a#b" gives {"a","b"}, and text without
                    // '#' gives a single element.
                    whatsNew = s.Split('#');
                    reader.Close();
                }

                respo.Close();
                request.Abort();
            }
            catch (Exception e)
            {
                Console.WriteLine("ERRO: " + e);
            }

            return whatsNew;

        }

        /// <summary>
        /// Verifica se a versão local é igual à web.
        /// </summary>
        /// <param name="actual">versão local</param>
        /// <returns>0 - versão local igual ou mais recente, 1 - versão web mais recente, 2 - atualização maior, -1 - erro</returns>
        public int verificaVersao(String actual)
        {
            String versaoWeb = getLatestVersionNumber();

            // Splitting happens before the sentinel check; splitting "nao" has no effect because
            // the method returns -1 next.
            string[] local = actual.Split('.');
            string[] web = versaoWeb.Split('.');


            if (versaoWeb.Equals("nao"))
            {
                return -1;
            }
            else
            {
                int loc, web2;

                // The loop runs over the local parts only. Extra web parts are ignored. If the web
                // string has fewer parts, web[i] throws, and the catch turns that into -1, the
                // same as for a non-numeric part.
                for (int i = 0; i < local.Length; i++)
                {

                    try
                    {
                        loc = int.Parse(local[i]);
                        web2 = int.Parse(web[i]);
                    }
                    catch (Exception)
                    {
                        Files.escreveLog("ERRO ao parsar versoes");
                        return -1;
                    }

                    if (loc > web2)
                    {
                        Console.WriteLine("LOCAL MAIS RECENTE");
                        return 0;
                    }
                    else if (loc < web2)
                    {
                        Console.WriteLine("WEB MAIS RECENTE");
                        // A newer web value in any of the first three parts (indices 0 to 2)
                        // counts as a major update (2); only later parts give 1.
                        if (i < 3)
                        {
                            Console.WriteLine("Major Update");
                            return 2;
                        }
                        else
                            return 1;
                    }
                }
            }
            // Reached when every local part equals the matching web part, or when the local string
            // has no parts left to compare.
            Console.WriteLine("IGUAIS");
            return 0;
        }
    }
}
