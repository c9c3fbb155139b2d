/*
 * Checks the window from the server's side. One test has a Concert V3 identification answered,
 * logged, shown and recorded. The other calls AttendreDecision, Ecran and Interrompre directly on
 * the bench's window.
 */
using System.Diagnostics;
using System.Threading;
using Xunit;

namespace EmulateurTPE.Tests {
    public class FenetreTests {
        [Fact]
        public void IdentificationConcertRepondueEtAffichee() {
            using (Banc banc = new Banc(f => f.choixProtocole.SelectedIndex = (int)Protocole.ConcertV3)) {
                byte[] reponse = Caisse.Envoyer(banc, Caisse.Demande("I"));

                string attendu = "CZ0040320CJ012334753521335AE00210CA00201CD001I";
                Assert.Equal(Concert.LongueurStandard(attendu), reponse);
                Assert.Contains("identification OK", banc.Journal);
                Assert.Contains("Caisse connectée", banc.Ecran);
                string ligne = Assert.Single(banc.Historique);
                Assert.Contains("Concert V3 | Test de connexion |  | Longueur avec en-tête | OK", ligne);
            }
        }

        [Fact]
        public void DecisionGardeeArriveeEnAvanceOublieeInterrompue() {
            using (Banc banc = new Banc(f => {})) {
                FenetrePrincipale fenetre = banc.Fenetre;
                // With no click, the 100 ms wait times out with Aucun.
                Assert.Equal(Decision.Aucun, fenetre.AttendreDecision(100));
                // A click between two polls is kept for the next one.
                banc.Sur(f => f.boutonRefuser.PerformClick());
                Assert.Equal(Decision.Refuser, fenetre.AttendreDecision(100));
                // A click before the card is asked for belongs to no transaction.
                banc.Sur(f => f.boutonAccepter.PerformClick());
                // Moving to the card prompt discards the earlier Accepter, so the next wait finds
                // nothing.
                fenetre.Ecran(EtatEcran.Carte, new InfoTransaction());
                Assert.Equal(Decision.Aucun, fenetre.AttendreDecision(100));
                Stopwatch chrono = Stopwatch.StartNew();
                // Interrompre from another thread after 200 ms must end the 20 s wait early, well
                // under 5 s.
                new Thread(() => { Thread.Sleep(200); fenetre.Interrompre(); }).Start();
                Assert.Equal(Decision.Aucun, fenetre.AttendreDecision(20000));
                Assert.True(chrono.ElapsedMilliseconds < 5000);
            }
        }
    }
}
