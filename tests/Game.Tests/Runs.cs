using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

/// <summary>
/// The example started as its own process (a server, a lobby, another player), its printed lines kept.
/// </summary>
sealed class Run : IDisposable
{
    public static readonly string example = Path.Combine(AppContext.BaseDirectory, "example");
    readonly Process process;
    readonly List<string> lines = new List<string>();

    public Run(string workingDirectory, params string[] args)
    {
        ProcessStartInfo start = new ProcessStartInfo(example) { WorkingDirectory = workingDirectory, RedirectStandardOutput = true, RedirectStandardInput = true };
        foreach (string a in args) start.ArgumentList.Add(a);
        process = Process.Start(start);
        process.OutputDataReceived += (s, e) => { if (e.Data != null) lock (lines) lines.Add(e.Data); };
        process.BeginOutputReadLine();
    }

    public bool HasExited => process.HasExited;

    public int Printed { get { lock (lines) return lines.Count; } }

    /// <summary>
    /// Whether a line printed (after the first lines skipped) holds the text, waiting for it up to the seconds.
    /// </summary>
    public bool WaitFor(string text, int seconds = 20, int skip = 0)
    {
        for (DateTime end = DateTime.Now.AddSeconds(seconds); DateTime.Now < end; Thread.Sleep(50))
        {
            lock (lines) if (lines.Skip(skip).Any(l => l.Contains(text))) return true;
        }
        return false;
    }

    public void Input(string line) => process.StandardInput.WriteLine(line);

    /// <summary>
    /// The access keys as the servers read them, AES-encrypted by SecurityManager, in a new folder.
    /// </summary>
    public static string Keys()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        foreach (string name in new[] { "server", "lobby", "shop", "key" })
        {
            File.WriteAllText(Path.Combine(dir, name), SecurityManager.Singleton.AESEncryption(name == "key" ? Chain.enigmaKey : name + "-key"));
        }
        return dir;
    }

    /// <summary>
    /// Stops the process and any game server it started (those given the port).
    /// </summary>
    public static void KillServer(int port)
    {
        foreach (string cmdline in Directory.GetDirectories("/proc").Where(d => File.Exists(d + "/cmdline")))
        {
            string text = "";
            try { text = File.ReadAllText(cmdline + "/cmdline").Replace('\0', ' '); } catch (IOException) { }
            if (text.Contains("-port " + port + " ")) Process.GetProcessById(int.Parse(Path.GetFileName(cmdline))).Kill();
        }
    }

    public void Dispose() => process.Kill(true);
}
