namespace FiveMModule.Tests
{
    using AMP;
    using ModuleShared;
    using Newtonsoft.Json.Linq;
    using System;
    using System.Collections.Concurrent;
    using System.IO;
    using System.Linq;
    using System.Net;
    using System.Net.Sockets;
    using System.Reflection;
    using System.Text;
    using System.Threading;
    using Xunit;

    //the module as the host stand-in loads it, on a temporary instance folder; the server jobs run in stubs/fivem-world.sh
    public class FiveMAppTests : IDisposable
    {
        /// <summary>
        /// This is a fresh folder under the system temp path for each test instance; the module's
        /// instance folder is its fivem subfolder, and Dispose deletes the whole tree.
        /// </summary>
        private readonly string dir = Directory.CreateTempSubdirectory("fivem").FullName;
        /// <summary>
        /// Logger writes every message here as "[Level] message"; tests search its ToString for the
        /// crash warning and chat lines.
        /// </summary>
        private readonly StringWriter log = new();
        private readonly ConcurrentQueue<object> seen = new(); //states, console entries and player events, as they happen

        private ModuleMain module;
        private FiveMApp app;

        /// <summary>
        /// Gives a path inside the instance folder dir/fivem, which Load sets as BaseDirectory. For
        /// example, Instance("server-data/user.cfg") gives dir/fivem/server-data/user.cfg, and
        /// Instance("") gives the folder itself.
        /// </summary>
        private string Instance(string path) => Path.Combine(dir, "fivem", path);

        //loads the module as the host does, from a settings file on a free game port, with the given settings on top
        private void Load(object settings = null)
        {
            // Binding a UdpClient to port 0 lets the OS pick a free UDP port. The socket is
            // disposed when Load returns, so the game server can bind that number later.
            using var probe = new UdpClient(0);
            var serverSettings = JObject.FromObject(new { BaseDirectory = Instance(""), IPBinding = "127.0.0.1", Port = ((IPEndPoint)probe.Client.LocalEndPoint).Port });
            // Merge lays the test's settings over these defaults and replaces keys that share a
            // name, so Load(new { MaxPlayers = 48 }) yields BaseDirectory, IPBinding, Port and
            // MaxPlayers.
            serverSettings.Merge(JObject.FromObject(settings ?? new { }));
            // ConfigSerializer reads <type name>.json from the folder it is given, hence the file
            // name FiveMConfig.json, with the settings nested under ServerSettings.
            File.WriteAllText(Path.Combine(dir, "FiveMConfig.json"), new JObject { ["ServerSettings"] = serverSettings }.ToString());

            // These are the same services the host's Program builds, except that the logger writes
            // to log and the config folder is dir instead of the working directory.
            module = new ModuleMain(new Logger(log), new ConfigSerializer(dir), new PlatformInfo(), new TasksManager(), new MessagePusher());
            module.Init(out IApplicationWrapper application, out WebMethodsBase _);

            // The cast expects Init to return a FiveMApp. Subscribing straight after Init records
            // every later state change, including those made by Install.
            app = (FiveMApp)application;
            app.StateChanged += (s, state) => seen.Enqueue(state);
            app.ConsoleEntryAdded += (s, entry) => seen.Enqueue(entry);
            app.UserJoins += (s, e) => seen.Enqueue("joins " + e.User.Name);
            app.UserLeaves += (s, e) => seen.Enqueue("leaves " + e.User.Name);
        }

        /// <summary>
        /// Polls the condition for up to 30 seconds and fails the test if it never becomes true,
        /// because Update and the server both run in the background.
        /// </summary>
        private static void Until(Func<bool> condition) => Assert.True(SpinWait.SpinUntil(condition, 30000));

        /// <summary>
        /// Returns only the state changes, in the order they were recorded; after Install, for
        /// example, this is Updating, Stopped.
        /// </summary>
        private ApplicationState[] States => seen.OfType<ApplicationState>().ToArray();

        private bool Entry(string type, string contents) => seen.OfType<ConsoleEntry>().Any(e => e.Type == type && e.Contents == contents);

