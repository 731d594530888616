/*
 * Translates the program's Chinese source strings to English from an embedded JSON table. It also
 * stores the user's language choice (auto, zh or en) in a text file in the data folder. Translate
 * returns text unchanged when the language starts with zh. Otherwise it tries an exact key, then
 * keys with numbered placeholders used as patterns.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;

static class Localizer
{
    static readonly Dictionary<string, string> English = Load();
    static readonly string PreferencePath = Path.Combine(Program.DataDirectory, "language.txt");
    /// <summary>
    /// This is read once when the class loads, and a missing file means auto. The value is trimmed
    /// but not checked, so anything not starting with zh is treated as English.
    /// </summary>
    public static string Preference { get; private set; } = File.Exists(PreferencePath) ? File.ReadAllText(PreferencePath).Trim() : "auto";

    public static void Select(string value)
    {
        if (value is not ("auto" or "zh" or "en")) throw new ArgumentException("Invalid language");
        Directory.CreateDirectory(Program.DataDirectory);
        File.WriteAllText(PreferencePath, value);
        Preference = value;
    }

    static Dictionary<string, string> Load()
    {
        using Stream? stream = Assembly.GetExecutingAssembly().GetManifestResourceStream("RemoteHost.Locales.en.json");
        return stream is null ? new() : JsonSerializer.Deserialize<Dictionary<string, string>>(stream) ?? new();
    }

    public static string Translate(string text)
    {
        // With auto, the UI culture name decides: zh-CN keeps the source text, while en-US is
        // translated.
        var language = Preference == "auto" ? System.Globalization.CultureInfo.CurrentUICulture.Name : Preference;
        if (language.StartsWith("zh", StringComparison.OrdinalIgnoreCase)) return text;
        if (English.TryGetValue(text, out var translated)) return translated;
        // Only keys containing {0} are tried, and the first match wins. Each placeholder becomes a
        // lazy group, so key A{0}B{1} gives ^A(.*?)B(.*?)$. Placeholder n reads group n+1, and
        // each captured piece is translated again if it is itself a key.
        foreach (var p in English.Where(p => p.Key.Contains("{0}")))
        {
            var pattern = "^" + string.Join("(.*?)", Regex.Split(p.Key, @"\{\d+\}").Select(Regex.Escape)) + "$";
            var match = Regex.Match(text, pattern);
            if (match.Success)
                return Regex.Replace(p.Value, @"\{(\d+)\}", m => {
                    var value = match.Groups[int.Parse(m.Groups[1].Value) + 1].Value;
                    return English.GetValueOrDefault(value, value);
                });
        }
        // Text with no exact or pattern match is returned unchanged.
        return text;
    }
}
