/*
 * Runs a FiveM game server as a child process and keeps its lifecycle, console and player list in
 * step with the host panel. Start writes server.cfg, opens a UDP log listener and launches the
 * executable. Every log line the server sends to that listener goes through ProcessMessage to the
 * regex message handlers, which track players, chat and readiness. Once the server reports it is
 * ready, an RCON client is connected, and console input, Stop and Restart go out through it as
 * commands. When the process exits, the Exited handler resets state, drops the RCON client and may
 * start the server again.
 */
namespace FiveMModule
{
    using ModuleShared;
    using RCONPlugin;
    using System;
    using System.Net;
    using System.Net.Http;
    using System.Threading.Tasks;
    using System.Collections.Generic;
    using System.Text.RegularExpressions;
    using System.Diagnostics;
    using System.IO;
    using System.Linq;
    using System.Threading;
    using Newtonsoft.Json.Linq;
    using System.Net.Http.Headers;

    public class FiveMApp : AppServerBase, IApplicationWrapper, IHasReadableConsole, IHasWriteableConsole, IHasSimpleUserList
    {
        /// <summary>
        /// Filled by PlayerJoined and emptied entry by entry by PlayerLeft; entries are looked up
        /// by display name.
        /// </summary>
        public List<SimpleUser> Users { get; private set; } = new();

        public event EventHandler<UserEventArgs> UserJoins;
        public event EventHandler<UserEventArgs> UserLeaves;

        private readonly FiveMConfig settings;
        private readonly ILogger log;
        private readonly IPlatformInfo platform;

        private readonly Updater updater;

        /// <summary>
        /// Counts exits that happen while the server is Running but has not yet reported ready;
        /// ServerReady sets it back to zero.
        /// </summary>
        private int FailedStartAttempts = 0;

        /// <summary>
        /// Keeps the settings object by reference, so every property below reads its current values
        /// at the time of use.
        /// </summary>
        public FiveMApp(FiveMConfig settings, ILogger log, IPlatformInfo platform, IRunningTasksManager taskManager, IPluginMessagePusher messages) : base(null)
        {
            this.settings = settings;
            this.log = log;
            this.platform = platform;

            updater = new Updater(platform, taskManager, messages, log, settings);
        }

        public int MaxUsers
        {
            get
            {
                return settings.ServerSettings.MaxPlayers;
            }
        }

        public string ApplicationName => "FiveM";

        public string ModuleName => "FMMyAdmin";

        public string BaseDirectory
        {
            get
            {
                return settings.ServerSettings.BaseDirectory;
            }
            set
            {
                settings.ServerSettings.BaseDirectory = value;
            }
        }

        /// <summary>
        /// Resolves the base directory, which may be relative (default "./fivem/"), against the
        /// current working directory, giving an absolute root for every other path.
        /// </summary>
        private string FullBaseDir
        {
            get
            {
                return new DirectoryInfo(BaseDirectory).FullName;
            }
        }

        private string LinuxBasePath
        {
            get
            {
                return Path.Combine(FullBaseDir, "server-bin", "alpine", "opt", "cfx-server");
            }
        }

        /// <summary>
        /// On Windows the binaries sit directly under server-bin; on Linux they live in the bundled
        /// alpine tree, e.g. &lt;root&gt;/server-bin/alpine/opt/cfx-server.
        /// </summary>
        private string BinPath => (platform.OS == SupportedOS.Windows) ? Path.Combine(FullBaseDir, "server-bin") : LinuxBasePath;

        private string DataPath => Path.Combine(FullBaseDir, "server-data");

        private string ExecutableName
        {
            get
            {
                // On Linux the launched file is the bundled musl loader, not FXServer itself;
                // SetupProcess passes the real binary to it as an argument.
                return (platform.OS == SupportedOS.Windows) ? "FXServer.exe" : "ld-musl-x86_64.so.1";
            }
        }

        private string ExecutablePath => (platform.OS == SupportedOS.Windows) ? Path.Combine(BinPath, ExecutableName) : Path.Combine(LinuxBasePath, ExecutableName);

        /// <summary>
        /// Marks the state Stopping before killing, so the Exited handler treats the exit as
        /// requested and neither counts a failed start nor restarts.
        /// </summary>
        public void Kill()
        {
            if (State == ApplicationState.Stopped)
            {
                return; //no server to end
            }

            State = ApplicationState.Stopping;
            ApplicationProcess?.Kill();
        }