        private void Install()
        {
            // Update returns its RunningTask at once and finishes in the background. The wait for
            // Stopped comes before checking that the task ended Completed rather than Failed.
            RunningTask task = app.Update();
            Until(() => app.State == ApplicationState.Stopped);
            Assert.Equal(TaskState.Completed, task.State);
        }

        //the lines Start runs after the licence key check, in its order: no test sets a licence key
        private void StartBehindCheck()
        {
            const BindingFlags own = BindingFlags.Instance | BindingFlags.NonPublic;
            // Private members are looked up here by name. If any of them is renamed in FiveMApp,
            // GetMethod or GetField returns null and this helper fails at run time with a
            // NullReferenceException.
            object Call(string name) => typeof(FiveMApp).GetMethod(name, own).Invoke(app, null);

            // The State setter is protected, so it is set by reflection. Going through the
            // property rather than the field still raises StateChanged, which the recorded States
            // rely on.
            typeof(FiveMApp).GetProperty(nameof(app.State)).SetValue(app, ApplicationState.Starting);
            typeof(FiveMApp).GetField("RandomRCONPassword", own).SetValue(app, Call("GenerateRandomPassword"));
            Call("SetupUDPLogger");
            // WriteConfig's ActionResult is asserted so that a config failure stops the test here,
            // not later as a server that never starts.
            Assert.True(((ActionResult)Call("WriteConfig")).Status);
            Call("SetupProcess");
            // Starting the process prepared by SetupProcess launches the server. Ready is not set
            // by this helper, so StartReady waits up to 30 seconds for the app to reach it.
            app.ApplicationProcess.Start();
            typeof(FiveMApp).GetProperty(nameof(app.State)).SetValue(app, ApplicationState.Running);
        }

        private void StartReady()
        {
            Load();
            Install();
            StartBehindCheck();
            Until(() => app.State == ApplicationState.Ready);
            // Clearing seen means each test's assertions see only what its own commands caused;
            // StopShutsTheServerDown, for example, then gets exactly Stopping, Stopped.
            seen.Clear();
        }

        public void Dispose()
        {
            // The pattern binds ApplicationProcess only when it is not null. app is still null if
            // Load never ran, so tests that never load or start anything skip straight to the
            // delete.
            if (app?.ApplicationProcess is { } process)
            {
                if (!process.HasExited)
                {
                    app.Kill();
                }

                process.WaitForExit(); //and for the exit handler, which may call Start on this folder
            }

            // Recursively deletes dir, which holds both FiveMConfig.json and the instance folder.
            Directory.Delete(dir, true);
        }

        [Fact]
        public void LoadHandsTheSettingsFileToTheApplication()
        {
            // MaxPlayers arrives only through the settings file, so both the application's
            // MaxUsers and the store's ServerSettings must have been read from it.
            Load(new { MaxPlayers = 48 });

            Assert.Equal(48, app.MaxUsers);
            Assert.Equal(48, module.SettingStores.Cast<FiveMConfig>().Single().ServerSettings.MaxPlayers);
        }

        [Fact]
        public void StartRefusesWithoutLicenceKey()
        {
            Load();
            // Creating just this file makes the server look installed, so Start goes on to the
            // licence key check instead of starting an update as it does in the missing-server
            // test.
            Directory.CreateDirectory(Instance("server-bin/alpine/opt/cfx-server"));
            File.WriteAllText(Instance("server-bin/alpine/opt/cfx-server/ld-musl-x86_64.so.1"), "");

            ActionResult result = app.Start();

            Assert.False(result.Status);
            Assert.Contains("licence key", result.Reason);
            Assert.Equal(ApplicationState.Stopped, app.State);
        }

        [Fact]
        public void UpdateInstallsTheServer()
        {
            Load();
            Install();

            // Recorded since Load, these are the full sequence: Update moves to Updating and back
            // to Stopped, with no other state in between.
            Assert.Equal(new[] { ApplicationState.Updating, ApplicationState.Stopped }, States);
            // Path.Exists is true for files and folders alike, which covers entries such as .git.
            foreach (string file in new[] { "server-bin/alpine/opt/cfx-server/ld-musl-x86_64.so.1", "server-data/.git", "server-data/user.cfg", "server-data/admin.cfg",
                "server-data/server.cfg", "server-data/resources/AMPFiveMIntegrationServer/fxmanifest.lua", "server-data/resources/AMPFiveMIntegrationServer/AMPFiveMIntegrationServer.net.dll" })
            {
                Assert.True(Path.Exists(Instance(file)), file);
            }
        }

