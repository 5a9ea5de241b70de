// Drives the program's forms from a test: a UI thread, message pumping, clicks and answers to modal dialogs.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Windows.Forms;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

static class Ui {
    public static string NewHome() { return Path.Combine(Path.GetTempPath(), "agent-test-" + Guid.NewGuid().ToString("N")); }

    // Mono's Windows Forms posts async continuations to the first thread that used them, so every
    // test's UI work runs on this one STA thread.
    static readonly System.Collections.Concurrent.BlockingCollection<Action> work = new System.Collections.Concurrent.BlockingCollection<Action>();
    static Ui() {
        var thread = new Thread(() => { foreach (var action in work.GetConsumingEnumerable()) action(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA); thread.Start();
    }
    /// <summary>Runs body on the UI thread and rethrows what it threw.</summary>
    public static void Run(Action body) {
        Exception error = null;
        using (var done = new ManualResetEventSlim()) {
            work.Add(() => { try { body(); } catch (Exception e) { error = e; } finally { done.Set(); } });
            if (!done.Wait(TimeSpan.FromMinutes(2))) throw new TimeoutException("UI work did not finish");
        }
        if (error != null) ExceptionDispatchInfo.Capture(error).Throw();
    }
    /// <summary>A shown AgentForm on a fresh data folder in test mode.</summary>
    public static AgentForm Form(string home = null) {
        var form = new AgentForm(home ?? NewHome(), true);
        form.Show(); Pump();
        return form;
    }
    public static void Pump() { for (int i = 0; i < 5; i++) { Application.DoEvents(); Thread.Sleep(5); } }
    public static void Until(Func<bool> done, int milliseconds = 20000) {
        var clock = Stopwatch.StartNew();
        while (!done()) {
            if (clock.ElapsedMilliseconds > milliseconds) throw new TimeoutException("condition not reached");
            Application.DoEvents(); Thread.Sleep(10);
        }
    }
    public static T Wait<T>(System.Threading.Tasks.Task<T> task) { Until(() => task.IsCompleted); return task.GetAwaiter().GetResult(); }
    /// <summary>Answers, once, the first open form other than the main one for which answer returns true.</summary>
    public static void Answer(Func<Form, bool> answer) {
        var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (s, e) => {
            timer.Stop();
            foreach (var form in Application.OpenForms.Cast<Form>().ToList())
                if (!(form is AgentForm) && form.Visible && answer(form)) { timer.Dispose(); return; }
            timer.Start();
        };
        timer.Start();
    }
    /// <summary>The text of a message box, or "" for any other form.</summary>
    public static string Message(Form form) {
        var field = form.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
        return field == null ? "" : (string)field.GetValue(form);
    }
    /// <summary>Answers, once, the message box whose text holds part, with the button named reply.</summary>
    public static void Reply(string part, string reply) { Answer(f => { if (!Message(f).Contains(part)) return false; Button(f, reply).PerformClick(); return true; }); }
    public static IEnumerable<Control> All(Control root) {
        foreach (Control c in root.Controls) { yield return c; foreach (var d in All(c)) yield return d; }
    }
    public static Button Button(Control root, string text) { return All(root).OfType<Button>().First(b => b.Text == text); }
    public static T Get<T>(object target, string name) {
        return (T)target.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(target);
    }
    /// <summary>Runs the built program with args and returns its exit code and output.</summary>
    public static Tuple<int, string> Exe(params string[] args) {
        var info = new ProcessStartInfo("mono", "\"" + typeof(AgentForm).Assembly.Location + "\" " + string.Join(" ", args.Select(a => "\"" + a + "\""))) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
        using (var process = Process.Start(info)) {
            string output = process.StandardOutput.ReadToEnd() + process.StandardError.ReadToEnd();
            process.WaitForExit();
            return Tuple.Create(process.ExitCode, output);
        }
    }
}