        /// <summary>
        /// Only sends the shutdown command; the kill happens when the server prints Goodbye, and
        /// the Exited handler then sees Restarting and calls Start again, provided AutoRestart is
        /// on.
        /// </summary>
        public void Restart()
        {
            if (State == ApplicationState.Stopped)
            {
                return; //no server to end
            }

            State = ApplicationState.Restarting;
            WriteLine("shutdown \"Server restarting...\"");
        }

        public ActionResult Sleep()
        {
            throw new NotSupportedException();
        }

        [ScheduleableTask("Send console input to the FiveM server")]
        public void SendConsole(string Input)
        {
            WriteLine(Input);
        }

        [ScheduleableTask("Start the FiveM Server")]
        public ActionResult Start()
        {
            // Only a Stopped server can start; any other state, including Updating, returns
            // Failure.
            if (State != ApplicationState.Stopped)
            {
                return ActionResult.Failure;
            }

            // A missing executable starts an update and returns it, so the server is not launched
            // by this call.
            if (!File.Exists(ExecutablePath))
            {
                log.Notice("FiveM Executable not found, updating application...");
                return Update();
            }

            if (string.IsNullOrWhiteSpace(settings.ServerSettings.LicenseKey))
            {
                return ActionResult.FailureReason("You need to specify a FiveM licence key under Configuration -> Server Settings -> License Key to start this server. You can obtain a key from https://keymaster.fivem.net.");
            }

            // The order below matters: the password and the log listener must exist before
            // WriteConfig, which writes both the rcon_password and the listener's address and port
            // into server.cfg.
            State = ApplicationState.Starting;

            RandomRCONPassword = GenerateRandomPassword();
            // Throws, leaving the state Failing, if the listener cannot be created or started.
            SetupUDPLogger();

            var configAttempt = WriteConfig();

            if(!configAttempt.Status)
            {
                // Rolls back from Starting so a later Start is accepted.
                State = ApplicationState.Stopped;
                return configAttempt;
            }

            SetupProcess();

            ApplicationProcess.Start();

            State = ApplicationState.Running; //we are now running - server still not "Ready" until we get the "[AMP] Ready" message

            return ActionResult.Success;
        }

        private void SetupProcess()
        {
            // Builds +exec arguments for admin.cfg then server.cfg, each with an absolute quoted
            // path, e.g. +exec "<root>/server-data/admin.cfg" +exec
            // "<root>/server-data/server.cfg".
            string cfgArgs = string.Join(" ", new[] { "admin.cfg", "server.cfg" }.Select(cfg => "+exec \"" + Path.Combine(DataPath, cfg) + "\""));
            string citizenDir = Path.Combine(BinPath, "citizen");

            // Any game type other than RedM, including the default FiveM, runs as gta5.
            string game = settings.ServerSettings.Game == FiveMConfig.GameType.RedM ? "rdr3" : "gta5";
            string gameFlag = $"+set gamename {game}";
            List<string> args = new List<string> { $"+set citizen_dir \"{citizenDir}/\"", cfgArgs, gameFlag };

            if(platform.OS == SupportedOS.Linux)
            {
                string alpineDir = Path.Combine(FullBaseDir, "server-bin", "alpine");
                // Placed first so the loader receives its library search path, then --, then the
                // real FXServer binary; the server's own arguments follow after it.
                args.Insert(0, $"--library-path \"{alpineDir}/usr/lib/v8:{alpineDir}/lib/:{alpineDir}/usr/lib/\" -- \"{LinuxBasePath}/FXServer\"");
            }

            // The Infinity and Beyond flags are passed only when OneSync itself is enabled;
            // bool.ToString gives True or False, lowercased here to true or false.
            if (settings.ServerSettings.EnableOneSync)
            {
                args.Add("+set onesync_enabled " + settings.ServerSettings.EnableOneSync.ToString().ToLower());
                args.Add("+set onesync_enableInfinity " + settings.ServerSettings.EnableOneSyncInfinity.ToString().ToLower());
                args.Add("+set onesync_enableBeyond " + settings.ServerSettings.EnableOneSyncBeyond.ToString().ToLower());
            }

            string argString = string.Join(" ", args);

            // EnableRaisingEvents lets the Exited event fire, which drives the cleanup and restart
            // logic below.
            ApplicationProcess = new AMPProcess
            {
                StartInfo = new ProcessStartInfo
                {
                    WorkingDirectory = DataPath,
                    FileName = ExecutablePath,
                    Arguments = argString,
                    UseShellExecute = false
                },
                EnableRaisingEvents = true
            };

            ApplicationProcess.Exited += ApplicationProcess_Exited;
        }

