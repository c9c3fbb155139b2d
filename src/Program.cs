/*
 * Starts the emulator window after sending unhandled exceptions from the UI thread and from other
 * threads to Erreur. Erreur appends each exception to EmulateurTPE.log in the Dossiers.Donnees
 * folder, and shows a warning box as well for UI-thread exceptions.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace EmulateurTPE {
    static class Program {
        [STAThread]
        static void Main() {
            // CatchException turns UI-thread exceptions into ThreadException events instead of
            // ending the program, so the window keeps running; it has to be set before any window
            // is created.
            Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
            Application.ThreadException += (s, e) => Erreur(e.Exception, true);
            AppDomain.CurrentDomain.UnhandledException +=
                (s, e) => Erreur(e.ExceptionObject as Exception, false);
            try { SetProcessDPIAware(); } catch {}
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new FenetrePrincipale());
        }

        static void Erreur(Exception e, bool afficher) {
            string detail = e == null ? "erreur inconnue" : e.ToString();
            // Writing the log and showing the box each swallow their own exceptions, so reporting
            // an error cannot throw again inside the handler.
            try {
                File.AppendAllText(Path.Combine(Dossiers.Donnees, "EmulateurTPE.log"),
                    DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss") + "  ERREUR INATTENDUE : " + detail
                    + Environment.NewLine);
            } catch {}
            if (afficher) {
                try { MessageBox.Show("Erreur inattendue (l'émulateur continue) :\n\n"
                        + (e == null ? "" : e.Message) + "\n\nDétail dans EmulateurTPE.log.",
                        "Émulateur TPE", MessageBoxButtons.OK, MessageBoxIcon.Warning); } catch {}
            }
        }

        [DllImport("user32.dll")] static extern bool SetProcessDPIAware();
    }
}
