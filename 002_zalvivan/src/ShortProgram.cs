/*
 * Runs the Windows Forms app as a single instance, returning early if another holds the named
 * mutex, and routes UI-thread exceptions to ReaderRecovery.WriteCrash.
 */
using System;

namespace ZalviVan
{
    internal static class Program
    {
        [STAThread]
        static void Main()
        {
            var createdNew = false;
            // The using block keeps the mutex held until Run returns.
            using (new System.Threading.Mutex(true, "Local\\ZalviVan.7Q5KD2M8PACE", out createdNew))
            {
                if (!createdNew)
                    return;

                // This must run before any window is created, or it throws.
                System.Windows.Forms.Application.SetUnhandledExceptionMode(
                    System.Windows.Forms.UnhandledExceptionMode.CatchException);
                System.Windows.Forms.Application.ThreadException += (_, error) =>
                    ReaderRecovery.WriteCrash(error.Exception);
                System.Windows.Forms.Application.Run(new FormApp());
            }
        }
    }
}