        private void ApplicationProcess_Exited(object sender, EventArgs e)
        {
            var proc = sender as Process;

            if (proc == null)
            {
                return;
            }

            // The flags are read from the state before it is reset: Running means started but not
            // yet ready, and any state other than Stopping or Restarting means the exit was not
            // requested.
            var WasUp = State == ApplicationState.Running;
            var WasCrashed = State != ApplicationState.Stopping && State != ApplicationState.Restarting;
            // E.g. a crash while Ready gives WasUp false and WasCrashed true, so it restarts
            // without counting; an exit while still Running counts as a failed start.
            var NeedsRestart = WasCrashed || State == ApplicationState.Restarting;

            State = ApplicationState.Stopped;

            // Drops the RCON client so WriteLine does nothing until the next ready message.
            if (rconClient != null)
            {
                rconClient.Disconnect();
                rconClient = null;
            }

            if(NeedsRestart && settings.ServerSettings.AutoRestart)
            {
                if(WasUp) //only track failed startup attempts
                {
                    FailedStartAttempts++;
                }

                // Since only ServerReady clears the counter, five exits before the server reports
                // ready end the automatic restart cycle.
                if(FailedStartAttempts > 4)// 5x failed startup -> no auto restart
                {
                    log.Error("Too many failed startup attempts. Not restarting.");
                    return;
                }

                if (WasCrashed)
                {
                    log.Warning($"The application stopped unexpectedly. Exit code {proc.ExitCode}");
                }

                // Start builds a new config, password and log listener for the new process.
                Start();
            }
        }

        /// <summary>
        /// Regenerated on every Start and written into server.cfg; ServerReady uses the same value
        /// to log in over RCON.
        /// </summary>
        private string RandomRCONPassword = "";

        private string GenerateRandomPassword()
        {
            return Guid.NewGuid().ToString("N"); //generate random string, with no hyphens, for RCON
        }

        private UDPlogger udpLogger;

        private void SetupUDPLogger()
        {
            // Any listener from an earlier run is disposed first, so each start gets a fresh one.
            if (udpLogger != null)
            {
                udpLogger.Dispose();
                udpLogger = null;
            }

            if(!IPAddress.TryParse(settings.ServerSettings.IPBinding, out IPAddress udpIP))
            {
                udpIP = IPAddress.Loopback;
            }

            if(udpIP.Equals(IPAddress.Any))
            {
                udpIP = IPAddress.Loopback;
            }

            try
            {
                udpLogger = new UDPlogger(udpIP);
                udpLogger.MessageReceived += UDPlogger_MessageReceived;
                udpLogger.Listen(); //start listening!
            }
            catch
            {
                State = ApplicationState.Failing;
                throw; //rethrow so the panel knows something is up with our startup
            }

            log.Debug($"UDP logger listener started on {udpLogger.ListeningIP}:{udpLogger.ListeningPort}");
        }

        private void UDPlogger_MessageReceived(object sender, string e)
        {
            ProcessMessage(e);
        }

        private void ProcessMessage(string message)
        {
            if(string.IsNullOrWhiteSpace(message))
            {
                return; //no message contents
            }

            // The entry is built up front but only recorded when no handler claims the line, so
            // handled lines are not logged twice.
            ConsoleEntry consoleEntry = new ConsoleEntry
            {
                Contents = message,
                Source = "Console",
                Type = "Console",
                Timestamp = DateTime.UtcNow
            };

            if(ProcessOutput(message) == false) //check if we have a message handler for this line, else write it to the console log
            {
                AddConsoleEntry(consoleEntry);
                log.ConsoleOutput(message); //log as console output
            }
        }

