/*
 * Provides a custom-painted control that records where text links were drawn and turns pointer
 * movement and left clicks into hover highlighting and LinkClicked events. A subclass calls
 * BeginLinks at the start of its paint, then LinkRight or LinkLeft for each link, and each draw
 * adds an enlarged hit rectangle tagged with an id. The mouse handlers look up the id under the
 * pointer in that list, so hit testing follows the last paint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Keyport;

/// <summary>
/// A paint surface that draws text links and reports which one was clicked.
/// </summary>
internal class LinkSurface : Control
{
    /// <summary>
    /// Id of the link under the pointer, or null; links drawn with this id use the text colour.
    /// </summary>
    protected string Hover;
    public event Action<string> LinkClicked;
    private readonly List<KeyValuePair<Rectangle, string>> links = new List<KeyValuePair<Rectangle, string>>();

    /// <summary>Double-buffered, themed, and painted entirely by the subclass.</summary>
    public LinkSurface() {
        SetStyle(ControlStyles.UserPaint | ControlStyles.ResizeRedraw | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer, true);
        BackColor = Theme.Bg;
        ForeColor = Theme.Text;
    }

    protected void BeginLinks() => links.Clear();

    /// <summary>
    /// Draws text ending at right and returns its left edge, so calls can be chained leftwards.
    /// </summary>
    protected int LinkRight(Graphics g, string id, string text, Font f, int right, int y, Color normal)
    {
        var size = TextRenderer.MeasureText(g, text, f, Size.Empty, TextFormatFlags.NoPadding);
        var r = new Rectangle(right - size.Width, y, size.Width, size.Height);
        Draw(g, id, text, f, r, normal);
        return r.Left;
    }

    /// <summary>
    /// Draws text from left, clipped to maxWidth (a negative width counts as 0), and returns its
    /// right edge.
    /// </summary>
    protected int LinkLeft(Graphics g, string id, string text, Font f, int left, int y, Color normal, int maxWidth)
    {
        var size = TextRenderer.MeasureText(g, text, f, Size.Empty, TextFormatFlags.NoPadding);
        var r = new Rectangle(left, y, Math.Min(size.Width, Math.Max(0, maxWidth)), size.Height);
        Draw(g, id, text, f, r, normal);
        return r.Right;
    }

    private void Draw(Graphics g, string id, string text, Font f, Rectangle r, Color normal)
    {
        TextRenderer.DrawText(g, text, f, r, Hover == id ? Theme.Text : normal, BackColor, TextFormatFlags.PathEllipsis | TextFormatFlags.SingleLine | TextFormatFlags.NoPadding);
        var hit = r;
        // The hit area reaches D(4) beyond the text on each side.
        hit.Inflate(Theme.D(4), Theme.D(4));
        links.Add(new KeyValuePair<Rectangle, string>(hit, id));
    }

    private string At(Point p)
    {
        // Where hit areas overlap, the link drawn first wins.
        foreach (var kv in links) if (kv.Key.Contains(p)) return kv.Value;
        return null;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var h = At(e.Location);
        // Repaints only when the hovered id changes.
        if (h == Hover) return;
        Hover = h;
        Cursor = h == null ? Cursors.Default : Cursors.Hand;
        Invalidate();
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        if (Hover == null) return;
        Hover = null;
        Cursor = Cursors.Default;
        Invalidate();
    }

    protected override void OnMouseClick(MouseEventArgs e)
    {
        base.OnMouseClick(e);
        // Only a left click over a link raises LinkClicked, and only if something is subscribed.
        if (e.Button != MouseButtons.Left) return;
        var h = At(e.Location);
        if (h != null && LinkClicked != null) LinkClicked(h);
    }
}
