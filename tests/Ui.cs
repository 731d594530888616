/*
 * Helpers that drive HostForm from tests: they read private fields by reflection, click buttons
 * found by their Tag, and pump Windows Forms messages until a condition holds or the timeout
 * passes. Parallel runs are turned off for the assembly, so tests that share the data folder,
 * clipboard and environment variables run one at a time.
 */
using System.Reflection;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>Drives HostForm as a user would, pumping its messages until what is awaited shows.</summary>
static class Ui
{
    public static string Data(string name) => Path.Combine(Program.DataDirectory, name);

    public static string NewFolder() => Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

    public static void Until(Func<bool> condition, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("the window never showed what was awaited");
            // DoEvents lets the form handle queued messages and posted work, and the 20 ms sleep
            // keeps the loop from spinning.
            Application.DoEvents();
            Thread.Sleep(20);
        }
    }

    public static T Field<T>(object owner, string name) =>
        (T)owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

    public static string Status(HostForm form) => Field<Label>(form, "status").Text;

    /// <summary>Clicks the button whose source text is given and waits until the action has run.</summary>
    public static void Click(HostForm form, string text)
    {
        Find(form, text)!.PerformClick();
        // The form's private busy flag stays true while an action runs, so waiting for false means
        // the click's work has finished.
        Until(() => !Field<bool>(form, "busy"));
    }

    /// <summary>
    /// Searches the control tree depth-first and matches the Tag, which holds the source text, so
    /// clicks work in any chosen language.
    /// </summary>
    static Button? Find(Control root, string text) =>
        root.Controls.Cast<Control>().Select(c => c is Button b && (string)b.Tag == text ? b : Find(c, text)).FirstOrDefault(b => b != null);

    public static HostForm Open()
    {
        // A WinForms context lets continuations posted by the form run on this thread during
        // DoEvents.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        var form = new HostForm();
        form.Show();
        Until(() => Status(form) == Localizer.Translate("服务运行中，等待手机扫码"));
        return form;
    }

    public static void Close(HostForm form)
    {
        form.Close();
        Until(() => form.IsDisposed);
    }
}
