/*
 * Copies a fixed set of top-level files and folders from an unpacked bundle folder into an install
 * folder. It first checks that the two paths differ, that the target does not sit inside the
 * source, and that every listed entry is present. Files are overwritten in place. Folders are
 * copied recursively, keeping their relative layout.
 */
using System.IO;

static class InstallBundle
{
    public static readonly string[] Entries =
        ["RemoteHost.exe", "node.exe", "src", "public", "windows", "licenses", "package.json", "runtime-manifest.json", "README.md", "Install.cmd", "Uninstall.cmd"];

    public static void Copy(string source, string target)
    {
        source = Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
        target = Path.GetFullPath(target).TrimEnd(Path.DirectorySeparatorChar);
        // Both paths are made full and lose a trailing separator, so C:\App\ and c:\app compare
        // equal and nothing is copied.
        if (source.Equals(target, StringComparison.OrdinalIgnoreCase)) return;
        // Appending the separator keeps C:\App2 from counting as inside C:\App, while C:\App\sub
        // is refused.
        if (target.StartsWith(source + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
            throw new IOException("请在其他目录解压安装包，再运行安装入口。");
        // Every entry is checked before anything is written, so an incomplete bundle leaves the
        // target untouched.
        foreach (var entry in Entries)
            if (!File.Exists(Path.Combine(source, entry)) && !Directory.Exists(Path.Combine(source, entry)))
                throw new IOException("安装文件不完整，请重新解压整个 ZIP。");
        Directory.CreateDirectory(target);
        foreach (var entry in Entries)
        {
            var input = Path.Combine(source, entry);
            var output = Path.Combine(target, entry);
            if (File.Exists(input))
            {
                File.Copy(input, output, true);
                continue;
            }
            Directory.CreateDirectory(output);
            // Only folders that hold files are recreated under a copied folder; empty nested
            // folders are skipped.
            foreach (var file in Directory.EnumerateFiles(input, "*", SearchOption.AllDirectories))
            {
                var destination = Path.Combine(output, Path.GetRelativePath(input, file));
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                File.Copy(file, destination, true);
            }
        }
    }
}
