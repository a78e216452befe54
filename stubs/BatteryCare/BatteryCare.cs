// STAND-IN for the main program that the updater (BatteryCareUpdater) waits for, and, as
// copies under their names, for the programs it starts: BatteryCareAux.exe and
// SetupBatteryCare.exe. Each start appends "<file name> <arguments>" to the file named by
// BATTERYCARE_STUB_LOG (default: started.log beside the program). As BatteryCare.exe it makes the
// user folder that the main program owns (<ApplicationData>/BatteryCare) and runs until it is
// killed; the other names end at once.
using System;
using System.IO;
using System.Reflection;
using System.Threading;

namespace BatteryCare
{
    static class Program
    {
        static void Main(string[] args)
        {
            string location = Assembly.GetExecutingAssembly().Location;
            string log = Environment.GetEnvironmentVariable("BATTERYCARE_STUB_LOG");
            if (string.IsNullOrEmpty(log))
            {
                log = Path.Combine(Path.GetDirectoryName(location), "started.log");
            }
            string name = Path.GetFileName(location);
            File.AppendAllText(log, name + " " + string.Join(" ", args) + Environment.NewLine);

            if (name.Equals("BatteryCare.exe", StringComparison.OrdinalIgnoreCase))
            {
                Directory.CreateDirectory(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BatteryCare"));
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
