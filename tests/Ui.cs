using System.Reflection;
using static App.Dialogs.Strings;

namespace MiriLia.Tests;

// Drives the real windows: while the program runs its modal dialogs, a timer on the same thread performs
// the steps in order; a step returns false until its window is there.
static class Ui
{
    public static void Run(Action program, params Func<bool>[] steps) => Run(program, 60, steps);

    // Each step, and the program's end after the last one, must come within the seconds given.
    public static void Run(Action program, int seconds, params Func<bool>[] steps)
    {
        int next = 0;
        bool busy = false;
        Exception? failure = null;
        DateTime deadline = DateTime.Now.AddSeconds(seconds);
        using var timer = new System.Windows.Forms.Timer { Interval = 100 };
        timer.Tick += (_, _) =>
        {
            // Guards against Tick re-entering while a step's own message pumping is still running.
            if (busy) return;
            busy = true;
            try
            {
                // After a failure every visible form is closed on each tick, so the program's
                // modal loops unwind and program() returns.
                if (failure != null) Forms.ForEach(form => form.BeginInvoke((Action)form.Close));
                else if (next < steps.Length && steps[next]()) { next++; deadline = DateTime.Now.AddSeconds(seconds); }
                else if (DateTime.Now > deadline) failure = new TimeoutException();
            }
            catch (Exception ex) { failure = ex; }
            busy = false;
        };
        timer.Start();
        program();
        // next is the index of the step that failed or timed out.
        if (failure != null) throw new Exception("UI step " + next, failure);
        Assert.Equal(steps.Length, next);
    }

    // Runs later, from the message loop, so that a dialog it opens doesn't hold up the steps.
    public static Func<bool> Do(Action action) => () => { Forms[0].BeginInvoke(action); return true; };

    /// <summary>
    /// BeginInvoke lets Tick return first. A click that opens a modal dialog would otherwise block
    /// the timer.
    /// </summary>
    public static void Click(Control button) => button.BeginInvoke((Action)((IButtonControl)button).PerformClick);

    /// <summary>
    /// Reversed so the most recently opened form comes first.
    /// </summary>
    public static List<Form> Forms => Application.OpenForms.Cast<Form>().Where(f => f.Visible).Reverse().ToList();

    /// <summary>
    /// The vault window is recognised by containing a ListBox, which no dialog has.
    /// </summary>
    public static Form? Vault => Forms.FirstOrDefault(f => All<ListBox>(f).Any());

    public static Form? Dialog(string title) => Forms.FirstOrDefault(f => f.Text == title && !All<ListBox>(f).Any());

    public static IEnumerable<T> All<T>(Control root)
        => root.Controls.Cast<Control>().SelectMany(c => (c is T t ? new[] { t } : new T[0]).Concat(All<T>(c)));

    public static T Find<T>(Control root, string text) where T : Control => All<T>(root).First(c => c.Text == text);

    public static bool Shows(Control? form, string text) => form != null && All<Label>(form).Any(l => l.Text == text);

    // Answers a dialog: types the text (if any) into its first text box and presses the button.
    public static Func<bool> Answer(string title, string button, string? text = null) => () =>
    {
        if (Dialog(title) is not Form form) return false;
        if (text != null) All<TextBox>(form).First().Text = text;
        Click(Find<Button>(form, button));
        return true;
    };

    public static Func<bool> Password(string password) => Answer(MasterPasswordTitle, Accept, password);

    public static Func<bool> PickFile(string path) => () =>
    {
        var form = Forms.FirstOrDefault(f => f.GetType().FullName!.StartsWith("System.Windows.Forms.CommonDialog"));
        if (form == null) return false;
        All<ComboBox>(form).First(c => c.DropDownStyle == ComboBoxStyle.DropDown).Text = path;
        // Relies on the dialog's button captions being "Save" or "Open".
        Click(All<Button>(form).First(b => b.Text == "Save" || b.Text == "Open"));
        return true;
    };

    /// <summary>
    /// Closed through Do so that closing does not block the timer tick.
    /// </summary>
    public static Func<bool> CloseVault => () => Vault is Form form && Do(form.Close)();

    public static void Raise(Control control, string method, EventArgs args)
        => control.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)!.Invoke(control, new object[] { args });
}
