/*
 * Holds the FiveM server settings that the panel shows and FiveMApp reads when the server starts.
 * The attributes on each field describe how a setting is shown, provisioned or stored. FiveMApp
 * turns the values into launch arguments and server.cfg lines, partly through GetAllTaggedValues,
 * so edits take effect on the next start.
 */
namespace FiveMModule
{
    using ModuleShared;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Runtime.CompilerServices;

    public class FiveMConfig : SettingStore
    {
        /// <summary>
        /// One instance, shared with FiveMApp by reference.
        /// </summary>
        public FiveMServerSettings ServerSettings = new();

        [Description("Server Settings")]
        public class FiveMServerSettings : SettingSectionStore
        {
            [WebSetting("Game Type", "Which CitizenFx game you wish to run")]
            public GameType Game;

            /// <summary>
            /// Relative by default; FiveMApp resolves it to a full path and builds server-bin and
            /// server-data beneath it.
            /// </summary>
            public string BaseDirectory = "./fivem/";

            //Provisioning

            [StringSelectionSource(typeof(SelectionSources), nameof(SelectionSources.IPSelectionSource))]
            [ProvisionSetting("IP Binding", "IPAddress", defaultValue: "0.0.0.0")]
            [WebSetting("Server IP Address", "Which IP address the server should listen on.")]
            public string IPBinding = "0.0.0.0";

            /// <summary>
            /// Used for both the TCP and UDP endpoints in server.cfg and as the RCON port, so game
            /// and RCON share this one number.
            /// </summary>
            [ProvisionSetting("Game Port", "TCPUDPPort", defaultValue: 30120)]
            [WebSetting("Game Port", "Which port number the IP address should accept requests on.", dataType: "TCPUDPPort")]
            [RelatedSetting(nameof(IPBinding))]
            public int Port = 30120;

            [WebSetting("Endpoint Privacy", "Hides player IP addresses in external log output", webSettingName: "sv_endpointprivacy")]
            public bool EndpointPrivacy = true;

            /// <summary>
            /// Exposed to the panel as FiveMApp.MaxUsers.
            /// </summary>
            [WebSetting("Max Players", "How many players may join the server. Values above 32 require that you have OneSync and are part of the [FiveM Patreon](https://www.patreon.com/fivem) at the $15+ tier.", webSettingName: "sv_maxclients")]
            public int MaxPlayers = 32;

            /// <summary>
            /// Written to server.cfg as sv_scriptHookAllowed 1 or 0.
            /// </summary>
            [WebSetting("Allow Scripthook", "Allows client-side scripthook based plugins such as the Legacy Lambda Menu")]
            public bool AllowScripthook = true;

            /// <summary>
            /// When false, server.cfg gets an empty sv_master1 line.
            /// </summary>
            [WebSetting("Show in server list", "Toggles whether or not the server will appear in the main server list in the FiveM client")]
            public bool ShowOnServerList = true;

            [WebSetting("Hostname", "The name of your server as it appears to users", webSettingName: "sv_hostname")]
            public string Hostname = "FiveM - Powered by AMP";

            /// <summary>
            /// An empty or whitespace key makes Start refuse to launch the server.
            /// </summary>
            [WebSetting("License Key", "Your FiveM Server Licence Key - [Get one here](https://keymaster.fivem.net/)", dataType: "Password", webSettingName: "sv_licenseKey")]
            [StoreEncrypted(true)]
            public string LicenseKey = "";

            [WebSetting("Steam API Key", "Your Steam API key for this server - [Get one here](https://steamcommunity.com/dev/apikey)", dataType: "Password", webSettingName: "set steam_webApiKey")]
            [StoreEncrypted(true)]
            public string SteamAPIKey = "";

            /// <summary>
            /// When false, the Infinity and Beyond flags below are not passed at all.
            /// </summary>
            [WebSetting("Enable OneSync", "Requires that you are a Patreon backer for FiveM")]
            public bool EnableOneSync = false;

            [WebSetting("Enable OneSync Infinity", "Uses legacy OneSync if disabled.", true)]
            public bool EnableOneSyncInfinity = true;

            [WebSetting("Enable OneSync Beyond", "Uses legacy OneSync if disabled.", true)]
            public bool EnableOneSyncBeyond = true;

            /// <summary>
            /// Each entry becomes an ensure line in server.cfg, in list order.
            /// </summary>
            [WebSetting("Startup Resources", "Which resources should be loaded by default on startup")]
            public List<string> Resources = new List<string>
            {
                "mapmanager",
                "chat",
                "spawnmanager",
                "sessionmanager",
                "fivem",
                "hardcap",
                "rconlog",
                "scoreboard"
            };

            /// <summary>
            /// Joined with commas into one quoted tags line.
            /// </summary>
            [WebSetting("Tags", "List of tags describing the servers features")]
            public List<string> Tags = new List<string>
            {
                "default"
            };

            [WebSetting("Connecting Banner URL", webSettingName: "sets banner_connecting")]
            public string ConnectingBannerURL = "";

            [WebSetting("Detail Banner URL", webSettingName: "sets banner_detail")]
            public string DetailBannerURL = "";

            [WebSetting("Server icon file", webSettingName: "load_server_icon")]
            public string ServerIconFile = "";

            [WebSetting("Release Stream", "Which release stream should be fetched when downloading FiveM updates")]
            public ReleaseStream UpdateReleaseStream;

            /// <summary>
            /// Only a crash or a Restart triggers the automatic start, and only while the failed
            /// start counter stays at four or below.
            /// </summary>
            [WebSetting("Autorestart", "Automatically restart the FiveM server if it should fail")]
            public bool AutoRestart = true;
        }

        /// <summary>
        /// RedM maps to the rdr3 game name; FiveM maps to gta5.
        /// </summary>
        public enum GameType
        {
            FiveM,
            RedM
        }

        public enum ReleaseStream
        {
            Recommended,
            Optional,
            Latest,
            Critical
        }
    }
}
