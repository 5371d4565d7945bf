/*
 * Downloads a FiveM server build and its server data into a base directory, and reports progress
 * through a RunningTask. Update checks that git can be found and creates the task. It then starts
 * PerformUpdate without waiting for it. PerformUpdate asks GetUpdateURL for the archive address,
 * which on Linux can fall back to reading an HTML artifact listing. It then downloads and unpacks
 * the archive into server-bin, clones or pulls the data repository into server-data, creates the
 * config files and copies in the integration resource. Each failure ends the task with a message
 * and returns.
 */
using Ionic.Zip;
using ModuleShared;
using Newtonsoft.Json;
using RCONPlugin;
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;

namespace FiveMModule
{
    internal class Updater
    {
        /// <summary>
        /// Chooses the executable name by OS, so the PATH lookup in Update finds git on both
        /// Windows and Linux.
        /// </summary>
        private string GitExecutable => platformInfo.OS == SupportedOS.Windows ? "git.exe" : "git";

        private readonly IPlatformInfo platformInfo;
        private readonly IRunningTasksManager tasks;
        private readonly IPluginMessagePusher messages;
        private readonly ILogger log;
        private readonly FiveMConfig config;

        private readonly string FiveMDataRepo = "https://github.com/citizenfx/cfx-server-data.git";
        private readonly string WindowsUpdateURL = $"https://changelogs-live.fivem.net/api/changelog/versions/win32/server";
        private readonly string LinuxUpdateURL = $"https://changelogs-live.fivem.net/api/changelog/versions/linux/server";

        /// <summary>
        /// Subfolder names under BaseDirectory. ServerDataDir is also passed as the clone target,
        /// which is why the clone runs in BaseDirectory.
        /// </summary>
        private readonly string ServerDataDir = "server-data";
        private readonly string ServerBinDir = "server-bin";

        public Updater(IPlatformInfo platformInfo, IRunningTasksManager tasks, IPluginMessagePusher messages, ILogger log, FiveMConfig config)
        {
            this.platformInfo = platformInfo;
            this.tasks = tasks;
            this.messages = messages;
            this.log = log;
            this.config = config;
        }

        /// <summary>
        /// If git is not found, this returns a failure reason and creates no task. Otherwise it
        /// returns the task at once while PerformUpdate keeps running. Any exception that escapes
        /// PerformUpdate is caught by the OnlyOnFaulted continuation, which ends the task as Failed
        /// with the innermost exception's message.
        /// </summary>
        public RunningTask Update(string BaseDirectory)
        {
            string gitPath = Utilities.GetEnvPathContaining(GitExecutable);

            if (gitPath == null)
                return RunningTask.FailureReason("Git is not installed or is not available in PATH. Git is required to download FiveM server data.", "https://discourse.caldanix.com/t/amp-dependencies-git/1803?utm_source=ampmodal&utm_content=fivem", "Support Article: AMP Depdencencies - Git");

            var task = tasks.CreateTask("Updating FiveM Server", "Downloading Archive...");

            PerformUpdate(BaseDirectory, task, gitPath).ContinueWith(t => task.End(TaskState.Failed, t.Exception.GetBaseException().Message), TaskContinuationOptions.OnlyOnFaulted);

            return task;
        }

