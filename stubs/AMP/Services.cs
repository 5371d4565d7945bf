// Stand-in for AMP's host services: what AMP hands the module when it loads it.
namespace AMP
{
    using ModuleShared;
    using Newtonsoft.Json;
    using System;
    using System.IO;

    //a line per message, with its level
    public class Logger : ILogger
    {
        private readonly TextWriter output;

        public Logger(TextWriter output)
        {
            this.output = TextWriter.Synchronized(output);
        }

        private void Write(string level, object message) => output.WriteLine($"[{level}] {message}");

        public void Notice(string message) => Write("Notice", message);
        public void Warning(string message) => Write("Warning", message);
        public void Error(string message) => Write("Error", message);
        public void Debug(string message) => Write("Debug", message);
        public void ConsoleOutput(string message) => Write("ConsoleOutput", message);
        public void Chat(string user, string message) => Write("Chat", $"{user}: {message}");
        public void WriteException(Exception ex) => Write("Error", ex);
        public void WriteExceptionDebug(Exception ex) => Write("Debug", ex);
    }

    //reads <type name>.json from the instance folder, else the defaults
    public class ConfigSerializer : IConfigSerializer
    {
        private readonly string folder;

        public ConfigSerializer(string folder)
        {
            this.folder = folder;
        }

        public T Load<T>() where T : new()
        {
            string file = Path.Combine(folder, typeof(T).Name + ".json");

            if (!File.Exists(file))
            {
                return new T();
            }

            //lists in the file replace the defaults rather than add to them
            return JsonConvert.DeserializeObject<T>(File.ReadAllText(file), new JsonSerializerSettings { ObjectCreationHandling = ObjectCreationHandling.Replace });
        }
    }

    public class PlatformInfo : IPlatformInfo
    {
        public SupportedOS OS => OperatingSystem.IsWindows() ? SupportedOS.Windows : SupportedOS.Linux;
    }

    public class TasksManager : IRunningTasksManager
    {
        public RunningTask CreateTask(string name, string description) => new HostTask(name, description);

        //prints the task's progress and end
        private class HostTask : RunningTask
        {
            public HostTask(string name, string description) : base(name, description)
            {
            }

            public override void PushUpdates()
            {
                Console.WriteLine($"[Task] {Name}: {State} - {Description} {Speed} {Reason}");
            }
        }
    }

    public class MessagePusher : IPluginMessagePusher
    {
        public void Push(string message, object data) => Console.WriteLine($"[Message] {message}: {data}");
    }
}
