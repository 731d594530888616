/*
 * Runs a local HTTPS server as a node.exe child process and talks to it over loopback. Start picks
 * LAN IPv4 addresses, gets a certificate fingerprint for them, and makes a random token that is
 * given to the child and sent as a header. It then launches the child, moving up a port when the
 * child exits with code 75, and polls until the server reports readiness. Get and Post share the
 * client that Start builds. Stop asks the child to quit before killing it, and disposes that
 * client. Child output is appended to a log file.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

internal sealed class LocalService {
    /// <summary>
    /// Current child process; Stop sets it to null before shutting it down, so Running turns false
    /// at once.
    /// </summary>
    private Process? node;
    private HttpClient? client;
    private readonly object logLock = new();
    private readonly string root = AppContext.BaseDirectory;
    public string Fingerprint { get; private set; } = "";
    public string[] Addresses { get; private set; } = [];
    /// <summary>
    /// Start resets this to 5177 and may raise it by one per retry.
    /// </summary>
    public int Port { get; private set; } = 5177;
    public string LogPath => Path.Combine(Program.DataDirectory, "service.log");
    public bool Running => node is { HasExited: false };

    /// <summary>
    /// Calls Stop first, so a second Start replaces the running child and client rather than adding
    /// to them.
    /// </summary>
    public async Task Start(string device, CancellationToken cancellation = default) {
        await Stop();
        cancellation.ThrowIfCancellationRequested();
        Directory.CreateDirectory(Program.DataDirectory);
        // Keeps only up Ethernet or Wi-Fi IPv4 addresses, dropping loopback and 169.254 link-local
        // ones, deduplicated and sorted.
        Addresses = NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType is NetworkInterfaceType.Ethernet or NetworkInterfaceType.Wireless80211)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Where(a => a.Address.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a.Address) && !a.Address.ToString().StartsWith("169.254."))
            .Select(a => a.Address.ToString()).Distinct().Order().ToArray();
        if (Addresses.Length == 0) throw new IOException("请连接 Wi-Fi 或有线局域网，再启动服务。");
        Fingerprint = HostCertificate.Load(Program.DataDirectory, Addresses);
        // 32 random bytes become 64 hex characters, made fresh on each start.
        string secret = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        Port = 5177;
        // Rebuilt on each port retry because BaseAddress embeds the port.
        void createClient() {
            client?.Dispose();
            var handler = new HttpClientHandler {
                ServerCertificateCustomValidationCallback = (_, cert, _, _) => cert != null &&
                    string.Equals(Convert.ToHexString(SHA256.HashData(cert.RawData)), Fingerprint, StringComparison.OrdinalIgnoreCase)
            };
            client = new HttpClient(handler) { BaseAddress = new Uri($"https://127.0.0.1:{Port}"), Timeout = TimeSpan.FromSeconds(3) };
            client.DefaultRequestHeaders.Add("x-macremote-host-token", secret);
        }
        createClient();
        var info = new ProcessStartInfo(Path.Combine(root, "node.exe")) {
            WorkingDirectory = root, UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        };
        info.ArgumentList.Add(Path.Combine(root, "src", "server.js"));
        foreach (var item in new Dictionary<string, string> {
            ["HTTPS"] = "1",
            ["ENABLE_TRACKPAD"] = "1",
            ["MAC_REMOTE_NATIVE_INPUT"] = "1",
            ["MAC_REMOTE_REQUIRE_PAIRING"] = "1",
            ["MAC_REMOTE_APP_ONLY"] = "1",
            ["MAC_REMOTE_POINTER_HELPER_PATH"] = Path.Combine(root, "windows", "NativeInput.exe"),
            ["MAC_REMOTE_PUBLIC_DIR"] = Path.Combine(root, "public"),
            ["MAC_REMOTE_CONFIG_PATH"] = Path.Combine(Program.DataDirectory, "config.json"),
            ["MAC_REMOTE_PAIRING_PATH"] = Path.Combine(Program.DataDirectory, "pairing.json"),
            ["MAC_REMOTE_RECORDINGS_DIR"] = Path.Combine(Program.DataDirectory, "recordings"),
            ["CERT_PATH"] = Path.Combine(Program.DataDirectory, "cert.pem"),
            ["KEY_PATH"] = Path.Combine(Program.DataDirectory, "key.pem"),
            ["MAC_REMOTE_HOST_TOKEN"] = secret,
            ["AUDIO_ROUTE_DEVICE"] = device,
            ["PORT"] = "5177"
        }) info.Environment[item.Key] = item.Value;
        void startNode() {
            // PORT is overwritten here, so the 5177 in the dictionary above only holds until the
            // first launch.
            info.Environment["PORT"] = Port.ToString();
            node = new Process { StartInfo = info };
            node.OutputDataReceived += (_, e) => Log(e.Data);
            node.ErrorDataReceived += (_, e) => Log(e.Data);
            node.Start();
            node.BeginOutputReadLine();
            node.BeginErrorReadLine();
        }
        startNode();
        // Each attempt gets 40 polls about 250 ms apart, roughly ten seconds plus request time.
        for (int i = 0; i < 40; i++) {
            // A cancelled start stops the child it made, as the timeout below does, so the port is freed.
            if (cancellation.IsCancellationRequested) { await Stop(); cancellation.ThrowIfCancellationRequested(); }
            if (!Running) {
                // With 5177 taken and exit code 75, the next try is 5178; the last retry runs on
                // 5197, so at most 21 ports are tried before the failure below.
                if (node is { ExitCode: 75 } && Port < 5197) {
                    Log($"端口 {Port} 已被占用，尝试 {Port + 1}");
                    node.Dispose();
                    node = null;
                    Port++;
                    createClient();
                    startNode();
                    // Restarts the poll budget for the new port, since continue then increments i
                    // to 0.
                    i = -1;
                    continue;
                }
                throw new IOException("服务启动失败，请打开日志查看原因。");
            }
            try {
                await Get("/api/host/status");
                var config = await Get("/api/config");
                // Ready only once both endpoints answer and the config's trackpadReady is true; a
                // missing property throws and is not caught here.
                if (config.GetProperty("trackpadReady").GetBoolean()) return;
            } catch (HttpRequestException) {} catch (TaskCanceledException) {}
            try { await Task.Delay(250, cancellation); } catch (OperationCanceledException) { await Stop(); throw; }
        }
        await Stop();
        throw new IOException("服务未能就绪，请确认端口没有被占用。");
    }

    public async Task<JsonElement> Get(string path) {
        using var doc = JsonDocument.Parse(await client!.GetStringAsync(path));
        // Cloned because the document is disposed when the method returns.
        return doc.RootElement.Clone();
    }
    public async Task<JsonElement> Post(string path, object body) {
        using var response = await client!.PostAsync(path, new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json"));
        // The body is parsed before the status check, so an error reply must still be JSON to
        // yield its error text.
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync());
        if (!response.IsSuccessStatusCode)
            throw new IOException(doc.RootElement.TryGetProperty("error", out var error) ? error.GetString() : "请求失败");
        return doc.RootElement.Clone();
    }
    public async Task Stop() {
        // Detached first so a concurrent caller or the poll loop no longer sees this child.
        var process = node;
        node = null;
        try {
        if (process is { HasExited: false }) {
            try {
                await Post("/api/host/stop", new { });
                await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(8));
            } catch (Exception error) when (error is HttpRequestException or TaskCanceledException or TimeoutException or IOException) {
                if (!process.HasExited) process.Kill();
                await process.WaitForExitAsync();
            }
        }
        } finally {
            // The client is disposed even when no child ran, so Get and Post need a new Start
            // afterwards.
            process?.Dispose();
            client?.Dispose();
            client = null;
        }
    }
    public async Task<string[]> Devices() {
        using var process = Process.Start(new ProcessStartInfo(Path.Combine(root, "windows", "NativeInput.exe"), "--audio-devices") {
            UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true, RedirectStandardError = true
        })!;
        string json;
        try {
            // Each step gets 5 seconds; a hang kills the helper and reports a timeout.
            json = await process.StandardOutput.ReadToEndAsync().WaitAsync(TimeSpan.FromSeconds(5));
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(5));
        } catch (TimeoutException) {
            if (!process.HasExited) process.Kill();
            throw new IOException("音频设备枚举超时，请检查驱动后重试");
        }
        // A non-zero exit uses the helper's stderr as the error message.
        if (process.ExitCode != 0) throw new IOException(await process.StandardError.ReadToEndAsync());
        using var doc = JsonDocument.Parse(json);
        // An entry with index 2 and name Speakers becomes "2: Speakers".
        return doc.RootElement.EnumerateArray().Select(e => $"{e.GetProperty("index").GetUInt32()}: {e.GetProperty("name").GetString()}").ToArray();
    }
    private void Log(string? text) {
        // Null data marks the end of a redirected stream and is skipped.
        if (string.IsNullOrEmpty(text)) return;
        // Output and error handlers run on separate threads, so appends are serialized; a failed
        // write is dropped.
        lock (logLock) {
            try { File.AppendAllText(LogPath, text + Environment.NewLine); }
            catch (IOException) { }
        }
    }
}
