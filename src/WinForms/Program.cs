using System;
using System.Collections.Generic;
using System.IO.Pipes;
using System.Text;
using System.Windows.Forms;

namespace Keyport;

/// <summary>
/// The start of the Windows Forms window. One window per user: a second start hands its inputs
/// to the running one over the named pipe and exits.
/// </summary>
internal static class Program
{
    public static readonly string PipeName = "keyport-" + Environment.UserName;

    /// <summary>Set by --updated, which the old version passes after a self-update.</summary>
    public static bool JustUpdated;

    [STAThread]
    public static void Main(string[] args)
    {
        var inputs = new List<string>();
        foreach (var a in args)
            if (a == "--updated") JustUpdated = true;
            else inputs.Add(a);

        // Connecting succeeds only while a window listens; MainForm.External splits on '\n'.
        try
        {
            using (var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
            {
                pipe.Connect(500);
                byte[] text = Encoding.UTF8.GetBytes(string.Join("\n", inputs));
                pipe.Write(text, 0, text.Length);
            }
            return;
        }
        catch { }

        Http.Setup();
        Config.Load();
        Application.Run(new MainForm(inputs.ToArray()));
    }
}
