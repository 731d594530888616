/// <summary>
/// Checks InstallBundle.Copy against a complete bundle built from InstallBundle.Entries, where an
/// entry with an extension is written as a file and one without becomes a folder holding
/// readme.txt. Copy must overwrite files the bundle provides, leave other target files alone, copy
/// nested folders, and throw IOException before creating the target when an entry is missing or the
/// target lies inside the bundle.
/// </summary>
public class InstallBundleTests
{
    static string CompleteBundle()
    {
        var bundle = Ui.NewFolder();
        foreach (var entry in InstallBundle.Entries)
            if (Path.HasExtension(entry)) File.WriteAllText(Path.Combine(bundle, entry), "new " + entry);
            else File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(bundle, entry)).FullName, "readme.txt"), entry);
        // A file under src/lib shows that nested folders are copied recursively.
        File.WriteAllText(Path.Combine(Directory.CreateDirectory(Path.Combine(bundle, "src", "lib")).FullName, "deep.js"), "deep");
        return bundle;
    }

    [Fact]
    public void InstallsEveryEntryOverwritingFilesAndKeepingWhatTheBundleLacks()
    {
        var bundle = CompleteBundle();
        var target = Path.Combine(Ui.NewFolder(), "App");
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(target, "RemoteHost.exe"), "old");
        File.WriteAllText(Path.Combine(target, "notes.txt"), "mine");
        // The bundle path ends with a separator, which Copy must accept.
        InstallBundle.Copy(bundle + Path.DirectorySeparatorChar, target);
        Assert.All(InstallBundle.Entries, entry => Assert.True(File.Exists(Path.Combine(target, entry)) || Directory.Exists(Path.Combine(target, entry)), entry));
        Assert.Equal("new RemoteHost.exe", File.ReadAllText(Path.Combine(target, "RemoteHost.exe")));
        Assert.Equal("mine", File.ReadAllText(Path.Combine(target, "notes.txt")));
        Assert.Equal("deep", File.ReadAllText(Path.Combine(target, "src", "lib", "deep.js")));
    }

    [Fact]
    public void RefusesAnIncompleteBundleOrATargetInsideItAndIgnoresItsOwnFolder()
    {
        var bundle = CompleteBundle();
        var inside = Path.Combine(bundle, "MobileRemote", "App");
        Assert.Equal("请在其他目录解压安装包，再运行安装入口。", Assert.Throws<IOException>(() => InstallBundle.Copy(bundle, inside)).Message);
        // A refused copy leaves no target folder behind.
        Assert.False(Directory.Exists(inside));

        File.Delete(Path.Combine(bundle, "README.md"));
        var target = Path.Combine(Ui.NewFolder(), "App");
        Assert.Equal("安装文件不完整，请重新解压整个 ZIP。", Assert.Throws<IOException>(() => InstallBundle.Copy(bundle, target)).Message);
        Assert.False(Directory.Exists(target));

        // Copying the bundle onto itself, with a trailing separator, returns without throwing even
        // though README.md is now gone.
        InstallBundle.Copy(bundle, bundle + Path.DirectorySeparatorChar);
    }
}
