/*
 * Holds the window's fixed colours and monospace fonts, a screen scale factor computed once on
 * first use, and the drawing of the key mark. D turns a size given for 96 DPI into pixels for this
 * screen, and Field and FlatButton build their look from these values. Each native call is wrapped
 * so that a failure leaves the default look.
 */
using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Keyport;

/// <summary>The window's dark palette, fonts and sizes scaled for the screen's DPI.</summary>
internal static class Theme
{
    public static readonly Color Bg = Color.FromArgb(22, 24, 28);
    public static readonly Color Text = Color.FromArgb(230, 230, 230);
    public static readonly Color Muted = Color.FromArgb(138, 143, 152);
    public static readonly Color Dim = Color.FromArgb(92, 97, 107);
    public static readonly Color Good = Color.FromArgb(123, 196, 127);
    public static readonly Color Bad = Color.FromArgb(224, 108, 108);
    public static readonly Color Accent = Color.FromArgb(108, 182, 224);
    public static readonly Color Line = Color.FromArgb(42, 45, 51);
    public static readonly Color Line2 = Color.FromArgb(58, 61, 68);

    public static readonly Font Body = new Font(FontFamily.GenericMonospace, 10f);
    public static readonly Font Small = new Font(FontFamily.GenericMonospace, 8.5f);
    public static readonly Font Title = new Font(FontFamily.GenericMonospace, 10.5f, FontStyle.Bold);
    public static readonly Font Brand = new Font(FontFamily.GenericMonospace, 14f, FontStyle.Bold);

    /// <summary>
    /// Read once from the desktop's horizontal DPI: at 120 DPI scale is 1.25, so D(10) gives 12.5,
    /// which Math.Round takes to the even 12.
    /// </summary>
    static readonly float scale = Dpi() / 96f;

    static float Dpi()
    {
        // The desktop's Graphics supplies the DPI; if it cannot be created, 96 keeps scale at 1
        // and every D returns its input.
        try { using (var g = Graphics.FromHwnd(IntPtr.Zero)) return g.DpiX; }
        catch { return 96f; }
    }

    /// <summary>A size in pixels at 96 DPI, scaled to this screen.</summary>
    public static int D(int px) => (int)Math.Round(px * scale);

    /// <summary>The brand mark: a key's bow and blade in the accent colour.</summary>
    public static void DrawMark(Graphics g, RectangleF r)
    {
        float w = r.Width;
        // Pen width is an eighth of the width but never below 2; for a 32-pixel square it is 4,
        // the bow is a 14.4-pixel circle at 3.2 in, and the blade runs from the middle to 3.2
        // short of the bottom-right corner.
        using (var pen = new Pen(Accent, Math.Max(2f, w / 8)))
        {
            g.DrawEllipse(pen, r.X + w * 0.1f, r.Y + w * 0.1f, w * 0.45f, w * 0.45f);
            g.DrawLine(pen, r.X + w * 0.5f, r.Y + w * 0.5f, r.Right - w * 0.1f, r.Bottom - w * 0.1f);
            g.DrawLine(pen, r.X + w * 0.72f, r.Y + w * 0.72f, r.X + w * 0.85f, r.Y + w * 0.6f);
        }
    }

    /// <summary>Dark scroll bars on Windows 10 and later; nothing where uxtheme can't be called.</summary>
    public static void DarkScrollbars(Control c)
    {
        // Reading c.Handle creates the handle if needed; any failure is swallowed, so callers need
        // no platform check.
        try { SetWindowTheme(c.Handle, "DarkMode_Explorer", null); } catch { }
    }

    [DllImport("uxtheme.dll", CharSet = CharSet.Unicode)]
    static extern int SetWindowTheme(IntPtr hwnd, string app, string idList);
}

/// <summary>The entry field: a borderless text box on a framed dark panel.</summary>
internal class Field : Panel
{
    public readonly TextBox Box = new TextBox();

    public Field()
    {
        BackColor = Theme.Line;
        // Scaled inset of the text box inside the panel, deeper at the top (9) than at the bottom
        // (6).
        Padding = new Padding(Theme.D(10), Theme.D(9), Theme.D(10), Theme.D(6));
        Box.BorderStyle = BorderStyle.None;
        // The same colour as the panel, so the borderless box blends into its frame.
        Box.BackColor = Theme.Line;
        Box.ForeColor = Theme.Text;
        Box.Font = Theme.Body;
        Box.Dock = DockStyle.Fill;
        Controls.Add(Box);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        base.OnPaint(e);
        // Width - 1 and Height - 1 keep the right and bottom edges inside the panel; the border is
        // lighter while the box has focus.
        using (var pen = new Pen(Box.Focused ? Theme.Muted : Theme.Line2)) e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }
}

/// <summary>A flat button in the window's colours.</summary>
internal class FlatButton : Button
{
    public FlatButton()
    {
        FlatStyle = FlatStyle.Flat;
        FlatAppearance.BorderColor = Theme.Line2;
        FlatAppearance.MouseOverBackColor = Theme.Line2;
        BackColor = Theme.Line;
        ForeColor = Theme.Text;
        Font = Theme.Body;
        Cursor = Cursors.Hand;
    }
}
