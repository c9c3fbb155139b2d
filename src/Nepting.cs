/*
 * Emulates the payment-terminal side of the Nepting NSP protocol for a till connected over TCP.
 * Nsp holds the wire format: the bracketed key-value payload text, the framing with a two-byte
 * length and a CRC, and the CRC itself. LienNsp owns one socket and a receive buffer that its
 * reading, sending and peeking methods all share, so acknowledgement bytes and incoming frames are
 * taken from the same buffer in arrival order. ServeurNepting reads frames in a loop, answers
 * pings, logins, transactions, last-transaction queries and logouts, and reports each outcome to
 * the host for display and recording. The response fields of the last accepted transaction are
 * kept so that LastTransaction and Advice_Debit can reuse them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace EmulateurTPE
{
    // =====================================================================
    //  Protocole NSP / NSO — protocole natif Nepting.
    //
    //  Notons : 2 = caisse vers TPE, 5 = TPE vers caisse.
    // =====================================================================

    internal static class Nsp
    {
        /// <summary>
        /// STX opens and ETX closes each frame. ACK and NAK are the single bytes each side sends
        /// back after checking the CRC of a frame it received.
        /// </summary>
        public const byte STX = 0x02, ETX = 0x03, ACK = 0x06, NAK = 0x15;

        /// <summary>Sens des trames, dans l'octet 1 de l'entête.</summary>
        public const byte SensCaisse = 0x02;   // 2 : caisse vers TPE
        public const byte SensTpe = 0x05;      // 5 : TPE vers caisse

        // -- CRC-16/CCITT (polynôme 0x1021, valeur initiale 0xFFFF, sans
        //    réflexion, sans inversion du résultat). ----------------------

        public static ushort Crc(byte[] d, int debut, int longueur)
        {
            // Processes bytes debut through debut+longueur-1, most significant bit first. The
            // register is kept within 16 bits after every shift.
            int crc = 0xFFFF;
            for (int i = debut; i < debut + longueur; i++)
            {
                // Each byte is folded into the high byte of the register before its eight bit
                // steps.
                crc ^= d[i] << 8;
                // On each step, a set top bit means the shifted value is XORed with the
                // polynomial. The mask drops the bit pushed out past bit 15.
                for (int b = 0; b < 8; b++)
                    crc = (crc & 0x8000) != 0 ? ((crc << 1) ^ 0x1021) & 0xFFFF : (crc << 1) & 0xFFFF;
            }
            return (ushort)crc;
        }

        // -- Charge utile ----------------------------------------------------

        public static readonly Encoding Latin1 = Encoding.GetEncoding(28591);

        /// <summary>Construit la charge utile : suite de couples [CLE]valeur.
        /// Les « / » des valeurs sont doublés.</summary>
        public static string Charge(params string[] cleValeur)
        {
            StringBuilder sb = new StringBuilder();
            // Arguments are read in pairs, key then value. With an odd count the last key is
            // dropped, and a null value becomes empty. Keys are not escaped. For example,
            // Charge("A", "x/y") gives "[A]x//y".
            for (int i = 0; i + 1 < cleValeur.Length; i += 2)
                sb.Append('[').Append(cleValeur[i]).Append(']')
                  .Append((cleValeur[i + 1] ?? "").Replace("/", "//"));
            return sb.ToString();
        }

        /// <summary>Décompose une charge utile en couples [CLE]valeur,
        /// en dé-doublant les « / ».</summary>
        public static List<KeyValuePair<string, string>> Champs(string texte)
        {
            List<KeyValuePair<string, string>> liste = new List<KeyValuePair<string, string>>();
            int i = 0;
            while (i < texte.Length)
            {
                // A value runs from the closing bracket to the next '[' or to the end of the text,
                // so a value cannot itself contain '['. Text before the first '[' is skipped, and
                // repeated keys are all kept in order. For example, "[A]x//y[B]" yields A = "x/y"
                // and B = "".
                int debutCle = texte.IndexOf('[', i);
                if (debutCle < 0) break;
                int finCle = texte.IndexOf(']', debutCle + 1);
                // A key with no closing bracket ends parsing, and the rest of the text is dropped.
                if (finCle < 0) break;
                int suivant = texte.IndexOf('[', finCle + 1);
                string valeur;
                if (suivant < 0)
                    valeur = texte.Substring(finCle + 1);
                else
                    valeur = texte.Substring(finCle + 1, suivant - finCle - 1);
                liste.Add(new KeyValuePair<string, string>(
                    texte.Substring(debutCle + 1, finCle - debutCle - 1),
                    valeur.Replace("//", "/")));
                i = (suivant < 0) ? texte.Length : suivant;
            }
            return liste;
        }

        /// <summary>
        /// Searches linearly and returns the first value for the key, or null when the key is
        /// absent. If a key is repeated, the later values are never returned.
        /// </summary>
        public static string Valeur(List<KeyValuePair<string, string>> champs, string nom)
        {
            foreach (KeyValuePair<string, string> c in champs)
                if (c.Key == nom) return c.Value;
            return null;
        }

        // -- Trame NSP -------------------------------------------------------

        /// <summary>Emballe une charge utile dans une trame NSP complète.</summary>
        public static byte[] Trame(string texte, byte sens)
        {
            // Layout is a 10-byte header, the payload, ETX, then the CRC with its high byte first.
            // A 5-byte payload gives an 18-byte frame, with ETX at index 15 and the CRC at indexes
            // 16 and 17.
            byte[] utile = Latin1.GetBytes(texte);
            byte[] trame = new byte[10 + utile.Length + 3];
            trame[0] = STX;
            trame[1] = sens;          // 2 : caisse vers TPE, 5 : TPE vers caisse
            // The payload length is stored big-endian in header bytes 4 and 5. Header bytes other
            // than 0, 1, 4, 5 and 6 stay zero.
            trame[4] = (byte)(utile.Length >> 8);
            trame[5] = (byte)(utile.Length & 0xFF);
            trame[6] = 0x80;
            Buffer.BlockCopy(utile, 0, trame, 10, utile.Length);
            int fin = 10 + utile.Length;
            trame[fin] = ETX;
            ushort crc = Crc(trame, 0, fin + 1);   // de STX à ETX inclus
            trame[fin + 1] = (byte)(crc >> 8);
            trame[fin + 2] = (byte)(crc & 0xFF);
            return trame;
        }
    }

    /// <summary>
    /// Connexion d'une caisse au serveur Nepting : lecture des trames NSP,
    /// acquittements, CRC.
    /// </summary>
    internal sealed class LienNsp
    {
        private readonly Socket s;
        /// <summary>
        /// Holds received bytes not yet consumed. LireTrame, Envoyer and TrameEnAttente all read
        /// from its front, so the order of calls between them matters.
        /// </summary>
        private readonly List<byte> tampon = new List<byte>();
        private readonly byte[] lecture = new byte[8192];
        /// <summary>
        /// Set once a receive returns zero or fewer bytes, meaning the peer closed. The loops in
        /// this class and in the server stop on it.
        /// </summary>
        public bool Ferme;

        public LienNsp(Socket s) { this.s = s; }

        private bool Remplir(int attenteMs)
        {
            // Poll takes microseconds, so the wait in milliseconds is multiplied by 1000, with a
            // floor of 1 ms. On timeout it returns false without touching the buffer.
            if (!s.Poll(Math.Max(1, attenteMs) * 1000, SelectMode.SelectRead)) return false;
            int n = s.Receive(lecture);
            if (n <= 0) { Ferme = true; return false; }
            for (int i = 0; i < n; i++) tampon.Add(lecture[i]);
            return true;
        }

        /// <summary>Attend une trame complète et en renvoie la charge utile.
        /// La trame est acquittée par un ACK si son CRC est correct, sinon
        /// par un NAK ; crcOk indique lequel. Renvoie null si aucune trame
        /// n'arrive dans le délai.</summary>
        public string LireTrame(int attenteMs, out bool crcOk)
        {
            crcOk = false;
            Stopwatch chrono = Stopwatch.StartNew();
            while (true)
            {
                while (tampon.Count > 0 && tampon[0] != Nsp.STX) tampon.RemoveAt(0);
                // Bytes ahead of the first STX are discarded first, which also drops stray ACK or
                // NAK bytes. Once the 10-byte header is in, bytes 4 and 5 give the payload length.
                // For example, 0x00 0x2A means 42, so 55 bytes are needed.
                if (tampon.Count >= 10)
                {
                    int longueur = (tampon[4] << 8) | tampon[5];
                    int total = 10 + longueur + 3;
                    if (tampon.Count >= total)
                    {
                        byte[] trame = tampon.GetRange(0, total).ToArray();
                        tampon.RemoveRange(0, total);
                        // The CRC covers STX through ETX. A frame counts as valid only if ETX sits
                        // right after the payload and both CRC bytes match.
                        ushort calcule = Nsp.Crc(trame, 0, 10 + longueur + 1);
                        crcOk = trame[10 + longueur] == Nsp.ETX &&
                            trame[10 + longueur + 1] == (byte)(calcule >> 8) &&
                            trame[10 + longueur + 2] == (byte)(calcule & 0xFF);
                        // The frame is consumed and answered even when it is invalid, and its
                        // payload is still returned, so callers must check crcOk.
                        s.Send(new byte[] { crcOk ? Nsp.ACK : Nsp.NAK });
                        return Nsp.Latin1.GetString(trame, 10, longueur);
                    }
                }
                // Reads happen in slices of at most 500 ms so that the overall deadline and Ferme
                // are rechecked. A closed link or an expired wait returns null.
                long reste = attenteMs - chrono.ElapsedMilliseconds;
                if (reste <= 0 || Ferme) return null;
                Remplir((int)Math.Min(reste, 500));
            }
        }

        /// <summary>Envoie une charge utile et attend l'acquittement.</summary>
        public bool Envoyer(string texte)
        {
            // Sends up to three times. Each attempt waits up to 3 s for a reply byte, so a failure
            // takes about 9 s. A NAK ends the attempt early, and both a NAK and a timeout lead to
            // a resend.
            byte[] trame = Nsp.Trame(texte, Nsp.SensTpe);
            for (int essai = 0; essai < 3; essai++)
            {
                s.Send(trame);
                Stopwatch chrono = Stopwatch.StartNew();
                while (chrono.ElapsedMilliseconds < 3000)
                {
                    if (tampon.Count > 0)
                    {
                        if (tampon[0] == Nsp.ACK)
                        { tampon.RemoveAt(0); return true; }
                        if (tampon[0] == Nsp.NAK)
                        { tampon.RemoveAt(0); break; }
                        // A new frame from the till at the head of the buffer is taken as an
                        // implicit acknowledgement. It is left in the buffer for the next
                        // LireTrame.
                        if (tampon[0] == Nsp.STX) return true;
                        // Any other byte at the head is discarded.
                        tampon.RemoveAt(0);
                    }
                    else
                    {
                        // With a closed link there is nothing more to read, so sending gives up at
                        // once.
                        if (Ferme) return false;
                        Remplir(200);
                    }
                }
            }
            return false;
        }

        public bool TrameEnAttente()
        {
            // Polls the socket, for 1 ms, only when nothing is buffered. True means an STX is
            // somewhere in the buffer, not that a whole frame has arrived.
            if (tampon.Count == 0) Remplir(1);
            return tampon.Contains(Nsp.STX);
        }
    }

    internal sealed class ServeurNepting : ServeurBase
    {
        /// <summary>
        /// Token from the last accepted Login, empty until then. One server instance handles every
        /// connection, so a later Login on any connection replaces it.
        /// </summary>
        private string jeton = "";
        /// <summary>
        /// Fields of the last accepted transaction response, plus DERNIER_TYPE. It is guarded by a
        /// lock on itself, since LastTransaction may read it while a transaction refills it.
        /// </summary>
        private readonly Dictionary<string, string> derniere = new Dictionary<string, string>();

        public ServeurNepting(IHote hote) : base(hote) { }

        /// <summary>
        /// PosRequest types handled by Transaction. Reversal and Credit are refunds, and
        /// Advice_Debit confirms a final amount.
        /// </summary>
        private static readonly string[] TypesTransaction = {
            "Debit", "OneTimeReservation", "Advice_Debit", "Reversal", "Credit" };

        protected override void Servir(Socket s)
        {
            // The remote address is used only in log lines.
            string adresse = ((System.Net.IPEndPoint)s.RemoteEndPoint).Address.ToString();
            hote.Log("Connexion Nepting de " + adresse, Genre.Info);
            LienNsp lien = new LienNsp(s);
            // Each read waits at most 1 s, so Actif is rechecked regularly while the connection is
            // idle.
            while (Actif && !lien.Ferme)
            {
                bool crcOk;
                string trame = lien.LireTrame(1000, out crcOk);
                if (trame == null) continue;
                var champs = Nsp.Champs(trame);
                string nom = Nsp.Valeur(champs, "MESSAGE_NAME") ?? "?";
                string type = Nsp.Valeur(champs, "MESSAGE_TYPE") ?? "";
                hote.Log("← " + nom + (type != "" ? "/" + type : "") +
                         (crcOk ? "" : " (CRC FAUX, NAK envoyé)") + Environment.NewLine + "   " + Masquer(trame),
                    crcOk ? Genre.Recu : Genre.Erreur);
                // A bad frame has already been NAKed by LienNsp and gets no other reply.
                if (!crcOk) continue;
                // Replies echo the request's MESSAGE_ID, or "1" when the request has none.
                string id = Nsp.Valeur(champs, "MESSAGE_ID") ?? "1";

                // Login and transactions run under verrouTransaction, so only one of them proceeds
                // at a time. LastTransaction instead reads a copy of derniere. Messages that are
                // neither PosPing nor PosRequest are logged and left unanswered.
                if (nom == "PosPing")
                {
                    Envoyer(lien, Nsp.Charge("MESSAGE_NAME", "PosStatus", "GLOBAL_STATUS", "1"));
                }
                else if (nom == "PosRequest" && type == "Login")
                    lock (verrouTransaction) Login(lien, champs, id);
                else if (nom == "PosRequest" && TypesTransaction.Contains(type))
                    lock (verrouTransaction) Transaction(lien, champs, type, id);
                else if (nom == "PosRequest" && type == "LastTransaction")
                    DerniereTransaction(lien, id);
                else if (nom == "PosRequest" && type == "Logout")
                {
                    // Logout follows the pattern used throughout: a PosStatus progress message,
                    // then the final PosResponse. Unknown request types get only the final
                    // response, with GLOBAL_STATUS 2.
                    Envoyer(lien, Nsp.Charge("MESSAGE_NAME", "PosStatus", "MESSAGE_TYPE", type, "MESSAGE_ID", id, "GLOBAL_STATUS", "1"));
                    Envoyer(lien, Nsp.Charge("MESSAGE_NAME", "PosResponse", "MESSAGE_TYPE", type, "MESSAGE_ID", id, "GLOBAL_STATUS", "1", "OFFLINE_TRS_COUNT", "0"));
                }
                else if (nom == "PosRequest")
                {
                    hote.Log("   Type « " + type + " » non simulé : réponse GLOBAL_STATUS 2", Genre.Alerte);
                    Envoyer(lien, Nsp.Charge("MESSAGE_NAME", "PosResponse", "MESSAGE_TYPE", type, "MESSAGE_ID", id, "GLOBAL_STATUS", "2"));
                }
            }
            hote.Log("Connexion Nepting de " + adresse + " fermée", Genre.Info);
        }

        private static string Masquer(string texte)
        {
            // Cuts the HOLDER_TICKET value up to the next '[' and turns newlines into spaces, so
            // each logged frame stays short and on one line.
            return Regex.Replace(texte, @"\[HOLDER_TICKET\][^\[]*", "[HOLDER_TICKET]…").Replace("\n", " ");
        }

        /// <summary>Envoie une charge utile à la caisse et vérifie que la
        /// caisse acquitte bien le message (ACK).</summary>
        private bool Envoyer(LienNsp lien, string texte)
        {
            // The log line is built from the payload just sent, so it shows the name and type
            // actually transmitted. A missing MESSAGE_TYPE is simply left out.
            bool ack = lien.Envoyer(texte);
            var champs = Nsp.Champs(texte);
            string nom = Nsp.Valeur(champs, "MESSAGE_NAME");
            string type = Nsp.Valeur(champs, "MESSAGE_TYPE");
            hote.Log(ack ? "→ " + nom + (type != null ? "/" + type : "") + Environment.NewLine + "   " + Masquer(texte)
                         : "⚠ pas d'acquittement de la caisse pour " + nom + (type != null ? "/" + type : "") + Environment.NewLine + "   " + Masquer(texte),
                     ack ? Genre.Envoye : Genre.Alerte);
            return ack;
        }

        private bool AttendreCaisse(LienNsp lien, string nomAttendu, int ms)
        {
            // Reads frames until one named nomAttendu arrives or ms elapses. Other frames are
            // logged and dropped, so any request the till sends meanwhile goes unanswered. A null
            // read means a timeout or a closed link and ends the wait.
            Stopwatch chrono = Stopwatch.StartNew();
            while (chrono.ElapsedMilliseconds < ms && !lien.Ferme)
            {
                bool crcOk;
                string trame = lien.LireTrame((int)(ms - chrono.ElapsedMilliseconds), out crcOk);
                if (trame == null) break;
                string nom = Nsp.Valeur(Nsp.Champs(trame), "MESSAGE_NAME");
                hote.Log("← " + nom + Environment.NewLine + "   " + Masquer(trame), Genre.Recu);
                if (nom == nomAttendu) return true;
            }
            hote.Log("   (pas de " + nomAttendu + " de la caisse)", Genre.Info);
            return false;
        }

        private void Afficher(LienNsp lien, string id, string texte, bool attendreReponse, string code = null)
        {
            // Véhicule les deux codes CODE et MESSAGE_CODE, et demande
            // NO_ACK=1 quand aucune réponse n'est attendue.
            List<string> champs = new List<string> { "MESSAGE_NAME", "EftRequest", "MESSAGE_TYPE", "PosDisplay" };
            if (code != null) champs.AddRange(new[] { "CODE", code, "MESSAGE_CODE", code });
            champs.AddRange(new[] { "MESSAGE_ID", id, "TEXT", texte });
            if (!attendreReponse) champs.AddRange(new[] { "NO_ACK", "1" });
            Envoyer(lien, Nsp.Charge(champs.ToArray()));
            // When a reply is wanted, waits up to 10 s for the till's EftResponse. The outcome is
            // only logged, so a missing reply does not stop the flow.
            if (attendreReponse) AttendreCaisse(lien, "EftResponse", 10000);
        }

        private void Login(LienNsp lien, List<KeyValuePair<string, string>> ch, string id)
        {
            // The order is PosStatus, a "login in progress" display with a wait for the response,
            // a pause, then the final PosResponse and a wait for the till's PosStatus.
            Reglages r = hote.LireReglages();
            string code = Nsp.Valeur(ch, "MERCHANT_CODE") ?? "";
            Envoyer(lien, Nsp.Charge("MESSAGE_NAME", "PosStatus", "MESSAGE_TYPE", "Login", "MESSAGE_ID", id, "GLOBAL_STATUS", "1"));
            hote.Ecran(EtatEcran.Message, new InfoTransaction { Operation = "Login", Message = "LOGIN EN COURS" });
            Afficher(lien, id, "LOGIN EN COURS.", true, "202");
            Thread.Sleep(800);
            // A blank configured merchant code accepts any code. Otherwise both codes are compared
            // after trimming, so " 123 " matches "123".
            bool accepte = String.IsNullOrWhiteSpace(r.CodeCommercant) || code.Trim() == r.CodeCommercant.Trim();
            string reponse;
            if (accepte)
            {
                // Random nine-digit token from 100000000 to 999999998. Transaction only logs a
                // mismatch and never refuses on it.
                jeton = new Random().Next(100000000, 999999999).ToString();
                reponse = Nsp.Charge(
                    "MESSAGE_NAME", "PosResponse", "MESSAGE_TYPE", "Login", "MESSAGE_ID", id, "GLOBAL_STATUS", "1",
                    "MERCHANT_LABEL", "COMMERCE TEST", "CURRENCY_CODE", "978", "CURRENCY_FRACTION", "2",
                    "CURRENCY_ALPHA", "EUR", "TOKEN", jeton,
                    "SERVICE_LABEL", "CB", "SERVICE_LABEL", "CB_NFC",
                    "TERMINAL_SN", "0000000001", "TRS_TYPE_ALLOWED", "1");
                hote.Log("   Login accepté pour le code commerçant « " + code + " »", Genre.Info);
            }
            else
            {
                reponse = Nsp.Charge("MESSAGE_NAME", "PosResponse", "MESSAGE_TYPE", "Login", "MESSAGE_ID", id,
                    "GLOBAL_STATUS", "2", "EXTENDED_RESULT", "1");
                hote.Log("⚠ Login refusé : la caisse envoie le code commerçant « " + code +
                         " », l'émulateur attend « " + r.CodeCommercant + " »", Genre.Alerte);
            }
            // recu says the till acknowledged the response. acquittee also needs the till's
            // PosStatus within 5 s, and it is false whenever recu is false.
            bool recu = Envoyer(lien, reponse);
            bool acquittee = recu && AttendreCaisse(lien, "PosStatus", 5000);
            // Bilan is Ecart when the response was not acknowledged, whatever the login
            // outcome. A refusal that reached the till is Refus.
            InfoTransaction info = new InfoTransaction
            {
                Operation = "Login",
                Message = accepte ? "Caisse connectée" : "Code commerçant refusé",
                Protocole = Protocole.NeptingNsp,
                SansMontant = true,
                FormatNom = "code « " + code + " »",
                ResultatTpe = accepte ? "accepté" : "refusé (code attendu « " + r.CodeCommercant + " »)",
                Reponse = recu ? "acquittée" + (acquittee ? ", PosStatus reçu" : "") : "non acquittée",
                Attendu = accepte ? "caisse connectée au TPE" : "erreur de connexion Nepting (code commerçant)",
                Bilan = !recu ? InfoTransaction.Etat.Ecart :
                        accepte ? InfoTransaction.Etat.Ok : InfoTransaction.Etat.Refus
            };
            hote.Ecran(EtatEcran.Message, info);
            hote.Enregistrer(info);
        }

        /// <summary>Une transaction simulée en mode Nepting : la caisse envoie
        /// une demande, l'émulateur affiche la demande de carte, puis le résultat.</summary>
        private void Transaction(LienNsp lien, List<KeyValuePair<string, string>> ch, string type, string id)
        {
            long montant;
            // A missing or non-numeric AMOUNT leaves montant at 0, since TryParse sets its output
            // to zero on failure.
            long.TryParse(Nsp.Valeur(ch, "AMOUNT") ?? "0", out montant);
            string pilotage;
            // Pilotage.Appliquer receives the amount and returns the settings used for this
            // transaction. It sets pilotage to a description when one applies.
            Reglages r = Pilotage.Appliquer(hote.LireReglages(), montant, out pilotage);
            if (pilotage != null) hote.Log("   Pilotage par les centimes — " + pilotage, Genre.Info);
            string jetonRecu = Nsp.Valeur(ch, "TOKEN") ?? "";
            // The tokens are compared only when both the stored and the received one are
            // non-empty. A mismatch is logged but accepted.
            if (jeton != "" && jetonRecu != "" && jetonRecu != jeton)
                hote.Log("   (jeton différent de celui du dernier Login : accepté quand même)", Genre.Info);
            // Operation label: Reversal and Credit are refunds, OneTimeReservation is a
            // pre-authorisation, Advice_Debit is a final amount, and any other type is a payment.
            bool rembours = (type == "Reversal" || type == "Credit");
            bool montantReel = (type == "Advice_Debit");
            InfoTransaction info = new InfoTransaction
            {
                Montant = montant, Carte = r.Carte, Manuel = r.Manuel,
                Operation = rembours ? "Remboursement" :
                            (type == "OneTimeReservation" ? "Pré-autorisation" :
                            (montantReel ? "Montant réel" : "Paiement")),
                FinAuto = DateTime.Now.AddSeconds(r.DelaiCarte),
                Protocole = Protocole.NeptingNsp,
                FormatNom = type + (r.NspCoupure ? ", coupure" : ""),
                Pilotage = pilotage
            };

            // The till first gets a PosStatus saying the request is being processed.
            Envoyer(lien, Nsp.Charge("MESSAGE_NAME", "PosStatus", "MESSAGE_TYPE", type, "MESSAGE_ID", id, "GLOBAL_STATUS", "1"));

            Decision decision;
            if (montantReel)
            {
                // Advice_Debit annonce le montant réel : pas de lecture de
                // carte, rien à attendre.
                decision = Decision.Accepter;
            }
            else
            {
                hote.Ecran(EtatEcran.Carte, info);
                // The euro sign is replaced with EUR because payloads are Latin-1 encoded, and
                // Latin-1 has no euro sign.
                Afficher(lien, id, info.MontantTexte.Replace("€", "EUR") + "\nPRESENTER CARTE", false);
                hote.Log("   " + info.Operation + " de " + info.MontantTexte + " — " +
                         (r.Manuel ? "en attente du choix sur le TPE" : "lecture carte automatique " + r.DelaiCarte + " s"), Genre.Info);
                decision = AttendreChoix(lien, r);
            }
            // Only a card operation that is accepted goes through the authorisation display and
            // its 1.2 s pause.
            if (decision == Decision.Accepter && !montantReel)
            {
                hote.Ecran(EtatEcran.Autorisation, info);
                Afficher(lien, id, "AUTORISATION\nEN COURS", false);
                Thread.Sleep(1200);
            }

            string reponse;
            if (decision == Decision.Accepter)
            {
                // Advice_Debit reuses the authorisation number of the last accepted transaction
                // when one is stored. Otherwise a new number is generated.
                string autoRef = (montantReel && derniere.ContainsKey("AUTHORIZATION_NUMBER"))
                    ? derniere["AUTHORIZATION_NUMBER"] : ServeurBase.NouveauNumeroAutorisation();
                info.Autorisation = autoRef;
                // The ticket heading depends on the type: an estimated amount for a reservation,
                // the actual amount for an advice, and a plain amount otherwise.
                string entete = (type == "OneTimeReservation") ? "MONTANT ESTIME :" :
                                (montantReel ? "MONTANT REEL :" : "MONTANT :");
                info.Ticket = InfoTransaction.FaireTicket(info, entete);
                CarteSimulee c = r.Carte;
                reponse = Nsp.Charge(
                    "MESSAGE_NAME", "PosResponse", "MESSAGE_TYPE", type, "MESSAGE_ID", id, "GLOBAL_STATUS", "1",
                    "MERCHANT_LABEL", "COMMERCE TEST", "EXTENDED_RESULT", "11",
                    "HOLDER_TICKET", "\n" + String.Join("\n", info.Ticket) + "\n",
                    "AUTHORIZATION_NUMBER", autoRef, "AUTH_RESPONSE_CODE", "00", "TEST_INDICATOR", "1",
                    "LOCAL_TIMESTAMP", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss.000"),
                    "ENTRY_MODE", "7", "TIPS_AMOUNT", "0", "POS_FINAL_AMOUNT", montant.ToString(),
                    "SCHEME", c.Schema, "MASKED_ACCOUNT_IDENTIFIER", c.Pan, "EXPIRATION_DATE", "2029-12-31T00:00:00.000",
                    "AID", c.Aid, "APPLICATION_NAME", c.Appli, "CARD_ISSUER_COUNTRY_CODE", "250");
                // Réponse à fournir à LastTransaction
                lock (derniere)
                {
                    // The record is replaced as a whole under the lock. Refused or cancelled
                    // transactions never reach this point, so the record always holds the last
                    // accepted one.
                    derniere.Clear();
                    // Reparsing the payload gives back values with '/' unescaped. A repeated key
                    // keeps its last value.
                    foreach (var kv in Nsp.Champs(reponse)) derniere[kv.Key] = kv.Value;
                    derniere["DERNIER_TYPE"] = type;
                }
            }
            else
            {
                // EXTENDED_RESULT is 6 for a cancellation and 30 for any other decision that is
                // not an acceptance.
                reponse = Nsp.Charge(
                    "MESSAGE_NAME", "PosResponse", "MESSAGE_TYPE", type, "MESSAGE_ID", id, "GLOBAL_STATUS", "2",
                    "MERCHANT_LABEL", "COMMERCE TEST", "EXTENDED_RESULT", decision == Decision.Annuler ? "6" : "30");
            }

            // transportOk is true only when the final response was sent and acknowledged. With
            // NspCoupure it stays false, even for an accepted operation.
            bool transportOk = false;
            if (r.NspCoupure)
            {
                // Aucune réponse finale envoyée : simule une coupure du transport.
                hote.Log("→ Coupure : opération " + (decision == Decision.Accepter ? "acceptée" : "non aboutie") + " sur le TPE, mais AUCUNE réponse finale envoyée à la caisse", Genre.Alerte);
                info.Avertissement = "Aucune réponse finale envoyée à la caisse (coupure)";
                info.Reponse = "aucune réponse finale (coupure)";
            }
            else if (!Envoyer(lien, reponse))
            {
                // Sans acquittement de la réponse finale, la caisse n'a pas
                // reçu l'information.
                info.Avertissement = "La caisse n'a pas acquitté la réponse finale";
                info.Reponse = "réponse finale non acquittée";
            }
            else
            {
                transportOk = true;
                info.Reponse = "réponse finale acquittée" +
                    (AttendreCaisse(lien, "PosStatus", 5000) ? ", PosStatus reçu" : "");
            }
            info.Conclure(decision, transportOk, r.NspCoupure, null);
            // Any decision other than Accepter or Refuser is shown as cancelled.
            hote.Ecran(decision == Decision.Accepter ? EtatEcran.Acceptee :
                       (decision == Decision.Refuser ? EtatEcran.Refus : EtatEcran.Annulee), info);
            hote.Enregistrer(info);
        }

        /// <summary>Attend le choix de l'opérateur ou le délai de lecture carte.
        /// Pendant ce temps, l'émulateur continue de surveiller le fil : la
        /// caisse peut envoyer un PosAbort pour annuler.</summary>
        private Decision AttendreChoix(LienNsp lien, Reglages r)
        {
            Stopwatch chrono = Stopwatch.StartNew();
            // Manual mode waits up to 120 s for the operator. Automatic mode waits DelaiCarte
            // seconds, so a delay of 5 gives 5000 ms.
            long delai = r.Manuel ? 120000 : (long)r.DelaiCarte * 1000;
            while (chrono.ElapsedMilliseconds < delai)
            {
                // Each pass waits up to 200 ms for an operator decision, then checks the server,
                // the link and any frame from the till. A PosAbort is therefore noticed within one
                // cycle.
                Decision d = hote.AttendreDecision(200);
                if (d != Decision.Aucun) return d;
                if (!Actif || lien.Ferme) return Decision.Annuler;
                if (lien.TrameEnAttente())
                {
                    bool crcOk;
                    // While waiting, frames other than PosAbort are logged and otherwise ignored.
                    string trame = lien.LireTrame(500, out crcOk);
                    if (trame != null)
                    {
                        string nom = Nsp.Valeur(Nsp.Champs(trame), "MESSAGE_NAME");
                        hote.Log("← " + nom + Environment.NewLine + "   " + trame, Genre.Recu);
                        if (nom == "PosAbort")
                        {
                            hote.Log("   Abandon demandé par la caisse", Genre.Alerte);
                            return Decision.Annuler;
                        }
                    }
                }
            }
            // On timeout, manual mode counts as a cancellation, while automatic mode applies the
            // configured ResultatAuto.
            return r.Manuel ? Decision.Annuler : r.ResultatAuto;
        }

        private void DerniereTransaction(LienNsp lien, string id)
        {
            // The PosStatus is sent before the record is read, whether or not a transaction is
            // stored.
            Envoyer(lien, Nsp.Charge("MESSAGE_NAME", "PosStatus", "MESSAGE_TYPE", "LastTransaction", "MESSAGE_ID", id, "GLOBAL_STATUS", "1"));
            // A copy taken under the lock, as another connection's transaction may be refilling
            // the record.
            Dictionary<string, string> copie;
            lock (derniere) copie = new Dictionary<string, string>(derniere);
            // With no accepted transaction stored, the reply carries GLOBAL_STATUS 2, and no
            // PosStatus is awaited afterwards.
            if (copie.Count == 0)
            {
                Envoyer(lien, Nsp.Charge("MESSAGE_NAME", "PosResponse", "MESSAGE_TYPE", "LastTransaction", "MESSAGE_ID", id, "GLOBAL_STATUS", "2"));
                return;
            }
            // The stored response is replayed with the current message name, type and id in place
            // of the stored ones, and without the DERNIER_TYPE key. Field order follows the
            // dictionary's enumeration.
            List<string> champs = new List<string> { "MESSAGE_NAME", "PosResponse", "MESSAGE_TYPE", "LastTransaction", "MESSAGE_ID", id };
            foreach (var kv in copie)
                if (kv.Key != "MESSAGE_NAME" && kv.Key != "MESSAGE_TYPE" && kv.Key != "MESSAGE_ID" && kv.Key != "DERNIER_TYPE")
                { champs.Add(kv.Key); champs.Add(kv.Value); }
            Envoyer(lien, Nsp.Charge(champs.ToArray()));
            // As after other final responses, the till's PosStatus is awaited for up to 5 s, and
            // its absence is only logged.
            AttendreCaisse(lien, "PosStatus", 5000);
        }
    }
}
