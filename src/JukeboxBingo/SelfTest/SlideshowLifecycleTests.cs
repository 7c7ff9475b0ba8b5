/*
 * Tests how IsolatedSlideVideo manages its decoder worker process. A child copy of the app runs
 * RunOwner, opens a clip, writes the worker's process id and start time to a JSON file, then
 * sleeps. RunReport kills that owner and expects the worker to exit as well. It then expects
 * unsupported MP4 files to fail, a worker killed after its first frame to be caught by CheckReady,
 * and a suspended worker to fail its first-frame wait, each with IOException. Every process is
 * matched by both id and start time, because an id alone can be reused.
 */
namespace JukeboxBingo.Wpf;

using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

internal static class SlideshowLifecycleTests
{
    [DllImport("ntdll.dll")] static extern int NtSuspendProcess(nint process);

    /// <summary>
    /// Writes to a .tmp file and then moves it over the target, so the report, which polls only for
    /// the file's existence, never reads a partly written file. The infinite sleep keeps the owner
    /// and its video open until the process is killed.
    /// </summary>
    public static void RunOwner(string clip, string file)
    {
        using var video = new IsolatedSlideVideo(Path.GetDirectoryName(file)!, null);
        video.Open(clip);
        video.FirstFrame.Wait(TimeSpan.FromSeconds(6));
        File.WriteAllText(file + ".tmp", JsonSerializer.Serialize(new { id = video.WorkerId, started = video.WorkerStartedUtc }));
        File.Move(file + ".tmp", file, true);
        Thread.Sleep(Timeout.Infinite);
    }

    public static async Task RunReport(string output, string clip)
    {
        Directory.CreateDirectory(output);
        var checks = new List<object>();
        void ok(string name, bool pass)
        {
            checks.Add(new { name, pass });
            Console.WriteLine((pass ? "PASS " : "FAIL ") + name);
            if (!pass) throw new InvalidOperationException(name);
        }
        var pidFile = Path.Combine(output, "owner-worker.json");
        // Deleting first keeps a stale file from an earlier run from being taken as this run's
        // output. File.Delete does not throw when the file is missing.
        File.Delete(pidFile);
        var startInfo = new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden
        };
        startInfo.ArgumentList.Add(Assembly.GetEntryAssembly()!.Location);
        startInfo.ArgumentList.Add(AppContext.BaseDirectory);
        startInfo.ArgumentList.Add(pidFile);
        startInfo.ArgumentList.Add("decoder-owner");
        startInfo.ArgumentList.Add(clip);
        using (var owner = Process.Start(startInfo)!)
        {
            try
            {
                // WaitUntil returns after 8 seconds whether or not the file appeared; the check
                // that follows decides the result.
                await WaitUntil(() => File.Exists(pidFile), 8);
                ok("The disposable owner creates its video worker", File.Exists(pidFile));
                using var started = JsonDocument.Parse(File.ReadAllText(pidFile));
                int workerId = started.RootElement.GetProperty("id").GetInt32();
                var workerStarted = started.RootElement.GetProperty("started").GetDateTime();
                using var worker = Process.GetProcessById(workerId);
                // A matching start time rules out a reused id, and the main-module path must be
                // MediaRuntime\ffmpeg.exe under the app directory.
                ok("Owner-termination target is the exact owned decoder",
                    worker.StartTime.ToUniversalTime() == workerStarted &&
                    string.Equals(worker.MainModule!.FileName, Path.Combine(AppContext.BaseDirectory, "MediaRuntime", "ffmpeg.exe"), StringComparison.OrdinalIgnoreCase));
                // Only the owner process is killed, not its process tree, so the worker's exit has
                // to come from its tie to the owner.
                owner.Kill();
                await owner.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(4));
                await WaitUntil(() => worker.HasExited, 4);
                ok("Killing the owning host closes the decoder job", worker.HasExited);
            }
            finally
            {
                // If a check threw before the kill, the owner and its whole process tree are
                // killed here.
                if (!owner.HasExited) owner.Kill(true);
            }
        }
        foreach (var file in Directory.EnumerateFiles(Path.GetDirectoryName(output)!, "unsupported*.mp4"))
        {
            using var video = new IsolatedSlideVideo(output, null);
            bool rejected = false;
            video.Open(file);
            // A decoder that never fails makes WaitAsync throw TimeoutException rather than
            // IOException. That exception is not caught, so the report stops there.
            try { await video.FirstFrame.WaitAsync(TimeSpan.FromSeconds(6)); }
            catch (IOException) { rejected = true; }
            ok("Unsupported MP4 encoding fails recoverably: " + Path.GetFileName(file), rejected);
        }
        using (var video = new IsolatedSlideVideo(output, null))
        {
            video.Open(clip);
            await video.FirstFrame.WaitAsync(TimeSpan.FromSeconds(6));
            using var process = Process.GetProcessById(video.WorkerId);
            ok("Staged-frame fault targets the owned decoder",
                process.StartTime.ToUniversalTime() == video.WorkerStartedUtc);
            // The first frame has already arrived, so the process is killed after staging;
            // CheckReady must then throw IOException.
            process.Kill();
            await process.WaitForExitAsync().WaitAsync(TimeSpan.FromSeconds(3));
            bool detected = false;
            try { video.CheckReady(); }
            catch (IOException) { detected = true; }
            ok("A worker killed after staging is rejected before display", detected);
        }
        using (var video = new IsolatedSlideVideo(output, null))
        {
            video.Open(clip);
            using var process = Process.GetProcessById(video.WorkerId);
            ok("Startup-stall target is the owned decoder", process.StartTime.ToUniversalTime() == video.WorkerStartedUtc);
            // NtSuspendProcess returns an NTSTATUS value, which is 0 on success. The worker is
            // suspended right after Open, before its first frame.
            ok("The startup decoder can be deliberately suspended", NtSuspendProcess(process.Handle) == 0);
            bool timedOut = false;
            // Only IOException counts as a pass. A plain 6 second timeout would throw
            // TimeoutException, so the class must reach its own deadline before that.
            try { await video.FirstFrame.WaitAsync(TimeSpan.FromSeconds(6)); }
            catch (IOException) { timedOut = true; }
            ok("A decoder stalled before its first frame fails within the deadline", timedOut);
        }
        File.WriteAllText(Path.Combine(output, "lifecycle.json"), JsonSerializer.Serialize(new { ok = true, count = checks.Count, checks }, new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Polls every 25 ms until the condition holds or the time runs out. It does not report which
    /// happened, so callers check the condition again.
    /// </summary>
    internal static async Task WaitUntil(Func<bool> done, double seconds)
    {
        var timer = Stopwatch.StartNew();
        while (!done() && timer.Elapsed.TotalSeconds < seconds) await Task.Delay(25);
    }
}
