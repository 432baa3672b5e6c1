using System.Diagnostics;
using System.Threading.Tasks;
using Xunit;

namespace ZalviVan.Tests
{
    // A program the tests start is read with a deadline: one that does not end (or does not answer) in time is stopped and
    // the test fails, instead of the run waiting for ever.
    static class Processes
    {
        // Waits for the end; returns what it wrote on standard error (when redirected) and then on standard output.
        internal static string Output(Process process, int milliseconds = 60000)
        {
            var error = process.StartInfo.RedirectStandardError ? process.StandardError.ReadToEndAsync() : Task.FromResult("");
            var output = process.StandardOutput.ReadToEndAsync();
            bool ended = process.WaitForExit(milliseconds) && Task.WaitAll(new Task[] { error, output }, 30000);
            if (!ended) try { process.Kill(); } catch { }
            Assert.True(ended, "délai dépassé : " + process.StartInfo.Arguments);
            return error.Result + output.Result;
        }

        // The first line a server writes (its "ready"), or null if it ends or keeps silent.
        internal static string FirstLine(Process process, int milliseconds = 60000)
        {
            var line = process.StandardOutput.ReadLineAsync();
            if (line.Wait(milliseconds)) return line.Result;
            try { process.Kill(); } catch { }
            return null;
        }
    }
}