        [MessageHandler(@"^\[Player\] (.+?) \((.+?)\) joined from (.+?)$")]
        internal bool PlayerJoined(Match match) //player join - [Player] AMPTest (license:SOMELICENSEHERE) joined from 1.2.3.4
        {
            IPAddress.TryParse(match.Groups[3].Value, out IPAddress ip);

            SimpleUser user = new SimpleUser
            {
                Name = match.Groups[1].Value,
                Id = match.Groups[2].Value,
                JoinTime = DateTime.UtcNow,
                RemoteEndpoint = new IPEndPoint(ip, 0) //no port supported
            };

            Users.Add(user);
            UserJoins?.InvokeSafe(this, new UserEventArgs(user));

            return true;
        }

        /// <summary>
        /// Players are matched by display name only; with duplicate names the first matching entry
        /// is the one raised and removed.
        /// </summary>
        [MessageHandler(@"^\[Player\] (.+?) disconnected \((.+?)\)$")]
        internal bool PlayerLeft(Match match) //player left - [Player] AMPTest disconnected (Exiting)
        {
            string playerName = match.Groups[1].Value;

            SimpleUser user = Users.Where(u => u.Name == playerName).FirstOrDefault();

            if(user == null)
            {
                return false; //player wasnt in our registry?!
            }

            UserLeaves?.InvokeSafe(this, new UserEventArgs(user));
            Users.Remove(user); //do this after the event firinng so it has access to it

            return true;
        }

        /// <summary>
        /// The lazy first group splits at the first colon and space, so "[Chat] P1: a: b" gives
        /// name P1 and message "a: b"; chat from names not in Users returns false and is not
        /// recorded as chat.
        /// </summary>
        [MessageHandler(@"^\[Chat\] (.+?): (.+?)$")]
        internal bool PlayerChat(Match match) //player chat - [Chat] AMP5TEST: hello world
        {
            string playerName = match.Groups[1].Value;
            string chatContents = match.Groups[2].Value;

            SimpleUser user = Users.Where(u => u.Name == playerName).FirstOrDefault();

            if (user == null)
            {
                return false; //player wasnt in our registry?!
            }

            ConsoleEntry consoleEntry = new ConsoleEntry
            {
                Contents = chatContents,
                Source = playerName,
                SourceId = user != null ? user.UID : "Console",
                Type = "Chat",
                Timestamp = DateTime.UtcNow
            };

            AddConsoleEntry(consoleEntry);

            log.Chat(playerName, chatContents);

            return true;
        }

        /// <summary>
        /// Strips the [Console] prefix and one optional space, e.g. "[Console] hello" records
        /// hello.
        /// </summary>
        [MessageHandler(@"^\[Console\] ?(.*?)$", 100)]
        internal bool ConsoleOutput(Match match) //console output
        {
            if(!match.Groups[1].Success) //from a RCON command - ignore
            {
                return true;
            }
            
            ConsoleEntry consoleEntry = new ConsoleEntry
            {
                Contents = match.Groups[1].Value ?? "",
                Source = "Console",
                Type = "Console",
                Timestamp = DateTime.UtcNow
            };

            AddConsoleEntry(consoleEntry);
            log.ConsoleOutput(consoleEntry.Contents); //log as console output

            return true;
        }

        /// <summary>
        /// Sent by the integration resource that server.cfg ensures; the RCON client is only
        /// created here, so console input before this line is dropped.
        /// </summary>
        [MessageHandler(@"^\[AMP\] Ready$", 0, RegexOptions.Compiled)]
        internal async Task<bool> ServerReady(Match match) //AMP5IntegrationServer is ready to recevie commands
        {
            rconClient = new QuakeRconClient();

            CancellationTokenSource cancellationToken = new CancellationTokenSource();

            // Connects to the same address the log listener uses, on the game port, with this
            // run's random password.
            await rconClient.Connect(udpLogger.ListeningIP, settings.ServerSettings.Port, RandomRCONPassword, cancellationToken.Token);

            State = ApplicationState.Ready; //ready for players

            FailedStartAttempts = 0; //assume the server has started successfully - crash counter back to 0

            return true;
        }

        /// <summary>
        /// Arrives after the shutdown command sent by Stop or Restart; the kill triggers Exited,
        /// which decides on a restart from that state.
        /// </summary>
        [MessageHandler(@"^\[Console\] Goodbye!$")]
        internal bool ServerReadyShutdown(Match match) //AMP5IntegrationServer is ready to shutdown
        {
            ApplicationProcess?.Kill(); //stop the "hanging" process the server leaves behind - the state stays Stopping or Restarting
            return true;
        }

