/*
 * Main window of a downloader: it takes keys, links and .keyport files from the text field, the
 * open dialog, drag and drop, and a named pipe, wraps each one in a Job shown by a JobView row,
 * and keeps those rows in a scrolling list. A 250 ms UI timer calls Tick. Tick starts the first
 * queued job when no download is running, reacts to state changes, and copies progress into the
 * window title and the taskbar button. Two background threads report back only through
 * BeginInvoke. One receives arguments from a second launch over the pipe; the other checks for
 * catalog and app updates and can be woken early. Closing pauses and saves every job so the next
 * start reloads it. After a successful self-update the form closes and relaunches the new
 * executable.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Threading;
using System.Windows.Forms;

namespace Keyport
{
    class MainForm : Form
    {
        readonly Header header = new Header();
        readonly Field field = new Field();
        readonly FlatButton go = new FlatButton();
        readonly ListPanel list = new ListPanel();
        readonly Footer footer = new Footer();
        readonly System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
        /// <summary>
        /// Rows in the order they were added; Tick starts the first Queued entry, so downloads run
        /// first-in first-out.
        /// </summary>
        readonly List<JobView> views = new List<JobView>();
        /// <summary>
        /// Set by Add when a new catalog is remembered, so UpdateLoop checks at once instead of
        /// waiting out its six hours.
        /// </summary>
        readonly AutoResetEvent checkNow = new AutoResetEvent(false);
        /// <summary>
        /// Command-line arguments, added in OnShown after the saved jobs are restored.
        /// </summary>
        readonly string[] initial;
        /// <summary>
        /// Stays null until OnShown, and Tick does no taskbar or title work until it exists.
        /// </summary>
        Taskbar taskbar;
        /// <summary>
        /// The app update from the latest check, held until the header link queues it.
        /// </summary>
        Job appUpdate;
        /// <summary>
        /// Set only by Restart after the update is applied; it skips the close prompt and makes
        /// OnFormClosed launch the new executable.
        /// </summary>
        bool restarting;

        public MainForm(string[] args)
        {
            initial = args;
            Text = "Keyport";
            AutoScaleMode = AutoScaleMode.None;
            BackColor = Theme.Bg;
            ForeColor = Theme.Text;
            Font = Theme.Body;
            ClientSize = new Size(Theme.D(580), Theme.D(440));
            MinimumSize = SizeFromClientSize(new Size(Theme.D(460), Theme.D(300)));
            StartPosition = FormStartPosition.CenterScreen;
            // If the icon cannot be extracted, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); } catch { }

            header.Dock = DockStyle.Top;
            header.Height = Theme.D(60);
            header.LinkClicked += id => { if (id == "open") OpenFiles(); else if (id == "update") StartAppUpdate(); };

            var entry = new Panel { Dock = DockStyle.Top, Height = Theme.D(54), BackColor = Theme.Bg };
            entry.Padding = new Padding(Theme.D(20), Theme.D(2), Theme.D(20), Theme.D(14));
            field.Dock = DockStyle.Fill;
            go.Dock = DockStyle.Right;
            go.Width = Theme.D(124);
            go.Text = "Download";
            go.Click += delegate { Submit(); };
            // Docking follows the reverse of add order: go is placed first at the right edge, then
            // the 8-unit spacer, and field fills what is left.
            entry.Controls.Add(field);
            entry.Controls.Add(new Panel { Dock = DockStyle.Right, Width = Theme.D(8), BackColor = Theme.Bg });
            entry.Controls.Add(go);
            // SuppressKeyPress keeps Return from reaching the text box, so it acts only as a
            // submit key.
            field.Box.KeyDown += (s, e) => { if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; Submit(); } };

            list.Dock = DockStyle.Fill;
            footer.Dock = DockStyle.Bottom;
            footer.Height = Theme.D(38);
            footer.LinkClicked += OnFooter;

            // Same reverse rule: header docks first at the top, entry below it, footer at the
            // bottom, and list fills the middle.
            Controls.Add(list);
            Controls.Add(footer);
            Controls.Add(entry);
            Controls.Add(header);
            AllowDrop = true;
            HookDrop(this);

            timer.Interval = 250;
            timer.Tick += delegate { Tick(); };
        }

        protected override void OnHandleCreated(EventArgs e)
        {
            base.OnHandleCreated(e);
            // Done here because the call needs the window handle, which exists only from this
            // point.
            Native.DarkTitleBar(Handle);
        }

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Native.CueBanner(field.Box.Handle, "paste a key or a link");
            Theme.DarkScrollbars(list);
            // Created only now, so Tick calls made during construction leave the taskbar alone.
            taskbar = new Taskbar();

            // Saved jobs go in before the arguments, so an argument naming an unfinished saved URL
            // is caught by Add's duplicate check rather than added twice.
            foreach (var j in Config.LoadJobs()) AddView(j);
            foreach (var a in initial) Add(a);

            // Both threads start after the list is filled; they touch the UI only through
            // BeginInvoke.
            var pipe = new Thread(Listen) { IsBackground = true, Name = "keyport-pipe" };
            pipe.Start();

            var updates = new Thread(UpdateLoop) { IsBackground = true, Name = "keyport-updates" };
            updates.Start();

            timer.Start();
            // Leaves no control focused on first show.
            ActiveControl = null;

            if (Program.JustUpdated) footer.Notify("Updated to v" + BuildInfo.Version + ".", false);
        }

        // ──── updates ─────────────────────────────────────────────────────────

        // checks the catalogs every six hours and whenever a newly pasted catalog is remembered.
        void UpdateLoop()
        {
            // Waits before the first check, longer just after an update, so startup is not slowed;
            // old update files are cleaned up before checking.
            Thread.Sleep(Program.JustUpdated ? 8000 : 2500);
            SelfUpdate.Cleanup();

            for (;;)
            {
                try
                {
                    var found = Updater.Check();
                    // The IsHandleCreated check avoids BeginInvoke on a form without a handle; any
                    // exception skips this round, and the loop still waits before the next check.
                    if (IsHandleCreated) BeginInvoke((Action<UpdateResult>)ShowUpdates, found);
                }
                catch { }
                // Returns on checkNow or after six hours. Because the event resets itself, several
                // Set calls during one check add only a single extra check.
                checkNow.WaitOne(TimeSpan.FromHours(6));
            }
        }

        void ShowUpdates(UpdateResult r)
        {
            foreach (var j in r.Games)
            {
                // Skips a found game when a row with the same catalog and id already has that
                // version, or is not finished yet. Example: a Done v1 row lets v2 be offered; a
                // Running v1 row suppresses it.
                if (views.Any(v => v.Job.Catalog == j.Catalog && v.Job.Id == j.Id
                    && (v.Job.Version == j.Version || v.Job.State != JobState.Done))) continue;
                AddView(j);
            }

            // The app update is offered only if no row for that version exists, so the header link
            // does not come back once the update is queued.
            if (r.App != null && !views.Any(v => v.Job.IsApp && v.Job.Version == r.App.Version))
            {
                appUpdate = r.App;
                header.UpdateLabel = "update keyport → v" + r.App.Version;
                header.Invalidate();
            }
        }

        void StartAppUpdate()
        {
            // appUpdate is cleared before queuing, so a second click cannot add the same update
            // twice.
            if (appUpdate == null) return;
            var j = appUpdate;
            appUpdate = null;
            header.UpdateLabel = null;
            j.State = JobState.Queued;
            AddView(j);
        }

        void Restart(Job j)
        {
            try
            {
                // If Apply throws, restarting stays false, the form stays open, and the error is
                // shown on the row and in the footer.
                SelfUpdate.Apply(j.FinalPath);
                restarting = true;
                Close();
            }
            catch (Exception ex)
            {
                j.Message = ex.Message;
                footer.Notify(ex.Message);
            }
        }

        // ──── adding ──────────────────────────────────────────────────────────

        void Submit()
        {
            var t = field.Box.Text;
            // Blank input only moves focus back to the field.
            if (t.Trim().Length == 0) { field.Box.Focus(); return; }
            // The field is cleared also when the entry was a duplicate, because Add returns true
            // in that case.
            if (Add(t)) field.Box.Clear();
        }

        void OpenFiles()
        {
            using (var d = new OpenFileDialog())
            {
                d.Title = "Open key";
                d.Filter = "Keyport keys (*.keyport)|*.keyport|All files (*.*)|*.*";
                d.Multiselect = true;
                d.InitialDirectory = Native.DownloadsFolder();
                if (d.ShowDialog(this) != DialogResult.OK) return;
                foreach (var f in d.FileNames) Add(f);
            }
        }

        // Accepts a key, a link or a .keyport file. Anything else is turned away with a note.
        bool Add(string input)
        {
            // Whitespace and then quotes are trimmed, so a path pasted as "C:\x.keyport" with its
            // quotes still resolves.
            var text = (input ?? "").Trim().Trim('"');
            if (text.Length == 0) return false;

            Job j;
            try
            {
                // Key detection comes first; any text starting with a brace is also parsed as a
                // key.
                if (Links.LooksLikeKey(text) || text.StartsWith("{"))
                {
                    j = Links.FromKey(text);
                }
                else if (File.Exists(text))
                {
                    // Existing files without the .keyport extension are rejected even if their
                    // content would parse.
                    if (!text.EndsWith(".keyport", StringComparison.OrdinalIgnoreCase))
                    {
                        footer.Notify("Only .keyport files, keys or links.");
                        return false;
                    }
                    j = Links.FromKeyFile(text);
                }
                else if (Links.IsHttp(text))
                {
                    j = new Job { Url = text };
                    // If no file name can be taken from the URL, the whole link is used as the
                    // name.
                    j.Name = Links.FileNameFromUrl(new Uri(text)) ?? text;
                }
                else
                {
                    footer.Notify("That isn't a key, a link or a .keyport file.");
                    return false;
                }

                // Duplicates are matched by URL among unfinished rows only; a finished download
                // with the same URL can be added again.
                var existing = views.FirstOrDefault(v => v.Job.Url == j.Url && v.Job.State != JobState.Done);
                if (existing != null)
                {
                    // A paused or failed duplicate is queued again instead of being added a second
                    // time.
                    if (existing.Job.State == JobState.Paused || existing.Job.State == JobState.Failed) existing.Job.State = JobState.Queued;
                    footer.Notify("Already in the list.", false);
                    return true;
                }

                // The job takes the save folder current at the moment it is added.
                j.Folder = Config.Folder;
                AddView(j);
                // RememberCatalog returning true wakes the update thread so the new catalog is
                // checked right away.
                if (j.Catalog != null && Library.RememberCatalog(j.Catalog)) checkNow.Set();
                return true;
            }
            catch (Exception ex)
            {
                // Parse and URI errors from any branch above are shown in the footer and leave the
                // field unchanged.
                footer.Notify(ex.Message);
                return false;
            }
        }

        void AddView(Job j)
        {
            var v = new JobView(j);
            v.LinkClicked += id => OnJobLink(v, id);
            // Each new row needs its own drop hooks, because HookDrop reaches only the controls
            // that exist when it runs.
            HookDrop(v);
            views.Add(v);
            list.Controls.Add(v);
            list.ScrollControlIntoView(v);
            list.Invalidate();
            // Ticks at once so a newly queued job can start without waiting for the timer.
            Tick();
        }

        void RemoveView(JobView v)
        {
            views.Remove(v);
            list.Controls.Remove(v);
            v.Dispose();
            list.Invalidate();
        }

        void OnJobLink(JobView v, string id)
        {
            var j = v.Job;
            switch (id)
            {
                case "pause":   j.Pause(); break;
                case "resume":
                // Resume and retry are ignored while the job is still running; the old error
                // message is cleared.
                case "retry":   if (!j.IsRunning) { j.Message = null; j.State = JobState.Queued; } break;
                // Cancel removes the row whatever the state, unlike remove, which is refused while
                // the job runs.
                case "cancel":  j.Cancel(); RemoveView(v); break;
                case "remove":  if (!j.IsRunning) RemoveView(v); break;
                // Opens the extracted output when there is one, otherwise the downloaded file.
                case "open":    Shell(j.ExtractedPath ?? j.FinalPath, null); break;
                case "extract": j.StartExtract(); break;
                case "update":  if (j.State == JobState.Offer) j.State = JobState.Queued; break;
                case "skip":    Library.SkipVersion(j); RemoveView(v); break;
                // Returns without Tick because a successful Restart has already closed the form.
                case "restart": Restart(j); return;
                // The select switch makes Explorer open the containing folder with the file
                // highlighted.
                case "folder":  Shell("explorer.exe", "/select,\"" + j.FinalPath + "\""); break;
            }
            Tick();
        }

        void OnFooter(string id)
        {
            if (id == "folder")
            {
                // The folder is created first so there is something to open; a failure here
                // surfaces through Shell's error note.
                try { Directory.CreateDirectory(Config.Folder); } catch { }
                Shell(Config.Folder, null);
            }
            else if (id == "change")
            {
                using (var d = new FolderBrowserDialog())
                {
                    d.Description = "Folder where downloads are saved";
                    d.ShowNewFolderButton = true;
                    d.SelectedPath = Directory.Exists(Config.Folder) ? Config.Folder : Native.DownloadsFolder();
                    if (d.ShowDialog(this) == DialogResult.OK) { Config.Folder = d.SelectedPath; Config.Save(); }
                }
            }
            else if (id == "connections")
            {
                // Cycles the connection count 16 → 32 → 8 → 16; any value below 16 becomes 16.
                Config.Connections = Config.Connections >= 32 ? 8 : Config.Connections >= 16 ? 32 : 16;
                Config.Save();
                footer.Notify("Applies to the next download.", false);
            }
            footer.Invalidate();
        }

        void Shell(string file, string args)
        {
            // Launch errors, such as a missing file, appear in the footer instead of throwing.
            try { if (args == null) System.Diagnostics.Process.Start(file); else System.Diagnostics.Process.Start(file, args); }
            catch (Exception ex) { footer.Notify(ex.Message); }
        }

        // ──── ticking ─────────────────────────────────────────────────────────

        void Tick()
        {
            // Extraction does not count as busy, so the next download can start while an earlier
            // one is still extracting.
            bool busy = views.Any(v => v.Job.IsRunning && v.Job.State != JobState.Extracting);
            if (!busy)
            {
                var next = views.FirstOrDefault(v => v.Job.State == JobState.Queued);
                if (next != null) next.Job.Start();
            }

            JobView running = null;
            foreach (var v in views)
            {
                v.Tick();
                var s = v.Job.State;
                if (s != v.LastState)
                {
                    // The window flashes only when the finished job completes while the form is
                    // not the active window.
                    if (s == JobState.Done && ActiveForm != this) Native.Flash(Handle);
                    // Records finished games once; a Done reached straight after Extracting is
                    // skipped, so an extracted download is not recorded twice.
                    if (s == JobState.Done && v.LastState != JobState.Extracting && !v.Job.IsApp) Library.Record(v.Job);
                    v.LastState = s;
                }
                // The first busy row in list order drives the title and taskbar progress.
                if (running == null && v.Job.IsBusy) running = v;
            }

            list.Empty = views.Count == 0;
            footer.Invalidate();
            header.Invalidate();

            if (taskbar == null) return;
            // Example: 512 of 2048 bytes gives f = 0.25, the title "25% · Keyport", and a taskbar
            // value of 250 out of 1000.
            if (running != null && running.Job.Size > 0 && running.Job.State == JobState.Running)
            {
                double f = (double)running.Job.Downloaded / running.Job.Size;
                taskbar.Set(Handle, Taskbar.Normal, f);
                SetTitle(string.Format("{0}% · Keyport", (int)(f * 100)));
            }
            else if (running != null)
            {
                // Busy without a known size, or in a state other than Running, shows an
                // indeterminate bar.
                taskbar.Set(Handle, Taskbar.Indeterminate, 0);
                SetTitle("Keyport");
            }
            else
            {
                var failed = views.FirstOrDefault(v => v.Job.State == JobState.Failed);
                // When idle, any failed row turns the taskbar button to its error state.
                taskbar.Set(Handle, failed != null ? Taskbar.Error : Taskbar.None, 1);
                SetTitle("Keyport");
            }
        }

        /// <summary>
        /// Avoids assigning Text on every 250 ms tick when nothing has changed.
        /// </summary>
        void SetTitle(string t) { if (Text != t) Text = t; }

        // ──── drop target ─────────────────────────────────────────────────────

        void HookDrop(Control c)
        {
            c.AllowDrop = true;
            c.DragEnter += OnDragEnter;
            c.DragDrop += OnDragDrop;
            c.DragLeave += delegate { list.DragActive = false; };
            // Recurses so a drop lands wherever the cursor is, on any nested control.
            foreach (Control ch in c.Controls) HookDrop(ch);
        }

        void OnDragEnter(object sender, DragEventArgs e)
        {
            bool ok = e.Data.GetDataPresent(DataFormats.FileDrop) || e.Data.GetDataPresent(DataFormats.UnicodeText);
            e.Effect = ok ? DragDropEffects.Copy : DragDropEffects.None;
            // Lights up the empty-list outline only for data that OnDragDrop can use.
            list.DragActive = ok;
        }

        void OnDragDrop(object sender, DragEventArgs e)
        {
            list.DragActive = false;
            var files = e.Data.GetData(DataFormats.FileDrop) as string[];
            // Dropped files take priority over any text in the same drop.
            if (files != null) { foreach (var f in files) Add(f); return; }
            var text = e.Data.GetData(DataFormats.UnicodeText) as string;
            if (text == null) return;
            // Text that counts as a key is added as one piece; otherwise each non-empty line is
            // added separately, so a dropped list of links becomes several entries.
            if (Links.LooksLikeKey(text)) { Add(text); return; }
            foreach (var line in text.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries)) Add(line);
        }

        // ──── the second start hands its arguments over here ──────────────────

        void Listen()
        {
            for (;;)
            {
                try
                {
                    // One server instance per connection; a new one is created after each client,
                    // and errors pause 500 ms before listening again.
                    using (var s = new NamedPipeServerStream(Program.PipeName, PipeDirection.In, 1))
                    {
                        s.WaitForConnection();
                        using (var ms = new MemoryStream())
                        {
                            // CopyTo reads until the client closes its end, so the whole message
                            // arrives before it is handled.
                            s.CopyTo(ms);
                            string text = Encoding.UTF8.GetString(ms.ToArray());
                            BeginInvoke((Action<string>)External, text);
                        }
                    }
                }
                catch { Thread.Sleep(500); }
            }
        }

        void External(string text)
        {
            if (WindowState == FormWindowState.Minimized) WindowState = FormWindowState.Normal;
            Show();
            Activate();
            Native.SetForegroundWindow(Handle);
            // Splits on newlines only; Add trims each piece, which removes any trailing carriage
            // return.
            foreach (var a in text.Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)) Add(a);
        }

        // ──── closing ─────────────────────────────────────────────────────────

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Asks only when the user closes the window during a download; a restart or a system
            // shutdown skips the prompt. The default button is No.
            if (!restarting && e.CloseReason == CloseReason.UserClosing && views.Any(v => v.Job.IsRunning))
            {
                var r = MessageBox.Show(this,
                    "A download is in progress. It will be paused and you can resume it the next time you open Keyport.\n\nClose anyway?",
                    "Keyport", MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
                if (r != DialogResult.Yes) { e.Cancel = true; return; }
            }
            timer.Stop();
            // All jobs are asked to pause before any wait starts, so their shutdowns overlap; each
            // wait is limited to 4 seconds.
            foreach (var v in views) v.Job.Pause();
            foreach (var v in views) v.Job.Wait(4000);
            // Saved after pausing, so interrupted downloads are stored as paused and reload that
            // way.
            Config.SaveJobs(views.Select(v => v.Job));
            Config.Save();
            base.OnFormClosing(e);
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            base.OnFormClosed(e);
            // Started only after the form has fully closed; the argument lets the new process
            // report that it has just updated.
            if (restarting) { try { System.Diagnostics.Process.Start(SelfUpdate.Exe, "--updated"); } catch { } }
        }
    }

    class Header : LinkSurface
    {
        /// <summary>
        /// Null hides the update link; ShowUpdates sets it and StartAppUpdate clears it.
        /// </summary>
        public string UpdateLabel;

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            BeginLinks();

            int pad = Theme.D(20), right = Width - Theme.D(20);
            int size = Theme.D(24), y = Height / 2 + Theme.D(2);
            Theme.DrawMark(g, new RectangleF(pad, y - size / 2f, size, size));

            var word = TextRenderer.MeasureText(g, "KEYPORT", Theme.Brand, Size.Empty, TextFormatFlags.NoPadding);
            int x = pad + size + Theme.D(12);
            TextRenderer.DrawText(g, "KEYPORT", Theme.Brand, new Point(x, y - word.Height / 2 - 1), Theme.Text, BackColor, TextFormatFlags.NoPadding);
            // Blinks the cursor: the quotient changes every 550 ms and its parity toggles the
            // underscore. The header is invalidated on every Tick.
            if ((Environment.TickCount / 550) % 2 == 0)
                TextRenderer.DrawText(g, "_", Theme.Brand, new Point(x + word.Width, y - word.Height / 2 - 1), Theme.Text, BackColor, TextFormatFlags.NoPadding);

            var open = TextRenderer.MeasureText(g, "[open key]", Theme.Small, Size.Empty, TextFormatFlags.NoPadding);
            // The value returned is used as the right edge for the update link, which is drawn 14
            // units further left.
            int edge = LinkRight(g, "open", "[open key]", Theme.Small, right, y - open.Height / 2, Theme.Muted);
            if (UpdateLabel != null) LinkRight(g, "update", "[" + UpdateLabel + "]", Theme.Small, edge - Theme.D(14), y - open.Height / 2, Theme.Good);
        }
    }

    class Footer : LinkSurface
    {
        string note;
        bool noteBad;
        int noteUntil;

        /// <summary>
        /// A note stays up for 5 seconds; notes count as errors unless bad is false, which picks
        /// the colour.
        /// </summary>
        public void Notify(string text, bool bad = true)
        {
            // Invalidates so the note shows at once rather than on the next Tick.
            note = text; noteBad = bad; noteUntil = Environment.TickCount + 5000; Invalidate();
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            BeginLinks();

            int pad = Theme.D(20), right = Width - Theme.D(20);
            using (var pen = new Pen(Theme.Line2) { DashStyle = DashStyle.Dash }) g.DrawLine(pen, 0, 0, Width, 0);

            int rowH = TextRenderer.MeasureText(g, "Ag", Theme.Small, Size.Empty, TextFormatFlags.NoPadding).Height;
            int y = (Height - rowH) / 2 + 1;

            int conn = LinkRight(g, "connections", Config.Connections + " connections", Theme.Small, right, y, Theme.Dim);
            // Subtracting before comparing keeps the timeout right after Environment.TickCount
            // wraps past int.MaxValue.
            if (note != null && Environment.TickCount - noteUntil < 0)
            {
                TextRenderer.DrawText(g, "> " + note, Theme.Small,
                    new Rectangle(pad, y, conn - pad - Theme.D(12), rowH), noteBad ? Theme.Bad : Theme.Text, BackColor,
                    TextFormatFlags.NoPadding | TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis);
                return;
            }
            // An expired note is dropped, and the save-folder line takes its place.
            note = null;

            string label = "save to ";
            var lblSize = TextRenderer.MeasureText(g, label, Theme.Small, Size.Empty, TextFormatFlags.NoPadding);
            TextRenderer.DrawText(g, label, Theme.Small, new Point(pad, y), Theme.Dim, BackColor, TextFormatFlags.NoPadding);

            var changeSize = TextRenderer.MeasureText(g, "[change]", Theme.Small, Size.Empty, TextFormatFlags.NoPadding);
            // Width left for the path between "save to " and the connections link, after reserving
            // room for [change] and its gaps.
            int maxPath = conn - Theme.D(18) - changeSize.Width - Theme.D(10) - (pad + lblSize.Width);
            int after = LinkLeft(g, "folder", Pretty(Config.Folder), Theme.Small, pad + lblSize.Width, y, Theme.Muted, maxPath);
            LinkLeft(g, "change", "[change]", Theme.Small, after + Theme.D(10), y, Theme.Dim, changeSize.Width);
        }

        static string Pretty(string path)
        {
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            // Paths under the user profile are shortened with a tilde, for example
            // C:\Users\me\Downloads becomes ~\Downloads.
            if (path.StartsWith(home, StringComparison.OrdinalIgnoreCase)) return "~" + path.Substring(home.Length);
            return path;
        }
    }

    class ListPanel : Panel
    {
        bool drag;
        /// <summary>
        /// Setters repaint only on a real change, so Tick and drag events can assign them
        /// repeatedly at little cost.
        /// </summary>
        public bool DragActive { get { return drag; } set { if (drag != value) { drag = value; Invalidate(); } } }

        bool empty = true;
        public bool Empty { get { return empty; } set { if (empty != value) { empty = value; Invalidate(); } } }

        public ListPanel()
        {
            // Painting the whole panel manually with double buffering avoids flicker from the
            // dashed outline.
            SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
            BackColor = Theme.Bg;
            AutoScroll = true;
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            var g = e.Graphics;
            g.Clear(BackColor);
            // Rows draw themselves, so the panel paints only the empty-state prompt.
            if (!empty) return;

            int pad = Theme.D(20);
            var box = new Rectangle(pad, Theme.D(4), Width - pad * 2 - 1, Height - Theme.D(4) - pad - 1);
            using (var pen = new Pen(drag ? Theme.Text : Theme.Line2, 1f) { DashStyle = DashStyle.Dash }) g.DrawRectangle(pen, box);

            int cx = box.X + box.Width / 2;
            int cy = box.Y + box.Height / 2;
            int size = Theme.D(30);
            Theme.DrawMark(g, new RectangleF(cx - size / 2f, cy - size - Theme.D(14), size, size));

            var line1 = drag ? "drop to download" : "drop a .keyport file here";
            var line2 = "or paste a key above and hit download";
            // The third line appears only when Publisher.Strict is set.
            string line3 = Publisher.Strict ? "only keys signed by " + Publisher.Fingerprint + " are accepted" : null;
            var flags = TextFormatFlags.HorizontalCenter | TextFormatFlags.NoPadding | TextFormatFlags.SingleLine;
            TextRenderer.DrawText(g, line1, Theme.Body, new Rectangle(box.X, cy, box.Width, Theme.D(22)), Theme.Text, BackColor, flags);
            TextRenderer.DrawText(g, line2, Theme.Small, new Rectangle(box.X, cy + Theme.D(24), box.Width, Theme.D(20)), Theme.Dim, BackColor, flags);
            if (line3 != null) TextRenderer.DrawText(g, line3, Theme.Small, new Rectangle(box.X, cy + Theme.D(52), box.Width, Theme.D(20)), Theme.Dim, BackColor, flags);
        }

        /// <summary>
        /// Repaints after scrolling so the custom background is redrawn in full.
        /// </summary>
        protected override void OnScroll(ScrollEventArgs se) { base.OnScroll(se); Invalidate(); }
    }

    // ──── taskbar ─────────────────────────────────────────────────────────────

    class Taskbar
    {
        /// <summary>
        /// These values match the Windows taskbar progress flags (no progress, indeterminate,
        /// normal, error, paused).
        /// </summary>
        public const int None = 0, Indeterminate = 1, Normal = 2, Error = 4, Paused = 8;

        /// <summary>
        /// Null when the COM object cannot be created; Set then does nothing.
        /// </summary>
        ITaskbarList3 list;
        int lastState = -1;
        /// <summary>
        /// MaxValue never equals a real value, so the first progress value is always sent.
        /// </summary>
        ulong lastValue = ulong.MaxValue;

        public Taskbar()
        {
            try { list = (ITaskbarList3)new TaskbarListCom(); list.HrInit(); }
            catch { list = null; }
        }

        public void Set(IntPtr hwnd, int state, double fraction)
        {
            if (list == null) return;
            try
            {
                // A state change resets lastValue so the value is sent again in the new state.
                if (state != lastState) { list.SetProgressState(hwnd, state); lastState = state; lastValue = ulong.MaxValue; }
                if (state == Normal || state == Paused || state == Error)
                {
                    // Clamps to 0..1 and scales to thousandths, for example 0.2573 becomes 257;
                    // indeterminate and none send no value.
                    ulong v = (ulong)(Math.Max(0, Math.Min(1, fraction)) * 1000);
                    if (v != lastValue) { list.SetProgressValue(hwnd, v, 1000); lastValue = v; }
                }
            }
            catch { }
        }
    }
}