        [Fact]
        public void UpdateFailsWithoutGitOrWhereItCannotWrite()
        {
            Load();
            string path = Environment.GetEnvironmentVariable("PATH");
            // With PATH empty, git cannot be found, and the task comes back already Failed, so no
            // wait is needed before the assertions.
            Environment.SetEnvironmentVariable("PATH", "");

            try
            {
                RunningTask task = app.Update();

                Assert.Equal(TaskState.Failed, task.State);
                Assert.Contains("Git is not installed", task.Reason);
                Assert.Equal(ApplicationState.Stopped, app.State);
            }
            finally
            {
                // PATH is shared by the whole process, so it is restored even when an assertion
                // throws, before the second Update runs.
                Environment.SetEnvironmentVariable("PATH", path);
            }

            Directory.CreateDirectory(Instance(""));
            File.WriteAllText(Instance("server-bin"), ""); //a file where the server folder goes
            RunningTask failed = app.Update();

            // This failure happens in the background work, so the test waits for Stopped before
            // checking the task.
            Until(() => app.State == ApplicationState.Stopped);
            Assert.Equal(TaskState.Failed, failed.State);
            Assert.Contains("server-bin", failed.Reason);
        }

        [Fact]
        public void StartUpdatesWhenTheServerIsMissingAndRefusesUnlessStopped()
        {
            Load();

            // With no server installed, Start returns the RunningTask of the update it began. A
            // second Start while the state is Updating must fail.
            RunningTask task = Assert.IsAssignableFrom<RunningTask>(app.Start());
            Assert.Equal(ApplicationState.Updating, app.State);
            Assert.False(app.Start().Status);

            Until(() => app.State == ApplicationState.Stopped);
            Assert.Equal(TaskState.Completed, task.State);
        }

        [Fact]
        public void StartWritesTheConfigAndStartsTheServer()
        {
            // Each setting given here is checked below: the empty sv_master1 line, the ensure
            // lines for both resources, and gamename rdr3 with onesync_enabled true in the
            // arguments.
            Load(new { Game = "RedM", EnableOneSync = true, ShowOnServerList = false, Resources = new[] { "chat", "missing" } });
            Install();
            // user.cfg is written after Install, so finding its line in server.cfg shows that
            // WriteConfig copies the user's lines in.
            File.WriteAllText(Instance("server-data/user.cfg"), "sets sv_projectName \"Test\"");

            StartBehindCheck();

            string config = File.ReadAllText(Instance("server-data/server.cfg"));
            foreach (string line in new[] { "sets sv_projectName \"Test\"", "ensure AMPFiveMIntegrationServer", "ensure chat", "ensure missing", "set sv_maxclients 32",
                "set sv_hostname \"FiveM - Powered by AMP\"", "sv_master1 \"\"" })
            {
                // Each line is matched together with its trailing newline, so a longer line that
                // merely starts the same way does not count.
                Assert.Contains(line + "\n", config);
            }
            Assert.Contains("+set gamename rdr3 +set onesync_enabled true", app.ApplicationProcess.StartInfo.Arguments);
            // For a dir of /tmp/fivemX, the arguments must begin with --library-path
            // "/tmp/fivemX/fivem/server-bin/alpine/usr/lib/v8:/tmp/fivemX/fivem/server-bin/alpine/lib/:",
            // with the two folders joined by ':'.
            Assert.StartsWith($"--library-path \"{Instance("server-bin/alpine/usr/lib/v8")}:{Instance("server-bin/alpine/lib/")}:", app.ApplicationProcess.StartInfo.Arguments);
            Assert.Equal(ApplicationState.Running, app.State);
            // The console message about the missing resource arrives as a Console entry, which
            // shows that server output is read once the state is Running.
            Until(() => Entry("Console", "Couldn't find resource missing."));
        }

