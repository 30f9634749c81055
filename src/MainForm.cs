/*
 * Runs a three-page Windows Forms installer window (welcome, working, done) and moves between the
 * pages with Show. Install, use-existing and undo requests go through Go or RunUndo, which run the
 * Installer on a thread-pool thread; its Log, Progress and StepChanged callbacks come back to the
 * window through Say and Ui. The busy flag and the CancellationTokenSource are the shared state
 * that blocks a second run and decides what Cancel and closing the window may do. Go stores its
 * last arguments so "Try again" can repeat the same run, and automatic runs (O.AutoUi) click
 * through the same paths by themselves and then close.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace DorveNia
{
    // One green-on-black window with three pages: welcome, working and done.
    internal class MainForm : Form
    {
        // ----- drawing helpers ------------------------------------------------
        static readonly Color Bg = Color.FromArgb(8, 12, 8);
        /// <summary>
        /// Green is the accent for titles, borders and finished steps, Dim marks idle steps and
        /// hints, and Warn marks problems, stopped states and the antivirus note.
        /// </summary>
        static readonly Color Green = Color.FromArgb(80, 255, 110);
        static readonly Color Dim = Color.FromArgb(150, 210, 160);
        static readonly Color BoxBg = Color.FromArgb(16, 26, 18);
        static readonly Color BtnBg = Color.FromArgb(0, 135, 50);
        static readonly Color Warn = Color.FromArgb(255, 210, 90);

        /// <summary>
        /// Each call builds a new Font object; Mono defaults to bold where F defaults to regular.
        /// </summary>
        static Font F(float s, FontStyle st = FontStyle.Regular) { return new Font("Segoe UI", s, st); }
        static Font Mono(float s, FontStyle st = FontStyle.Bold) { return new Font("Consolas", s, st); }

        /// <summary>
        /// Big buttons are the main green actions with no border; small ones are darker with a
        /// one-pixel green border. Flat style with UseVisualStyleBackColor off is what lets the
        /// chosen BackColor show.
        /// </summary>
        Button Btn(string text, Rectangle r, bool big)
        {
            return new Button
            {
                Text = text,
                Bounds = r,
                Font = big ? F(16, FontStyle.Bold) : F(11, FontStyle.Regular),
                FlatStyle = FlatStyle.Flat,
                BackColor = big ? BtnBg : Color.FromArgb(30, 45, 32),
                ForeColor = Color.White,
                UseVisualStyleBackColor = false,
                Cursor = Cursors.Hand,
                FlatAppearance = { BorderColor = Green, BorderSize = big ? 0 : 1 }
            };
        }

        Label Lbl(string text, Rectangle r, Font f, Color c)
        {
            // UseMnemonic is off so an ampersand in a folder path is shown as-is instead of
            // becoming an access-key underline; AutoSize is off so long text wraps inside the
            // given rectangle.
            return new Label { Text = text, Bounds = r, Font = f, ForeColor = c, AutoSize = false, BackColor = Color.Transparent, UseMnemonic = false };
        }

        // ----- members ---------------------------------------------------------
        readonly Options O;
        readonly Paths P;
        readonly Installer I;
        /// <summary>
        /// Stays 1 unless a run finishes: Go sets 0 on success and 3 on cancel, and RunUndo sets 0
        /// on success; a PlainError leaves it at 1.
        /// </summary>
        public int ExitCode = 1;

        Panel welcome, work, done;
        Label wText, spaceLbl, foundLbl, haveGameLbl;
        TextBox dirBox;
        Button browse, install, useExisting, pickExisting, findExisting;
        CheckBox keep;
        Label status;
        ProgressBar bar;
        TextBox logBox;
        Button cancel, retry, closeW;
        Label doneText;
        Button signup, play, closeD;
        Label credit;
        LinkLabel about, undoLink;
        /// <summary>
        /// The three step labels of the working page; each one's Tag holds the plain step text so
        /// SetStep and Go can rebuild the status prefix.
        /// </summary>
        readonly Label[] steps = new Label[3];

        string existing;                 // a game copy we found (Use it, no download)
        string lastDir, lastExisting; bool lastKeep; // for "Try again"
        /// <summary>
        /// Only non-null while Go is running; RunUndo never creates one, so the Cancel and closing
        /// handlers read null as "nothing that can be cancelled".
        /// </summary>
        CancellationTokenSource cts;
        bool busy;
        string doneClient;               // folder with the new game, for the Play button
        /// <summary>
        /// Counts screenshots so their file names sort in the order they were taken.
        /// </summary>
        int snapNo;

        public MainForm(Options o, Paths p)
        {
            O = o; P = p;
            // The Installer calls these from its worker thread. Log goes through Say and the other
            // two through Ui, so controls are only touched on the UI thread.
            I = new Installer(o, p);
            I.Log = s => Say(s);
            // The fraction is scaled to the bar's 0..1000 range and clamped, e.g. 0.4567 gives
            // 456, 1.2 gives 1000 and -0.1 gives 0.
            I.Progress = (t, f) => Ui(() => { status.Text = t; bar.Value = Math.Max(0, Math.Min(1000, (int)(f * 1000))); });
            I.StepChanged = (n, st) => Ui(() => SetStep(n, st));

            Text = Program.Title + (p.Test ? "  [TEST MODE - fake folders]" : "");
            SuspendLayout();
            // The layout below uses pixel coordinates for 96 DPI; Dpi scaling grows them on
            // screens with a higher setting.
            AutoScaleDimensions = new SizeF(96, 96);
            AutoScaleMode = AutoScaleMode.Dpi;
            Font = F(11);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(860, 640);
            BackColor = Bg;
            ForeColor = Green;
            // If the icon cannot be read from the executable, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            Controls.Add(Lbl("MxO REVIVED", new Rectangle(28, 14, 600, 52), Mono(28, FontStyle.Bold), Green));
            Controls.Add(Lbl("Free fan server for The Matrix Online", new Rectangle(32, 64, 600, 26), F(12), Dim));

            // ---------------- welcome -----------------------------------------
            welcome = new Panel { Bounds = new Rectangle(0, 100, 860, 490), BackColor = Bg };
            wText = Lbl("This downloads the game (about 1.3 GB, about 5.6 GB installed) and sets it up so it connects to MxO Revived.\r\nIt takes about 10 - 30 minutes, depending on your internet.",
                new Rectangle(28, 6, 804, 56), F(12), Color.White);
            welcome.Controls.Add(wText);
            welcome.Controls.Add(Lbl("Install the game into this folder:", new Rectangle(28, 72, 600, 26), F(12, FontStyle.Bold), Green));
            // The folder comes from the options if one was given, otherwise from the program
            // default.
            dirBox = new TextBox { Bounds = new Rectangle(28, 100, 640, 30), Font = F(12), BackColor = BoxBg, ForeColor = Color.White, BorderStyle = BorderStyle.FixedSingle, Text = O.Dir ?? Program.DefaultDir };
            browse = Btn("Change...", new Rectangle(680, 98, 152, 34), false);
            spaceLbl = Lbl("", new Rectangle(28, 134, 804, 24), F(10.5f), Dim);
            keep = new CheckBox { Text = "Keep the downloaded file after installing (1.3 GB - only useful to install again later)", Bounds = new Rectangle(28, 162, 804, 28), Font = F(10.5f), ForeColor = Dim, BackColor = Bg, Checked = O.KeepDownload };
            install = Btn("Install", new Rectangle(28, 200, 380, 68), true);
            welcome.Controls.AddRange(new Control[] { dirBox, browse, spaceLbl, keep, install });

            haveGameLbl = Lbl("Already have the game?", new Rectangle(28, 296, 230, 26), F(11), Dim);
            pickExisting = Btn("Choose its folder...", new Rectangle(262, 288, 250, 40), false);
            findExisting = Btn("Find it for me", new Rectangle(524, 288, 200, 40), false);
            foundLbl = Lbl("", new Rectangle(28, 336, 804, 80), F(11.5f), Color.White);
            // The found-game text and its button stay hidden until ShowExisting has a folder to
            // offer.
            foundLbl.Visible = false;
            useExisting = Btn("Use my existing game", new Rectangle(28, 418, 380, 52), false);
            useExisting.Font = F(13, FontStyle.Bold);
            useExisting.Visible = false;
            welcome.Controls.AddRange(new Control[] { haveGameLbl, pickExisting, findExisting, foundLbl, useExisting });

            // ---------------- working -----------------------------------------
            work = new Panel { Bounds = new Rectangle(0, 100, 860, 490), BackColor = Bg, Visible = false };
            string[] stepTxt = { "1.  Download the game", "2.  Unpack the game", "3.  Set up MxO Revived" };
            for (int i = 0; i < 3; i++)
            {
                // Every step starts with the empty "[  ]" marker; SetStep swaps it for ">>", "OK",
                // "--" or "!!".
                steps[i] = Lbl("[  ]  " + stepTxt[i], new Rectangle(28, 4 + i * 32, 804, 30), Mono(13, FontStyle.Bold), Dim);
                steps[i].Tag = stepTxt[i];
                work.Controls.Add(steps[i]);
            }
            status = Lbl("", new Rectangle(28, 106, 804, 28), F(12, FontStyle.Bold), Color.White);
            bar = new ProgressBar { Bounds = new Rectangle(28, 138, 804, 26), Maximum = 1000, Style = ProgressBarStyle.Continuous };
            logBox = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical,
                Bounds = new Rectangle(28, 174, 804, 236), BackColor = BoxBg, ForeColor = Green,
                Font = new Font("Consolas", 10), BorderStyle = BorderStyle.FixedSingle, TabStop = false };
            // Cancel and the Close button below share the same rectangle; Go, Failed and RunUndo
            // keep only one of them visible at a time.
            cancel = Btn("Cancel", new Rectangle(652, 424, 180, 48), false);
            retry = Btn("Try again", new Rectangle(28, 420, 300, 56), true);
            retry.Visible = false;
            closeW = Btn("Close", new Rectangle(652, 424, 180, 48), false);
            closeW.Visible = false;
            work.Controls.AddRange(new Control[] { status, bar, logBox, cancel, retry, closeW });

            // ---------------- done --------------------------------------------
            done = new Panel { Bounds = new Rectangle(0, 100, 860, 490), BackColor = Bg, Visible = false };
            done.Controls.Add(Lbl("ALL DONE!", new Rectangle(28, 4, 804, 44), Mono(22, FontStyle.Bold), Green));
            doneText = Lbl("", new Rectangle(28, 52, 804, 210), F(11.5f), Color.White);
            signup = Btn("Next: create your account", new Rectangle(28, 270, 400, 64), true);
            play = Btn("Play", new Rectangle(444, 270, 200, 64), true);
            closeD = Btn("Close", new Rectangle(660, 278, 172, 48), false);
            // The note's line breaks are turned into spaces so the label wraps it to its own
            // width.
            var av = Lbl(("Antivirus: " + Common.AntivirusGameNote).Replace("\r\n", " "), new Rectangle(28, 352, 804, 100), F(10), Warn);
            done.Controls.AddRange(new Control[] { doneText, signup, play, closeD, av });

            // ---------------- footer ------------------------------------------
            credit = Lbl("Game files provided by the MxOemu project (mxoemu.info)", new Rectangle(28, 604, 520, 24), F(9.5f), Dim);
            about = new LinkLabel { Text = "About / licenses", Bounds = new Rectangle(560, 604, 130, 24), Font = F(9.5f), LinkColor = Green, ActiveLinkColor = Color.White, BackColor = Bg };
            // The undo link is only offered when the state file exists; Go checks again after each
            // run and RunUndo hides it.
            undoLink = new LinkLabel { Text = "Undo MxO Revived", Bounds = new Rectangle(700, 604, 140, 24), Font = F(9.5f), LinkColor = Green, ActiveLinkColor = Color.White, BackColor = Bg, Visible = File.Exists(P.StateFile) };

            Controls.AddRange(new Control[] { welcome, work, done, credit, about, undoLink });
            ResumeLayout(false);

            // ---------------- events ------------------------------------------
            dirBox.TextChanged += (s, e) => UpdateSpace();
            browse.Click += (s, e) => Browse();
            // Install passes no existing folder, so the game is downloaded; "Use my existing game"
            // passes the found folder and never keeps a download.
            install.Click += async (s, e) => await Go(dirBox.Text, null, keep.Checked);
            pickExisting.Click += (s, e) => PickExisting();
            findExisting.Click += async (s, e) => await FindExisting();
            useExisting.Click += async (s, e) => await Go(dirBox.Text, existing, false);
            cancel.Click += (s, e) =>
            {
                // Without a running install there is nothing to cancel; automatic runs skip the
                // question and cancel at once.
                if (cts == null) return;
                if (!O.AutoUi && MessageBox.Show(this, "Stop the installation now?\r\n" + Installer.PausedText,
                    Program.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
                // The modal question lets the install finish in the background, and Go's finally
                // then clears cts, so it is checked again.
                if (cts == null) return; // it finished while the question was up
                cancel.Enabled = false;
                status.Text = "Stopping ...";
                FileLog.Write("(Cancel button pressed)");
                cts.Cancel();
            };
            retry.Click += async (s, e) =>
            {
                // RunUndo clears lastDir and lastExisting and sets O.Undo when it fails or when
                // the window was started in undo mode, so this button then repeats the undo;
                // otherwise it repeats Go with the remembered arguments.
                if (lastDir == null && lastExisting == null && O.Undo) await RunUndo();
                else await Go(lastDir, lastExisting, lastKeep);
            };
            closeW.Click += (s, e) => Close();
            closeD.Click += (s, e) => Close();
            signup.Click += (s, e) => OpenViaShell(Common.SignupUrl, "sign-up page");
            play.Click += (s, e) => Play();
            about.LinkClicked += (s, e) => About();
            // An undo is not started while an install or another undo is running.
            undoLink.LinkClicked += async (s, e) => { if (!busy) await RunUndo(); };
            FormClosing += (s, e) =>
            {
                // Closing while working asks first; answering No keeps the window open. A yes
                // cancels the work, which then resumes on the next run. An undo cannot be
                // cancelled, so the window stays open until it is done.
                if (busy && !O.AutoUi)
                {
                    if (cts == null) { e.Cancel = true; return; }
                    if (MessageBox.Show(this, "Stop now? " + Installer.PausedText,
                        Program.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) { e.Cancel = true; return; }
                    FileLog.Write("(window closed while busy)");
                    // The install may have ended while the question was open, which leaves cts
                    // null.
                    if (cts != null) cts.Cancel();
                }
            };
            // Startup work waits until the window is shown, so snapshots and automatic runs see a
            // drawn form.
            Shown += async (s, e) => await OnShown();

            // The folder box text was set before TextChanged had a handler, so the space line is
            // filled once by hand.
            UpdateSpace();
        }

        // In automatic UI runs the window does not take the focus when it is shown.
        protected override bool ShowWithoutActivation { get { return O != null && O.AutoUi; } }

        /// <summary>
        /// Does nothing once the form is disposed; from a worker thread the action is queued with
        /// BeginInvoke and not waited for, on the UI thread it runs at once.
        /// </summary>
        void Ui(Action a) { if (IsDisposed) return; if (InvokeRequired) BeginInvoke(a); else a(); }
        /// <summary>
        /// Every message goes to the log file, but only lines that do not start with "(" after
        /// leading spaces reach the log pane, so parenthesised lines are file-only notes. Only CRLF
        /// splits lines.
        /// </summary>
        void Say(string s)
        {
            FileLog.Write(s);
            Ui(() =>
            {
                foreach (var line in s.Split(new[] { "\r\n" }, StringSplitOptions.None))
                    if (!line.TrimStart().StartsWith("(")) logBox.AppendText(line + "\r\n");
            });
        }
        /// <summary>
        /// Screenshots are taken only when a snapshot folder is set. DoEvents lets pending paints
        /// finish before DrawToBitmap; the third shot named "done" becomes "03-done.png". Any error
        /// is ignored so a failed screenshot never stops the install.
        /// </summary>
        void Snap(string name)
        {
            if (O.Snapshots == null) return;
            try
            {
                Directory.CreateDirectory(O.Snapshots);
                Application.DoEvents();
                using (var bmp = new Bitmap(Width, Height))
                {
                    DrawToBitmap(bmp, new Rectangle(0, 0, Width, Height));
                    bmp.Save(Path.Combine(O.Snapshots, (++snapNo).ToString("00") + "-" + name + ".png"), System.Drawing.Imaging.ImageFormat.Png);
                }
            }
            catch { }
        }

        // ---------------- startup --------------------------------------------

        async Task OnShown()
        {
            // Undo mode reuses the working page with the steps and bar hidden. The retry button
            // becomes the start button, and since lastDir and lastExisting are still null and
            // O.Undo is set, its click goes to RunUndo.
            if (O.Undo)
            {
                Show(work);
                for (int i = 0; i < 3; i++) steps[i].Visible = false;
                status.Text = "Undo MxO Revived";
                bar.Visible = false;
                logBox.Text = "This takes the MxO Revived setup off this PC (game-folder settings, keys, icons, old hosts lines).\r\n" +
                              "You will be asked before the game folder is deleted.\r\n";
                cancel.Visible = false;
                retry.Text = "Undo MxO Revived";
                retry.Visible = true;
                closeW.Visible = true;
                Snap("undo-start");
                if (O.AutoUi) await RunUndo();
                return;
            }
            Snap("welcome");
            if (P.Test) FileLog.Write("(test: start screen - FindClients calls " + Engine.FindCalls + ", Walk calls " + Engine.WalkCalls + ")");
            // When an existing game is used without a target folder, the existing folder itself is
            // used as the target.
            if (O.AutoUi)
            {
                // Automatic run: do what a user would click, then close by itself.
                if (O.UseExisting != null) await Go(O.Dir ?? O.UseExisting, O.UseExisting, false);
                else await Go(dirBox.Text, null, keep.Checked);
                // The short pause lets the last screen paint before the window closes.
                await Task.Delay(300);
                Close();
            }
        }

        /// <summary>
        /// Checks in order: a folder the Installer rejects (only the first line of its reason is
        /// shown), a folder that already holds the game, a drive that reports no free space (-1),
        /// and then free space against Installer.NeedBytes. Install is disabled only for the first
        /// and third cases; too little space warns but still allows Install. For "D:\Games\X" the
        /// drive shown is "D:".
        /// </summary>
        void UpdateSpace()
        {
            var d = dirBox.Text.Trim();
            var bad = Installer.BadFolderReason(d);
            if (bad != null) { spaceLbl.Text = bad.Split(new[] { '\r' })[0]; spaceLbl.ForeColor = Warn; install.Enabled = false; return; }
            long free = Installer.FreeBytes(d);
            install.Enabled = true;
            if (Engine.IsClient(d))
            {
                spaceLbl.Text = "The game is already in this folder - Install will only do the MxO Revived setup.";
                spaceLbl.ForeColor = Dim;
            }
            else if (free < 0) { spaceLbl.Text = "That drive was not found."; spaceLbl.ForeColor = Warn; install.Enabled = false; }
            else
            {
                bool enough = free >= Installer.NeedBytes;
                spaceLbl.Text = "Free space on drive " + Path.GetPathRoot(Path.GetFullPath(d)).TrimEnd('\\') + "  "
                                + Installer.Gb(free) + (enough ? "  (about 8 GB needed - OK)" : "  - NOT ENOUGH: about 8 GB is needed. Free some space or choose another drive.");
                spaceLbl.ForeColor = enough ? Dim : Warn;
            }
        }

        /// <summary>
        /// Searches on a thread pool thread with both find buttons disabled; any exception counts
        /// as nothing found. Among several results, the first path containing "revived" (any case)
        /// is preferred, otherwise the first one.
        /// </summary>
        async Task FindExisting()
        {
            if (busy) return;
            findExisting.Enabled = pickExisting.Enabled = false;
            List<string> found;
            try { found = await Task.Run(() => I.E.FindClients()); }
            catch { found = new List<string>(); }
            findExisting.Enabled = pickExisting.Enabled = true;
            FileLog.Write("(existing game folders found: " + (found.Count == 0 ? "none" : string.Join(" | ", found)) + ")");
            if (found.Count > 0) ShowExisting(found.FirstOrDefault(f => f.IndexOf("revived", StringComparison.OrdinalIgnoreCase) >= 0) ?? found[0]);
            else
            {
                existing = null;
                useExisting.Visible = false;
                foundLbl.Text = "We did not find the game in the usual install folders.\r\n" +
                                "Click \"Choose its folder...\" and show us the folder with launcher.exe in it.";
                foundLbl.Visible = true;
            }
        }

        /// <summary>
        /// CheckPicked returns the game folder for the picked path, or null when no game is found
        /// there; the returned folder is what is offered, which may differ from the one picked.
        /// </summary>
        void PickExisting()
        {
            if (busy) return;
            using (var fb = new FolderBrowserDialog { Description = "Choose your Matrix Online game folder (the one with launcher.exe in it)", ShowNewFolderButton = false })
            {
                if (fb.ShowDialog(this) != DialogResult.OK) return;
                var dir = I.E.CheckPicked(fb.SelectedPath);
                if (dir == null)
                {
                    MessageBox.Show(this, "That folder does not have the game in it (launcher.exe and client.dll).\r\nPlease choose the game folder, or install a fresh copy with Install.",
                        Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                ShowExisting(dir);
            }
        }

        /// <summary>
        /// Stores the folder that the "Use my existing game" click passes to Go and reveals that
        /// button.
        /// </summary>
        void ShowExisting(string dir)
        {
            existing = dir;
            foundLbl.Text = "We found The Matrix Online already on this PC:\r\n    " + existing +
                            "\r\nYou can copy it into the folder above instead of downloading the game again (it is only read, so your other servers keep working):";
            foundLbl.Visible = true;
            useExisting.Visible = true;
        }

        /// <summary>
        /// A picked folder that already holds the game, or whose last name contains "revived", is
        /// used as it is; any other gets the fixed subfolder name appended, so "D:\Games" becomes
        /// that subfolder of "D:\Games". The trailing backslash is trimmed so a drive root still
        /// yields a name.
        /// </summary>
        void Browse()
        {
            using (var fb = new FolderBrowserDialog { Description = "Choose where to install the game (a new folder \"MxO Revived\" is made inside it)", ShowNewFolderButton = true })
            {
                if (fb.ShowDialog(this) != DialogResult.OK) return;
                var p = fb.SelectedPath;
                bool looksRight = Engine.IsClient(p) || Path.GetFileName(p.TrimEnd('\\')).IndexOf("revived", StringComparison.OrdinalIgnoreCase) >= 0;
                dirBox.Text = looksRight ? p : Path.Combine(p, "MxO Revived");
            }
        }

        /// <summary>
        /// Exactly one of the three pages is visible after each call.
        /// </summary>
        void Show(Panel p)
        {
            welcome.Visible = p == welcome;
            work.Visible = p == work;
            done.Visible = p == done;
        }

        /// <summary>
        /// The step number is 1-based. For example SetStep(2, "done") shows "[OK]  2.  Unpack the
        /// game" in green; an unknown status leaves the label unchanged.
        /// </summary>
        void SetStep(int n, string st)
        {
            var l = steps[n - 1];
            string name = (string)l.Tag;
            switch (st)
            {
                case "start": l.Text = "[>>]  " + name; l.ForeColor = Color.White; break;
                case "done": l.Text = "[OK]  " + name; l.ForeColor = Green; break;
                case "skip": l.Text = "[--]  " + name + "  (not needed)"; l.ForeColor = Dim; break;
                case "fail": l.Text = "[!!]  " + name; l.ForeColor = Warn; break;
            }
        }

        // ---------------- install / update -----------------------------------

        async Task Go(string dir, string existingDir, bool keepIt)
        {
            // A second click while a run is going is ignored; a null folder becomes an empty
            // string so the folder check reports it.
            if (busy) return;
            dir = (dir ?? "").Trim();
            if (existingDir == null)
            {
                var bad = Installer.BadFolderReason(dir);
                if (bad != null) { MessageBox.Show(this, bad, Program.Title, MessageBoxButtons.OK, MessageBoxIcon.Information); return; }
                // A folder that is not empty and does not hold the game needs a yes first, unless
                // the run is automatic. Entries ending in "_unpacking" do not count, so a folder
                // holding only such leftovers is treated as empty.
                if (!O.AutoUi && Directory.Exists(dir) && !Engine.IsClient(dir) &&
                    Directory.EnumerateFileSystemEntries(dir).Any(x => !x.EndsWith("_unpacking", StringComparison.OrdinalIgnoreCase)) &&
                    MessageBox.Show(this, "The folder " + dir + " already has other files in it.\r\nInstall the game there anyway?",
                        Program.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            }
            // Remembered before anything can fail, so "Try again" repeats exactly this request.
            lastDir = dir; lastExisting = existingDir; lastKeep = keepIt;
            busy = true; ExitCode = 1;
            Show(work);
            for (int i = 0; i < 3; i++) { steps[i].Text = "[  ]  " + steps[i].Tag; steps[i].ForeColor = Dim; }
            retry.Visible = false; closeW.Visible = false; cancel.Visible = true; cancel.Enabled = true;
            bar.Value = 0; bar.Visible = true; logBox.Clear(); status.ForeColor = Color.White;
            status.Text = "Starting ...";
            cts = new CancellationTokenSource();
            var token = cts.Token;
            ActiveControl = logBox; // a screenshot now shows the log pane focused, not the Cancel button
            Snap("working-start");
            System.Windows.Forms.Timer snapTimer = null;
            // In snapshot runs a UI timer adds a "working" screenshot every 20 seconds until the
            // finally block stops it.
            if (O.Snapshots != null) { snapTimer = new System.Windows.Forms.Timer { Interval = 20000 }; snapTimer.Tick += (s, e) => Snap("working"); snapTimer.Start(); }
            try
            {
                // The token reaches the Installer, which ends with OperationCanceledException when
                // Cancel or closing the window fires it.
                await Task.Run(() => I.Install(dir, existingDir, keepIt, token));
                // The Play folder is the Installer's LastClient when set. Otherwise, for an
                // existing-game run it is that folder's full path if it holds the game or else
                // what CheckPicked finds from it; for a download it is the target's full path
                // without a trailing backslash.
                doneClient = I.LastClient ?? ((existingDir != null) ? (Engine.IsClient(existingDir) ? Path.GetFullPath(existingDir) : I.E.CheckPicked(existingDir)) : Path.GetFullPath(dir).TrimEnd('\\'));
                ExitCode = 0;
                ShowDone();
            }
            catch (OperationCanceledException ex)
            {
                FileLog.Write("(cancelled: " + ex.GetType().Name + " " + ex.Message + " | " + (ex.StackTrace ?? "").Replace("\r\n", " / ") + ")");
                Say(""); Say("Stopped. " + Installer.PausedText);
                status.Text = "Stopped"; status.ForeColor = Warn;
                // A cancelled run is offered as "Continue", exits with code 3, and the step that
                // was running is marked failed.
                Failed("Continue"); ExitCode = 3;
            }
            catch (PlainError ex)
            {
                Say(""); Say("STOPPED - not finished yet:");
                Say(ex.Message);
                Say("(A log is kept in " + P.LogFile + ")");
                status.Text = "Not finished - see below"; status.ForeColor = Warn;
                // A PlainError that does not allow a retry hides the retry button, leaving only
                // Close.
                Failed(ex.Retry ? "Try again" : null);
            }
            catch (Exception ex)
            {
                // The full exception with its stack goes to the log file; the pane shows only the
                // message.
                FileLog.Write("unexpected: " + ex);
                Say(""); Say("Something unexpected went wrong: " + ex.Message);
                Say("Please send the log file to the MxO Revived team: " + P.LogFile);
                status.Text = "Not finished - see below"; status.ForeColor = Warn;
                Failed("Try again");
            }
            finally { if (snapTimer != null) snapTimer.Stop(); busy = false; cts = null; undoLink.Visible = File.Exists(P.StateFile); }
        }

        /// <summary>
        /// Any step still marked running is switched to failed. A null retryText hides the retry
        /// button; the label then falls back to "Try again".
        /// </summary>
        void Failed(string retryText)
        {
            for (int i = 0; i < 3; i++)
                if (steps[i].Text.StartsWith("[>>]")) SetStep(i + 1, "fail");
            cancel.Visible = false;
            retry.Text = retryText ?? "Try again";
            retry.Visible = retryText != null;
            closeW.Visible = true;
            Snap("stopped");
        }

        void ShowDone()
        {
            // The link text inside this message is fixed and shown as written.
            doneText.Text = "The game is installed in:  " + doneClient + "\r\n" +
                            "There is a \"MxO Revived\" icon on your desktop and in the Start Menu.\r\n\r\n" +
                            "Next:\r\n" +
                            "  1.  Create your account:  click the button below (https://signup.lanvetro.com).\r\n" +
                            "  2.  Click Play (or double-click \"MxO Revived\" on your desktop) and log in.\r\n" +
                            "       The first start downloads a small update and restarts by itself - that is normal.";
            // A note about the launcher is added when the Installer reports it installed, with a
            // runtime hint when the runtime is missing.
            if (I.E.LauncherInstalled)
            {
                doneText.Text += "\r\n\r\nNew: the \"MxO Revived\" icon opens the MxO Revived launcher (sign in, server status, patch notes)."
                    + (I.E.LauncherRuntimeMissing ? "\r\nIt needs Microsoft's free .NET 10 Desktop Runtime: https://dotnet.microsoft.com/download/dotnet/10.0 (until then the icon asks, or plays as before)." : "");
            }
            if (!P.Test)
            {
                // Outside test mode, any running process named "matrix" or "mxorev" adds a note to
                // restart the game.
                int running = Process.GetProcessesByName("matrix").Length + Process.GetProcessesByName("mxorev").Length;
                if (running > 0) doneText.Text += "\r\n\r\nThe game is running right now: quit it completely and start it again.";
            }
            Show(done);
            Snap("done");
            if (I.E.LauncherInstalled && I.E.LauncherRuntimeMissing && !O.AutoUi && !P.Test)
            {
                // The runtime question is queued with BeginInvoke, so the done page is shown and
                // its screenshot taken before the modal box appears.
                BeginInvoke(new Action(() =>
                {
                    if (MessageBox.Show(this, Engine.DotnetQuestion, Program.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Asterisk) == DialogResult.Yes)
                        OpenViaShell(Engine.DotnetDownloadUrl, "Microsoft .NET download page");
                }));
            }
        }

        // Open a file or web address through Explorer.
        void OpenViaShell(string target, string what)
        {
            // In test mode nothing is opened; a box names the target instead. Otherwise
            // explorer.exe from the Windows folder is started with the quoted target. If that
            // start throws, the target is shell-executed directly, and if that fails too the error
            // is shown in a box.
            FileLog.Write("(open " + what + ": " + target + ")");
            if (P.Test) { MessageBox.Show(this, "TEST MODE - would open: " + target, Program.Title); return; }
            try { Process.Start(new ProcessStartInfo(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), "explorer.exe"), "\"" + target + "\"") { UseShellExecute = false }); }
            catch { try { Process.Start(new ProcessStartInfo(target) { UseShellExecute = true }); } catch (Exception ex) { MessageBox.Show(this, "Could not open " + target + " (" + ex.Message + ")", Program.Title); } }
        }

        void Play()
        {
            // Before a successful install there is no game folder, so the button does nothing.
            if (doneClient == null) return;
            // The desktop shortcut is preferred when its file exists; otherwise launcher.exe in
            // the game folder is opened.
            string target = File.Exists(P.ShortcutFile) ? P.ShortcutFile : Path.Combine(doneClient, "launcher.exe");
            OpenViaShell(target, "game launcher");
        }

        void About()
        {
            // The version comes from the running assembly, and the log file path is included so
            // users can find it.
            MessageBox.Show(this,
                "MxO Revived installer " + typeof(Program).Assembly.GetName().Version + "\r\n\r\n" +
                "MxO Revived is a free, non-commercial fan server for The Matrix Online.\r\n\r\n" +
                "Game files: provided by the MxOemu project (mxoemu.info, netrunner42 and contributors).\r\n\r\n" +
                "Unpacking: 7-Zip (7zr.exe) by Igor Pavlov, www.7-zip.org, used unchanged under the\r\n" +
                "GNU LGPL license. Source code and the license text: https://www.7-zip.org\r\n\r\n" +
                "The Matrix Online is a trademark of its owners; this project is not affiliated with them.\r\n\r\n" +
                "Log file: " + P.LogFile,
                "About MxO Revived installer", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        // ---------------- undo ------------------------------------------------

        async Task RunUndo()
        {
            // Asks first unless the run is automatic or the window was started in undo mode, where
            // the relabelled retry button already was the user's choice.
            if (busy) return;
            if (!O.AutoUi && !O.Undo && MessageBox.Show(this, "Take the MxO Revived setup off this PC?\r\n(The game will then no longer connect to MxO Revived.)",
                Program.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Question) != DialogResult.Yes) return;
            // Clearing these routes the retry button back to RunUndo.
            lastDir = null; lastExisting = null;
            busy = true;
            Show(work);
            for (int i = 0; i < 3; i++) steps[i].Visible = false;
            // An undo has no CancellationTokenSource, so the Cancel button is hidden and the
            // buttons only return when it ends.
            bar.Visible = false; cancel.Visible = false; retry.Visible = false; closeW.Visible = false;
            status.Text = "Undo MxO Revived"; status.ForeColor = Color.White;
            logBox.Clear();
            try
            {
                // The Installer asks about deleting the game folder from its worker thread; Invoke
                // blocks that thread until AskDelete returns the answer on the UI thread.
                await Task.Run(() => I.Undo(dir => (bool)Invoke((Func<bool>)(() => AskDelete(dir)))));
                Say(""); Say("DONE. To play on MxO Revived again, run the installer again.");
                status.Text = "Done"; ExitCode = 0;
                closeW.Visible = true;
                Snap("undo-done");
                if (O.AutoUi) { await Task.Delay(300); Close(); }
            }
            catch (PlainError ex)
            {
                Say(""); Say("STOPPED - not finished yet:");
                Say(ex.Message);
                status.Text = "Not finished"; status.ForeColor = Warn;
                retry.Text = "Try again"; retry.Visible = ex.Retry;
                closeW.Visible = true;
                // Marks the window as being in undo mode so the retry button runs the undo again
                // instead of an install.
                O.Undo = true;
            }
            catch (Exception ex)
            {
                FileLog.Write("unexpected: " + ex);
                Say("Something unexpected went wrong: " + ex.Message);
                retry.Text = "Try again"; retry.Visible = true;
                closeW.Visible = true;
                O.Undo = true;
            }
            finally { busy = false; undoLink.Visible = false; }
        }

        /// <summary>
        /// Automatic runs take the answer from the options; otherwise No is the default button, so
        /// pressing Enter keeps the game.
        /// </summary>
        bool AskDelete(string dir)
        {
            if (O.AutoUi) return O.DeleteGame;
            return MessageBox.Show(this, "Also DELETE the game folder?\r\n\r\n" + dir + "\r\n\r\nThis removes the whole game (about 5.6 GB) and cannot be undone.\r\nClick No to keep the game.",
                Program.Title, MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) == DialogResult.Yes;
        }
    }
}
