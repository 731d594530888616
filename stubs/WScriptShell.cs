// Stand-in for the Windows shell's COM class WScript.Shell, which Mono cannot activate. Declared in the
// global namespace, this Type is found before System.Type, so Installer's GetTypeFromProgID reaches it;
// a shortcut is kept as a small text file of "name=value" lines.
sealed class Type : System.Reflection.TypeDelegator {
    Type(System.Type delegatingType) : base(delegatingType) { }

    public new static Type? GetTypeFromProgID(string progID) =>
        progID == "WScript.Shell" ? new Type(typeof(WScriptShell)) : null;
}

sealed class WScriptShell {
    public WScriptShortcut CreateShortcut(string path) => new(path);
}

sealed class WScriptShortcut {
    readonly string path;

    public WScriptShortcut(string path) {
        this.path = path;
        if (!File.Exists(path)) return;
        var values = File.ReadAllLines(path).Select(line => line.Split(['='], 2)).Where(pair => pair.Length == 2).ToDictionary(pair => pair[0], pair => pair[1]);
        TargetPath = values.GetValueOrDefault("TargetPath", "");
        WorkingDirectory = values.GetValueOrDefault("WorkingDirectory", "");
    }

    public string TargetPath { get; set; } = "";
    public string WorkingDirectory { get; set; } = "";

    public void Save() => File.WriteAllLines(path, ["TargetPath=" + TargetPath, "WorkingDirectory=" + WorkingDirectory]);
}
