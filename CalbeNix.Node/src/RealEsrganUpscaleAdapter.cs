/*
 * Turns one upscale task into a finished image by running the local Real-ESRGAN engine as a child
 * process. RunAsync first rechecks the runtime folder with Check and gets the source's width and
 * height from NodeImageRaster.UpscaleInput. It then writes the input into a per-task folder under
 * the node root and runs the engine at native 4x into native.png, under a three-minute budget
 * linked to the caller's stop token. NodeImageRaster resamples that native image to the requested
 * scale and format. The result is size-capped, hashed and returned, and the task folder is deleted
 * on every exit path.
 */
using System.Diagnostics;
using System.Security.Cryptography;

namespace CalbeNix.Node;

/// <summary>One finished upscale: the encoded bytes, their SHA-256, media type and size.</summary>
internal sealed record UpscaleOutput(byte[] Content, string Sha256, string MediaType, int Width, int Height);

/// <summary>
/// Runs the owner's local Real-ESRGAN ncnn-vulkan engine (x4plus model) from a fixed runtime
/// folder. The engine always produces the native 4x image; a 2x result and the JPEG form are
/// resampled from it by NodeImageRaster. Each task works in its own folder under the node root.
/// </summary>
[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class RealEsrganUpscaleAdapter(PrivateNodeRoot root, string runtime)
{
    internal const string Engine = "realesrgan-ncnn-vulkan.exe";
    internal const string Model = "realesrgan-x4plus";
    /// <summary>
    /// Output cap of 5,242,880 bytes; an empty export or a larger one fails the task instead of
    /// being returned.
    /// </summary>
    private const int MaximumOutputBytes = 5 * 1024 * 1024;
    /// <summary>
    /// Wall-clock limit for one engine run, counted once the process is started and its output is
    /// being drained; the caller's stop token can end it sooner.
    /// </summary>
    private static readonly TimeSpan EngineTimeout = TimeSpan.FromMinutes(3);

    /// <summary>Returns engine_verified when the engine and both model files are present as plain local files.</summary>
    internal string Check()
    {
        try
        {
            // The engine and the model's .param and .bin files are checked. If any one is missing,
            // empty or rejected by the pinned-file check, the result is a failure code rather than
            // an exception.
            foreach (var file in new[] { Engine, Path.Combine("models", Model + ".param"), Path.Combine("models", Model + ".bin") })
            {
                var path = Path.Combine(runtime, file);
                if (!File.Exists(path)) return "local_upscale_engine_missing";
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read);
                ExecutionArtifactCollector.ValidatePinnedLocalFile(stream, path);
                if (stream.Length == 0) return "local_upscale_engine_missing";
            }
            return "engine_verified";
        }
        catch (Exception error) when (error is NodeFault or IOException or UnauthorizedAccessException)
        {
            return "local_upscale_engine_unavailable";
        }
    }

    internal async Task<UpscaleOutput> RunAsync(H2UpscaleDispatch task, byte[] input, Action started, CancellationToken stopping)
    {
        // The runtime is rechecked on every run, and a state other than engine_verified becomes
        // the fault code itself.
        if (Check() is var state && state != "engine_verified") throw H1ConnectorProtocol.Fault(state);
        var source = NodeImageRaster.UpscaleInput(input, task.InputMediaType);
        var jpeg = task.OutputFormat == "jpeg";
        var folder = root.PathOf(Path.Combine("upscale-work", task.TaskId));
        // A folder left by an earlier run of the same task is not reused.
        if (Directory.Exists(folder)) Directory.Delete(folder, true);
        Directory.CreateDirectory(folder);
        try
        {
            var inputPath = Path.Combine(folder, task.InputMediaType == "image/png" ? "input.png" : "input.jpg");
            var nativePath = Path.Combine(folder, "native.png");
            var outputPath = Path.Combine(folder, jpeg ? "output.jpg" : "output.png");
            await File.WriteAllBytesAsync(inputPath, input, stopping);
            var start = new ProcessStartInfo(Path.Combine(runtime, Engine))
            {
                WorkingDirectory = runtime, UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            // The engine is always asked for a 4x PNG; the requested scale and format are derived
            // from it afterwards.
            foreach (var argument in new[] { "-i", inputPath, "-o", nativePath, "-n", Model, "-s", "4", "-f", "png" })
                start.ArgumentList.Add(argument);
            if (task.QualityMode == "tta") start.ArgumentList.Add("-x");
            using var process = Process.Start(start) ?? throw H1ConnectorProtocol.Fault("local_upscale_engine_unavailable");
            started();
            // Both streams are drained concurrently so the engine cannot stall on a full pipe
            // buffer while this method waits for it to exit.
            var drainOutput = process.StandardOutput.ReadToEndAsync(stopping);
            var drainError = process.StandardError.ReadToEndAsync(stopping);
            using (var budget = CancellationTokenSource.CreateLinkedTokenSource(stopping))
            {
                budget.CancelAfter(EngineTimeout);
                try { await process.WaitForExitAsync(budget.Token); }
                catch (OperationCanceledException)
                {
                    // Kill(true) ends the whole process tree. A stop from the caller propagates as
                    // cancellation, while expiry of the budget alone is reported as a timeout.
                    process.Kill(true);
                    if (stopping.IsCancellationRequested) throw;
                    throw H1ConnectorProtocol.Fault("local_upscale_timeout");
                }
            }
            await Task.WhenAll(drainOutput, drainError);
            if (process.ExitCode != 0 || !File.Exists(nativePath)) throw H1ConnectorProtocol.Fault("local_upscale_engine_failed");
            var native = await File.ReadAllBytesAsync(nativePath, stopping);
            (int Width, int Height) target = (source.Width * task.Scale, source.Height * task.Scale);
            NodeImageRaster.ExportUpscale(native, (source.Width * 4, source.Height * 4), target, outputPath, jpeg);
            var content = await File.ReadAllBytesAsync(outputPath, stopping);
            if (content.Length is < 1 or > MaximumOutputBytes) throw H1ConnectorProtocol.Fault("local_upscale_output_limit");
            return new UpscaleOutput(content, Convert.ToHexStringLower(SHA256.HashData(content)),
                jpeg ? "image/jpeg" : "image/png", target.Width, target.Height);
        }
        finally
        {
            // Cleanup failures are swallowed so they never replace the returned result or an
            // exception already in flight.
            try { Directory.Delete(folder, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
