// Stand-in for AMP's module API (ModuleShared): the host services handed to the module, the application
// it drives, and the results, tasks, console entries and users they pass. Only the members the module
// and the host stand-in call.
namespace ModuleShared
{
    using System;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Linq;
    using System.Net;
    using System.Reflection;
    using System.Text.RegularExpressions;
    using System.Threading.Tasks;

    public interface ILogger
    {
        void Notice(string message);
        void Warning(string message);
        void Error(string message);
        void Debug(string message);
        void ConsoleOutput(string message);
        void Chat(string user, string message);
        void WriteException(Exception ex);
        void WriteExceptionDebug(Exception ex);
    }

    public enum SupportedOS
    {
        Windows,
        Linux
    }

    public interface IPlatformInfo
    {
        SupportedOS OS { get; }
    }

    public interface IRunningTasksManager
    {
        RunningTask CreateTask(string name, string description);
    }

    public interface IPluginMessagePusher
    {
        void Push(string message, object data);
    }

    public interface IConfigSerializer
    {
        T Load<T>() where T : new();
    }

    public enum ApplicationState
    {
        Stopped,
        Starting,
        Running,
        Ready,
        Restarting,
        Stopping,
        Updating,
        Failing
    }

    public interface IApplicationWrapper
    {
        ApplicationState State { get; }
        event EventHandler<ApplicationState> StateChanged;
        ActionResult Start();
        void Stop();
        void Restart();
        void Kill();
        ActionResult Sleep();
        RunningTask Update();
    }

    public interface IHasReadableConsole
    {
        event EventHandler<ConsoleEntry> ConsoleEntryAdded;
    }

    public interface IHasWriteableConsole
    {
        void WriteLine(string message);
    }

    public interface IHasSimpleUserList
    {
        List<SimpleUser> Users { get; }
        int MaxUsers { get; }
        event EventHandler<UserEventArgs> UserJoins;
        event EventHandler<UserEventArgs> UserLeaves;
    }

    public class AMPProcess : Process
    {
    }

    public abstract class AppServerBase
    {
        private ApplicationState state;

        //AMP hands in its own context here; the module passes none
        protected AppServerBase(object context)
        {
        }

        public event EventHandler<ApplicationState> StateChanged;
        public event EventHandler<ConsoleEntry> ConsoleEntryAdded;

        public ApplicationState State
        {
            get
            {
                return state;
            }
            protected set
            {
                state = value;
                StateChanged?.InvokeSafe(this, value);
            }
        }

        public AMPProcess ApplicationProcess { get; protected set; }

        protected void AddConsoleEntry(ConsoleEntry entry)
        {
            ConsoleEntryAdded?.InvokeSafe(this, entry);
        }

        //hands the line to the first [MessageHandler] whose pattern matches it; true when that handler took it
        protected bool ProcessOutput(string line)
        {
            var handlers = GetType().GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Select(m => (Method: m, Handler: m.GetCustomAttribute<MessageHandlerAttribute>()))
                .Where(h => h.Handler != null)
                .OrderBy(h => h.Handler.Priority);

            foreach (var (method, handler) in handlers)
            {
                Match match = handler.Pattern.Match(line);

                if (match.Success)
                {
                    object result = method.Invoke(this, new object[] { match });
                    return result is Task<bool> task ? task.GetAwaiter().GetResult() : (bool)result;
                }
            }

            return false;
        }
    }

    public class ActionResult
    {
        public bool Status { get; set; }
        public string Reason { get; set; } = "";

        public static ActionResult Success => new ActionResult { Status = true };
        public static ActionResult Failure => new ActionResult { Status = false };

        public static ActionResult FailureReason(string reason)
        {
            return new ActionResult { Status = false, Reason = reason };
        }
    }

    public enum TaskState
    {
        Running,
        Completed,
        Failed
    }

    public class RunningTask : ActionResult
    {
        public string Name { get; set; }
        public string Description { get; set; }
        public string Speed { get; set; } = "";
        public bool IsIndeterminate { get; set; }
        public string URL { get; set; }
        public string URLTitle { get; set; }
        public TaskState State { get; private set; } = TaskState.Running;

        public event EventHandler<TaskState> StateChanged;

        public RunningTask(string name, string description)
        {
            Name = name;
            Description = description;
            Status = true;
        }

        public static RunningTask FailureReason(string reason, string url, string urlTitle)
        {
            return new RunningTask("", reason) { Status = false, Reason = reason, State = TaskState.Failed, URL = url, URLTitle = urlTitle };
        }

        //sends the task's progress to the panel
        public virtual void PushUpdates()
        {
        }

        public void End(TaskState state, string message = "")
        {
            State = state;
            Status = state != TaskState.Failed;
            Reason = message;
            PushUpdates();
            StateChanged?.InvokeSafe(this, state);
        }
    }

    public class ConsoleEntry
    {
        public string Contents { get; set; }
        public string Source { get; set; }
        public string SourceId { get; set; }
        public string Type { get; set; }
        public DateTime Timestamp { get; set; }
    }

    public class SimpleUser
    {
        public string Name { get; set; }
        public string Id { get; set; }
        public string UID => Id;
        public DateTime JoinTime { get; set; }
        public IPEndPoint RemoteEndpoint { get; set; }
    }

    public class UserEventArgs : EventArgs
    {
        public SimpleUser User { get; }

        public UserEventArgs(SimpleUser user)
        {
            User = user;
        }
    }
}
