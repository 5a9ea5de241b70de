/*
 * Starts the remote-control engine that lies under the data folder as remote-engine.exe, only when
 * its SHA-256 matches the hash the service gave for this device, and at most once at a time.
 * Dispose stops it; a later Start may start it again.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Security.Cryptography;

public sealed class RemoteRuntime : IDisposable {
    public const string EngineFile = "remote-engine.exe";
    private Process engine;

    public void Start(string home, string expectedSha256) {
        if (engine != null && !engine.HasExited) return;
        string path = Path.Combine(home, EngineFile);
        if (!File.Exists(path)) throw new Exception("远控引擎未安装");
        if (!string.Equals(Sha256(path), (expectedSha256 ?? "").Trim(), StringComparison.OrdinalIgnoreCase)) throw new Exception("远控引擎校验失败，未启动");
        Dispose();
        engine = Process.Start(new ProcessStartInfo(path) { UseShellExecute = false, WorkingDirectory = home });
    }
    public void Dispose() {
        if (engine == null) return;
        try { if (!engine.HasExited) engine.Kill(); } catch (InvalidOperationException) { }
        engine.Dispose(); engine = null;
    }
    private static string Sha256(string path) {
        using (var sha = SHA256.Create()) using (var stream = File.OpenRead(path)) return string.Concat(sha.ComputeHash(stream).Select(b => b.ToString("x2")));
    }

    /// <summary>An engine whose hash differs from the expected one must not start.</summary>
    public static void SelfTest() {
        string home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString());
        Directory.CreateDirectory(home);
        File.WriteAllText(Path.Combine(home, EngineFile), "synthetic engine");
        using (var runtime = new RemoteRuntime()) {
            bool refused = false;
            try { runtime.Start(home, new string('0', 64)); } catch (Exception ex) { refused = ex.Message.Contains("校验失败"); }
            if (!refused || runtime.engine != null) throw new Exception("remote engine hash check failed");
        }
        Directory.Delete(home, true);
    }
}
