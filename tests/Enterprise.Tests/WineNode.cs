using System.Diagnostics;
using System.Runtime.InteropServices;
using Xunit;

namespace Enterprise.Tests;

/// <summary>
/// Publishes CalbeNix.Node once per test run for Windows (win-x64, or win-arm64 on an arm64
/// machine), makes one WINEPREFIX, and runs CalbeNix.Node.exe under Wine. Tests that use it must
/// not skip: when Wine or the publish is broken the fixture fails with the reason.
/// </summary>
public sealed class WineNode : IDisposable
{
    public string Folder { get; }
    public string Prefix { get; }
    public string Executable { get; }

    public WineNode()
    {
        Folder = Path.Combine(Path.GetTempPath(), "enterprise-wine-node-" + Guid.NewGuid().ToString("N")[..12]);
        Prefix = Path.Combine(Folder, "prefix");
        Directory.CreateDirectory(Folder);
        var wine = Which("wine") ?? throw new InvalidOperationException("wine is not installed (apt-get install -y wine wine64)");
        var rid = RuntimeInformation.OSArchitecture == Architecture.Arm64 ? "win-arm64" : "win-x64";
        var output = Path.Combine(Folder, "owner");
        var publish = Run("dotnet", ["publish", Path.Combine(RepositoryRoot(), "CalbeNix.Node"), "-c", "Release", "-r", rid,
            "--self-contained", "-o", output, "-v", "q", "-nologo"], null, TimeSpan.FromMinutes(10));
        if (publish.ExitCode != 0)
            throw new InvalidOperationException("dotnet publish of 004 failed:\n" + Tail(publish.Stdout + publish.Stderr));
        Executable = Path.Combine(output, "CalbeNix.Node.exe");
        if (!File.Exists(Executable)) throw new InvalidOperationException("publish made no CalbeNix.Node.exe (is OutputType Exe?)");
        var boot = Run(Which("wineboot") ?? wine, Which("wineboot") is null ? ["wineboot", "-i"] : ["-i"], null, TimeSpan.FromMinutes(3));
        if (boot.ExitCode != 0) throw new InvalidOperationException("wineboot -i failed:\n" + Tail(boot.Stderr));
    }

    /// <summary>Runs CalbeNix.Node.exe with the given arguments; stdin is given (or closed).</summary>
    public (int ExitCode, string Stdout, string Stderr) Node(string[] args, string? stdin = null, int timeoutSeconds = 120) =>
        Run(Which("wine")!, [Executable, .. args], stdin, TimeSpan.FromSeconds(timeoutSeconds));

    /// <summary>A fresh Windows path (C:\…) to a folder that does not exist yet inside the prefix's drive_c.</summary>
    public string NewWindowsPath(string name) => @"C:\enterprise-tests\" + name + "-" + Guid.NewGuid().ToString("N")[..8];

    /// <summary>The Linux path of a C:\ path in this prefix.</summary>
    public string HostPath(string windowsPath) =>
        Path.Combine(Prefix, "drive_c", windowsPath[3..].Replace('\\', '/'));

    (int ExitCode, string Stdout, string Stderr) Run(string file, string[] args, string? stdin, TimeSpan timeout)
    {
        var start = new ProcessStartInfo(file) { RedirectStandardOutput = true, RedirectStandardError = true, RedirectStandardInput = true, UseShellExecute = false };
        foreach (var arg in args) start.ArgumentList.Add(arg);
        start.Environment["WINEPREFIX"] = Prefix;
        start.Environment["WINEDEBUG"] = "-all";
        using var process = Process.Start(start) ?? throw new InvalidOperationException("cannot start " + file);
        var stdout = process.StandardOutput.ReadToEndAsync();
        var stderr = process.StandardError.ReadToEndAsync();
        if (stdin is not null) process.StandardInput.Write(stdin);
        process.StandardInput.Close();
        if (!process.WaitForExit(timeout))
        {
            process.Kill(true);
            throw new TimeoutException(file + " " + string.Join(' ', args) + " did not finish in " + timeout);
        }
        process.WaitForExit();
        return (process.ExitCode, stdout.Result, stderr.Result);
    }

    internal static string Tail(string text) => text.Length > 4000 ? text[^4000..] : text;

    internal static string? Which(string name) =>
        (Environment.GetEnvironmentVariable("PATH") ?? "").Split(':').Select(dir => Path.Combine(dir, name)).FirstOrDefault(File.Exists);

    internal static string RepositoryRoot()
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir is not null; dir = dir.Parent)
            if (File.Exists(Path.Combine(dir.FullName, "Enterprise.slnx"))) return dir.FullName;
        throw new InvalidOperationException("Enterprise.slnx not found above " + AppContext.BaseDirectory);
    }

    public void Dispose()
    {
        // Wine leaves a wineserver running for the prefix; stop it, then drop the folder.
        try { Run(Which("wineserver") ?? "wineserver", ["-k"], null, TimeSpan.FromSeconds(30)); } catch (Exception) { }
        try { Directory.Delete(Folder, true); } catch (Exception) { }
    }
}

[CollectionDefinition("wine-node")]
public sealed class WineNodeCollection : ICollectionFixture<WineNode>;
