// Stand-in for ZalviVan.App.exe in the launcher's tests (small and quick to start): a release file the update feed stand-in can
// serve and the launcher can start. Started, it appends its own path to LocalAppData/stand-in-app-started.txt.
using System;
using System.IO;
using System.Reflection;

namespace Stubs
{
    public static class StandInApp
    {
        public static void Main()
        {
            var data = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); Directory.CreateDirectory(data);
            File.AppendAllText(Path.Combine(data, "stand-in-app-started.txt"), Assembly.GetEntryAssembly().Location + "\n");
        }
    }
}
