/*
 * Drives the host window through Ui to check port fallback, the pairing link, stopping and
 * starting the service, saved settings, audio-device refresh and revoking paired phones. Each test
 * opens the form, which waits until the service reports it is running, and closes it, which waits
 * for disposal. Audio devices are supplied through the NATIVE_INPUT_AUDIO_DEVICES environment
 * variable as a semicolon-separated list, and the tests change it between refreshes.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;

public class HostFormTests
{
    /// <summary>
    /// Turns a WinForms item collection into strings so Assert.Equal can compare it with an array.
    /// </summary>
    static string[] Items(System.Collections.IEnumerable items) => items.Cast<object>().Select(item => item.ToString()!).ToArray();

    [Fact]
    public void StartsTheServiceOnTheNextPortWhenTheFirstIsTakenAndShowsThePairingLink()
    {
        // Holds port 5177 on all interfaces while the form opens; the finally releases it even if
        // Open times out.
        var taken = new TcpListener(IPAddress.Any, 5177);
        taken.Start();
        HostForm form;
        try { form = Ui.Open(); }
        finally { taken.Stop(); }
        var service = Ui.Field<LocalService>(form, "service");
        // With 5177 taken, the service moves to the next port, 5178.
        Assert.Equal(5178, service.Port);
        // The anchored pattern requires the selected address, the port, a word-character pairing
        // code in the query and the fingerprint after #sha256=.
        Assert.Matches($@"^https://{Ui.Field<ComboBox>(form, "addresses").SelectedItem}:5178/\?pairingCode=\w+#sha256={service.Fingerprint}$", Ui.Field<TextBox>(form, "pairingUrl").Text);
        Assert.NotNull(Ui.Field<PictureBox>(form, "qr").Image);
        Ui.Until(() => Ui.Status(form).Contains(Localizer.Translate("触控") + ": ready"));
        Ui.Close(form);
    }

    [Fact]
    public void ClosingTheWindowStopsTheService()
    {
        var form = Ui.Open();
        var port = Ui.Field<LocalService>(form, "service").Port;
        Ui.Close(form);
        // Start throws if the port is still bound, so this passes only if closing the form
        // released it.
        var listener = new TcpListener(IPAddress.Any, port);
        listener.Start();
        listener.Stop();
    }

    [Fact]
    public void RegeneratesTheCodeRebuildsTheLinkForAnotherAddressAndCopiesIt()
    {
        var form = Ui.Open();
        var link = Ui.Field<TextBox>(form, "pairingUrl");
        var first = link.Text;
        Ui.Click(form, "重新生成配对二维码");
        Assert.NotEqual(first, link.Text);
        var addresses = Ui.Field<ComboBox>(form, "addresses");
        // Adding and selecting an address the host never listed shows that the link is rebuilt
        // from the current selection.
        addresses.Items.Add("10.9.8.7");
        addresses.SelectedIndex = addresses.Items.Count - 1;
        Assert.StartsWith("https://10.9.8.7:", link.Text);
        Ui.Click(form, "复制完整配对地址");
        Assert.Equal(link.Text, Clipboard.GetText());
        Ui.Click(form, "复制证书指纹");
        Assert.Equal(Ui.Field<LocalService>(form, "service").Fingerprint, Clipboard.GetText());
        Ui.Close(form);
    }

    [Fact]
    public void SavesTheHotkeyAndDeviceAndSelectsTheDeviceAgainOnTheNextStart()
    {
        System.Environment.SetEnvironmentVariable("NATIVE_INPUT_AUDIO_DEVICES", "Speakers;CABLE Input");
        // Without saved settings the device list starts at index 0, the no-routing entry.
        File.Delete(Ui.Data("host-settings.json"));
        var form = Ui.Open();
        var devices = Ui.Field<ComboBox>(form, "devices");
        Assert.Equal([Localizer.Translate("不启用语音路由"), "0: Speakers", "1: CABLE Input"], Items(devices.Items));
        Ui.Field<TextBox>(form, "hotkey").Text = "alt+v";
        // Index 2 is "1: CABLE Input", because the no-routing entry at 0 shifts every device down
        // by one.
        devices.SelectedIndex = 2;
        Ui.Click(form, "保存并重启服务");
        // The hotkey goes to config.json and the device to host-settings.json, stored by its full
        // display text.
        Assert.Equal("alt+v", JsonDocument.Parse(File.ReadAllText(Ui.Data("config.json"))).RootElement.GetProperty("hotkey").GetString());
        Assert.Equal("1: CABLE Input", JsonDocument.Parse(File.ReadAllText(Ui.Data("host-settings.json"))).RootElement.GetProperty("device").GetString());
        Ui.Close(form);

        // A fresh form reads both files back and starts voice routing on the saved device.
        form = Ui.Open();
        Assert.Equal(2, Ui.Field<ComboBox>(form, "devices").SelectedIndex);
        Assert.Equal("alt+v", Ui.Field<TextBox>(form, "hotkey").Text);
        Ui.Until(() => Ui.Status(form).Contains(Localizer.Translate("语音") + ": 1: CABLE Input"));
        Ui.Close(form);
    }

    [Fact]
    public void RefreshingDevicesKeepsNoRoutingAndWarnsOnlyForADeviceThatIsGone()
    {
        System.Environment.SetEnvironmentVariable("NATIVE_INPUT_AUDIO_DEVICES", "Speakers");
        File.Delete(Ui.Data("host-settings.json"));
        var form = Ui.Open();
        var devices = Ui.Field<ComboBox>(form, "devices");
        var warning = Localizer.Translate("原语音设备不可用，已关闭路由；请选择可用设备并保存");
        // Adding a device while no routing is chosen must keep index 0 and show no warning.
        System.Environment.SetEnvironmentVariable("NATIVE_INPUT_AUDIO_DEVICES", "Speakers;Headphones");
        Ui.Click(form, "刷新音频设备");
        Assert.Equal(3, devices.Items.Count);
        Assert.Equal(0, devices.SelectedIndex);
        Assert.NotEqual(warning, Ui.Status(form));
        devices.SelectedIndex = 2;
        // Removing the chosen Headphones makes the refresh fall back to no routing and show the
        // warning.
        System.Environment.SetEnvironmentVariable("NATIVE_INPUT_AUDIO_DEVICES", "Speakers");
        Ui.Click(form, "刷新音频设备");
        Assert.Equal(0, devices.SelectedIndex);
        Assert.Equal(warning, Ui.Status(form));
        Ui.Close(form);
    }

    [Fact]
    public void StopsAndStartsTheServiceAndStopsScreenSharing()
    {
        var form = Ui.Open();
        var service = Ui.Field<LocalService>(form, "service");
        Ui.Click(form, "停止共享画面");
        // The stop request is confirmed through the service log, which records method, path and
        // status code.
        Ui.Until(() => File.ReadAllText(service.LogPath).Contains("POST /api/screen/stop 200"));
        Ui.Click(form, "停止 / 启动");
        Assert.False(service.Running);
        Assert.Equal(Localizer.Translate("服务已停止"), Ui.Status(form));
        Ui.Click(form, "停止 / 启动");
        Assert.True(service.Running);
        Assert.Equal(Localizer.Translate("服务运行中，等待手机扫码"), Ui.Status(form));
        Ui.Close(form);
    }

    [Fact]
    public void ListsPairedPhonesByNameAndRevokesTheSelectedOne()
    {
        var form = Ui.Open();
        // pairing.json is written after the form opened, so the list shows these phones only after
        // the refresh click.
        File.WriteAllText(Ui.Data("pairing.json"), """{"devices":[{"id":"a1","name":"Pixel 8"},{"id":"b2","name":"iPhone 15"}]}""");
        var paired = Ui.Field<ListBox>(form, "paired");
        Ui.Click(form, "刷新设备列表");
        Assert.Equal(["Pixel 8", "iPhone 15"], Items(paired.Items));
        paired.SelectedIndex = 0;
        Ui.Click(form, "撤销选中设备");
        Assert.Equal(["iPhone 15"], Items(paired.Items));
        // Revoking removes the phone's id from the file, not only from the list.
        Assert.DoesNotContain("a1", File.ReadAllText(Ui.Data("pairing.json")));
        Ui.Close(form);
    }
}
