using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

namespace Keyport.Tests;

/// <summary>
/// The window as Program starts it, on its own STA thread, with the config folder in a temp
/// folder, and the means to use it as a person does: type, drop, click its links, close.
/// </summary>
sealed class Ui : IDisposable
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "keyport-window-" + Guid.NewGuid().ToString("N"));
    public static readonly string Saves = Path.Combine(Root, "saved");
    public static string Dir => Config.Dir;

    static Ui() => Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Path.Combine(Root, ".config"));

    /// <summary>An empty config folder and save folder, with the settings in config.ini.</summary>
    public static void Reset(int connections = 16)
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Directory.CreateDirectory(Dir);
        Directory.CreateDirectory(Saves);
        File.WriteAllText(Path.Combine(Dir, "config.ini"), "folder=" + Saves + "\nconnections=" + connections + "\n");
    }

    public readonly MainForm Form;
    readonly Thread thread;

    public Ui(params string[] args)
    {
        // What Program.Main does once no window answers on the pipe. Each test's window runs on
        // its own thread, in one process, so none of them is handed to an earlier one's pipe.
        thread = new Thread(() => { Http.Setup(); Config.Load(); Application.Run(new MainForm(args)); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        for (int i = 0; i < 300 && Form == null; i++, Thread.Sleep(50))
            Form = Application.OpenForms.OfType<MainForm>().FirstOrDefault(f => f.IsHandleCreated && f.Visible);
        if (Form == null) throw new TimeoutException("the window did not show");
        On(() => { });
    }

    public T On<T>(Func<T> f) => (T)Form.Invoke(f);
    public void On(Action a) => Form.Invoke(a);

    public void Until(Func<bool> done, string what, int seconds = 30)
    {
        // DoEvents: under Mono a window on a thread other than the main one leaves what background
        // threads BeginInvoke queued until something pumps it.
        for (var end = DateTime.UtcNow.AddSeconds(seconds); DateTime.UtcNow < end; Thread.Sleep(100))
            if (On(() => { Application.DoEvents(); return done(); })) return;
        throw new TimeoutException(what + "; rows: " + string.Join(", ", Rows().Select(r => r.Job.Name + " " + r.Job.State + " " + r.Job.Message)));
    }

    static IEnumerable<Control> All(Control c) => c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x)));

    public List<JobView> Rows() => On(() => All(Form).OfType<JobView>().ToList());

    public JobView Row(string name)
    {
        Until(() => Rows().Any(r => r.Job.Name == name), "no row " + name);
        return Rows().First(r => r.Job.Name == name);
    }

    public void Wait(string name, JobState state) => Until(() => Row(name).Job.State == state, name + " never " + state);

    /// <summary>What a click on one of the surface's links does.</summary>
    public void Click(LinkSurface surface, string id) => On(() =>
        ((Action<string>)typeof(LinkSurface).GetField("LinkClicked", BindingFlags.Instance | BindingFlags.NonPublic)!.GetValue(surface))(id));

    public void Click(string id) => Click(On(() => All(Form).OfType<Footer>().First()), id);

    /// <summary>Text typed into the field, then the Download button.</summary>
    public void Type(string text) => On(() =>
    {
        All(Form).OfType<Field>().First().Box.Text = text;
        All(Form).OfType<FlatButton>().First().PerformClick();
    });

    public void Drop(IDataObject data) => On(() =>
        typeof(Control).GetMethod("OnDragDrop", BindingFlags.Instance | BindingFlags.NonPublic)!
            .Invoke(Form, new object[] { new DragEventArgs(data, 0, 0, 0, DragDropEffects.Copy, DragDropEffects.Copy) }));

    public string Note() => On(() => (string)typeof(Footer).GetField("note", BindingFlags.Instance | BindingFlags.NonPublic)!
        .GetValue(All(Form).OfType<Footer>().First()));

    /// <summary>Closes the window; answer is what the "download in progress" question gets, if asked.</summary>
    public bool Close(DialogResult answer = DialogResult.None)
    {
        bool asked = false;
        Form.BeginInvoke((Action)Form.Close);
        for (int i = 0; i < 200 && thread.IsAlive; i++, Thread.Sleep(50))
        {
            var box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => !(f is MainForm) && f.Visible);
            if (box != null && answer != DialogResult.None) { box.Invoke((Action)(() => box.DialogResult = answer)); asked = true; }
        }
        return asked;
    }

    public void Dispose()
    {
        if (thread.IsAlive) Close(DialogResult.Yes);
    }
}
