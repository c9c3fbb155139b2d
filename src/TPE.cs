/*
 * Emulates the terminal side of a Concert V3 exchange so a till can be tested over TCP.
 * ServeurBase accepts connections and serves each on its own background thread, and ServeurConcert
 * reads one request, gets settings and a decision from the window through IHote, then answers in
 * the chosen response format. Pilotage can override those settings from the cents of the requested
 * amount, working on a copy. Concert builds and parses the tag/3-digit-length/value fields and
 * adds 2-byte length headers. Each transaction ends in an InfoTransaction shown through
 * IHote.Ecran and recorded through IHote.Enregistrer, and a lock runs transactions from concurrent
 * connections one after another.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace EmulateurTPE {
    // ====================================================================
    //  MOTEUR — Emulation CONCERT V3 côté TPE. Tous les TLV des messages
    //  sont codés sur 3 caractères de longueur.
    //
    //  CONVENTION DE CENTIMES (si le pilotage par les centimes est activé) :
    //    chiffre des unités 1-7 → format de réponse (Concert V3), dans
    //      l'ordre de NomsFormats ; pour les autres protocoles, 6 → coupure
    //    chiffre des dizaines 1-3 → résultat automatique :
    //      1 accepté, 2 refusé, 3 annulé
    //    ex. paiement 76,25 € : format « Sans longueur », puis refus
    //    (sans règle de centimes reconnue, on se fie aux réglages choisis
    //     dans la fenêtre)
    // ====================================================================

    /// <summary>Réglages du TPE tels qu'ils sont choisis dans la fenêtre.</summary>
    sealed class Reglages {
        /// <summary>
        /// In the shown code Protocole only steers Pilotage: under ConcertV3 cents 1-7 choose a
        /// format, while any other protocol only reacts to a 6, through NspCoupure.
        /// </summary>
        public Protocole Protocole;
        /// <summary>
        /// Drives the switch in ServirTransaction and decides whether an accepted response is
        /// padded to Concert.LongueurLongue.
        /// </summary>
        public FormatReponse Format;
        public bool NspCoupure;
        public string CodeCommercant;
        /// <summary>
        /// When true the server waits up to 120 s for a choice on the screen and falls back to
        /// Annuler; otherwise it waits DelaiCarte seconds and falls back to ResultatAuto.
        /// </summary>
        public bool Manuel;
        /// <summary>
        /// In seconds; used both as the automatic wait and to compute InfoTransaction.FinAuto.
        /// </summary>
        public int DelaiCarte;
        public Decision ResultatAuto;
        public CarteSimulee Carte;
        /// <summary>Rend le réglage par les centimes du montant de la caisse.</summary>
        public bool PiloteCentimes;

        /// <summary>
        /// Shallow copy, so Pilotage can change fields without touching the settings read from the
        /// window; Carte stays a shared reference.
        /// </summary>
        public Reglages Copie() { return (Reglages)MemberwiseClone(); }
    }

    enum Protocole { ConcertV3, NeptingNsp }

    /// <summary>Same order as Pilotage.NomsFormats.</summary>
    enum FormatReponse {
        /// <summary>
        /// Member values are used as indexes: Pilotage casts centimes - 1 to this enum and
        /// ServirTransaction indexes NomsFormats with it, so reordering either list breaks both.
        /// </summary>
        NeptingCourt, NeptingLongDecoupe, NeptingLongLent, Standard, IngenicoSansLongueur, Coupure,
        AvecAcquittement
    }

    /// <summary>Aucun: no choice yet.</summary>
    enum Decision { Aucun, Accepter, Refuser, Annuler }

    /// <summary>
    /// Tags each line sent through IHote.Log.
    /// </summary>
    enum Genre { Info, Recu, Envoye, Alerte, Erreur }

    /// <summary>
    /// ServeurConcert goes from Carte, possibly through Autorisation, to Acceptee, Refus or
    /// Annulee; connection tests only show Message.
    /// </summary>
    enum EtatEcran { Message, Carte, Autorisation, Acceptee, Refus, Annulee }

    /// <summary>La fenêtre vue des serveurs, qui l'appellent depuis leurs propres fils.</summary>
    interface IHote {
        /// <summary>
        /// Every member is called from connection threads, not from the UI thread.
        /// </summary>
        void Log(string texte, Genre genre);
        Reglages LireReglages();
        void Ecran(EtatEcran etat, InfoTransaction t);
        void Enregistrer(InfoTransaction t);
        /// <summary>
        /// ServeurConcert treats Aucun as no choice within ms milliseconds and replaces it with its
        /// own fallback decision.
        /// </summary>
        Decision AttendreDecision(int ms);
        void Interrompre();
    }

    /// <summary>
    /// Pilotage du comportement du TPE par les centimes du montant que la
    /// caisse envoie. Permet de tester, sur une caisse réelle, la méthode de
    /// bascule : la caisse encaisse 12,34 €, le TPE change de comportement.
    /// </summary>
    static class Pilotage {
        /// <summary>
        /// Indexed by (int)FormatReponse; cents 1 to 7 pick entries 0 to 6.
        /// </summary>
        public static readonly string[] NomsFormats = {
            "Réponse courte",
            "Longue découpée",
            "Longue, réseau lent",
            "Longueur avec en-tête",
            "Sans longueur",
            "Coupure",
            "Avec acquittement (ENQ/ACK)"
        };

        /// <summary>
        /// Renvoie les réglages à appliquer pour ce montant, et les explique.
        /// </summary>
        public static Reglages Appliquer(Reglages r, long montant, out string explication) {
            // Stays null when cent piloting is off or the amount is negative, and
            // ServirTransaction then logs no piloting line.
            explication = null;
            // In that case the original object is returned, not a copy.
            if (!r.PiloteCentimes || montant < 0) return r;

            Reglages copie = r.Copie();
            // Units digit of the amount in cents: 7625 (76,25 €) gives 5 here and 2 in dizaines.
            int centimes = (int)(montant % 10);
            int dizaines = (int)((montant / 10) % 10);
            List<string> notes = new List<string>();

            // Format
            if (centimes >= 1 && centimes <= 7 && r.Protocole == Protocole.ConcertV3) {
                copie.Format = (FormatReponse)(centimes - 1);
                notes.Add("format « " + NomsFormats[centimes - 1] + " »");
            } else if (centimes == 6) {
                // Reached only for other protocols, where a 6 turns on NspCoupure instead of
                // choosing a format.
                copie.NspCoupure = true;
                notes.Add("coupure");
            }

            // Résultat du paiement
            if (dizaines >= 1 && dizaines <= 3) {
                // A tens digit of 1-3 forces automatic mode with a fixed result, so no choice on
                // the screen is awaited; for 7625 the 2 gives Refuser.
                copie.Manuel = false;
                copie.ResultatAuto = dizaines == 1 ? Decision.Accepter
                    : dizaines == 2 ? Decision.Refuser : Decision.Annuler;
                notes.Add(dizaines == 1 ? "accepté" : dizaines == 2 ? "refusé" : "annulé");
            }

            // Uses the last two digits, e.g. 7625 gives "centimes 25 : format « Sans longueur »,
            // refusé"; with no matching digit it says the window settings apply.
            explication = notes.Count == 0
                ? "centimes " + (montant % 100).ToString("00") + " : réglages de la fenêtre"
                : "centimes " + (montant % 100).ToString("00") + " : " + string.Join(", ", notes.ToArray());
            return copie;
        }
    }

    /// <summary>Informations sur la transaction en cours, pour tout afficher.</summary>
    sealed class InfoTransaction {
        /// <summary>
        /// Amount in cents, parsed from the CB field; 0 when it cannot be parsed.
        /// </summary>
        public long Montant;
        public CarteSimulee Carte;
        public DateTime FinAuto;
        public bool Manuel;
        public string Operation = "Paiement";
        public string Caisse = "01";
        public DateTime Debut = DateTime.Now;
        public string Message;
        public string Avertissement;
        public string FormatNom = "";
        public string ResultatTpe = "";
        public List<string> Ticket;          // lignes imprimées : paiement accepté seulement
        public string Autorisation;          // numéro d'autorisation : paiement accepté seulement
        public string Reponse = "";          // ce qui a été envoyé à la caisse
        public string Attendu = "";          // ce que le test a jugé attendu
        public Protocole Protocole;
        public string Pilotage;              // explication du pilotage par les centimes

        /// <summary>
        /// Neutre stays until Conclure, or the connection test, sets Ok, Refus or Ecart.
        /// </summary>
        public enum Etat { Neutre, Ok, Refus, Ecart }
        public Etat Bilan;
        public bool SansMontant;             // impression, test de connexion

        public string MontantTexte {
            // Dividing by 100m keeps exact cents: 7625 gives "76,25 €", and 123456 gives "1 234,56
            // €" with the French group separator.
            get { return (Montant / 100m).ToString("#,##0.00",
                    CultureInfo.GetCultureInfo("fr-FR")) + " €"; }
        }

        /// <summary>Pose le bilan et ce que la caisse aurait dû obtenir.</summary>
        public void Conclure(Decision d, bool recu, bool aucune, string note = null) {
            // Any decision other than Refuser or Accepter, Aucun included, reads as "annulé".
            ResultatTpe = d == Decision.Refuser ? "refusé"
                : d == Decision.Accepter ? "accepté" : "annulé";
            // recu means the whole response left the socket and aucune that none was sent; only a
            // full response lets the till see the terminal's outcome.
            if (recu && !aucune) {
                Attendu = d == Decision.Accepter
                    ? "« Opération effectuée »"
                    : "« Opération non effectuée » (" + ResultatTpe + ")";
                Bilan = d == Decision.Accepter ? Etat.Ok : Etat.Refus;
            } else if (d == Decision.Accepter) {
                Attendu = "« Non effectuée » — ÉCART : TPE accepté, caisse sans résultat";
                Bilan = Etat.Ecart;
            } else {
                // A refusal or cancellation that did not reach the till still means nothing was
                // done on either side, so the result is Refus and not a gap.
                Attendu = "« Opération non effectuée »" + (aucune ? " (pas de réponse du TPE)" : "");
                Bilan = Etat.Refus;
            }
            // ServirTransaction passes a note only for a headerless response that left in full.
            if (note != null) Attendu += " " + note;
        }

        /// <summary>Ticket tel que le TPE en réel l'imprime sur le papier client.</summary>
        public static List<string> FaireTicket(InfoTransaction t, string libelleMontant) {
            // Needs t.Carte set and a PAN of at least four characters, since only the last four
            // are printed after the mask.
            CarteSimulee carte = t.Carte;
            // In the shown flow the ticket is built just after the authorisation number is drawn,
            // so it prints the same number that goes into the AC field.
            return new List<string> {
                "  CARTE BANCAIRE",
                "      SANS CONTACT",
                "EMULATEUR TPE",
                carte.Aid,
                carte.Schema,
                "Le " + t.Debut.ToString("dd/MM/yyyy") + " a " + t.Debut.ToString("HH:mm:ss"),
                "COMMERCE TEST",
                "CAISSE " + t.Caisse,
                "############" + carte.Pan.Substring(carte.Pan.Length - 4),
                t.Autorisation != null ? "No AUTO : " + t.Autorisation : "No AUTO : 000000",
                "",
                libelleMontant,
                "         " + (t.Montant / 100m).ToString("0.00",
                    CultureInfo.GetCultureInfo("fr-FR")) + " EUR",
                t.Operation == "Remboursement" ? "CREDIT" : "DEBIT",
                "",
                "TICKET CLIENT",
                "A CONSERVER",
            };
        }
    }

    /// <summary>Noms de la carte et de sa puce, tels qu'un TPE les montre sur la caisse.</summary>
    sealed class CarteSimulee {
        /// <summary>
        /// Pan is sent as is in the AA field of an accepted response and Aid in the AI field.
        /// </summary>
        public string Nom, Aid, Pan, Schema, Appli;
        public static readonly CarteSimulee[] Toutes = {
            new CarteSimulee { Nom = "CB (sans contact)", Aid = "A0000000421010",
                Pan = "497010......0042", Schema = "CB", Appli = "CB CTCL" },
            new CarteSimulee { Nom = "Visa", Aid = "A0000000031010",
                Pan = "416538......0042", Schema = "VISA", Appli = "VISA CTCL" },
            new CarteSimulee { Nom = "Mastercard", Aid = "A0000000041010",
                Pan = "529133......0042", Schema = "MASTERCARD", Appli = "MASTERCARD" }
        };
        /// <summary>
        /// Returns Nom, so anything that displays the object shows its readable name.
        /// </summary>
        public override string ToString() { return Nom; }
    }

    static class Dossiers {
        /// <summary>
        /// Filled on the first read of Donnees and reused for the rest of the process.
        /// </summary>
        static string donnees;
        /// <summary>Dossier d'écriture : à côté de l'exe quand c'est possible, sinon dans AppData.</summary>
        public static string Donnees {
            get {
                if (donnees != null) return donnees;
                string depot = AppDomain.CurrentDomain.BaseDirectory;
                try {
                    // Writability is tested by creating and deleting an empty file with a unique
                    // name.
                    string essai = Path.Combine(depot, ".ecriture_" + Guid.NewGuid().ToString("N"));
                    File.WriteAllText(essai, "");
                    File.Delete(essai);
                    donnees = depot;
                } catch {
                    // Any failure of that test falls back to an EmulateurTPE folder under local
                    // application data; creating it is best effort, so the path is returned even
                    // if that fails.
                    donnees = Path.Combine(Environment.GetFolderPath(
                        Environment.SpecialFolder.LocalApplicationData), "EmulateurTPE");
                    try { Directory.CreateDirectory(donnees); } catch {}
                }
                return donnees;
            }
        }
    }

    abstract class ServeurBase {
        protected readonly IHote hote;
        TcpListener ecoute;
        Thread fil;
        /// <summary>
        /// volatile because the accept loop and connection threads read it while Arreter clears it
        /// from another thread.
        /// </summary>
        volatile bool actif;
        /// <summary>
        /// One lock per server, shared by its connections, so a derived class can run transactions
        /// one at a time.
        /// </summary>
        protected readonly object verrouTransaction = new object();

        protected ServeurBase(IHote hote) { this.hote = hote; }

        public bool Actif { get { return actif; } }

        /// <summary>
        /// Start throws before actif is set if the address or port cannot be bound, so a failed
        /// start leaves the server inactive.
        /// </summary>
        public void Demarrer(IPAddress ip, int port) {
            ecoute = new TcpListener(ip, port);
            ecoute.Start();
            actif = true;
            fil = new Thread(Boucle) { IsBackground = true, Name = "Ecoute" };
            fil.Start();
        }

        /// <summary>
        /// Stopping the listener makes the blocked AcceptTcpClient throw, which ends Boucle;
        /// clearing actif first also keeps errors from connections cut by the stop out of the log.
        /// </summary>
        public void Arreter() {
            actif = false;
            try { if (ecoute != null) ecoute.Stop(); } catch {}
            // Called after actif is cleared, so a transaction coming back from AttendreDecision
            // sees Actif false and turns into Annuler.
            hote.Interrompre();
        }

        /// <summary>
        /// Each client gets its own thread, so a transaction waiting for a decision does not stop
        /// new connections from being accepted.
        /// </summary>
        void Boucle() {
            while (actif) {
                TcpClient client;
                // Any accept failure, including the one caused by Arreter, leaves the loop.
                try { client = ecoute.AcceptTcpClient(); }
                catch { break; }
                Thread t = new Thread(() => {
                    try { Servir(client.Client); }
                    catch (Exception ex) {
                        if (actif) hote.Log("Connexion terminée : " + ex.Message, Genre.Info);
                    }
                    finally {
                        // The socket is always shut down and closed here after Servir; for the
                        // Coupure format this close is the only thing the till receives.
                        try { client.Client.Shutdown(SocketShutdown.Both); } catch {}
                        try { client.Close(); } catch {}
                    }
                });
                t.IsBackground = true;
                t.Name = "Connexion";
                t.Start();
            }
        }

        /// <summary>
        /// Formats at most max bytes as spaced hex pairs, e.g. {0x00, 0x64} gives "00 64"; longer
        /// arrays get a trailing ellipsis.
        /// </summary>
        protected static string Hex(byte[] b, int max) {
            if (b.Length == 0) return "";
            string s = BitConverter.ToString(b, 0, Math.Min(b.Length, max)).Replace('-', ' ');
            return b.Length > max ? s + " …" : s;
        }

        protected static string NouveauNumeroAutorisation() {
            // The upper bound is excluded, so the number runs from 100000 to 999998 and always has
            // six digits.
            return new Random().Next(100000, 999999).ToString();
        }

        protected abstract void Servir(Socket s);
    }

    // ---------------------------------------------------------------
    //  MESSAGES CONCERT V3
    //
    //  TOUS les TLV des messages Concert : tag sur 2 caractères puis
    //  longueur sur 3 caractères.
    // ---------------------------------------------------------------
    static class Concert {
        /// <summary>
        /// Appended right after the fixed "CZ0040320CJ" prefix of every response built in this
        /// file.
        /// </summary>
        public const string CjTpe = "012334753521335";   // borne de saisie du TPE

        // Longueur totale visée pour les réponses longues
        public const int LongueurLongue = 1284;

        /// <summary>
        /// The length is the character count on three digits: Tlv("AE", "10") gives "AE00210";
        /// three digits hold lengths up to 999.
        /// </summary>
        public static string Tlv(string tag, string valeur) {
            return tag + valeur.Length.ToString("000") + valeur;
        }

        /// <summary>
        /// Walks tag(2)/length(3)/value blocks from the start and returns the first matching value;
        /// a non-numeric length, a value running past the end, or a missing tag gives null.
        /// </summary>
        public static string Champ(string trame, string tag) {
            int pos = 0;
            // Stops once fewer than five characters remain, so trailing bytes too short for a
            // header are ignored.
            while (pos + 5 <= trame.Length) {
                string t = trame.Substring(pos, 2);
                int lon;
                if (!int.TryParse(trame.Substring(pos + 2, 3), out lon)) return null;
                if (pos + 5 + lon > trame.Length) return null;
                if (t == tag) return trame.Substring(pos + 5, lon);
                pos += 5 + lon;
            }
            return null;
        }

        /// <summary>
        /// ca, cd and ce echo the request's CA, CD and CE fields; the amount is rewritten on eight
        /// digits, e.g. 7625 gives "00007625".
        /// </summary>
        public static string Acceptee(string ca, long montant, string cd, string ce,
                                      CarteSimulee carte, string autorisation, bool longue) {
            string valeur = "CZ0040320CJ" + CjTpe
                    + Tlv("AE", "10")
                    + Tlv("CA", ca)
                    + Tlv("CB", montant.ToString("00000000"))
                    + Tlv("CC", "00B")
                    + Tlv("CD", cd)
                    + Tlv("CE", ce)
                    + Tlv("AC", autorisation)
                    + Tlv("AL", "1")
                    + Tlv("AA", carte.Pan)
                    + Tlv("AI", carte.Aid)
                    + Tlv("CF", "2000000000");
            if (longue) {
                // Réponse longue : blocs ZX de remplissage jusqu'à LongueurLongue caractères.
                StringBuilder sb = new StringBuilder(valeur);
                // For a 180-character base, five ZX blocks of 205 characters bring it to 1205,
                // then the last block carries 1284 - 1205 - 5 = 74 nines, giving exactly 1284.
                while (LongueurLongue - sb.Length > 205)
                    sb.Append(Tlv("ZX", new string('9', 200)));
                sb.Append(Tlv("ZX", new string('9', LongueurLongue - sb.Length - 5)));
                valeur = sb.ToString();
            }
            return valeur;
        }

        /// <summary>
        /// Unlike Acceptee, the amount is the raw CB text received, and AF carries "11" for a
        /// cancellation and "04" for a refusal.
        /// </summary>
        public static string Refus(string ca, string cbBrut, string cd, string ce, bool annule) {
            return "CZ0040320CJ" + CjTpe
                + Tlv("AE", "01")
                + Tlv("AF", annule ? "11" : "04")
                + Tlv("CA", ca)
                + Tlv("CB", cbBrut)
                + Tlv("CC", "001")
                + Tlv("CD", cd)
                + Tlv("CE", ce);
        }

        /// <summary>
        /// Big-endian header holding only the payload length: 100 bytes give 00 64; ASCII encoding
        /// keeps one byte per character.
        /// </summary>
        public static byte[] LongueurNepting(string p) {
            byte[] d = Encoding.ASCII.GetBytes(p);
            // longueur du message codée sur 2 octets
            return Concat(new byte[] { (byte)(d.Length >> 8), (byte)(d.Length & 255) }, d);
        }
        /// <summary>
        /// The length here counts the two header bytes too: 100 payload bytes give 00 66.
        /// </summary>
        public static byte[] LongueurStandard(string p) {
            byte[] d = Encoding.ASCII.GetBytes(p);
            int lc = d.Length + 2;
            return Concat(new byte[] { (byte)(lc >> 8), (byte)(lc & 255) }, d);
        }
        static byte[] Concat(byte[] a, byte[] b) {
            byte[] r = new byte[a.Length + b.Length];
            Buffer.BlockCopy(a, 0, r, 0, a.Length);
            Buffer.BlockCopy(b, 0, r, a.Length, b.Length);
            return r;
        }
    }

    // ---------------------------------------------------------------
    //  EMULATION CONCERT V3 (TPE cote serveur)
    // ---------------------------------------------------------------
    sealed class ServeurConcert : ServeurBase {
        /// <summary>
        /// ENQ, EOT, ACK and NAK travel alone in the AvecAcquittement exchange, while STX, ETX and
        /// ETB frame its data blocks.
        /// </summary>
        const byte ENQ = 0x05, EOT = 0x04, ACK = 0x06, NAK = 0x15;
        const byte STX = 0x02, ETX = 0x03, ETB = 0x17;

        public ServeurConcert(IHote hote) : base(hote) { }

        // Lecture de la demande : trame « CZ » sans longueur, close après un
        // court silence, ou trame précédée de sa longueur sur 2 octets.
        static byte[] LireDemande(Socket s) {
            List<byte> re = new List<byte>();
            byte[] buf = new byte[4096];
            // The whole read is capped at about 10 s; an empty result means nothing arrived, which
            // ServirTransaction logs as a port test.
            Stopwatch sw = Stopwatch.StartNew();
            while (sw.ElapsedMilliseconds < 10000) {
                // Recomputed each pass: a frame starting with "CZ" has no header, otherwise the
                // first two bytes are a big-endian length, e.g. 00 64 means 100.
                bool sansLongueur = re.Count >= 2 && re[0] == (byte)'C' && re[1] == (byte)'Z';
                int attendu = (re.Count >= 2 && !sansLongueur) ? re[0] * 256 + re[1] : -1;
                // Silence that ends the read: 300 ms for a headerless frame, 200 ms once the
                // announced length is reached, otherwise 10 s, which never ends the read by
                // itself.
                int silence = 10000;
                if (sansLongueur) silence = 300;
                else if (attendu >= 0 && re.Count >= attendu) silence = 200;
                // Poll takes microseconds; a timeout with data in and a short silence ends the
                // read, any other timeout keeps waiting until the 10 s cap.
                if (!s.Poll(silence * 1000, SelectMode.SelectRead)) {
                    if (re.Count > 0 && silence < 10000) break;
                    continue;
                }
                int n = s.Receive(buf);
                // Zero bytes means the till closed its side; what was read so far is returned.
                if (n <= 0) break;
                for (int i = 0; i < n; i++) re.Add(buf[i]);
                // A header counting only the payload, as LongueurNepting writes it, ends the read
                // at length + 2 bytes; one counting itself too, as LongueurStandard writes it,
                // never meets this test and ends through the 200 ms silence.
                if (re.Count >= 2 && ((re[0] != (byte)'C' || re[1] != (byte)'Z')
                        && re.Count >= re[0] * 256 + re[1] + 2))
                    break;                      // trame entiere recue
            }
            return re.ToArray();
        }

        protected override void Servir(Socket s) {
            // A second connection waits here, its request still unread, until the current
            // transaction ends.
            lock (verrouTransaction) { ServirTransaction(s); }
        }

        void ServirTransaction(Socket s) {
            string ip = ((IPEndPoint)s.RemoteEndPoint).Address.ToString();
            byte[] brut = LireDemande(s);
            if (brut.Length == 0) {
                hote.Log("Connexion de " + ip + " sans demande (test de port ?)", Genre.Info);
                return;
            }
            bool sansLongueur = brut.Length >= 2 && brut[0] == (byte)'C'
                && brut[1] == (byte)'Z';
            // Trame à longueur : les 2 premiers octets sont la longueur
            int entete = sansLongueur ? 0 : Math.Min(2, brut.Length);
            // Skips the two header bytes of a length-framed request so the text starts at the
            // first tag; the header only shows, in hex, in the log.
            string texte = Encoding.ASCII.GetString(brut, entete, brut.Length - entete);
            hote.Log("← Demande de " + ip + " : " + brut.Length + " octets"
                + (sansLongueur ? " (sans longueur)" : ", longueur " + Hex(brut, 2))
                + Environment.NewLine + "   " + texte, Genre.Recu);
            // Missing fields get defaults so a partial request still gets an answer: payment, till
            // 01, the default CE value and amount 0.
            string operation = Concert.Champ(texte, "CD") ?? "0";          // 0 paiement, 1 remboursement
            string caisse = Concert.Champ(texte, "CA") ?? "01";
            string caisseAr = Concert.Champ(texte, "CE") ?? "978";
            string montantBrut = Concert.Champ(texte, "CB") ?? "0";
            // The reply is framed like the request, headerless or with a LongueurStandard header,
            // and recorded as a connection test whose Bilan shows whether it left in full.
            if (operation == "I" || operation == "P") {
                // identification / impression : test de connexion — répondre tout de suite
                string texteConnexion = "CZ0040320CJ" + Concert.CjTpe
                    + Concert.Tlv("AE", "10") + Concert.Tlv("CA", caisse)
                    + Concert.Tlv("CD", operation);
                byte[] repConnexion = sansLongueur ? Encoding.ASCII.GetBytes(texteConnexion) : Concert.LongueurStandard(texteConnexion);
                int envoyeConnexion;
                bool okConnexion = Envoyer(s, repConnexion, new[] { repConnexion.Length }, 0,
                    operation == "I" ? "identification OK" : "impression OK",
                    out envoyeConnexion);
                InfoTransaction tc = new InfoTransaction {
                    Operation = operation == "I" ? "Test de connexion" : "Impression",
                    Message = "Caisse connectée", Caisse = caisse, Protocole = Protocole.ConcertV3,
                    SansMontant = true,
                    FormatNom = sansLongueur ? "Sans longueur" : "Longueur avec en-tête",
                    ResultatTpe = "OK",
                    Reponse = okConnexion ? "reçue en entier (" + repConnexion.Length + " o)" : "coupée par la caisse",
                    Attendu = "TPE joignable",
                    Bilan = okConnexion ? InfoTransaction.Etat.Ok : InfoTransaction.Etat.Ecart
                };
                hote.Ecran(EtatEcran.Message, tc);
                hote.Enregistrer(tc);
                // Short pause before returning, after which Boucle closes the socket.
                Thread.Sleep(200);
                return;
            }
            long montant;
            // A non-numeric amount leaves montant at 0, which Pilotage reads as cents 00 and so
            // keeps the window settings.
            long.TryParse(montantBrut, out montant);

            // Pilotage du TPE par les centimes du montant
            string pilotage;
            // Settings are read once, so changes made in the window during the wait do not affect
            // this transaction.
            Reglages reglages = Pilotage.Appliquer(hote.LireReglages(), montant, out pilotage);

            // Operation code 1 shows as a refund, 2 as a cancellation, anything else as a payment.
            InfoTransaction t = new InfoTransaction {
                Montant = montant, Caisse = caisse,
                Carte = reglages.Carte,
                Manuel = reglages.Manuel,
                Operation = (operation == "1" ? "Remboursement"
                            : operation == "2" ? "Annulation" : "Paiement"),
                FinAuto = DateTime.Now.AddSeconds(reglages.DelaiCarte),
                Protocole = Protocole.ConcertV3,
                FormatNom = Pilotage.NomsFormats[(int)reglages.Format],
                Pilotage = pilotage
            };
            hote.Ecran(EtatEcran.Carte, t);
            if (pilotage != null) hote.Log("   Pilotage par les centimes — " + pilotage, Genre.Info);
            hote.Log("   " + t.Operation + " de " + t.MontantTexte
                + " — " + (reglages.Manuel ? "en attente du choix sur le TPE"
                : "lecture carte automatique " + reglages.DelaiCarte + " s"), Genre.Info);

            // Attendre le choix du client sur l'ecran du TPE (ou le delai auto)
            Decision decision = reglages.Manuel
                ? hote.AttendreDecision(120000)
                : hote.AttendreDecision(reglages.DelaiCarte * 1000);
            // No choice in time: manual mode cancels after 120 s, automatic mode uses ResultatAuto
            // after DelaiCarte seconds.
            if (decision == Decision.Aucun)
                decision = reglages.Manuel ? Decision.Annuler : reglages.ResultatAuto;
            // A server stopped during the wait answers with a cancellation whatever was chosen.
            if (!Actif) decision = Decision.Annuler;

            if (decision == Decision.Accepter) {
                // The authorisation screen stays for 1.2 s before the number is drawn and the
                // ticket built.
                hote.Ecran(EtatEcran.Autorisation, t);
                Thread.Sleep(1200);
                t.Autorisation = NouveauNumeroAutorisation();
                t.Ticket = InfoTransaction.FaireTicket(t, "MONTANT :");
            }

            // Only these formats pad an accepted response to 1284 characters; Refus never pads.
            bool longue = reglages.Format == FormatReponse.NeptingLongDecoupe
                       || reglages.Format == FormatReponse.NeptingLongLent
                       || reglages.Format == FormatReponse.AvecAcquittement;
            // Annuler gives AF "11"; any other decision that is not Accepter gives "04".
            string corps = decision == Decision.Accepter
                ? Concert.Acceptee(caisse, montant, operation, caisseAr, reglages.Carte, t.Autorisation, longue)
                : Concert.Refus(caisse, montantBrut, operation, caisseAr, decision == Decision.Annuler);
            string nomEtat = decision == Decision.Accepter ? "acceptée"
                : decision == Decision.Refuser ? "refusée" : "annulée";

            // Defaults fit Coupure, where nothing is sent: envoyeComplet stays true and aucune
            // marks that no response exists, so Conclure still sees a till without a result.
            bool envoyeComplet = true;
            bool aucune = false;
            string bilan = null;           // phrase d'acquittement pour l'acquittement ENQ/ACK
            byte[] rep = null;
            int envoye = 0;
            int paquets = 1;
            // Every case except Coupure and AvecAcquittement sends through Envoyer, which counts
            // the bytes that left in envoye.
            switch (reglages.Format) {
                case FormatReponse.Coupure:
                    // TPE en panne : aucune réponse, connexion fermée
                    hote.Log("→ Coupure : opération " + nomEtat
                        + " sur le TPE, mais AUCUNE réponse envoyée à la caisse", Genre.Alerte);
                    t.Avertissement = "Aucune réponse envoyée à la caisse (format coupure)";
                    aucune = true;
                    break;
                case FormatReponse.NeptingCourt:
                    // Header and body go in a single Send.
                    rep = Concert.LongueurNepting(corps);
                    envoyeComplet = Envoyer(s, rep, new[] { rep.Length }, 0,
                        nomEtat + ", réponse courte en 1 paquet", out envoye);
                    break;
                case FormatReponse.NeptingLongDecoupe:
                case FormatReponse.NeptingLongLent: {
                    rep = Concert.LongueurNepting(corps);
                    // Refusals and cancellations are short, so the long formats still send them in
                    // one packet.
                    if (decision != Decision.Accepter) {
                        envoyeComplet = Envoyer(s, rep, new[] { rep.Length }, 0,
                            nomEtat + ", refus court en 1 paquet", out envoye);
                        break;
                    }
                    // Entête (longueur) partie d'abord, puis corps par paquets
                    bool lent = reglages.Format == FormatReponse.NeptingLongLent;
                    int taillePaquet = lent ? 50 : 300;
                    // The 2-byte header goes alone, then the body in chunks: an accepted
                    // 1284-character body (1286 bytes) gives sizes 2, 300, 300, 300, 300, 84, six
                    // packets.
                    List<int> tailles = new List<int> { 2 };
                    int v = 2;
                    while (v < rep.Length) {
                        tailles.Add(Math.Min(taillePaquet, rep.Length - v));
                        v += taillePaquet;
                    }
                    paquets = tailles.Count;
                    // Slow network: 5 s after the header and 100 ms between 50-byte chunks, about
                    // 7.5 s over 27 packets; the split mode waits 300 ms, then 50 ms.
                    envoyeComplet = Envoyer(s, rep, tailles.ToArray(), lent ? 100 : 50,
                        nomEtat + (lent ? ", réponse longue sur réseau lent"
                                        : ", réponse longue découpée"),
                        out envoye, lent ? 5000 : 300);
                    break;
                }
                case FormatReponse.Standard:
                    rep = Concert.LongueurStandard(corps);
                    envoyeComplet = Envoyer(s, rep, new[] { rep.Length }, 0,
                        nomEtat + ", longueur avec en-tête", out envoye);
                    Thread.Sleep(1000);     // laisser la caisse lire avant que le test ne ferme
                    break;
                case FormatReponse.IngenicoSansLongueur:
                    rep = Encoding.ASCII.GetBytes(corps);       // message seul, pas de longueur
                    envoyeComplet = Envoyer(s, rep, new[] { rep.Length }, 0,
                        nomEtat + ", sans longueur (Ingenico)", out envoye);
                    Thread.Sleep(1000);
                    break;
                case FormatReponse.AvecAcquittement:
                    rep = Encoding.ASCII.GetBytes(corps);
                    // bilan receives the outcome text, which then takes priority in t.Reponse.
                    envoyeComplet = EnvoyerAvecAcquittement(s, rep, nomEtat, out bilan);
                    break;
            }

            if (!envoyeComplet)
                t.Avertissement = "La caisse a coupé la connexion avant la fin de la réponse : elle n'a pas reçu le résultat";
            // Precedence: acknowledged-exchange text, then no response, then a full or partial
            // send with its byte counts.
            if (bilan != null) t.Reponse = bilan;
            else if (aucune) t.Reponse = "aucune (coupure)";
            else if (envoyeComplet)
                t.Reponse = "reçue en entier (" + rep.Length + " o"
                    + (paquets > 1 ? ", " + paquets + " paquets" : "") + ")";
            else t.Reponse = "coupée par la caisse pendant l'envoi (" + envoye + " o partis sur "
                    + rep.Length + ")";
            t.Conclure(decision, envoyeComplet, aucune,
                reglages.Format == FormatReponse.IngenicoSansLongueur && envoyeComplet
                    ? "(si Clyo est réglé en « Ingenico »)" : null);
            // Any decision other than Refuser or Accepter shows the cancelled screen.
            hote.Ecran(decision == Decision.Refuser ? EtatEcran.Refus
                     : decision == Decision.Accepter ? EtatEcran.Acceptee : EtatEcran.Annulee, t);
            hote.Enregistrer(t);
            Thread.Sleep(300);
        }

        /// <summary>
        /// Returns true only after every block is acknowledged and the closing EOT sent; any
        /// exception ends in false, with bilan telling where it stopped.
        /// </summary>
        bool EnvoyerAvecAcquittement(Socket s, byte[] message, string resultat, out string bilan) {
            bilan = null;
            try {
                // 1) ENQ/EOT jusqu'à obtenir l'ACK (le TPE insiste 3 fois puis coupe)
                bool ack = false;
                int essai;
                // Up to three tries of one second: anything but ACK, silence (-1) or an ENQ from
                // the till included, gets an EOT and another try.
                for (essai = 1; essai <= 3 && !ack; essai++) {
                    s.Send(new byte[] { ENQ });
                    hote.Log("→ ENQ (05), essai " + essai + " : le TPE demande à envoyer sa réponse ("
                        + resultat + ")", Genre.Envoye);
                    int r = AttendreOctet(s, 1000);
                    if (r == -2) {
                        bilan = "la caisse a coupé après l'ENQ (essai " + essai + ") : réponse jamais transmise";
                        hote.Log("⚠ " + bilan, Genre.Alerte);
                        return false;
                    }
                    if (r == ACK) {
                        ack = true;
                        hote.Log("← ACK (06) de la caisse", Genre.Recu);
                        // break skips the loop increment, so essai keeps the number of the try
                        // that got the ACK, which bilan reports at the end.
                        break;
                    } else {
                        if (r == ENQ) hote.Log("← ENQ (05) de la caisse (ignoré)", Genre.Recu);
                        s.Send(new byte[] { EOT });
                        hote.Log("→ EOT (04) : pas d'ACK de la caisse"
                            + (r >= 0 ? " (reçu " + r.ToString("X2") + ")" : ""), Genre.Alerte);
                    }
                }
                if (!ack) {
                    bilan = "05-04 ×3 sans ACK de la caisse : réponse jamais transmise (TPE coupe)";
                    hote.Log("⚠ La caisse n'a jamais répondu ACK : le TPE abandonne et coupe,"
                        + " comme le TPE réel. " + bilan, Genre.Alerte);
                    return false;
                }
                // 2) blocs STX+données+ETX/ETB+LRC, chacun acquitté ; NAK = renvoi
                int nbBlocs = (message.Length + 511) / 512;
                for (int b = 0; b < nbBlocs; b++) {
                    int debut = b * 512;
                    int n = Math.Min(512, message.Length - debut);
                    byte[] bloc = new byte[n + 3];
                    bloc[0] = STX;
                    Buffer.BlockCopy(message, debut, bloc, 1, n);
                    // Only the last block ends with ETX; earlier ones end with ETB to say more
                    // follows.
                    bloc[n + 1] = (b == nbBlocs - 1) ? ETX : ETB;
                    byte lrc = 0;
                    // XOR of the data and the ETX/ETB byte, STX excluded: data 41 42 with ETX 03
                    // gives 41^42 = 03, then 03^03 = 00.
                    for (int k = 1; k <= n + 1; k++) lrc ^= bloc[k];
                    bloc[n + 2] = lrc;
                    bool ok = false;
                    // At most two sends per block; a NAK, any other byte or two seconds of silence
                    // causes the resend.
                    for (int renvoi = 0; renvoi < 2 && !ok; renvoi++) {
                        s.Send(bloc);
                        int r = AttendreOctet(s, 2000);
                        if (r == -2) {
                            bilan = "la caisse a coupé pendant l'envoi du bloc " + (b + 1);
                            hote.Log("⚠ " + bilan, Genre.Alerte);
                            return false;
                        }
                        ok = (r == ACK);
                        if (r == NAK) hote.Log("← NAK : bloc " + (b + 1) + " renvoyé", Genre.Alerte);
                    }
                    hote.Log("→ Bloc " + (b + 1) + "/" + nbBlocs + " (" + n + " octets, "
                        + (b == nbBlocs - 1 ? "ETX" : "ETB") + ") " + (ok ? "acquitté" : "NON acquitté"),
                        ok ? Genre.Envoye : Genre.Alerte);
                    // One unacknowledged block ends the transmission without a closing EOT.
                    if (!ok) {
                        bilan = "bloc " + (b + 1) + " non acquitté par la caisse";
                        return false;
                    }
                }
                // 3) EOT de fin de transmission
                s.Send(new byte[] { EOT });
                hote.Log("→ EOT (04) : réponse " + resultat + " transmise avec acquittement ("
                    + message.Length + " octets, " + nbBlocs + " bloc(s))", Genre.Envoye);
                bilan = "reçue avec acquittement (" + message.Length + " o, " + nbBlocs
                    + " bloc(s), ENQ essai " + essai + ")";
                Thread.Sleep(300);
                return true;
            } catch (Exception ex) {
                bilan = "la caisse a coupé la connexion (" + ex.GetType().Name + ")";
                hote.Log("⚠ " + bilan, Genre.Alerte);
                return false;
            }
        }

        /// <summary>Attend un octet : ACK, NAK, ou -2 si la caisse a coupé.</summary>
        static int AttendreOctet(Socket s, int ms) {
            // -1 means nothing within ms milliseconds; of up to 64 bytes read at once, an ACK or
            // NAK anywhere wins, otherwise the first byte is returned and the rest dropped.
            if (!s.Poll(ms * 1000, SelectMode.SelectRead)) return -1;
            byte[] rec = new byte[64];
            int n = s.Receive(rec);
            if (n <= 0) return -2;
            for (int i = 0; i < n; i++)
                if (rec[i] == ACK || rec[i] == NAK) return rec[i];
            return rec[0];
        }

        /// <summary>Envoi par paquets, en gardant la trace de ce qui est parti.</summary>
        bool Envoyer(Socket s, byte[] rep, int[] tailles, int pauseMs, string libelle,
                     out int envoye, int pauseApresLongueurMs = 0) {
            // Counts only packets whose Send returned, so after a failure it shows how far the
            // response got before the till cut the connection.
            envoye = 0;
            try {
                for (int p = 0; p < tailles.Length; p++) {
                    s.Send(rep, envoye, tailles[p], SocketFlags.None);
                    envoye += tailles[p];
                    // After the first packet the longer pause, when given, replaces the regular
                    // one; no pause follows the last packet.
                    if (p == 0 && pauseApresLongueurMs > 0 && tailles.Length > 1)
                        Thread.Sleep(pauseApresLongueurMs);   // laisse la caisse lire la longueur seule
                    else if (pauseMs > 0 && p < tailles.Length - 1)
                        Thread.Sleep(pauseMs);                // pause entre les paquets
                }
                // Logged only after the last packet, with the first 8 bytes in hex to show the
                // header.
                hote.Log("→ Réponse " + libelle + " : " + rep.Length + " octets en "
                    + tailles.Length + " paquet(s), début " + Hex(rep, 8), Genre.Envoye);
                return true;
            } catch (Exception ex) {
                hote.Log("⚠ La caisse a coupé la connexion pendant l'envoi : " + envoye
                    + " octets envoyés sur " + rep.Length + " (" + libelle + "). La caisse n'a PAS"
                    + " reçu le résultat. [" + ex.GetType().Name + "]", Genre.Alerte);
                return false;
            }
        }
    }
}
