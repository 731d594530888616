// Stand-in for the Windows Start menu folder, which Mono lacks: off Windows its GetFolderPath gives ""
// for StartMenu. Declared in the global namespace, this Environment is found before System's; it puts
// the Start menu in the XDG applications folder and hands every other call on to System.Environment.
static class Environment {
    public enum SpecialFolder {
        LocalApplicationData = System.Environment.SpecialFolder.LocalApplicationData,
        DesktopDirectory = System.Environment.SpecialFolder.DesktopDirectory,
        StartMenu = System.Environment.SpecialFolder.StartMenu
    }

    public static string NewLine => System.Environment.NewLine;

    public static string GetFolderPath(SpecialFolder folder) => folder == SpecialFolder.StartMenu
        ? Path.Combine(System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData), "applications")
        : System.Environment.GetFolderPath((System.Environment.SpecialFolder)folder);
}
