/*
 * Exercises the Concert V3 side of the emulator end to end, and a few of its helpers on their own.
 * Each end-to-end test builds a bench with Concert V3 selected plus its own window settings. It
 * then sends till requests through Caisse.Envoyer or over a raw socket, and checks the bytes
 * returned, the TPE screen text and the history rows. Settings changed through banc.Sur between
 * two requests are checked on the next request. The remaining tests call Concert.Champ,
 * Concert.Acceptee, InfoTransaction.Conclure and Pilotage.Appliquer directly.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace EmulateurTPE.Tests {
    public class ConcertTests {
        /// <summary>
        /// The protocol is set before the test's own settings, so a test can still override
        /// anything.
        /// </summary>
        static Banc Concert3(Action<FenetrePrincipale> reglages) {
            return new Banc(f => { f.choixProtocole.SelectedIndex = (int)Protocole.ConcertV3; reglages(f); });
        }

        /// <summary>
        /// ASCII text from debut onward; the tests pass 2 to skip a two-byte length header.
        /// </summary>
        static string Texte(byte[] b, int debut = 0) { return Encoding.ASCII.GetString(b, debut, b.Length - debut); }

        /// <summary>
        /// The expected refusal in standard framing for the given amount string. annule marks a
        /// cancellation, and cd matches the code of the request, as the calls with "1" and "2"
        /// show.
        /// </summary>
        static byte[] Refus(string montant, bool annule, string cd = "0") {
            return Concert.LongueurStandard(Concert.Refus("01", montant, cd, "978", annule));
        }

        [Fact]
        public void PaiementAccepteRemboursementRefuseAnnulationAnnulee() {
            using (Banc banc = Concert3(f => {})) {
                byte[] paiement = Caisse.Envoyer(banc, Caisse.Demande("0"));
                string corps = Texte(paiement, 2);
                // Standard framing puts a big-endian length first that counts its own two bytes.
                // The 149-byte payment in the history is thus a 147-character body plus 2.
                Assert.Equal(corps.Length + 2, paiement[0] * 256 + paiement[1]);
                Assert.Equal("10", Concert.Champ(corps, "AE"));
                string autorisation = Concert.Champ(corps, "AC");
                Assert.Matches("^[0-9]{6}$", autorisation);
                Assert.Contains("No AUTO : " + autorisation, banc.Ecran);
                Assert.Contains("TICKET CLIENT", banc.Ecran);

                // Index 1 of the result list is Refusé and index 2 is Annulé; each change is
                // checked on the next request.
                banc.Sur(f => f.choixResultat.SelectedIndex = 1);
                Assert.Equal(Refus("00001000", false, "1"), Caisse.Envoyer(banc, Caisse.Demande("1")));
                banc.Sur(f => f.choixResultat.SelectedIndex = 2);
                Assert.Equal(Refus("00001000", true, "2"), Caisse.Envoyer(banc, Caisse.Demande("2")));

                List<string> lignes = banc.Historique;
                // Rows are compared as the bench renders them, with columns separated by " | ".
                // 10,00 € is the amount 00001000 in cents.
                Assert.Contains("Paiement | 10,00 € | Longueur avec en-tête | accepté | reçue en entier (149 o) | « Opération effectuée »", lignes[0]);
                Assert.Contains("Remboursement | 10,00 € | Longueur avec en-tête | refusé | reçue en entier", lignes[1]);
                Assert.EndsWith("« Opération non effectuée » (refusé)", lignes[1]);
                Assert.Contains("Annulation | 10,00 € | Longueur avec en-tête | annulé", lignes[2]);
                // Refused and cancelled rows are both Moccasin; only the accepted, delivered
                // payment is green.
                Assert.Equal(new[] { Color.PaleGreen, Color.Moccasin, Color.Moccasin },
                    banc.Lire(f => f.historique.Items.Cast<System.Windows.Forms.ListViewItem>().Select(l => l.BackColor).ToArray()));
            }
        }

        [Fact]
        public void ChoixManuelParLesBoutonsDuTpe() {
            // Manual mode with Refusé as the automatic result, so an accepted answer can only come
            // from the button.
            using (Banc banc = Concert3(f => { f.caseManuel.Checked = true; f.choixResultat.SelectedIndex = 1; })) {
                using (Socket s = banc.Connecter()) {
                    // Sent with the body-only length header, which the server also accepts.
                    s.Send(Concert.LongueurNepting(Caisse.Demande("0")));
                    banc.Attendre(f => f.ecran.Text.Contains("PRESENTER CARTE"));
                    // Leaves time for an automatic reading to happen; in manual mode nothing may
                    // be recorded yet.
                    Thread.Sleep(300);
                    Assert.Empty(banc.Historique);
                    banc.Sur(f => f.boutonAccepter.PerformClick());
                    Assert.Equal("10", Concert.Champ(Texte(Banc.LireTout(s), 2), "AE"));
                }
            }
        }

        [Theory]
        [InlineData((int)FormatReponse.NeptingCourt)]
        [InlineData((int)FormatReponse.Standard)]
        [InlineData((int)FormatReponse.IngenicoSansLongueur)]
        public void FormatsEnUnPaquet(int numero) {
            FormatReponse format = (FormatReponse)numero;
            using (Banc banc = Concert3(f => { f.choixFormat.SelectedIndex = (int)format; f.choixResultat.SelectedIndex = 1; })) {
                string corps = Concert.Refus("01", "00001000", "0", "978", false);
                byte[] attendu = format == FormatReponse.NeptingCourt ? Concert.LongueurNepting(corps)
                    : format == FormatReponse.Standard ? Concert.LongueurStandard(corps) : Encoding.ASCII.GetBytes(corps);
                Assert.Equal(attendu, Caisse.Envoyer(banc, Caisse.Demande("0")));
            }
        }

        [Theory]
        [InlineData((int)FormatReponse.NeptingLongDecoupe, 250)]
        [InlineData((int)FormatReponse.NeptingLongLent, 4500)]
        public void ReponseLongueLongueurPuisPaquets(int format, int pauseMs) {
            using (Banc banc = Concert3(f => f.choixFormat.SelectedIndex = format)) {
                using (Socket s = banc.Connecter()) {
                    s.Send(Concert.LongueurNepting(Caisse.Demande("0")));
                    byte[] entete = new byte[64];
                    // Only the two header bytes come first: 5 × 256 + 4 = 1284, the body length.
                    Assert.Equal(2, s.Receive(entete));
                    Assert.Equal(new byte[] { 0x05, 0x04 }, entete.Take(2).ToArray());
                    Stopwatch chrono = Stopwatch.StartNew();
                    // Blocks until the body starts arriving, which must be at least pauseMs after
                    // the header.
                    s.Poll(-1, SelectMode.SelectRead);
                    Assert.True(chrono.ElapsedMilliseconds >= pauseMs);
                    byte[] corps = Banc.LireTout(s);
                    Assert.Equal(1284, corps.Length);
                    Assert.Equal("10", Concert.Champ(Texte(corps), "AE"));
                }
            }
        }

        [Fact]
        public void CoupureRienEnvoyeEcartDansHistorique() {
            // With Coupure the server sends nothing although the result is accepted, so the till
            // and the TPE disagree and the history shows ÉCART.
            using (Banc banc = Concert3(f => f.choixFormat.SelectedIndex = (int)FormatReponse.Coupure)) {
                Assert.Empty(Caisse.Envoyer(banc, Caisse.Demande("0")));
                Assert.Contains("accepté | aucune (coupure) | « Non effectuée » — ÉCART", Assert.Single(banc.Historique));
            }
        }

        [Fact]
        public void AcquittementEnqAckBlocsEotPuisCaisseMuette() {
            using (Banc banc = Concert3(f => f.choixFormat.SelectedIndex = (int)FormatReponse.AvecAcquittement)) {
                using (Socket s = banc.Connecter()) {
                    s.Send(Concert.LongueurNepting(Caisse.Demande("0")));
                    // The server opens with the single byte 0x05 and waits for 0x06 before sending
                    // blocks.
                    byte[] un = new byte[1];
                    s.Receive(un);
                    Assert.Equal(0x05, un[0]);
                    s.Send(new byte[] { 0x06 });
                    List<int> tailles = new List<int>();
                    StringBuilder message = new StringBuilder();
                    byte fin = 0;
                    while (fin != 0x03) {
                        List<byte> bloc = new List<byte>();
                        // Reads byte by byte until the byte before last is an end marker: 0x17 for
                        // a block with more to follow, 0x03 for the last one. The final byte read
                        // is the check byte.
                        while (bloc.Count < 2 || (bloc[bloc.Count - 2] != 0x03 && bloc[bloc.Count - 2] != 0x17)) {
                            s.Receive(un);
                            bloc.Add(un[0]);
                        }
                        Assert.Equal(0x02, bloc[0]);
                        fin = bloc[bloc.Count - 2];
                        byte lrc = 0;
                        // The check byte is the XOR of every byte after the opening 0x02, up to
                        // and including the end marker.
                        for (int k = 1; k < bloc.Count - 1; k++) lrc ^= bloc[k];
                        Assert.Equal(lrc, bloc[bloc.Count - 1]);
                        // The start byte, end marker and check byte are not counted. 512 + 512 +
                        // 260 = 1284, the padded body.
                        tailles.Add(bloc.Count - 3);
                        message.Append(Encoding.ASCII.GetString(bloc.ToArray(), 1, bloc.Count - 3));
                        s.Send(new byte[] { 0x06 });
                    }
                    Assert.Equal(new[] { 512, 512, 260 }, tailles);
                    Assert.Equal("10", Concert.Champ(message.ToString(), "AE"));
                    // After the last acknowledged block comes a single 0x04, and then the
                    // connection closes.
                    Assert.Equal(new byte[] { 0x04 }, Banc.LireTout(s));
                }
                // Caisse.Envoyer never acknowledges. Each attempt is 0x05 then 0x04, three
                // attempts in all, and the history records the response as never transmitted.
                Assert.Equal(new byte[] { 5, 4, 5, 4, 5, 4 }, Caisse.Envoyer(banc, Caisse.Demande("0")));
                List<string> lignes = banc.Historique;
                Assert.Contains("reçue avec acquittement (1284 o, 3 bloc(s), ENQ essai 1) | « Opération effectuée »", lignes[0]);
                Assert.Contains("réponse jamais transmise (TPE coupe) | « Non effectuée » — ÉCART", lignes[1]);
            }
        }

        [Fact]
        public void PilotageParLesCentimesPuisReglagesDeLaFenetre() {
            using (Banc banc = Concert3(f => f.casePilote.Checked = true)) {
                // 7625 cents ends in 25, which the pilot maps to no length header and a refusal;
                // the amount is repeated in the refusal.
                Assert.Equal(Encoding.ASCII.GetBytes(Concert.Refus("01", "00007625", "0", "978", false)),
                    Caisse.Envoyer(banc, Caisse.Demande("0", "00007625")));
                Assert.Contains("centimes 25 : format « Sans longueur », refusé", banc.Ecran);
                banc.Sur(f => f.casePilote.Checked = false);
                byte[] reponse = Caisse.Envoyer(banc, Caisse.Demande("0", "00007625"));
                // With pilotage off, the same amount follows the window's settings: standard
                // framing and acceptance.
                Assert.Equal(reponse.Length, reponse[0] * 256 + reponse[1]);
                Assert.Equal("10", Concert.Champ(Texte(reponse, 2), "AE"));
            }
        }

        [Fact]
        public void DemandesSansLongueurAvecLongueurDesDeuxSortesEtConnexionMuette() {
            using (Banc banc = Concert3(f => {})) {
                string demande = Caisse.Demande("I");
                // The identification answer comes back in the same framing as the request: none
                // for none, standard for standard.
                string reponse = "CZ0040320CJ012334753521335AE00210CA00201CD001I";
                using (Socket s = banc.Connecter()) {
                    s.Send(Encoding.ASCII.GetBytes(demande));
                    Assert.Equal(reponse, Texte(Banc.LireTout(s)));
                }
                Assert.Equal(Concert.LongueurStandard(reponse), Caisse.Envoyer(banc, demande));
                using (Socket s = banc.Connecter()) {
                    s.Send(Concert.LongueurStandard(demande));
                    Assert.Equal(Concert.LongueurStandard(reponse), Banc.LireTout(s));
                }
                // A connection closed without a request is only noted in the journal and adds no
                // history row, so the count stays at 3.
                banc.Connecter().Close();
                banc.Attendre(f => f.journal.Text.Contains("sans demande (test de port ?)"));
                Assert.Equal(3, banc.Historique.Count);
            }
        }

        [Fact]
        public void ArreterPendantLaCarteAnnulePuisRedemarrer() {
            // A 60 s card delay keeps the automatic reading from firing before Arrêter is clicked.
            using (Banc banc = Concert3(f => f.nombreDelai.Value = 60)) {
                using (Socket s = banc.Connecter()) {
                    s.Send(Concert.LongueurNepting(Caisse.Demande("0")));
                    banc.Attendre(f => f.ecran.Text.Contains("PRESENTER CARTE"));
                    banc.Sur(f => f.boutonArreter.PerformClick());
                    // Stopping during the card prompt still answers the waiting till, with a
                    // cancellation.
                    Assert.Equal(Refus("00001000", true), Banc.LireTout(s));
                }
                Assert.Contains("Paiement | 10,00 € | Longueur avec en-tête | annulé", Assert.Single(banc.Historique));
                // After Démarrer a new request is answered normally, so the stop does not carry
                // over.
                banc.Sur(f => f.boutonDemarrer.PerformClick());
                Assert.Equal("10", Concert.Champ(Texte(Caisse.Envoyer(banc, Caisse.Demande("I")), 2), "AE"));
            }
        }

        [Fact]
        public void ChampTagAbsentLongueurFausseValeurTropLongue() {
            // Fields are a tag, a three-digit length and the value: CA, 002, "01", then CD, 001,
            // "I".
            Assert.Equal("I", Concert.Champ("CA00201CD001I", "CD"));
            Assert.Null(Concert.Champ("CA00201CD001I", "CB"));
            // A length that is not all digits, or one running past the end (5 asked, 1 left),
            // gives null like a missing tag.
            Assert.Null(Concert.Champ("CA0x201CD001I", "CD"));
            Assert.Null(Concert.Champ("CA00201CD005I", "CD"));
        }

        [Fact]
        public void ReponseLongueRemplieA1284EtLesDeuxLongueurs() {
            string courte = Concert.Acceptee("01", 1000, "0", "978", CarteSimulee.Toutes[0], "123456", false);
            string longue = Concert.Acceptee("01", 1000, "0", "978", CarteSimulee.Toutes[0], "123456", true);
            Assert.Equal(1284, longue.Length);
            // The long form starts with the whole short form followed by ZX200, for 1284
            // characters in all.
            Assert.StartsWith(courte + "ZX200", longue);
            // The body-only header gives 5 × 256 + 4 = 1284. The standard header also counts
            // itself, 5 × 256 + 6 = 1286, which matches the 1286 bytes it produces.
            Assert.Equal(new byte[] { 5, 4 }, Concert.LongueurNepting(longue).Take(2).ToArray());
            Assert.Equal(new byte[] { 5, 6 }, Concert.LongueurStandard(longue).Take(2).ToArray());
            Assert.Equal(1286, Concert.LongueurStandard(longue).Length);
        }

        [Fact]
        public void ConclureSelonDecisionReceptionEtCoupure() {
            InfoTransaction t = new InfoTransaction();
            // The arguments are the decision and two flags. Only acceptance with the first flag
            // true and the second false gives Ok.
            t.Conclure(Decision.Accepter, true, false);
            Assert.Equal(InfoTransaction.Etat.Ok, t.Bilan);
            Assert.Equal("« Opération effectuée »", t.Attendu);
            // No decision counts as a cancellation, and the optional note is appended to the
            // message expected on the till.
            t.Conclure(Decision.Aucun, true, false, "(note)");
            Assert.Equal(InfoTransaction.Etat.Refus, t.Bilan);
            Assert.Equal("« Opération non effectuée » (annulé) (note)", t.Attendu);
            t.Conclure(Decision.Accepter, true, true);
            Assert.Equal(InfoTransaction.Etat.Ecart, t.Bilan);
            t.Conclure(Decision.Accepter, false, false);
            Assert.Equal(InfoTransaction.Etat.Ecart, t.Bilan);
            // A refusal stays Refus whatever the flags. With the second flag set, the message says
            // the TPE gave no answer.
            t.Conclure(Decision.Refuser, true, true);
            Assert.Equal(InfoTransaction.Etat.Refus, t.Bilan);
            Assert.Equal("« Opération non effectuée » (pas de réponse du TPE)", t.Attendu);
            t.Conclure(Decision.Refuser, false, false);
            Assert.Equal("« Opération non effectuée »", t.Attendu);
        }

        [Fact]
        public void PilotageConcertAutreProtocoleNegatifEtArret() {
            Reglages r = new Reglages { Protocole = Protocole.ConcertV3, PiloteCentimes = true, Manuel = true,
                Format = FormatReponse.Standard, ResultatAuto = Decision.Accepter };
            string explication;
            // 7625 ends in 25, so the returned copy switches to no length header, refusal and
            // automatic mode, while r itself keeps Manuel.
            Reglages c = Pilotage.Appliquer(r, 7625, out explication);
            Assert.Equal(FormatReponse.IngenicoSansLongueur, c.Format);
            Assert.Equal(Decision.Refuser, c.ResultatAuto);
            Assert.False(c.Manuel);
            Assert.True(r.Manuel);
            Assert.Equal("centimes 25 : format « Sans longueur », refusé", explication);
            // Only the last two digits count: 1236 gives 36, a cut with a cancellation, and 90
            // keeps the window's settings.
            Assert.Equal(FormatReponse.Coupure, Pilotage.Appliquer(r, 1236, out explication).Format);
            Assert.Equal("centimes 36 : format « Coupure », annulé", explication);
            Pilotage.Appliquer(r, 1290, out explication);
            Assert.Equal("centimes 90 : réglages de la fenêtre", explication);

            r.Protocole = Protocole.NeptingNsp;
            // For Nepting the same digits have other effects: 16 turns on the NSP cut and keeps
            // the standard format, and 15 means plain acceptance.
            c = Pilotage.Appliquer(r, 1216, out explication);
            Assert.True(c.NspCoupure);
            Assert.Equal(FormatReponse.Standard, c.Format);
            Assert.Equal("centimes 16 : coupure, accepté", explication);
            Assert.Equal(FormatReponse.Standard, Pilotage.Appliquer(r, 1215, out explication).Format);
            Assert.Equal("centimes 15 : accepté", explication);

            // A negative amount, or pilotage turned off, returns the very same settings object and
            // no explanation.
            Assert.Same(r, Pilotage.Appliquer(r, -1225, out explication));
            Assert.Null(explication);
            r.PiloteCentimes = false;
            Assert.Same(r, Pilotage.Appliquer(r, 7625, out explication));
            Assert.Null(explication);
        }
    }
}
