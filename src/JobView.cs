/*
 * Draws one row for a download job and keeps a live transfer rate for it. Each call to Tick
 * samples the job's byte count into a short time window, updates speed and the sweep counter, and
 * asks for a repaint. OnPaint then reads the job's state through Fraction, Status, Detail and
 * Actions to draw the title line, the progress track and the detail line. Action words are drawn
 * as links through the base class, so their ids reach LinkClicked when clicked. The hit list is
 * rebuilt on every paint, so links match the state as it was last drawn.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Windows.Forms;

namespace Keyport;

/// <summary>
/// One download row. Name and status on top, a thin progress track, then the detail line with its actions.
/// The track sweeps while the size is still unknown.
/// </summary>
internal class JobView : LinkSurface
{
    public readonly Job Job;
    public JobState LastState;

    /// <summary>
    /// Bytes per second over the sample window. It keeps its last value while the window spans
    /// under 0.4 s, and it is zero outside Running and Verifying.
    /// </summary>
    private double speed;
    /// <summary>
    /// Counts Tick calls in every state; only the sweep in OnPaint reads it.
    /// </summary>
    private int pulse;
    /// <summary>
    /// Pairs of Environment.TickCount and byte count, oldest first.
    /// </summary>
    private readonly Queue<KeyValuePair<int, long>> samples = new Queue<KeyValuePair<int, long>>();

    public JobView(Job job)
    {
        Job = job;
        LastState = job.State;
        Dock = DockStyle.Top;
        Height = Theme.D(78); 
    }

    public double Speed => speed;

    /// <summary>Updates the rolling rate average and the sweep position, then repaints.</summary>
    public void Tick()
    {
        var s = Job.State;
        int now = Environment.TickCount;

        if (s == JobState.Running || s == JobState.Verifying)
        {
            long bytes = s == JobState.Verifying ? Job.Verified : Job.Downloaded;
            // A count below the oldest sample means the counter started over, for example when
            // Verified replaces Downloaded on entering Verifying. The old samples would otherwise
            // give a negative rate.
            if (samples.Count > 0 && bytes < samples.Peek().Value)
                samples.Clear();
            samples.Enqueue(new KeyValuePair<int, long>(now, bytes));
            // Drops samples older than 3 s but always keeps at least two, so a stalled job still
            // has a baseline.
            while (samples.Count > 2 && now - samples.Peek().Key > 3000)
                samples.Dequeue();

            // Example: the oldest sample is at 1000 ms with 0 bytes and now is 3000 ms with
            // 4,000,000 bytes. That gives a span of 2.0 s and a speed of 2,000,000 B/s. With a
            // span under 0.4 s the previous speed is kept.
            var oldest = samples.Peek();
            double span = (now - oldest.Key) / 1000.0;
            if (span >= 0.4)
                speed = Math.Max(0, (bytes - oldest.Value) / span);
        }
        else
        {
            samples.Clear();
            speed = 0;
        }

        pulse++;
        Invalidate();
    }

    /// <summary>
    /// Share of the track to fill, from 0 to 1. It is full when done and the extraction share while
    /// extracting. Otherwise it is bytes over size, using the verified count while verifying; an
    /// unknown size gives 0.
    /// </summary>
    private double Fraction
    {
        get
        {
            if (Job.State == JobState.Done) return 1;
            if (Job.State == JobState.Extracting) return Job.ExtractFraction;
            if (Job.Size <= 0) return 0;
            long b = Job.State == JobState.Verifying ? Job.Verified : Job.Downloaded;
            return Math.Max(0, Math.Min(1, (double)b / Job.Size));
        }
    }

    /// <summary>
    /// Returns the top-right label and sets its colour. Running has no case of its own and falls to
    /// the default branch, which shows rate and time left.
    /// </summary>
    private string Status(out Color c)
    {
        c = Theme.Muted;
        switch (Job.State)
        {
            case JobState.Queued: return "QUEUED";
            case JobState.Starting: return "CONNECTING…";
            case JobState.Paused: return "PAUSED";
            case JobState.Verifying: return "VERIFYING…";
            case JobState.Extracting: return "EXTRACTING…";
            case JobState.Offer: c = Theme.Text; return Job.IsApp ? "NEW VERSION" : "UPDATE AVAILABLE";
            case JobState.Done:
                c = Theme.Good;
                if (Job.IsApp) return "READY ✓";
                // A done job with a FromVersion is reported as an update rather than a plain
                // download.
                if (Job.ExtractedPath == null) return Job.FromVersion == null ? "DONE ✓" : "UPDATED ✓";
                return "EXTRACTED ✓";
            case JobState.Failed: c = Theme.Bad; return "ERROR";
            default:
                c = Theme.Text;
                // With no rate yet it shows an ellipsis, which also keeps the division below from
                // dividing by zero.
                if (speed <= 0) return "…";
                string rate = Links.Size((long)speed) + "/s";
                // Time left is the remaining bytes over the rate; for example, 30,000,000 bytes at
                // 2,000,000 B/s is 15 seconds, passed to Links.Time.
                if (Job.Size > 0) rate += " · " + Links.Time((Job.Size - Job.Downloaded) / speed);
                return rate;
        }
    }

    /// <summary>The line under the track: what the current state means and how much has moved.</summary>
    private string Detail(out Color c)
    {
        c = Theme.Muted;
        string got = Links.Size(Job.Downloaded);
        string all = Job.Size > 0 ? Links.Size(Job.Size) : null;
        // Downloaded over total, or just the downloaded amount when the size is unknown.
        string of = all != null ? got + " / " + all : got;
        switch (Job.State)
        {
            case JobState.Offer:
                c = Theme.Text;
                string line = "v" + (Job.FromVersion ?? "?") + " → v" + Job.Version;
                // Release notes, when present, take the place of the size after the version line.
                return Job.Notes != null && Job.Notes.Length > 0
                    ? line + " · " + string.Join(" / ", Job.Notes)
                    : line + (all != null ? " · " + all : "");
            case JobState.Queued:
                return all ?? "waiting";
            case JobState.Starting:
                return "preparing download";
            case JobState.Running:
                int conn = Job.Connections, src = Job.Sources;
                // Mirrors are mentioned only when more than one source is in use.
                return of + " · " + conn + (conn == 1 ? " connection" : " connections") +
                    (src > 1 ? " · " + src + " mirrors" : "");
            case JobState.Paused:
                return Job.Message != null ? of + " · " + Job.Message : of;
            case JobState.Verifying:
                return "checking the file is intact · " + ((int)(Fraction * 100)) + " %";
            case JobState.Extracting:
                return "unpacking next to the zip · " + ((int)(Job.ExtractFraction * 100)) + " %";
            case JobState.Done:
                // A message on a done job is shown in the bad colour instead of the usual result
                // line.
                if (Job.Message != null) { c = Theme.Bad; return Job.Message; }
                if (Job.IsApp) { c = Theme.Text; return "verified · restart Keyport to switch to v" + Job.Version; }
                return Job.ExtractedPath != null
                    ? "→ " + Path.GetFileName(Job.ExtractedPath) + "\\"
                    : (all ?? Links.Size(Job.Downloaded)) + " · " + Path.GetFileName(Job.FinalPath ?? "");
            case JobState.Failed:
                c = Theme.Bad;
                return Job.Message ?? "Something went wrong.";
            default: return "";
        }
    }

    /// <summary>
    /// Link ids for the current state, in left-to-right order. The same strings are drawn in
    /// brackets and reported through LinkClicked.
    /// </summary>
    private string[] Actions()
    {
        switch (Job.State)
        {
            case JobState.Queued: return new[] { "cancel" };
            case JobState.Starting:
            case JobState.Running: return new[] { "pause", "cancel" };
            case JobState.Paused: return new[] { "resume", "cancel" };
            case JobState.Offer: return new[] { "update", "skip" };
            case JobState.Done:
                if (Job.IsApp) return Job.Message != null ? new[] { "folder", "remove" } : new[] { "restart", "remove" };
                // The extract link is offered only when the job says it can be extracted.
                if (!Job.CanExtract) return new[] { "open", "folder", "remove" };
                return new[] { "extract", "open", "folder", "remove" };
            case JobState.Failed: return new[] { "retry", "remove" };
            default: return new string[0];
        }
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(BackColor);
        // Clears the hit list before any link is drawn, so rectangles from the previous layout
        // cannot be clicked.
        BeginLinks();
        int pad = Theme.D(20), right = Width - pad;

        using (var rule = new Pen(Theme.Line) { DashStyle = DashStyle.Dot })
            g.DrawLine(rule, pad, Height - 1, right, Height - 1);

        int top = Theme.D(14);

        // Status top-right, name top-left, then the signed mark; below them the thin track.
        Color color;
        string status = Status(out color);
        var size = TextRenderer.MeasureText(g, status, Theme.Small, Size.Empty, TextFormatFlags.NoPadding);
        TextRenderer.DrawText(g, status, Theme.Small, new Rectangle(right - size.Width, top + Theme.D(2),
            size.Width, size.Height), color, BackColor, TextFormatFlags.NoPadding);
        string signed = Job.Signed ? "✓ signed" : null;
        int signedW = signed != null ? TextRenderer.MeasureText(g, signed, Theme.Small, Size.Empty, TextFormatFlags.NoPadding).Width + Theme.D(10) : 0;
        // The name gets whatever width remains after the status, a D(16) gap and the signed mark.
        int rightBound = right - size.Width - Theme.D(16) - signedW;

        string name = (Job.Name ?? "").ToUpperInvariant();
        int maxName = Math.Max(0, rightBound - pad);
        // The measured width is capped at the space allowed, so the signed mark sits right after a
        // truncated name.
        int nameW = Math.Min(maxName, TextRenderer.MeasureText(g, name, Theme.Title, Size.Empty, TextFormatFlags.NoPadding).Width);
        TextRenderer.DrawText(g, name, Theme.Title, new Rectangle(pad, top, maxName, Theme.D(22)),
            Theme.Text, BackColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        if (signed != null)
            TextRenderer.DrawText(g, signed, Theme.Small, new Point(pad + nameW + Theme.D(10), top + Theme.D(2)), Theme.Dim, BackColor, TextFormatFlags.NoPadding);

        int bar = Theme.D(41), barH = Math.Max(3, Theme.D(4));

        using (var track = new SolidBrush(Theme.Line))
            g.FillRectangle(track, pad, bar, right - pad, barH);

        Color fill = Job.State == JobState.Done ? Theme.Muted
                   : Job.State == JobState.Failed ? Theme.Bad
                   : (Job.State == JobState.Queued || Job.State == JobState.Paused) ? Theme.Dim
                   : Job.State == JobState.Verifying || Job.State == JobState.Extracting ? Theme.Muted
                   : Theme.Accent;
        using (var brush = new SolidBrush(fill))
        {
            // Sweep while connecting or while the size is unknown. A segment a sixth of the track
            // wide moves D(10) per tick, starting one segment left of the track and wrapping once
            // past the right end. For example, a 600-pixel track gives a 100-pixel segment, a
            // 700-pixel cycle, and clipping to the track.
            if (Job.State == JobState.Starting || (Job.State == JobState.Running && Job.Size <= 0))
            {
                int seg = (right - pad) / 6;
                int lead = pad - seg + (pulse * Theme.D(10)) % (right - pad + seg);
                int s = Math.Max(pad, lead), end = Math.Min(right, lead + seg);
                if (end > s) g.FillRectangle(brush, s, bar, end - s, barH);
            }
            else
            {
                int wide = (int)Math.Round((right - pad) * Fraction);
                if (wide > 0) g.FillRectangle(brush, pad, bar, wide, barH);
            }
        }
        int detail = Theme.D(53), buttons = right;
        string[] actions = Actions();
        // Links are placed from the right edge leftwards, so walking the array backwards keeps
        // them in left-to-right order. buttons ends at the left edge of the leftmost link.
        for (int i = actions.Length - 1; i >= 0; i--)
        {
            buttons = LinkRight(g, actions[i], "[" + actions[i] + "]", Theme.Small, buttons, detail, Theme.Muted);
            buttons -= Theme.D(10);
        }
        string txt = Detail(out color);
        // The detail text stops D(6) before the links and is cut with an ellipsis, clamped to zero
        // width if the links fill the row.
        TextRenderer.DrawText(g, txt, Theme.Small, new Rectangle(pad, detail, Math.Max(0, buttons - pad - Theme.D(6)),
            Theme.D(20)), color, BackColor, TextFormatFlags.EndEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
    }
}
