/*
 * A borderless status window that downloads an update archive and applies it, using two worker
 * threads. The constructor starts a watchdog thread and then a download thread. The download
 * thread reads expected sizes from sizes.txt, trying the main server first and then the mirror,
 * and fetches the archive from whichever server answered. WebClient callbacks update the progress
 * bar and clear the stall flag that the watchdog checks every 45 s. When the download completes,
 * the file's length is checked, the archive is extracted and installed or run, and the main
 * program is relaunched. Both the success path and abortarUpdate end in fecharJanela, which is
 * marshalled to the UI thread.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Windows.Forms;
using System.Net;
using System.Resources;
using System.IO;
using System.Reflection;
using System.Diagnostics;
using System.Threading;
using System.Net.Http;
using System.Text;
using Ionic.Zip;
using System.Globalization;

namespace BatteryCareUpdater
{
    public class UpdaterInterface : Form
    {
        /// <summary>
        /// Per-user folder that holds the temporary downloads, the extracted updatefiles directory
        /// and the aux executable.
        /// </summary>
        private string pathUserFolder = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + "\\BatteryCare";


        /// <summary>
        /// Each URL is the configured base address with a file name appended, so a base setting
        /// without a trailing separator would produce a wrong address.
        /// </summary>
        private string SIZ_URL = Properties.Settings.Default.UpdateServer + "sizes.txt";
        private string UP_URL = Properties.Settings.Default.UpdateServer + "BatteryCareUpdater.exe";
        private string BC_URL = Properties.Settings.Default.UpdateServer + "BatteryCare.exe";
        private string ZIP_URL = Properties.Settings.Default.UpdateServer + "update.zip";
        private string ZIP_INST_URL = Properties.Settings.Default.UpdateServer + "SetupBatteryCare.zip";
        private string AUX_URL = Properties.Settings.Default.UpdateServer + "BatteryCareAux.exe";
        private string CL_URL = Properties.Settings.Default.UpdateServer + "Changelog.txt";
        // Alt server url (both base addresses are settings, see App.config)
        private string SIZ_URL_ALT = Properties.Settings.Default.MirrorServer + "sizes.txt";
        private string UP_URL_ALT = Properties.Settings.Default.MirrorServer + "BatteryCareUpdater.exe";
        private string BC_URL_ALT = Properties.Settings.Default.MirrorServer + "BatteryCare.exe";
        private string ZIP_URL_ALT = Properties.Settings.Default.MirrorServer + "update.zip";
        private string ZIP_INST_URL_ALT = Properties.Settings.Default.MirrorServer + "SetupBatteryCare.zip";
        private string AUX_URL_ALT = Properties.Settings.Default.MirrorServer + "BatteryCareAux.exe";
        private string CL_URL_ALT = Properties.Settings.Default.MirrorServer + "Changelog.txt";

        /// <summary>
        /// verificaT is the stall watchdog and transfereT fetches the sizes and starts the
        /// download. Both are aborted when the window closes.
        /// </summary>
        private Thread verificaT, transfereT;

        private Rectangle resolucao;


        protected internal System.Timers.Timer tmrFade;
        
        /// <summary>
        /// Number of completed downloads. Completed applies the archive when this count reaches 1
        /// or 2.
        /// </summary>
        private int dlsAcabados;
        /// <summary>
        /// Stall flag. The watchdog sets it to true at the start of each 45 s cycle, and
        /// ProgressChanged sets it back to false. If it is still true when the cycle ends, no
        /// progress arrived in that window.
        /// </summary>
        private bool transfParou = false;
        /// <summary>
        /// Expected byte lengths parsed from fields 0, 2 and 3 of sizes.txt.
        /// </summary>
        private int sizeBC = 0, sizeZip = 0, sizeZipInst = 0;
        //em bytes
        private long totalBytes = 0;

        private string SIZ_TMP, UP_TMP, BC_TMP, ZIP_TMP, AUX_TMP, CL_TMP;

        /// <summary>
        /// Set when the main server fails the sizes request, so that the archive download then goes
        /// to the mirror as well.
        /// </summary>
        private bool useMirror = false;
        /// <summary>
        /// Once true, ProgressChanged and Completed ignore any further events. It is set both by an
        /// abort and by the close button.
        /// </summary>
        private bool abortByUser;

        /// <summary>
        /// Makes totalBytes come from the first progress event only.
        /// </summary>
        private bool markedSize = false;

        private ZipFile zipfile;

        public string lang;

        public ResourceManager resources;

        /// <summary>
        /// For a major update, the installer archive is downloaded and checked against sizeZipInst,
        /// the extracted setup program is run, and the aux launch is skipped.
        /// </summary>
        private bool isMajor = false;

        private System.ComponentModel.IContainer components = null;
        private System.Windows.Forms.Label labelMensagem;
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Panel panel1;
        private System.Windows.Forms.Label label1;
        private System.Windows.Forms.ProgressBar progressBar1;
        private System.Windows.Forms.Label labelClose;
        private System.Windows.Forms.Label label2;


        /// <summary>
        /// lang must be a culture name that CultureInfo accepts, or construction throws. The
        /// culture is set before the ResourceManager is created so that getString returns the
        /// localized text. InitializeComponent must run before the window is positioned, because
        /// Width and Height come from it. The window ends up 5 px from the right edge, at the
        /// bottom of the working area.
        /// </summary>
        public UpdaterInterface(string lang, bool isMajor)
        {
            this.isMajor = isMajor;

            Files.escreveLog("Updater started");
            this.lang = lang;

            // Define a linguagem default correcta
            Console.WriteLine("CULTURE: " + Thread.CurrentThread.CurrentCulture);
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo(lang);
            Thread.CurrentThread.CurrentUICulture = new System.Globalization.CultureInfo(lang);
            Console.WriteLine("CULTURE: " + Thread.CurrentThread.CurrentCulture);
            resources = new System.Resources.ResourceManager("BatteryCareUpdater.Strings",
                System.Reflection.Assembly.GetExecutingAssembly());
            Console.WriteLine("-------> " + this.getString("downloading") + " CULTURE: " + Thread.CurrentThread.CurrentCulture);

            // Seta os paths dos ficheiros temporários
            abortByUser = false;
            this.ZIP_TMP = pathUserFolder + "\\update.zip";
            this.UP_TMP = pathUserFolder + @"\upd.tmp";
            this.SIZ_TMP = pathUserFolder + @"\sizes.txt";
            resolucao = Screen.PrimaryScreen.WorkingArea;
            InitializeComponent();
            this.DesktopLocation = new System.Drawing.Point(resolucao.Width - this.Width - 5, resolucao.Height - this.Height);


            // inicia thread de verificação de transferencia
            verificaT = new Thread(verificaTransferencia);
            // Each worker thread gets the chosen culture explicitly, so that getString calls made
            // on it resolve the same language.
            verificaT.CurrentCulture = new CultureInfo(lang);
            verificaT.CurrentUICulture = new CultureInfo(lang);
            verificaT.Start();
            Thread.Sleep(500);

            // Start thread
            transfereT = new Thread(transfereZip);
            transfereT.CurrentCulture = new CultureInfo(lang);
            transfereT.CurrentUICulture = new CultureInfo(lang);
            transfereT.Start();
            Thread.Sleep(100);
        }

        /// <summary>
        /// ResourceManager.GetString returns null when the id is not found, and callers pass that
        /// value straight to the labels.
        /// </summary>
        public string getString(string id)
        {
            return resources.GetString(id);
        }

        // thread-safe labelMensagem
        delegate void SetTextCallback(string text);
        /// <summary>
        /// From a worker thread, Invoke blocks until the UI thread runs this same method again,
        /// where InvokeRequired is false and the label is set directly.
        /// </summary>
        private void setLabelMensagem(string text)
        {
            // correr no contexto da thread que criou o control
            if (this.labelMensagem.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(setLabelMensagem);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                this.labelMensagem.Text = text;
            }
        }

        // thread safe progress bar
        delegate void SetProgressValue(int n);
        /// <summary>
        /// Values above Maximum are clamped before marshalling. For example, with Maximum 100, an n
        /// of 120 becomes 100. Values below Minimum are not clamped.
        /// </summary>
        private void setBarValue(int n)
        {
            // verifica se n > max
            if (n > this.progressBar1.Maximum)
            {
                n = this.progressBar1.Maximum;
            }
            if (this.progressBar1.InvokeRequired)
            {
                SetProgressValue d = new SetProgressValue(setBarValue);
                this.Invoke(d, new object[] { n });
            }
            else
            {
                this.progressBar1.Value = n;
            }
        }

        delegate void SetFechaJanelaCallback();
        /// <summary>
        /// The label's InvokeRequired stands in for the form's thread. fecharJanela therefore runs
        /// on the UI thread, and the Invoke caller waits until the fade and close have finished.
        /// </summary>
        private void setFechaJanela()
        {
            // correr no contexto da thread que criou o control
            if (this.labelMensagem.InvokeRequired)
            {
                SetFechaJanelaCallback d = new SetFechaJanelaCallback(setFechaJanela);
                this.Invoke(d, new object[] { });
            }
            else
            {
                this.fecharJanela();
            }
        }

        /// <summary>
        /// Returns false if both servers fail or the reply cannot be parsed. The reply is read as
        /// '#'-separated integers. For example, "100#x#200#300" gives sizeBC 100, sizeZip 200 and
        /// sizeZipInst 300. A reply with fewer than four fields throws IndexOutOfRange, which the
        /// outer catch turns into false.
        /// </summary>
        public bool getSizesDaWeb()
        {
            bool success = true;
            try
            {
                HttpWebRequest req = (HttpWebRequest)HttpWebRequest.Create(SIZ_URL);
                req.UserAgent = "Mozilla/4.0 (Compatible; Windows NT 5.1; MSIE 6.0) (compatible; MSIE 6.0; Windows NT 5.1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";

                HttpWebResponse res;

                try
                {
                    res = (HttpWebResponse)req.GetResponse();
                }
                catch (Exception e)
                {
                    // Any exception lands here, including an HTTP error status, because
                    // GetResponse throws WebException for those. useMirror is set before it is
                    // known whether the mirror answers.
                    Console.WriteLine("main server down");
                    req = (HttpWebRequest)HttpWebRequest.Create(SIZ_URL_ALT);
                    req.UserAgent = "Mozilla/4.0 (Compatible; Windows NT 5.1; MSIE 6.0) (compatible; MSIE 6.0; Windows NT 5.1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                    this.useMirror = true;
                    try
                    {
                        res = (HttpWebResponse)req.GetResponse();
                    }
                    catch (Exception ex)
                    {
                        Console.WriteLine("Mirror server down");
                        return false;
                    }
                }

                using (StreamReader sr = new StreamReader(res.GetResponseStream(), Encoding.UTF8))
                {
                    String jsonResponse = sr.ReadToEnd();
                    Console.WriteLine("String --------- " + jsonResponse);
                    // The raw reply is written to SIZ_TMP before parsing. The returned bool is
                    // ignored, so a failed save does not stop the update.
                    saveSizes(jsonResponse);
                    sizeBC = int.Parse(jsonResponse.Split('#')[0]);
                    sizeZip = int.Parse(jsonResponse.Split('#')[2]);
                    sizeZipInst = int.Parse(jsonResponse.Split('#')[3]);
                    sr.Close();
                }
                res.Close();
                req.Abort();
            }
            catch (Exception e)
            {
                Console.WriteLine("ERRO: " +e);
                success = false;
            }
            return success;
        }

        /// <summary>
        /// Overwrites SIZ_TMP on each call.
        /// </summary>
        public bool saveSizes(String sizes)
        {
            try
            {
                StreamWriter sWriter;

                sWriter = File.CreateText(SIZ_TMP);

                sWriter.WriteLine(sizes);
                sWriter.Close();
                Console.WriteLine("File Created Successfully");
                return true;
            }
            catch (Exception e)
            {
                Console.WriteLine("ERRO AO GUARDAR: " + e);
                return false;
            }
        }

        /// <summary>
        /// Start the download of the Update file
        /// </summary>
        private void transfereZip()
        {
            // Runs on transfereT. On success it only starts the asynchronous download and returns,
            // so the thread ends and the rest of the work continues in the WebClient callbacks.
            // currentTMP stays ZIP_TMP even for a major update.
            setLabelMensagem(getString("linking"));
            // Percorre sizes.txt
            if (getSizesDaWeb())
            {
                string currentURL = ZIP_URL;
                string currentAltURL = ZIP_URL_ALT;
                string currentTMP = this.ZIP_TMP;
                if (this.isMajor)
                {
                    currentURL = ZIP_INST_URL;
                    currentAltURL = ZIP_INST_URL_ALT;
                }

                

                setLabelMensagem(getString("downloading"));
                
                if (!this.useMirror)
                {
                    this.transferirFicheiro(currentURL, currentTMP);
                }
                else
                {
                    this.transferirFicheiro(currentAltURL, currentTMP);
                }

                
            }
            else
            {
                abortarUpdate();
            }
        }

        /// <summary>
        /// DownloadFileAsync returns at once. Only errors raised synchronously, such as a malformed
        /// URI, reach this catch. Network failures arrive later in Completed as e.Error.
        /// </summary>
        private void transferirFicheiro(string currentURL, string currentTMP)
        {
            try
            { 
                // Transfere ficheiro
                WebClient wc = new WebClient();
                wc.Headers["User-Agent"] = "Mozilla/4.0 (Compatible; Windows NT 5.1; MSIE 6.0) (compatible; MSIE 6.0; Windows NT 5.1; .NET CLR 1.1.4322; .NET CLR 2.0.50727)";
                wc.DownloadFileCompleted += new AsyncCompletedEventHandler(Completed);
                wc.DownloadProgressChanged += new DownloadProgressChangedEventHandler(ProgressChanged);
                wc.DownloadFileAsync(new System.Uri(currentURL), currentTMP);
            }
            catch (Exception e)
            {
                abortarUpdate();
            }
        }

        /// <summary>
        /// Integer division truncates to KB. For example, 524288 of 1048576 bytes shows "512/1024
        /// KB". When the server sends no length, TotalBytesToReceive is -1 and the total shows as 0
        /// KB.
        /// </summary>
        private void ProgressChanged(object sender, DownloadProgressChangedEventArgs e)
        {
            if (!abortByUser)
            {
                if (!markedSize)
                {
                    this.totalBytes = e.TotalBytesToReceive;
                    markedSize = true;
                }
                

                setLabelProgress((e.BytesReceived / 1024) + "/" + (this.totalBytes / 1024) + " KB");
                Console.WriteLine("progress: " + e.BytesReceived / 1024 + "KB / " + this.totalBytes / 1024 +"KB");
                setBarValue(e.ProgressPercentage);
                // Tells the watchdog that data arrived during the current 45 s window.
                transfParou = false;
            }
        }

        /// <summary>
        /// The culture is set here so that getString in the apply step resolves the chosen language
        /// on whichever thread raised this event.
        /// </summary>
        private void Completed(object sender, AsyncCompletedEventArgs e)
        {
            Thread.CurrentThread.CurrentCulture = new CultureInfo(lang);
            Thread.CurrentThread.CurrentUICulture = new CultureInfo(lang);

            if (!abortByUser)
            {
                setLabelProgress("");

                // A failed download leaves no file to check: the update ends there.
                if (e.Error != null)
                {
                    verificaT.Abort();
                    abortarUpdate();
                    return;
                }

                // Both branches below do the same thing. The watchdog is stopped before applying
                // so that it cannot abort during extraction.
                dlsAcabados++;
                Console.WriteLine("Acabei um download");
                if (dlsAcabados == 1)
                {
                    //interrompe thread que verifica a transferencia
                    verificaT.Abort();

                    aplicarUpdateZip();
                }
                else if(dlsAcabados == 2)
                {
                    //interrompe thread que verifica a transferencia
                    verificaT.Abort();

                    aplicarUpdateZip();
                }
            }
        }

        // thread-safe labelProgress
        private void setLabelProgress(string text)
        {
            // correr no contexto da thread que criou o control
            if (this.label2.InvokeRequired)
            {
                SetTextCallback d = new SetTextCallback(setLabelProgress);
                this.Invoke(d, new object[] { text });
            }
            else
            {
                this.label2.Text = text;
            }
        }
        
        /// <summary>
        /// Recursive copy that overwrites existing files. At every directory level, it skips any
        /// file whose name contains "Updater", "Ionic" or "Aux" (a case-sensitive match). A failure
        /// to copy one file is logged and the copy moves on. Failures on directories propagate to
        /// the caller.
        /// </summary>
        public static void CopyAll(DirectoryInfo source, DirectoryInfo target)
        {
            if (!Directory.Exists(target.FullName))
            {
                Directory.CreateDirectory(target.FullName);
            }

            // Copy each file into the new directory.
            foreach (FileInfo fi in source.GetFiles())
            {
                Console.WriteLine(fi.Name);
                if (!fi.Name.Contains("Updater") && !fi.Name.Contains("Ionic") && !fi.Name.Contains("Aux"))
                {
                    Console.WriteLine(@"Copying {0}\{1}", target.FullName, fi.Name);
                    try
                    {
                        fi.CopyTo(Path.Combine(target.ToString(), fi.Name), true);
                    }
                    catch (Exception e)
                    {
                        Files.escreveLog("Error copying file #1: " + e);
                    }
                }

            }
            // Copy each subdirectory using recursion.
            foreach (DirectoryInfo diSourceSubDir in source.GetDirectories())
            {
                // CreateSubdirectory also succeeds when the subdirectory already exists.
                DirectoryInfo nextTargetSubDir =
                    target.CreateSubdirectory(diSourceSubDir.Name);
                CopyAll(diSourceSubDir, nextTargetSubDir);
            }
        }

        /// <summary>
        /// applies the battery care zip update if the sizes are ok
        /// extracts zip
        /// </summary>
        private void aplicarUpdateZip()
        {
            // The downloaded length must equal the expected size exactly. For example, if field 2
            // is 204800 and the file is 204800 bytes, extraction proceeds; any other length
            // aborts. The steps run in order: kill running main-program processes, wait 2 s,
            // replace updatefiles with a fresh extraction, then run the setup or move the aux
            // executable out and copy everything else over the install folder.
            int sizeToCompare = this.sizeZip;
            
            Files.escreveLog("apply Update ZIP");
            Files.escreveLog("ZIP PATHs: " + ZIP_TMP +" # "+ Application.StartupPath + "\\BatteryCare.exe");
            FileInfo f = new FileInfo(ZIP_TMP);
            Console.WriteLine("sacado: " + f.Length);
            if (this.isMajor)
            {
                sizeToCompare = this.sizeZipInst;
            }
            Console.WriteLine("devia ser: " + sizeZip);
            if (f.Length == sizeToCompare)
            {
                Console.WriteLine("VOU EXTRAIR");
                try
                {
                    Console.WriteLine("agora ja posso aplicar changes");
                    Thread.Sleep(1000);
                    setLabelMensagem(getString("applyUpdate"));
                    //matar processos do BatteryCare
                    Process[] proc = Process.GetProcessesByName("BatteryCare");
                    foreach (var process in proc)
                        process.Kill();
                    Thread.Sleep(2000);
                    // Kept in a field so that the catch can dispose an archive left open by a
                    // failed step.
                    zipfile = new ZipFile(ZIP_TMP);
                    if (Directory.Exists(pathUserFolder + "\\updatefiles"))
                    {
                        Directory.Delete(pathUserFolder + "\\updatefiles", true);
                    }
                    zipfile.ExtractAll(pathUserFolder + "\\updatefiles");
                    Console.WriteLine("Extraido");

                    if (this.isMajor == true)
                    {
                        Process.Start(pathUserFolder + "\\updatefiles\\SetupBatteryCare.exe");
                        Files.escreveLog("BatteryCare Installer launched");
                    }
                    else
                    {
                        // Moved out before CopyAll, so the aux executable lands in the user folder
                        // that fecharJanela launches it from, not in the install folder.
                        File.Move(pathUserFolder + "\\updatefiles\\BatteryCareAux.exe", pathUserFolder + "\\BatteryCareAux.exe");

                        CopyAll(new DirectoryInfo(pathUserFolder + "\\updatefiles"), new DirectoryInfo(Application.StartupPath));
                        setLabelMensagem(getString("success"));
                        Files.escreveLog("BatteryCare successfuly updated");
                        Thread.Sleep(2000);
                        Console.WriteLine("START!!!!!!!!!!!!!!");
                        Process.Start(Application.StartupPath + "\\BatteryCare.exe");
                    }

                    // The archive object is disposed before the file it was read from is deleted.
                    zipfile.Dispose();
                    File.Delete(ZIP_TMP);
                    // Blocks until the UI thread has faded and closed the window.
                    setFechaJanela();


                }
                catch (Exception e)
                {
                    Files.escreveLog("Abort update: " + e);
                    // Releases the archive that the failed step left open.
                    if (zipfile != null)
                    {
                        zipfile.Dispose();
                    }
                    abortarUpdate();
                }
            }
            else
            {
                Files.escreveLog("Abort update - File size differ: downloaded: " + f.Length + " | should be: " + sizeZip);
                abortarUpdate();
            }
        }

        /// <summary>
        /// sloppy code :p but it works :)
        /// alpplies the battery care update if the sizes are ok
        /// </summary>
        private void aplicarUpdate()
        {
            Files.escreveLog("aplicar Update");
            Files.escreveLog("PATHs: " + BC_TMP +" # " + Application.StartupPath + "\\BatteryCare.exe");

            FileInfo f = new FileInfo(BC_TMP);
            Console.WriteLine("sacado: " + f.Length);
            Console.WriteLine("devia ser: " + sizeBC);
            if (f.Length == sizeBC)
            {
                try
                {
                    Console.WriteLine("agora ja posso aplicar changes");
                    Thread.Sleep(1000);
                    setLabelMensagem(getString("applyUpdate"));
                    //matar processos do BatteryCare
                    Process[] proc = Process.GetProcessesByName("BatteryCare");
                    foreach(var process in proc)
                        process.Kill();
                    Thread.Sleep(2000);
                    System.IO.File.Copy(BC_TMP, Application.StartupPath + "\\BatteryCare.exe", true);
                    System.IO.File.Delete(BC_TMP);

                    System.IO.File.Copy(CL_TMP, Application.StartupPath + "\\Changelog.txt", true);
                    System.IO.File.Delete(CL_TMP);

                    setLabelMensagem(getString("success"));
                    Files.escreveLog("BatteryCare actualizado com sucesso");
                    Thread.Sleep(2000);
                    Console.WriteLine("START!!!!!!!!!!!!!!");
                    Process.Start(Application.StartupPath + "\\BatteryCare.exe");
                    setFechaJanela();
                    
                }
                catch(Exception e)
                {
                    Files.escreveLog("Abortar update: " + e);
                    abortarUpdate();
                }
            }
            else
            {
                Files.escreveLog("Abortar update - Files diferem de tamanho: sacado: " + f.Length + "devia ser: " + sizeBC);
                abortarUpdate();
            }
        }

        /// <summary>
        /// Each cycle arms the stall flag and sleeps 45 s. The first silent window shows a
        /// connection warning, and any later silent window aborts. aux is never reset, so progress
        /// in between does not clear the warning. For example, no data by 45 s gives the warning,
        /// data at 90 s does nothing, and no data by 135 s aborts. The loop ends only through that
        /// abort or Thread.Abort.
        /// </summary>
        private void verificaTransferencia()
        {
            Console.WriteLine("!!!!!!!!!!!!Thread iniciada");
            int aux = 0;
            bool cycle = true;
            while (cycle)
            {
                transfParou = true;
                Thread.Sleep(45000);
                Console.WriteLine("CHECK");
                // desta vez a intervalos de 45 s
                if (transfParou == true && aux == 0)
                {
                    aux++;
                    Console.WriteLine("CONEC");
                    setLabelMensagem(getString("connectionProblems"));
                }
                else if (transfParou == true && aux == 1)
                {
                    Console.WriteLine("FODEUSE");
                    setLabelMensagem(getString("failTransfer"));
                    abortarUpdate();
                    cycle = false;
                }
            }
        }


        /// <summary>
        /// Can be called from the watchdog, the download thread or a callback. Setting abortByUser
        /// first makes late download events do nothing. It kills the main program, removes the
        /// extracted and temporary files, shows the failure message for 5 s, and relaunches the
        /// main executable, falling back to the beta-named one. It finishes by closing the window.
        /// </summary>
        private void abortarUpdate()
        {
            abortByUser = true;
            Console.WriteLine("MET ABORT UPDATE!!!");
            Files.escreveLog("Abort Update Method");
            //matar processos do BatteryCare
            Process[] proc = Process.GetProcessesByName("BatteryCare");
            foreach (var process in proc)
                process.Kill();

            if (Directory.Exists(pathUserFolder + "\\updatefiles"))
            {
                Directory.Delete(pathUserFolder + "\\updatefiles", true);
            }
            
            try
            {
                // File.Delete does nothing for a missing file, and these catches keep one failed
                // delete from stopping the rest of the abort.
                System.IO.File.Delete(BC_TMP);
            }
            catch (Exception e1)
            {
                Console.WriteLine("cant delete file");
            }
            try
            {
                System.IO.File.Delete(UP_TMP);
            }
            catch (Exception e2)
            {
                Console.WriteLine("cant delete file");
            }
            setLabelMensagem(getString("fail"));
            Thread.Sleep(5000);
            Console.WriteLine("ABORTAR START BC.EXE");
            Console.WriteLine(Application.StartupPath + "\\BatteryCare.exe");
            

            try
            {
                //lança o BatteryCare.exe
                Process.Start(Application.StartupPath + "\\BatteryCare.exe");
            }
            catch (Exception e)
            {
                Files.escreveLog("BatteryCare.exe not found");
                try
                {
                    Process.Start(Application.StartupPath + "\\BatteryCare - beta.exe");
                }
                catch (Exception e2)
                {
                    Files.escreveLog("BatteryCare - beta.exe not found");
                }
                
            }
            

            setFechaJanela();
        }

        /// <summary>
        /// Fades the opacity from 1.0 to 0.05 in 20 steps of 100 ms, about 2 s, blocking the thread
        /// it runs on. It then stops both workers and, for non-major updates, starts the aux
        /// executable with the install folder as its argument.
        /// </summary>
        private void fecharJanela()
        {
            //fade efect ------------
            for (double i = 100; i > 0; i = i - 5)
            {
                Opacity = i / 100;
                Thread.Sleep(100);
            }
            //----------------
            // kill threads
            try
            {
                transfereT.Abort();
                verificaT.Abort();
            }
            catch (Exception e)
            {
                Files.escreveLog("ERROR killing thread");
            }

            if (!this.isMajor)
            {
                //lança aux.exe
                try
                {
                    System.Diagnostics.Process.Start(pathUserFolder + "\\BatteryCareAux.exe", Application.StartupPath);
                    Files.escreveLog("Aux launched");
                }
                catch (Exception e)
                {
                    Console.WriteLine("ERRO AO LANÇAR Aux: " + e.Message);
                    Files.escreveLog("ERROR launching Aux: " + e.Message);
                }
            }
            

            Files.escreveLog("Updater shutdown");
            this.Close();
        }

        /// <summary>
        /// abortByUser is set before the threads are stopped, so that download callbacks arriving
        /// during shutdown are ignored.
        /// </summary>
        private void labelClose_Click(object sender, EventArgs e)
        {
            abortByUser = true;
            try
            {
                transfereT.Abort();
                verificaT.Abort();
            }
            catch (Exception ex) {
                Console.WriteLine("Erro ao matar thread");
            }
            this.Close();
            Dispose();
            Application.Exit();
        }

        private void labelClose_MouseEnter(object sender, EventArgs e)
        {
            labelClose.ForeColor = Color.Red;
        }

        private void labelClose_MouseLeave(object sender, EventArgs e)
        {
            labelClose.ForeColor = Color.RoyalBlue;
        }

        /// <summary>
        /// Releases designer components only on an explicit dispose, then lets Form release the
        /// window.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Designer layout. ApplyResources loads sizes, positions and texts from the form's
        /// resources, and the window has no border, so labelClose is its only close control.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(UpdaterInterface));
            this.labelMensagem = new System.Windows.Forms.Label();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.panel1 = new System.Windows.Forms.Panel();
            this.labelClose = new System.Windows.Forms.Label();
            this.progressBar1 = new System.Windows.Forms.ProgressBar();
            this.label1 = new System.Windows.Forms.Label();
            this.label2 = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.panel1.SuspendLayout();
            this.SuspendLayout();
            // 
            // labelMensagem
            // 
            resources.ApplyResources(this.labelMensagem, "labelMensagem");
            this.labelMensagem.ForeColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.labelMensagem.MaximumSize = new System.Drawing.Size(250, 20);
            this.labelMensagem.Name = "labelMensagem";
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = BatteryCareUpdater.Properties.Resources.bc_icon_v3_48;
            resources.ApplyResources(this.pictureBox1, "pictureBox1");
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.TabStop = false;
            // 
            // panel1
            // 
            this.panel1.BackColor = System.Drawing.SystemColors.Window;
            this.panel1.Controls.Add(this.labelClose);
            this.panel1.Controls.Add(this.progressBar1);
            this.panel1.Controls.Add(this.label1);
            this.panel1.Controls.Add(this.labelMensagem);
            this.panel1.Controls.Add(this.pictureBox1);
            this.panel1.Controls.Add(this.label2);
            resources.ApplyResources(this.panel1, "panel1");
            this.panel1.Name = "panel1";
            // 
            // labelClose
            // 
            this.labelClose.Cursor = System.Windows.Forms.Cursors.Hand;
            resources.ApplyResources(this.labelClose, "labelClose");
            this.labelClose.ForeColor = System.Drawing.SystemColors.ControlText;
            this.labelClose.Name = "labelClose";
            this.labelClose.MouseLeave += new System.EventHandler(this.labelClose_MouseLeave);
            this.labelClose.Click += new System.EventHandler(this.labelClose_Click);
            this.labelClose.MouseEnter += new System.EventHandler(this.labelClose_MouseEnter);
            // 
            // progressBar1
            // 
            resources.ApplyResources(this.progressBar1, "progressBar1");
            this.progressBar1.Name = "progressBar1";
            // 
            // label1
            // 
            resources.ApplyResources(this.label1, "label1");
            this.label1.ForeColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.label1.Name = "label1";
            // 
            // label2
            // 
            resources.ApplyResources(this.label2, "label2");
            this.label2.ForeColor = System.Drawing.Color.FromArgb(64, 64, 64);
            this.label2.MaximumSize = new System.Drawing.Size(250, 20);
            this.label2.Name = "label2";
            // 
            // UpdaterInterface
            // 
            resources.ApplyResources(this, "$this");
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.GradientActiveCaption;
            this.Controls.Add(this.panel1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.MaximizeBox = false;
            this.Name = "UpdaterInterface";
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.panel1.ResumeLayout(false);
            this.panel1.PerformLayout();
            this.ResumeLayout(false);
        }
    }
}