        [Fact]
        public void ReadyServerTakesConsoleInput()
        {
            StartReady();

            // The command must come back as a Console entry with exactly the same text.
            app.WriteLine("say hello");

            Until(() => Entry("Console", "say hello"));
        }

        [Fact]
        public void PlayersFromTheServerLog()
        {
            StartReady();
            var server = IPEndPoint.Parse(File.ReadAllLines(Instance("server-data/server.cfg")).Single(l => l.StartsWith("set udpLogAddress ")).Split(' ')[2]);
            using var sender = new UdpClient();
            // Each log line goes out as a single datagram.
            void Log(string line) => sender.Send(Encoding.UTF8.GetBytes(line), server);

            Log("[Player] Alice (license:1) joined from 10.0.0.1");
            Log("[Chat] Alice: hello");
            Log("[Chat] Mallory: hi");
            Log("[Player] Alice disconnected (Exiting)");

            Until(() => seen.Contains("leaves Alice") && app.Users.Count == 0); //the event comes before the player is removed
            // seen was cleared in StartReady, so the join must be the first thing recorded
            // afterwards.
            Assert.Equal("joins Alice", seen.First());
            // Chat from a joined player becomes a Chat entry whose Source is the name and whose
            // SourceId is the identifier in parentheses on that player's join line.
            Assert.Contains(seen.OfType<ConsoleEntry>(), e => e.Type == "Chat" && e.Source == "Alice" && e.SourceId == "license:1" && e.Contents == "hello");
            Assert.True(Entry("Console", "[Chat] Mallory: hi")); //not a known player: not taken as chat
            // The log must hold this text as well; Logger.Chat writes it as [Chat] followed by
            // user: message.
            Assert.Contains("[Chat] Alice: hello", log.ToString());
        }

        [Fact]
        public void StopShutsTheServerDown()
        {
            StartReady();

            app.Stop();

            Until(() => app.State == ApplicationState.Stopped);
            Assert.Equal(new[] { ApplicationState.Stopping, ApplicationState.Stopped }, States);
            // Stop sends a shutdown command with a reason through the console, and it shows up as
            // a Console entry.
            Assert.True(Entry("Console", "shutdown \"Server shutting down\""));
            app.Stop(); //no server: the state stays Stopped, so Start is not refused
            Assert.Equal(ApplicationState.Stopped, app.State);
        }

        [Fact]
        public void RestartShutsTheServerDownAndStartsItAgain()
        {
            StartReady();

            app.Restart();

            Until(() => app.State == ApplicationState.Stopped);
            Assert.Equal(new[] { ApplicationState.Restarting, ApplicationState.Stopped }, States); //Start is then refused at the licence check
            app.Restart();
            Assert.Equal(ApplicationState.Stopped, app.State);
        }

        [Fact]
        public void KillEndsTheServer()
        {
            StartReady();

            app.Kill();

            Until(() => app.State == ApplicationState.Stopped);
            Assert.Equal(new[] { ApplicationState.Stopping, ApplicationState.Stopped }, States);
            // A kill requested through the app must not be reported as a crash; compare the
            // warning the next test expects when the process is killed directly.
            Assert.DoesNotContain("unexpectedly", log.ToString());
            app.WriteLine("status"); //no console client once the server has stopped
            app.Kill();
            Assert.Equal(ApplicationState.Stopped, app.State);
        }

        [Fact]
        public void CrashIsWarnedWithTheExitCode()
        {
            StartReady();
            var process = app.ApplicationProcess;

            // Killing the process directly, bypassing the app, makes the exit look unplanned.
            process.Kill();

            process.WaitForExit();
            // ExitCode is read only after WaitForExit, when it is available. The test then polls,
            // because the app handles the exit on its own.
            Until(() => log.ToString().Contains($"[Warning] The application stopped unexpectedly. Exit code {process.ExitCode}"));
        }

        [Fact]
        public void SleepIsNotSupported()
        {
            Load();

            // Sleep throws NotSupportedException rather than returning a failed ActionResult.
            Assert.Throws<NotSupportedException>(() => app.Sleep());
        }
    }
}
