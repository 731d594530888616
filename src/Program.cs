/*
 * Entry point: --install or --uninstall runs the matching Installer step and exits. Otherwise a
 * per-user named mutex allows one window; a second launch shows a message and quits. Any exception
 * escaping is shown translated in an error box.
 */
using System.Security.Principal;
using System.Windows.Forms;

internal static class Program {
    public static readonly string DataDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "MobileRemote");
    public static readonly string InstallDirectory = Path.Combine(DataDirectory, "App");
    /// <summary>
    /// The Local prefix and the user's SID limit the single-instance check to one user session.
    /// </summary>
    public static string MutexName => @"Local\MobileRemote-" + WindowsIdentity.GetCurrent().User!.Value;

    [STAThread]
    static void Main(string[] args) {
        ApplicationConfiguration.Initialize();
        try {
            if (args.Contains("--install")) { Installer.Install(); return; }
            if (args.Contains("--uninstall")) { Installer.Uninstall(); return; }
            // Held by using for the whole Application.Run, so the lock lasts as long as the
            // window.
            using var mutex = new Mutex(true, MutexName, out bool created);
            if (!created) {
                MessageBox.Show(Localizer.Translate("掌控已运行，请返回已打开的窗口。"));
                return;
            }
            Application.Run(new HostForm());
        } catch (Exception error) {
            MessageBox.Show(Localizer.Translate(error.Message), Localizer.Translate("掌控"), MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }
}
static class ApplicationConfiguration {
    public static void Initialize() {
        // Must run before any window is created, which Main ensures by calling it first.
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        Application.SetHighDpiMode(HighDpiMode.SystemAware);
    }
}
