using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace EmulateurTPE.Tests {
    /// <summary>
    /// The real window on its own UI thread, with its server started on a free port, as a
    /// person would start it: controls set, then Démarrer pressed.
    /// </summary>
    sealed class Banc : IDisposable {
        public FenetrePrincipale Fenetre;
        public readonly int Port;
        readonly Thread fil;

        public Banc(Action<FenetrePrincipale> reglages) {
            ManualResetEvent pret = new ManualResetEvent(false);
            fil = new Thread(() => {
                Fenetre = new FenetrePrincipale();
                Fenetre.Shown += (s, e) => pret.Set();
                Application.Run(Fenetre);
            });
            fil.SetApartmentState(ApartmentState.STA);
            fil.IsBackground = true;
            fil.Start();
            Assert.True(pret.WaitOne(20000), "la fenêtre ne s'ouvre pas");
            TcpListener essai = new TcpListener(IPAddress.Loopback, 0);
            essai.Start();
            Port = ((IPEndPoint)essai.LocalEndpoint).Port;
            essai.Stop();
            Sur(f => {
                f.nombrePort.Value = Port;
                f.nombreDelai.Value = 0;
                reglages(f);
                f.boutonDemarrer.PerformClick();
            });
        }

        public void Sur(Action<FenetrePrincipale> action) { Fenetre.Invoke(action, Fenetre); }

        public T Lire<T>(Func<FenetrePrincipale, T> lecture) { return (T)Fenetre.Invoke(lecture, Fenetre); }

        public string Journal { get { return Lire(f => f.journal.Text); } }
        public string Ecran { get { return Lire(f => f.ecran.Text); } }

        /// <summary>The history's rows, their cells joined by « | ».</summary>
        public List<string> Historique {
            get {
                return Lire(f => f.historique.Items.Cast<ListViewItem>().Select(l =>
                    string.Join(" | ", l.SubItems.Cast<ListViewItem.ListViewSubItem>().Select(c => c.Text))).ToList());
            }
        }

        /// <summary>Waits for the condition, checked on the window's thread.</summary>
        public void Attendre(Func<FenetrePrincipale, bool> condition, int ms = 15000) {
            DateTime fin = DateTime.Now.AddMilliseconds(ms);
            while (!Lire(condition)) {
                Assert.True(DateTime.Now < fin, "délai dépassé ; journal :\n" + Journal);
                Thread.Sleep(50);
            }
        }

        public Socket Connecter() {
            Socket s = new Socket(AddressFamily.InterNetwork, SocketType.Stream, ProtocolType.Tcp);
            s.Connect(IPAddress.Loopback, Port);
            s.ReceiveTimeout = 20000;
            return s;
        }

        /// <summary>Reads until the emulator closes the connection.</summary>
        public static byte[] LireTout(Socket s) {
            MemoryStream m = new MemoryStream();
            byte[] buf = new byte[4096];
            int n;
            while ((n = s.Receive(buf)) > 0) m.Write(buf, 0, n);
            return m.ToArray();
        }

        public void Dispose() {
            try { Sur(f => f.Close()); } catch (InvalidOperationException) {}
            fil.Join(10000);
        }
    }

    /// <summary>A till's Concert V3 request, as the tests build it.</summary>
    static class Caisse {
        public static string Demande(string cd, string montant = "00001000") {
            return "CZ0040320CJ012334753521335" + Concert.Tlv("CA", "01") + Concert.Tlv("CB", montant)
                + Concert.Tlv("CD", cd) + Concert.Tlv("CE", "978");
        }

        /// <summary>Sends a request with its 2-byte length and reads the whole reply.</summary>
        public static byte[] Envoyer(Banc banc, string demande) {
            using (Socket s = banc.Connecter()) {
                s.Send(Concert.LongueurNepting(demande));
                return Banc.LireTout(s);
            }
        }
    }
}
