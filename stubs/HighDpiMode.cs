// Stand-in for the .NET Core Windows Forms DPI API, which .NET Framework (and so Mono) lacks:
// under .NET Framework the DPI mode comes from the application's manifest, so this sets nothing.
enum HighDpiMode { SystemAware }

static class HighDpiModeExtensions {
    extension(Application) {
        public static bool SetHighDpiMode(HighDpiMode mode) => false;
    }
}
