/*
 * Tests the Nepting NSP server against a scripted till. CaisseNsp keeps one socket and a byte
 * buffer, since the emulator's ACK and its next frame may arrive in a single receive. It sends
 * frames built by Nsp.Trame, reads frames back, checks their header and CRC, and acknowledges them
 * unless told not to. Demander and Reponse script the usual exchange: request, ACK, PosStatus,
 * card prompt, optional authorisation display, final PosResponse, then the till's own PosStatus.
 * The last two tests check framing and payload encoding alone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using Xunit;

namespace EmulateurTPE.Tests {
    /// <summary>A till speaking NSP: frames with direction 2, each frame of the emulator acknowledged.</summary>
    sealed class CaisseNsp : IDisposable {
        readonly Socket s;
        /// <summary>
        /// Bytes received but not yet consumed. Remplir appends to it, while EnvoyerBrut and Lire
        /// take from the front.
        /// </summary>
        readonly List<byte> tampon = new List<byte>();

        public CaisseNsp(Banc banc) { s = banc.Connecter(); }

        /// <summary>Sends a frame and returns the emulator's ACK or NAK.</summary>
        public byte Envoyer(params string[] cleValeur) {
            // The payload is built from alternating keys and values and framed in the till's
            // direction.
            return EnvoyerBrut(Nsp.Trame(Nsp.Charge(cleValeur), Nsp.SensCaisse));
        }

        public byte EnvoyerBrut(byte[] trame) {
            s.Send(trame);
            // The first byte back is the emulator's verdict on the frame; anything after it stays
            // buffered for Lire.
            Remplir(1);
            byte b = tampon[0];
            tampon.RemoveAt(0);
            return b;
        }

        void Remplir(int n) {
            byte[] buf = new byte[8192];
            while (tampon.Count < n) {
                int k = s.Receive(buf);
                // A zero-byte receive means the emulator closed the socket; without this check the
                // loop would never end.
                Assert.True(k > 0, "connexion fermée par l'émulateur");
                tampon.AddRange(buf.Take(k));
            }
        }

        /// <summary>Reads the next frame, checks its framing and returns its fields.</summary>
        public List<KeyValuePair<string, string>> Lire(bool acquitter = true) {
            // Ten header bytes are enough to read the payload length, big-endian at offsets 4 and
            // 5. The full frame is that length plus 13: 10 header bytes, ETX and a two-byte CRC.
            Remplir(10);
            int longueur = (tampon[4] << 8) | tampon[5];
            Remplir(13 + longueur);
            byte[] trame = tampon.Take(13 + longueur).ToArray();
            tampon.RemoveRange(0, 13 + longueur);
            Assert.Equal(new byte[] { Nsp.STX, Nsp.SensTpe }, trame.Take(2).ToArray());
            // Rebuilding the frame from its payload and comparing every byte checks the length,
            // ETX and CRC at once.
            Assert.Equal(Nsp.Trame(Nsp.Latin1.GetString(trame, 10, longueur), Nsp.SensTpe), trame);
            // Withholding the ACK lets a test watch the emulator resend an unacknowledged frame.
            if (acquitter) s.Send(new[] { Nsp.ACK });
            return Nsp.Champs(Nsp.Latin1.GetString(trame, 10, longueur));
        }

        /// <summary>Reads the next frame and checks its name and type, then returns it.</summary>
        public List<KeyValuePair<string, string>> Lire(string nom, string type, bool acquitter = true) {
            List<KeyValuePair<string, string>> champs = Lire(acquitter);
            Assert.Equal(nom + "/" + type, Nsp.Valeur(champs, "MESSAGE_NAME") + "/" + Nsp.Valeur(champs, "MESSAGE_TYPE"));
            return champs;
        }

        /// <summary>
        /// True only if nothing is buffered and nothing becomes readable within ms; Poll takes
        /// microseconds.
        /// </summary>
        public bool Silence(int ms) { return tampon.Count == 0 && !s.Poll(ms * 1000, SelectMode.SelectRead); }

        public void Dispose() { s.Close(); }
    }

    public class NeptingTests {
        static Banc Nepting(Action<FenetrePrincipale> reglages) {
            return new Banc(f => { f.choixProtocole.SelectedIndex = (int)Protocole.NeptingNsp; reglages(f); });
        }

        static string V(List<KeyValuePair<string, string>> champs, string cle) { return Nsp.Valeur(champs, cle); }

        /// <summary>Runs a transaction request up to its card prompt (none for Advice_Debit).</summary>
        static void Demander(CaisseNsp caisse, string type, string id, string montant = "1000") {
            // The amount 1000 is shown as 10,00 EUR on the prompt.
            Assert.Equal(Nsp.ACK, caisse.Envoyer("MESSAGE_NAME", "PosRequest", "MESSAGE_TYPE", type, "MESSAGE_ID", id, "AMOUNT", montant));
            Assert.Equal("1", V(caisse.Lire("PosStatus", type), "GLOBAL_STATUS"));
            // Advice_Debit has no card prompt, so only PosStatus comes before its response.
            if (type != "Advice_Debit")
                Assert.Equal("10,00 EUR\nPRESENTER CARTE", V(caisse.Lire("EftRequest", "PosDisplay"), "TEXT"));
        }

        /// <summary>Reads the final response, the authorisation display first when accepted.</summary>
        static List<KeyValuePair<string, string>> Reponse(CaisseNsp caisse, string type, bool accepte) {
            // An acceptance is preceded by a PosDisplay showing the authorisation. The till then
            // closes the exchange with PosStatus, which must be ACKed.
            if (accepte && type != "Advice_Debit") caisse.Lire("EftRequest", "PosDisplay");
            List<KeyValuePair<string, string>> r = caisse.Lire("PosResponse", type);
            Assert.Equal(Nsp.ACK, caisse.Envoyer("MESSAGE_NAME", "PosStatus"));
            return r;
        }

        [Fact]
        public void PosPingDonnePosStatus() {
            using (Banc banc = Nepting(f => {}))
            using (CaisseNsp caisse = new CaisseNsp(banc)) {
                Assert.Equal(Nsp.ACK, caisse.Envoyer("MESSAGE_NAME", "PosPing"));
                List<KeyValuePair<string, string>> r = caisse.Lire();
                Assert.Equal("PosStatus", V(r, "MESSAGE_NAME"));
                Assert.Equal("1", V(r, "GLOBAL_STATUS"));
            }
        }

        [Fact]
        public void LoginBonCodeAccepteMauvaisCodeRefuse() {
            using (Banc banc = Nepting(f => f.texteCode.Text = "1234"))
            using (CaisseNsp caisse = new CaisseNsp(banc)) {
                // Spaces around the configured code 1234 do not cause a refusal, while 9999 does.
                foreach (string code in new[] { " 1234 ", "9999" }) {
                    Assert.Equal(Nsp.ACK, caisse.Envoyer("MESSAGE_NAME", "PosRequest", "MESSAGE_TYPE", "Login", "MESSAGE_ID", "3", "MERCHANT_CODE", code));
                    Assert.Equal("1", V(caisse.Lire("PosStatus", "Login"), "GLOBAL_STATUS"));
                    Assert.Equal("LOGIN EN COURS.", V(caisse.Lire("EftRequest", "PosDisplay"), "TEXT"));
                    // The till acknowledges the display before the final Login response arrives.
                    Assert.Equal(Nsp.ACK, caisse.Envoyer("MESSAGE_NAME", "EftResponse", "MESSAGE_TYPE", "PosDisplay"));
                    List<KeyValuePair<string, string>> r = caisse.Lire("PosResponse", "Login");
                    Assert.Equal("3", V(r, "MESSAGE_ID"));
                    Assert.Equal(code == "9999" ? "2" : "1", V(r, "GLOBAL_STATUS"));
                    // A successful login carries a nine-digit TOKEN; a refused one has none.
                    if (code != "9999") Assert.Matches("^[0-9]{9}$", V(r, "TOKEN"));
                    else Assert.Null(V(r, "TOKEN"));
                    Assert.Equal(Nsp.ACK, caisse.Envoyer("MESSAGE_NAME", "PosStatus"));
                }
                // History rows are added on another thread, so the test waits for both.
                banc.Attendre(f => f.historique.Items.Count == 2);
                List<string> lignes = banc.Historique;
                Assert.Contains("Login |  | code «  1234  » | accepté | acquittée, PosStatus reçu | caisse connectée au TPE", lignes[0]);
                Assert.Contains("refusé (code attendu « 1234 »)", lignes[1]);
            }
        }

        [Fact]
        public void DebitAccepteAdviceReprendLeNumeroReversalRefuse() {
            using (Banc banc = Nepting(f => {}))
            using (CaisseNsp caisse = new CaisseNsp(banc)) {
                Demander(caisse, "Debit", "1");
                List<KeyValuePair<string, string>> debit = Reponse(caisse, "Debit", true);
                Assert.Equal("1", V(debit, "GLOBAL_STATUS"));
                string numero = V(debit, "AUTHORIZATION_NUMBER");
                Assert.Matches("^[0-9]{6}$", numero);
                // The holder ticket carries the authorisation number on its own line, and the TPE
                // screen shows it too.
                Assert.Contains("No AUTO : " + numero + "\n", V(debit, "HOLDER_TICKET"));
                banc.Attendre(f => f.ecran.Text.Contains("No AUTO : " + numero));

                Demander(caisse, "Advice_Debit", "2");
                List<KeyValuePair<string, string>> advice = Reponse(caisse, "Advice_Debit", true);
                // Advice_Debit reuses the number from the preceding Debit.
                Assert.Equal(numero, V(advice, "AUTHORIZATION_NUMBER"));
                Assert.Contains("MONTANT REEL :", V(advice, "HOLDER_TICKET"));

                // Refusé becomes the automatic result from the next request on.
                banc.Sur(f => f.choixResultat.SelectedIndex = 1);
                Demander(caisse, "Reversal", "3");
                List<KeyValuePair<string, string>> reversal = Reponse(caisse, "Reversal", false);
                Assert.Equal("2", V(reversal, "GLOBAL_STATUS"));
                Assert.Equal("30", V(reversal, "EXTENDED_RESULT"));
                // A refusal carries no holder ticket.
                Assert.Null(V(reversal, "HOLDER_TICKET"));
                banc.Attendre(f => f.historique.Items.Count == 3);
                Assert.Contains("Remboursement | 10,00 € | Reversal | refusé | réponse finale acquittée, PosStatus reçu", banc.Historique[2]);
            }
        }

        [Fact]
        public void ReservationParLeBoutonCreditAnnuleParPosAbort() {
            using (Banc banc = Nepting(f => { f.caseManuel.Checked = true; f.choixResultat.SelectedIndex = 1; }))
            using (CaisseNsp caisse = new CaisseNsp(banc)) {
                Demander(caisse, "OneTimeReservation", "1");
                banc.Attendre(f => f.ecran.Text.Contains("PRESENTER CARTE"));
                // The button overrides the automatic Refusé.
                banc.Sur(f => f.boutonAccepter.PerformClick());
                List<KeyValuePair<string, string>> r = Reponse(caisse, "OneTimeReservation", true);
                Assert.Contains("MONTANT ESTIME :", V(r, "HOLDER_TICKET"));

                Demander(caisse, "Credit", "2");
                // PosAbort during the card prompt cancels the Credit. The final response reports
                // it with EXTENDED_RESULT 6, and the history shows annulé.
                Assert.Equal(Nsp.ACK, caisse.Envoyer("MESSAGE_NAME", "PosAbort"));
                r = Reponse(caisse, "Credit", false);
                Assert.Equal("6", V(r, "EXTENDED_RESULT"));
                banc.Attendre(f => f.historique.Items.Count == 2);
                Assert.Contains("Remboursement | 10,00 € | Credit | annulé", banc.Historique[1]);
            }
        }

        [Fact]
        public void CoupureSansReponseFinaleEcart() {
            using (Banc banc = Nepting(f => f.caseCoupure.Checked = true))
            using (CaisseNsp caisse = new CaisseNsp(banc)) {
                Demander(caisse, "Debit", "1");
                // The authorisation display still comes, but no PosResponse follows, which the
                // history records as ÉCART.
                caisse.Lire("EftRequest", "PosDisplay");
                banc.Attendre(f => f.historique.Items.Count == 1);
                Assert.True(caisse.Silence(200));
                Assert.Contains("Debit, coupure | accepté | aucune réponse finale (coupure) | « Non effectuée » — ÉCART", banc.Historique[0]);
            }
        }

        [Fact]
        public void DerniereTransactionAbsentePuisRejoueeSousLeNouvelId() {
            using (Banc banc = Nepting(f => {}))
            using (CaisseNsp caisse = new CaisseNsp(banc)) {
                Assert.Equal(Nsp.ACK, caisse.Envoyer("MESSAGE_NAME", "PosRequest", "MESSAGE_TYPE", "LastTransaction", "MESSAGE_ID", "1"));
                caisse.Lire("PosStatus", "LastTransaction");
                // Before any transaction exists, LastTransaction fails with GLOBAL_STATUS 2.
                Assert.Equal("2", V(caisse.Lire("PosResponse", "LastTransaction"), "GLOBAL_STATUS"));

                Demander(caisse, "Debit", "2");
                List<KeyValuePair<string, string>> debit = Reponse(caisse, "Debit", true);
                Assert.Equal(Nsp.ACK, caisse.Envoyer("MESSAGE_NAME", "PosRequest", "MESSAGE_TYPE", "LastTransaction", "MESSAGE_ID", "7"));
                caisse.Lire("PosStatus", "LastTransaction");
                List<KeyValuePair<string, string>> r = Reponse(caisse, "LastTransaction", false);
                Assert.Equal("7", V(r, "MESSAGE_ID"));
                Assert.Equal("1", V(r, "GLOBAL_STATUS"));
                Assert.Null(V(r, "DERNIER_TYPE"));
                // The replay copies every field of the Debit answer in the same order, renews only
                // MESSAGE_TYPE and MESSAGE_ID, and adds no DERNIER_TYPE.
                Assert.Equal(debit.Where(c => c.Key != "MESSAGE_TYPE" && c.Key != "MESSAGE_ID"),
                    r.Where(c => c.Key != "MESSAGE_TYPE" && c.Key != "MESSAGE_ID"));
            }
        }

        [Fact]
        public void LogoutPosStatusPuisPosResponse() {
            using (Banc banc = Nepting(f => {}))
            using (CaisseNsp caisse = new CaisseNsp(banc)) {
                Assert.Equal(Nsp.ACK, caisse.Envoyer("MESSAGE_NAME", "PosRequest", "MESSAGE_TYPE", "Logout", "MESSAGE_ID", "4"));
                // Logout has no display step: PosStatus is followed directly by PosResponse.
                Assert.Equal("1", V(caisse.Lire("PosStatus", "Logout"), "GLOBAL_STATUS"));
                Assert.Equal("1", V(caisse.Lire("PosResponse", "Logout"), "GLOBAL_STATUS"));
            }
        }

        [Fact]
        public void TypeInconnuCrcFauxEtReponseFinaleJamaisAcquittee() {
            using (Banc banc = Nepting(f => {}))
            using (CaisseNsp caisse = new CaisseNsp(banc)) {
                Assert.Equal(Nsp.ACK, caisse.Envoyer("MESSAGE_NAME", "PosRequest", "MESSAGE_TYPE", "Balance", "MESSAGE_ID", "1"));
                // An unknown type gets a failing PosResponse right away, with no PosStatus first.
                Assert.Equal("2", V(caisse.Lire("PosResponse", "Balance"), "GLOBAL_STATUS"));

                byte[] faux = Nsp.Trame(Nsp.Charge("MESSAGE_NAME", "PosPing"), Nsp.SensCaisse);
                // Flipping the last CRC byte must bring a NAK and then nothing further.
                faux[faux.Length - 1] ^= 0xFF;
                Assert.Equal(Nsp.NAK, caisse.EnvoyerBrut(faux));
                Assert.True(caisse.Silence(1500));

                Demander(caisse, "Debit", "2");
                caisse.Lire("EftRequest", "PosDisplay");
                // Each final response is left unacknowledged; the emulator sends it three times
                // and then stops.
                for (int i = 0; i < 3; i++) caisse.Lire("PosResponse", "Debit", false);
                banc.Attendre(f => f.historique.Items.Count == 1);
                Assert.True(caisse.Silence(500));
                Assert.Contains("accepté | réponse finale non acquittée | « Non effectuée » — ÉCART", banc.Historique[0]);
            }
        }

        [Fact]
        public void CrcEtDispositionDeLaTrame() {
            // The CRC of the nine bytes from offset 2; the two leading dots show that the offset
            // is honoured.
            Assert.Equal(0x29B1, Nsp.Crc(Encoding.ASCII.GetBytes("..123456789"), 2, 9));
            byte[] trame = Nsp.Trame("[A]bc", Nsp.SensTpe);
            // 10 header bytes + 5 payload bytes + ETX + 2 CRC bytes = 18.
            Assert.Equal(18, trame.Length);
            // Byte 0 is STX and byte 1 the direction; bytes 4 and 5 hold the payload length, 5,
            // big-endian.
            Assert.Equal(new byte[] { 2, 5, 0, 0, 0, 5, 0x80, 0, 0, 0 }, trame.Take(10).ToArray());
            Assert.Equal("[A]bc", Encoding.ASCII.GetString(trame, 10, 5));
            Assert.Equal(Nsp.ETX, trame[15]);
            ushort crc = Nsp.Crc(trame, 0, 16);
            // The CRC covers everything from STX through ETX and is stored big-endian.
            Assert.Equal(new[] { (byte)(crc >> 8), (byte)crc }, trame.Skip(16).ToArray());
        }

        [Fact]
        public void ChargeEtChampsBarresClesDoubleesNombreImpairTexteAvant() {
            // A slash in a value is doubled, a null value gives an empty field, and the unpaired
            // trailing key D is dropped.
            Assert.Equal("[A]x//y[B][C]1", Nsp.Charge("A", "x/y", "B", null, "C", "1", "D"));
            // Text before the first bracket is ignored, duplicate keys stay in order, and a key at
            // the end with no value gets an empty one.
            List<KeyValuePair<string, string>> champs = Nsp.Champs("bruit[A]x//y[S]1[S]2[B]");
            Assert.Equal(new[] { "A=x/y", "S=1", "S=2", "B=" }, champs.Select(c => c.Key + "=" + c.Value).ToArray());
            // Valeur returns the first match, or null when the key is absent.
            Assert.Equal("1", Nsp.Valeur(champs, "S"));
            Assert.Null(Nsp.Valeur(champs, "Z"));
        }
    }
}
