/// <summary>
/// Checks that picking a language in the window retitles the form, saves the code to language.txt
/// and switches Translate, which returns unknown text unchanged. It also checks that Select rejects
/// an unsupported code without touching the saved choice.
/// </summary>
public class LocalizerTests
{
    [Fact]
    public void ChoosingALanguageTurnsTheWindowAndSavesTheChoice()
    {
        using var form = new HostForm();
        var language = Ui.Field<ComboBox>(form, "language");
        // Index 2 selects English; index 1 returns to the source language.
        language.SelectedIndex = 2;
        Assert.Equal("Glide · Windows", form.Text);
        Assert.Equal("en", File.ReadAllText(Ui.Data("language.txt")));
        Assert.Equal("This computer's LAN address", Localizer.Translate("电脑局域网地址"));
        Assert.Equal("没有这条文本", Localizer.Translate("没有这条文本"));
        language.SelectedIndex = 1;
        Assert.Equal("掌控 · Windows", form.Text);
        Assert.Equal("电脑局域网地址", Localizer.Translate("电脑局域网地址"));
    }

    [Fact]
    public void SelectRefusesAnyOtherValueAndKeepsThePreference()
    {
        Localizer.Select("en");
        Assert.Throws<ArgumentException>(() => Localizer.Select("fr"));
        Assert.Equal("en", Localizer.Preference);
        Assert.Equal("en", File.ReadAllText(Ui.Data("language.txt")));
    }
}