        private async Task PerformUpdate(string BaseDirectory, RunningTask task, string gitPath)
        {
            // Returns null when the lookup threw or found no address, and in that case the task
            // fails here before any directory is touched.
            string updateUrl = await GetUpdateURL();

            if (updateUrl == null)
            {
                task.End(TaskState.Failed, "Update URL could not be determined. Check the AMP instance logs for more information.");
                return;
            }

            string binDir = Path.Combine(BaseDirectory, ServerBinDir);

            if (!Directory.Exists(binDir))
                Directory.CreateDirectory(binDir);

            string dataDir = Path.Combine(BaseDirectory, ServerDataDir);

            if (!Directory.Exists(dataDir))
                Directory.CreateDirectory(dataDir);

            // The local archive is named after the last segment of the URL, so an address ending
            // in "/fx.tar.xz" is saved as BaseDirectory/fx.tar.xz.
            string targetArchiveName = Path.GetFileName(updateUrl);
            FileInfo target = new FileInfo(Path.Combine(BaseDirectory, targetArchiveName));

            // If a file with that name already exists, it is used as it is and no download
            // happens.
            if (!target.Exists)
            {
                bool success = await Utilities.DownloadFileWithProgressAsync(updateUrl, target.FullName, task, userAgent: "CaldaNix/AMP_DLM");

                target.Refresh();

                // A failed or empty download is not treated as an error. The URL is pushed to the
                // user as a "manualdownload" message and the task ends as Completed with an empty
                // message.
                if (!success || !target.Exists || target.Length == 0)
                {
                    messages.Push("manualdownload", updateUrl);
                    task.End(TaskState.Completed, "");
                    return;
                }
            }

            // Extraction reports no transfer speed, so the speed is cleared and the progress bar
            // becomes indeterminate.
            task.Description = "Extracting...";
            task.Speed = "";
            task.IsIndeterminate = true;
            task.PushUpdates();

            switch (platformInfo.OS)
            {
                case SupportedOS.Windows:
                    try
                    {
                        if (target.FullName.EndsWith(".7z", StringComparison.OrdinalIgnoreCase))
                        {
                            // Looks for 7zr.exe on PATH first and falls back to 7z.exe in the
                            // default Program Files 7-Zip folder. Whichever is chosen, the archive
                            // is extracted with binDir as the working directory.
                            var sevenzPath = Utilities.GetEnvPathContaining("7zr.exe") ?? Environment.ExpandEnvironmentVariables("%programfiles%\\7-Zip\\7z.exe");

                            if (File.Exists(sevenzPath))
                            {
                                int sevenzResult = await Utilities.RunUtilityAsync(sevenzPath, $"x \"{target.FullName}\"", Path.GetFullPath(binDir));

                                if (sevenzResult != 0)
                                {
                                    task.End(TaskState.Failed, $"7zip extract failed with code {sevenzResult}");
                                    return;
                                }
                            }
                            else
                            {
                                task.End(TaskState.Failed, "7zip is not installed, but it is required to unpack this archive.");
                                // The archive is deleted only in this failure case, so the next
                                // run downloads it again. The other extract failures leave it in
                                // place for reuse.
                                target.Delete();
                                return;
                            }
                        }
                        else
                        {
                            // Other Windows archives are opened as zip files and overwrite
                            // existing files in binDir without asking.
                            using (var zip = new ZipFile(target.FullName))
                            {
                                await zip.ExtractAllAsync(binDir, ExtractExistingFileAction.OverwriteSilently, task);
                                zip.Dispose();
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        task.End(TaskState.Failed, ex.Message);
                        return;
                    }
                    
                    break;
                case SupportedOS.Linux:
                    // On Linux, tar unpacks the archive into binDir, and any non-zero exit code
                    // fails the task.
                    var exitCode = await Utilities.RunUtilityAsync("tar", $"xf \"{target.FullName}\"", binDir);

                    if (exitCode != 0)
                    {
                        task.End(TaskState.Failed, $"Unpack operation failed with exit code {exitCode}");
                        return;
                    }

                    break;
            }

            // The archive is deleted only after it has been unpacked successfully.
            target.Delete();

            task.Description = "Fetching server data...";
            task.PushUpdates();

            int gitResult;

            // Check if server-data already exists and is a git repository
            if(Directory.Exists( Path.Combine(dataDir, ".git")))
            {
                // Update
                gitResult = await Utilities.RunUtilityAsync(gitPath, "pull", dataDir);
            }
            else
            {
                // Clone
                gitResult = await Utilities.RunUtilityAsync(gitPath, $"clone {FiveMDataRepo} {ServerDataDir}", BaseDirectory);
            }

            // Patch index damaged issue (code 128) - While the cause of this is unknown, it
            // seems to be recoverable in most (all?) cases by simply deleting the index and
            // then asking git to recreate it.
            if (gitResult == 128)
            {
                // The recovery deletes .git/index, rebuilds it with "git reset", and then
                // deliberately fails the task so the user runs the update again. If any step
                // throws, the exception is swallowed and the next check reports status 128.
                try
                {
                    log.Warning("git index damaged, deleting...");
                    var index = new FileInfo(Path.Combine(dataDir, ".git", "index"));
                    index.Delete();
                    await Utilities.RunUtilityAsync(gitPath, "reset", dataDir);
                    task.End(TaskState.Failed, "The staging index for the data repository was damaged (code 128) - AMP has repaired the issue. Please update again.");
                    return;
                }
                catch { }
            }

            if (gitResult != 0)
            {
                task.End(TaskState.Failed, $"Git operation finished with status {gitResult}");
                return;
            }

            // The integration resource folder sits under server-data/resources and is created if
            // it is missing.
            string resourceDir = Path.Combine(BaseDirectory, ServerDataDir, "resources", "AMPFiveMIntegrationServer");

            if (!Directory.Exists(resourceDir))
                Directory.CreateDirectory(resourceDir);

            // Ensure config files are present, otherwise FiveM gets stuck at "booting"
            // and will never start.
            new[] { "user.cfg", "admin.cfg", "server.cfg" }.Select(cfg => Path.Combine(BaseDirectory, ServerDataDir, cfg)).ForEach(Utilities.TouchFile);

            {
                // The source paths are relative, so they resolve against the process's current
                // working directory. Each file overwrites any existing copy, and the first missing
                // or failing file ends the task.
                foreach (string file in new[] { "fxmanifest.lua", "AMPFiveMIntegrationServer.net.dll" })
                {
                    string source = Path.Combine("Plugins", "FiveMModule", "Resource", file);
                    string dest = Path.Combine(resourceDir, file);

                    if (!File.Exists(source))
                    {
                        task.End(TaskState.Failed, "Resource files missing!");
                        return;
                    }

                    try
                    {
                        File.Copy(source, dest, true);
                    }
                    catch (Exception ex)
                    {
                        task.End(TaskState.Failed, ex.Message);
                        return;
                    }
                }
            }

            task.End(TaskState.Completed);
        }

        /// <summary>
        /// One HttpClient is shared by every Updater. The static constructor sets its User-Agent
        /// header once, before any request is made.
        /// </summary>
        private static HttpClient httpClient;

        static Updater()
        {
            httpClient = new HttpClient();
            httpClient.DefaultRequestHeaders.Add("User-Agent", "CaldaNix/AMP_DLM");
        }

        /// <summary>
        /// Reads the Linux artifact listing page and takes only the first anchor tag that the regex
        /// finds. Its href is appended to the listing address, so an href of "123-abc/fx.tar.xz"
        /// becomes the listing URL followed by that path. A non-success status or no match returns
        /// null.
        /// </summary>
        private async Task<string> GetFallbackUpdateURL()
        {
            HttpResponseMessage response = await httpClient.GetAsync("https://runtime.fivem.net/artifacts/fivem/build_proot_linux/master/");

            if (!response.IsSuccessStatusCode)
                return null;

            var content = await response.Content.ReadAsStringAsync();

            var match = Regex.Match(content, @"<a href=""(?<url>[^""]+)"".+?>(?<name>[^<]+)</a>");

            if (!match.Success)
                return null;

            string url = match.Groups["url"].Value;

            return "https://runtime.fivem.net/artifacts/fivem/build_proot_linux/master/" + url;
        }

        /// <summary>
        /// Fetches the changelog JSON for the current OS. On Linux, a body that is literally "null"
        /// (any case, surrounding whitespace ignored) switches to the listing scrape. Otherwise the
        /// configured release stream picks one download field, and any value not listed maps to
        /// recommended. Any exception is logged and null is returned.
        /// </summary>
        private async Task<string> GetUpdateURL()
        {
            try
            {
                var url = platformInfo.OS == SupportedOS.Windows ? WindowsUpdateURL : LinuxUpdateURL;
                string content = await httpClient.GetStringAsync(url);

                if (content.Trim().ToLowerInvariant() == "null" && platformInfo.OS == SupportedOS.Linux)
                {
                    return await GetFallbackUpdateURL();
                }

                UpdateInfo info = JsonConvert.DeserializeObject<UpdateInfo>(content);

                return config.ServerSettings.UpdateReleaseStream switch
                {
                    FiveMConfig.ReleaseStream.Optional => info.optional_download,
                    FiveMConfig.ReleaseStream.Latest => info.latest_download,
                    FiveMConfig.ReleaseStream.Critical => info.critical_download,
                    _ => info.recommended_download
                };
            }
            catch (Exception ex)
            {
                log.Error("Unable to determine FiveM/RedM update URL.");
                log.WriteException(ex);
                return null;
            }
        }

        /// <summary>
        /// Property names match the changelog's snake_case JSON keys directly. A key that is absent
        /// leaves its property null, which makes PerformUpdate fail the task.
        /// </summary>
        private class UpdateInfo
        {
            public string recommended_download { get; set; }
            public string latest_download { get; set; }
            public string optional_download { get; set; }
            public string critical_download { get; set; }
        }
    }
}