        /// <summary>
        /// Rewrites server.cfg in full on every start, with any user.cfg contents embedded near the
        /// top; returns a failure only if building or writing the generated lines throws.
        /// </summary>
        private ActionResult WriteConfig()
        {
            if (!Directory.Exists(DataPath))
            {
                Directory.CreateDirectory(DataPath);
            }

            //load user cfg
            string userConfPath = Path.Combine(DataPath, "user.cfg");
            string userConf = "";
            // A read error leaves the user contents empty and the write continues.
            try
            {
                if (File.Exists(userConfPath))
                {
                    userConf = File.ReadAllText(userConfPath);
                }
            }
            catch { }

            string configPath = Path.Combine(DataPath, "server.cfg");
            var configDictionary = settings.GetAllTaggedValues();
            var outputLines = new List<string>();

            // Templated
            outputLines.AddRange(new string[]
            {
                "#This file is controlled by AMP, any changes will be overwritten. If you need to add any extra settings, create a file called 'user.cfg' and AMP will append its contents after this line.",
                "# -- user.cfg",
                userConf + "",
                "#Lines below this point are controlled by AMP.",
                "# -- server.cfg",
                "sets PoweredBy \"AMP by CaldaNix - https://caldanix.com/AMP\"",
                $"set udpLogAddress {udpLogger.ListeningIP}:{udpLogger.ListeningPort}",
                $"sets tags \"{string.Join(",", settings.ServerSettings.Tags)}\"",
                $"sv_scriptHookAllowed {(settings.ServerSettings.AllowScripthook ? "1" : "0")}",
                $"endpoint_add_tcp \"{settings.ServerSettings.IPBinding}:{settings.ServerSettings.Port}\"",
                $"endpoint_add_udp \"{settings.ServerSettings.IPBinding}:{settings.ServerSettings.Port}\"",
                $"rcon_password {RandomRCONPassword}",
                $"ensure AMPFiveMIntegrationServer",
                $"stop webadmin"
            });

            // From config
            try
            {
                // Each startup resource becomes an ensure line, after the fixed integration
                // resource.
                settings.ServerSettings.Resources
                .Select(res => "ensure " + res)
                .ForEach(outputLines.Add);

                // Tagged setting values become set lines; strings are quoted and other values use
                // their default text, e.g. a string abc gives "abc" and an int 32 gives 32.
                configDictionary.ForEach(kvp => outputLines.Add($"set {kvp.Key} {(kvp.Value is string ? $"\"{kvp.Value}\"" : kvp.Value)}"));

                if (!settings.ServerSettings.ShowOnServerList)
                {
                    // Written only when ShowOnServerList is off; an empty sv_master1 keeps the
                    // server off the public list.
                    outputLines.Add($"sv_master1 \"\"");
                }

                File.WriteAllLines(configPath, outputLines);
                return ActionResult.Success;
            }
            catch(Exception ex)
            {
                log.Error($"Unable to save FiveM configuration: {ex.Message}");
                log.WriteExceptionDebug(ex);

                return ActionResult.FailureReason("Unable to save FiveM configuration");
            }
        }

        [ScheduleableTask("Stop the Server")]
        public void Stop()
        {
            if (State == ApplicationState.Stopped)
            {
                return; //no server to end
            }

            // This only sends the shutdown command; the process ends when the server replies
            // Goodbye and is killed, and Exited then skips the restart because the state is
            // Stopping.
            State = ApplicationState.Stopping;
            WriteLine("shutdown \"Server shutting down\"");
        }

        [ScheduleableTask("Update the Server")]
        public RunningTask Update()
        {
            // A null task or one not running leaves the state untouched.
            RunningTask updateTask = updater.Update(FullBaseDir);

            if (updateTask != null && updateTask.State == TaskState.Running)
            {
                // Any state change of the update task, not only its completion, sets the server
                // back to Stopped.
                updateTask.StateChanged += (s, e) => State = ApplicationState.Stopped;
                State = ApplicationState.Updating;
            }

            return updateTask;
        }

        /// <summary>
        /// Set by ServerReady and cleared on exit; console input reaches the server only while it
        /// is set.
        /// </summary>
        private QuakeRconClient rconClient;
        public void WriteLine(string message)
        {
            rconClient?.SendMessage(message).UnwrapTask(); //no console client before the server is ready or after it stopped
        }
    }
}
