/*
 * Hosts the emulator's window and connects it to the protocol servers, which run on other threads.
 * Demarrer builds a Concert or Nepting server from the chosen protocol and port. That server then
 * calls back through IHote to log, take a snapshot of the settings, change the TPE screen, add
 * history rows and wait for the operator's button. Every call that touches controls is moved onto
 * the window's thread by SurFenetre. The operator's decision crosses threads through choix and
 * interrompu under verrouDecision, and Monitor pulses wake the waiting thread. A 250 ms timer
 * keeps the countdown on the screen moving.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Threading;
using System.Windows.Forms;

namespace EmulateurTPE {
    /// <summary>
    /// Fenêtre de l'émulateur : réglages, journal, écran du TPE avec ses boutons, et historique de
    /// ce que la caisse aurait dû montrer. Les serveurs l'appellent par IHote.
    /// </summary>
    sealed class FenetrePrincipale : Form, IHote {
        /// <summary>
        /// Internal because the tests drive these controls directly. The item order must follow the
        /// Protocole enum, since Demarrer and LireReglages cast SelectedIndex straight to it.
        /// </summary>
        internal readonly ComboBox choixProtocole = Liste("Concert V3", "Nepting NSP");
        /// <summary>
        /// LireReglages casts the index to FormatReponse, so Pilotage.NomsFormats must list its
        /// names in enum order.
        /// </summary>
        internal readonly ComboBox choixFormat = Liste(Pilotage.NomsFormats);
        internal readonly CheckBox caseCoupure = new CheckBox { Text = "Nepting : coupure, sans réponse finale" };
        internal readonly TextBox texteCode = new TextBox();
        internal readonly CheckBox caseManuel = new CheckBox { Text = "Choix manuel sur le TPE" };
        /// <summary>
        /// Seconds before the automatic card reading, from 0 to 120 and 3 by default. LireReglages
        /// reads it as DelaiCarte.
        /// </summary>
        internal readonly NumericUpDown nombreDelai = new NumericUpDown { Minimum = 0, Maximum = 120, Value = 3 };
        /// <summary>
        /// LireReglages adds one to the index before casting to Decision, so Accepté at index 0
        /// becomes the Decision with value 1. The tests pick index 1 for a refusal and index 2 for
        /// a cancellation.
        /// </summary>
        internal readonly ComboBox choixResultat = Liste("Accepté", "Refusé", "Annulé");
        /// <summary>
        /// The items are the CarteSimulee objects themselves, so LireReglages casts SelectedItem
        /// back with no lookup.
        /// </summary>
        internal readonly ComboBox choixCarte = Liste(CarteSimulee.Toutes);
        internal readonly CheckBox casePilote = new CheckBox { Text = "Pilotage par les centimes" };
        internal readonly NumericUpDown nombrePort = new NumericUpDown { Minimum = 1, Maximum = 65535, Value = 8888 };
        internal readonly Button boutonDemarrer = new Button { Text = "Démarrer" };
        internal readonly Button boutonArreter = new Button { Text = "Arrêter", Enabled = false };
        internal readonly Label ecran = new Label {
            BackColor = Color.Black, ForeColor = Color.LightGreen, Font = new Font(FontFamily.GenericMonospace, 9f),
            TextAlign = ContentAlignment.TopCenter, Text = "EMULATEUR TPE"
        };
        internal readonly Button boutonAccepter = new Button { Text = "Accepter", BackColor = Color.LightGreen };
        internal readonly Button boutonRefuser = new Button { Text = "Refuser", BackColor = Color.LightCoral };
        internal readonly Button boutonAnnuler = new Button { Text = "Annuler", BackColor = Color.Khaki };
        internal readonly ListView historique = new ListView {
            View = View.Details, FullRowSelect = true, GridLines = true
        };
        internal readonly RichTextBox journal = new RichTextBox { ReadOnly = true, BackColor = Color.White };
        /// <summary>
        /// Ticks on the window's thread four times a second, only to refresh the countdown.
        /// </summary>
        readonly System.Windows.Forms.Timer minuterie = new System.Windows.Forms.Timer { Interval = 250 };

        /// <summary>
        /// Null while stopped, and replaced only after a successful start.
        /// </summary>
        ServeurBase serveur;
        /// <summary>
        /// Read and written only on the window's thread, in SurFenetre actions and timer ticks, so
        /// these need no lock.
        /// </summary>
        EtatEcran etatEcran;
        InfoTransaction infoEcran;

        // The operator's choice, handed from the window's thread to the server's.
        readonly object verrouDecision = new object();
        /// <summary>
        /// The last button pressed that AttendreDecision has not yet consumed, or Aucun when there
        /// is none. interrompu stays true from Interrompre until the next Demarrer.
        /// </summary>
        Decision choix = Decision.Aucun;
        bool interrompu;
        /// <summary>
        /// Static, so every window instance serialises its appends to the shared log file.
        /// </summary>
        static readonly object verrouFichier = new object();

        public FenetrePrincipale() {
            Text = "Émulateur TPE";
            ClientSize = new Size(1120, 760);
            MinimumSize = new Size(900, 600);
            choixProtocole.SelectedIndex = 0;
            choixFormat.SelectedIndex = (int)FormatReponse.Standard;
            choixResultat.SelectedIndex = 0;
            choixCarte.SelectedIndex = 0;

            GroupBox groupeReglages = new GroupBox { Text = "Réglages", Bounds = new Rectangle(10, 10, 340, 420) };
            // Each row sits 32 pixels below the last. After the ten rows y is 22 + 10 × 32 = 342,
            // so the two buttons sit at 350, inside the 420-pixel group.
            int y = 22;
            foreach (Control[] ligne in new[] {
                    new Control[] { Etiquette("Protocole"), choixProtocole },
                    new Control[] { Etiquette("Format de réponse"), choixFormat },
                    new Control[] { caseCoupure },
                    new Control[] { Etiquette("Code commerçant"), texteCode },
                    new Control[] { caseManuel },
                    new Control[] { Etiquette("Lecture carte (s)"), nombreDelai },
                    new Control[] { Etiquette("Résultat automatique"), choixResultat },
                    new Control[] { Etiquette("Carte"), choixCarte },
                    new Control[] { casePilote },
                    new Control[] { Etiquette("Port"), nombrePort } }) {
                // A lone check box takes the full width. Otherwise a label goes on the left, moved
                // down 3 pixels to line up with the field on the right.
                if (ligne.Length == 1) ligne[0].Bounds = new Rectangle(10, y, 320, 24);
                else {
                    ligne[0].Bounds = new Rectangle(10, y + 3, 130, 20);
                    ligne[1].Bounds = new Rectangle(145, y, 185, 24);
                }
                groupeReglages.Controls.AddRange(ligne);
                y += 32;
            }
            boutonDemarrer.Bounds = new Rectangle(10, y + 8, 155, 32);
            boutonArreter.Bounds = new Rectangle(175, y + 8, 155, 32);
            groupeReglages.Controls.AddRange(new Control[] { boutonDemarrer, boutonArreter });

            GroupBox groupeEcran = new GroupBox { Text = "Écran du TPE", Bounds = new Rectangle(360, 10, 320, 420) };
            ecran.Bounds = new Rectangle(10, 22, 300, 340);
            boutonAccepter.Bounds = new Rectangle(10, 372, 95, 36);
            boutonRefuser.Bounds = new Rectangle(112, 372, 95, 36);
            boutonAnnuler.Bounds = new Rectangle(214, 372, 95, 36);
            groupeEcran.Controls.AddRange(new Control[] { ecran, boutonAccepter, boutonRefuser, boutonAnnuler });

            GroupBox groupeHistorique = new GroupBox { Text = "Historique", Bounds = new Rectangle(690, 10, 420, 420) };
            groupeHistorique.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            historique.Bounds = new Rectangle(10, 22, 400, 388);
            historique.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            groupeHistorique.Controls.Add(historique);
            // This column order must match the sub-item array built in Enregistrer.
            foreach (string colonne in new[] { "Début", "Protocole", "Opération", "Montant", "Format",
                    "Résultat TPE", "Réponse", "Attendu sur la caisse" })
                historique.Columns.Add(colonne, 110);
            journal.Bounds = new Rectangle(10, 440, 1100, 310);
            journal.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            Controls.AddRange(new Control[] { groupeReglages, groupeEcran, groupeHistorique, journal });

            boutonDemarrer.Click += (s, e) => Demarrer();
            boutonArreter.Click += (s, e) => Arreter();
            boutonAccepter.Click += (s, e) => Choisir(Decision.Accepter);
            boutonRefuser.Click += (s, e) => Choisir(Decision.Refuser);
            boutonAnnuler.Click += (s, e) => Choisir(Decision.Annuler);
            // Redraws the screen so the countdown to the automatic card reading moves.
            minuterie.Tick += (s, e) => { if (etatEcran == EtatEcran.Carte && infoEcran != null) Afficher(); };
            minuterie.Start();
            FormClosing += (s, e) => { minuterie.Stop(); if (serveur != null) serveur.Arreter(); };
        }

        static ComboBox Liste(params object[] elements) {
            ComboBox c = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList };
            c.Items.AddRange(elements);
            return c;
        }

        static Label Etiquette(string texte) { return new Label { Text = texte }; }

        static string NomProtocole(Protocole p) { return p == Protocole.ConcertV3 ? "Concert V3" : "Nepting NSP"; }

        void Demarrer() {
            // Read directly, because Demarrer runs on the window's thread from the button click.
            Protocole protocole = (Protocole)choixProtocole.SelectedIndex;
            int port = (int)nombrePort.Value;
            // interrompu must be cleared here. Left true from an earlier Interrompre, it would
            // make every AttendreDecision of the new server return Aucun at once. Any stale click
            // is dropped as well.
            lock (verrouDecision) { interrompu = false; choix = Decision.Aucun; }
            ServeurBase nouveau = protocole == Protocole.ConcertV3
                ? (ServeurBase)new ServeurConcert(this) : new ServeurNepting(this);
            try {
                // If the start fails, the error is logged and serveur and both buttons are left as
                // they were.
                nouveau.Demarrer(IPAddress.Any, port);
            } catch (Exception ex) {
                Log("Impossible d'ouvrir le port " + port + " : " + ex.Message, Genre.Erreur);
                return;
            }
            serveur = nouveau;
            boutonDemarrer.Enabled = false;
            boutonArreter.Enabled = true;
            Log("Serveur " + NomProtocole(protocole) + " à l'écoute sur le port " + port, Genre.Info);
        }

        void Arreter() {
            // Runs even when no server is running; the buttons and the log line are reset in every
            // case.
            if (serveur != null) serveur.Arreter();
            serveur = null;
            boutonDemarrer.Enabled = true;
            boutonArreter.Enabled = false;
            Log("Serveur arrêté", Genre.Info);
        }

        void Choisir(Decision d) {
            // Overwrites any click not yet consumed, so the last button wins. PulseAll wakes a
            // thread blocked in AttendreDecision so it can return at once.
            lock (verrouDecision) { choix = d; Monitor.PulseAll(verrouDecision); }
        }

        /// <summary>Runs on the window's thread, waiting for it; does nothing once it is closed.</summary>
        void SurFenetre(Action action) {
            // Invoke blocks the calling server thread until the action has run. Once the window is
            // disposed, the exceptions are swallowed and the action is skipped, which is why
            // LireReglages can return null.
            if (!InvokeRequired) { action(); return; }
            try { Invoke(action); } catch (ObjectDisposedException) {} catch (InvalidOperationException) {}
        }

        // ---- IHote ------------------------------------------------------

        public void Log(string texte, Genre genre) {
            // Taken once so the file line and the on-screen line carry the same time.
            DateTime maintenant = DateTime.Now;
            lock (verrouFichier) {
                // A failed write to the file is ignored, and the on-screen journal is still
                // updated.
                try {
                    File.AppendAllText(Path.Combine(Dossiers.Donnees, "EmulateurTPE.log"),
                        maintenant.ToString("dd/MM/yyyy HH:mm:ss") + "  " + texte + Environment.NewLine);
                } catch {}
            }
            SurFenetre(() => {
                // Moving the selection to the end makes SelectionColor apply only to the text
                // appended next.
                journal.SelectionStart = journal.TextLength;
                journal.SelectionColor = genre == Genre.Recu ? Color.DarkBlue
                    : genre == Genre.Envoye ? Color.DarkGreen
                    : genre == Genre.Alerte ? Color.DarkOrange
                    : genre == Genre.Erreur ? Color.Red : Color.Black;
                journal.AppendText(maintenant.ToString("HH:mm:ss") + "  " + texte + Environment.NewLine);
                journal.ScrollToCaret();
            });
        }

        public Reglages LireReglages() {
            Reglages r = null;
            // Server threads may not touch controls, so the whole settings record is built on the
            // window's thread in one go. This gives a consistent snapshot; r stays null if the
            // window is already gone.
            SurFenetre(() => r = new Reglages {
                Protocole = (Protocole)choixProtocole.SelectedIndex,
                Format = (FormatReponse)choixFormat.SelectedIndex,
                NspCoupure = caseCoupure.Checked,
                CodeCommercant = texteCode.Text,
                Manuel = caseManuel.Checked,
                DelaiCarte = (int)nombreDelai.Value,
                ResultatAuto = (Decision)(choixResultat.SelectedIndex + 1),
                Carte = (CarteSimulee)choixCarte.SelectedItem,
                PiloteCentimes = casePilote.Checked
            });
            return r;
        }

        public void Ecran(EtatEcran etat, InfoTransaction t) {
            // A click made before the card is asked for belongs to no transaction.
            if (etat == EtatEcran.Carte) lock (verrouDecision) choix = Decision.Aucun;
            // State and info are assigned on the window's thread because the timer reads them
            // there.
            SurFenetre(() => { etatEcran = etat; infoEcran = t; Afficher(); });
        }

        void Afficher() {
            // Expects infoEcran to be set; the timer tick checks this before calling.
            InfoTransaction t = infoEcran;
            List<string> lignes = new List<string> { t.Operation };
            // The amount is left off for operations without one and for plain message screens.
            if (!t.SansMontant && etatEcran != EtatEcran.Message) lignes.Add(t.MontantTexte);
            switch (etatEcran) {
                case EtatEcran.Carte:
                    lignes.Add("PRESENTER CARTE");
                    if (t.Carte != null) lignes.Add(t.Carte.Nom);
                    // Remaining seconds are rounded up and never go below zero. With FinAuto 2.3 s
                    // away the screen shows 3 s, and once it has passed, 0 s.
                    lignes.Add(t.Manuel ? "Choix sur le TPE : Accepter, Refuser ou Annuler"
                        : "Lecture automatique dans "
                          + Math.Max(0, (int)Math.Ceiling((t.FinAuto - DateTime.Now).TotalSeconds)) + " s");
                    break;
                case EtatEcran.Autorisation:
                    lignes.Add("AUTORISATION EN COURS");
                    break;
                case EtatEcran.Acceptee:
                    lignes.Add("ACCEPTEE");
                    // The ticket carries the authorisation number itself.
                    if (t.Ticket != null) { lignes.Add(""); lignes.AddRange(t.Ticket); }
                    else if (t.Autorisation != null) lignes.Add("No AUTO : " + t.Autorisation);
                    break;
                case EtatEcran.Refus:
                    lignes.Add("REFUSEE");
                    break;
                case EtatEcran.Annulee:
                    lignes.Add("ANNULEE");
                    break;
            }
            if (t.Message != null) lignes.Add(t.Message);
            if (t.Avertissement != null) lignes.Add("⚠ " + t.Avertissement);
            lignes.Add("");
            // An empty FormatNom skips the format line.
            if (t.FormatNom != "") lignes.Add("Format : " + t.FormatNom);
            if (t.Pilotage != null) lignes.Add(t.Pilotage);
            ecran.Text = string.Join(Environment.NewLine, lignes.ToArray());
        }

        public void Enregistrer(InfoTransaction t) {
            SurFenetre(() => {
                ListViewItem ligne = new ListViewItem(new[] {
                    t.Debut.ToString("HH:mm:ss"), NomProtocole(t.Protocole), t.Operation,
                    t.SansMontant ? "" : t.MontantTexte, t.FormatNom, t.ResultatTpe, t.Reponse, t.Attendu });
                // Row colour follows Bilan: green for Ok, moccasin for Refus (refused and
                // cancelled alike, as the tests expect), light coral for Ecart and white
                // otherwise.
                ligne.BackColor = t.Bilan == InfoTransaction.Etat.Ok ? Color.PaleGreen
                    : t.Bilan == InfoTransaction.Etat.Refus ? Color.Moccasin
                    : t.Bilan == InfoTransaction.Etat.Ecart ? Color.LightCoral : Color.White;
                historique.Items.Add(ligne);
                ligne.EnsureVisible();
            });
            // Logged after the blocking Invoke, so the row already exists when the journal line
            // appears. An Ecart is logged as an alert.
            Log("Historique : " + t.Operation + (t.SansMontant ? "" : " de " + t.MontantTexte)
                + " — TPE " + t.ResultatTpe + " — " + t.Reponse + " — attendu sur la caisse : "
                + t.Attendu, t.Bilan == InfoTransaction.Etat.Ecart ? Genre.Alerte : Genre.Info);
        }

        public Decision AttendreDecision(int ms) {
            Stopwatch chrono = Stopwatch.StartNew();
            lock (verrouDecision) {
                while (choix == Decision.Aucun && !interrompu) {
                    // The deadline runs from entry, so a wake-up that finds no decision waits only
                    // for what is left. With ms = 100 and a wake-up after 30 ms, the next Wait
                    // lasts about 70 ms.
                    long reste = ms - chrono.ElapsedMilliseconds;
                    if (reste <= 0) break;
                    Monitor.Wait(verrouDecision, (int)reste);
                }
                // interrompu is left set, so later waits keep returning Aucun until Demarrer
                // clears it.
                if (interrompu) return Decision.Aucun;
                // The decision is consumed, so a second call will not see it again. A click made
                // while nobody waits is returned by the next call, unless Ecran moves to the card
                // prompt first.
                Decision d = choix;
                choix = Decision.Aucun;
                return d;
            }
        }

        public void Interrompre() {
            // Also drops any pending click, and wakes every waiting thread so it returns Aucun
            // without waiting out its delay.
            lock (verrouDecision) { interrompu = true; choix = Decision.Aucun; Monitor.PulseAll(verrouDecision); }
        }
    }
}
