// Stand-in for AMP's module API (ModuleShared): the helpers and extensions the module calls.
namespace ModuleShared
{
    using Ionic.Zip;
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.IO;
    using System.Net.Http;
    using System.Threading.Tasks;

    public static class Utilities
    {
        //full path of the file in the first PATH folder that holds it, else null
        public static string GetEnvPathContaining(string file)
        {
            foreach (string dir in (Environment.GetEnvironmentVariable("PATH") ?? "").Split(Path.PathSeparator, StringSplitOptions.RemoveEmptyEntries))
            {
                string path = Path.Combine(dir, file);

                if (File.Exists(path))
                {
                    return path;
                }
            }

            return null;
        }

        public static async Task<bool> DownloadFileWithProgressAsync(string url, string file, RunningTask task, string userAgent = null)
        {
            try
            {
                using var client = new HttpClient();
                client.DefaultRequestHeaders.UserAgent.ParseAdd(userAgent ?? "AMP");

                using var response = await client.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
                response.EnsureSuccessStatusCode();

                using var source = await response.Content.ReadAsStreamAsync();
                using var target = File.Create(file);

                var buffer = new byte[81920];
                var watch = Stopwatch.StartNew();
                long done = 0, pushedAt = 0;
                int read;

                while ((read = await source.ReadAsync(buffer)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, read));
                    done += read;

                    if (watch.ElapsedMilliseconds - pushedAt >= 1000) //one update a second is enough for the panel
                    {
                        pushedAt = watch.ElapsedMilliseconds;
                        task.Speed = $"{done / 1024 / watch.Elapsed.TotalSeconds:0} KiB/s";
                        task.PushUpdates();
                    }
                }

                return true;
            }
            catch (Exception)
            {
                File.Delete(file); //no half-downloaded archive left behind
                return false;
            }
        }

        public static async Task<int> RunUtilityAsync(string file, string args, string workingDir)
        {
            using var process = Process.Start(new ProcessStartInfo(file, args) { WorkingDirectory = workingDir, UseShellExecute = false });
            await process.WaitForExitAsync();
            return process.ExitCode;
        }

        public static void TouchFile(string path)
        {
            if (File.Exists(path))
            {
                File.SetLastWriteTimeUtc(path, DateTime.UtcNow);
            }
            else
            {
                File.Create(path).Dispose();
            }
        }
    }

    public static class Extensions
    {
        //calls every handler, so that one that throws stops neither the others nor the caller
        public static void InvokeSafe<T>(this EventHandler<T> handler, object sender, T args)
        {
            foreach (EventHandler<T> single in handler.GetInvocationList())
            {
                try
                {
                    single(sender, args);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine(ex);
                }
            }
        }

        public static void ForEach<T>(this IEnumerable<T> items, Action<T> action)
        {
            foreach (T item in items)
            {
                action(item);
            }
        }

        public static void UnwrapTask(this Task task)
        {
            task.GetAwaiter().GetResult();
        }

        public static Task ExtractAllAsync(this ZipFile zip, string dir, ExtractExistingFileAction action, RunningTask task)
        {
            return Task.Run(() => zip.ExtractAll(dir, action));
        }
    }
}
