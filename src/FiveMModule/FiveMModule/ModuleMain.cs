/*
 * Wires the module into the host: it loads the FiveM settings once and hands that same instance to
 * the settings stores and to the FiveMApp created in Init, along with the web method bindings.
 */
namespace FiveMModule
{
    using ModuleShared;
    using System.Collections.Generic;

    public class ModuleMain : AppModule
    {
        private readonly ILogger log;
        private readonly IPlatformInfo platform;
        private readonly IRunningTasksManager taskManager;
        private readonly IPluginMessagePusher messages;

        private readonly FiveMConfig settings;

        public ModuleMain(ILogger log, IConfigSerializer config, IPlatformInfo platform, IRunningTasksManager taskManager, IPluginMessagePusher messages)
        {
            this.log = log;
            this.platform = platform;
            this.taskManager = taskManager;
            this.messages = messages;
            // Loaded once here; every later reader shares this object.
            this.settings = config.Load<FiveMConfig>();
        }

        public override bool HasFrontendContent => true;

        public override IEnumerable<SettingStore> SettingStores => new FiveMConfig[] { settings }; //return settings store

        public override void Init(out IApplicationWrapper Application, out WebMethodsBase APIMethods)
        {
            Application = new FiveMApp(settings, log, platform, taskManager, messages);
            APIMethods = new WebMethods(Application, log);//create our web method bindings
        }
    }
}
