// Stand-in for AMP, the panel that loads the module: the program's start. It runs in its output folder,
// as AMP runs in its instance folder, loads the module with the host services, prints what the
// application reports and hands it the commands typed on standard input.
namespace AMP
{
    using FiveMModule;
    using ModuleShared;
    using System;
    using System.IO;
    using System.Linq;

    public static class Program
    {
        public static void Main()
        {
            Directory.SetCurrentDirectory(AppContext.BaseDirectory);

            var module = new ModuleMain(new Logger(Console.Out), new ConfigSerializer("."), new PlatformInfo(), new TasksManager(), new MessagePusher());
            module.Init(out IApplicationWrapper app, out WebMethodsBase _);

            var users = (IHasSimpleUserList)app;
            app.StateChanged += (s, state) => Console.WriteLine($"[State] {state}");
            ((IHasReadableConsole)app).ConsoleEntryAdded += (s, entry) => Console.WriteLine($"[{entry.Type}] {entry.Source}: {entry.Contents}");
            users.UserJoins += (s, e) => Console.WriteLine($"[Joins] {e.User.Name} ({e.User.UID})");
            users.UserLeaves += (s, e) => Console.WriteLine($"[Leaves] {e.User.Name} ({e.User.UID})");

            Console.WriteLine("FiveM module loaded. /start /stop /restart /kill /update /sleep /users /quit - any other line goes to the server console.");

            string line;
            while ((line = Console.ReadLine()) != null && line != "/quit")
            {
                try
                {
                    ActionResult result = line switch
                    {
                        "/start" => app.Start(),
                        "/stop" => Done(app.Stop),
                        "/restart" => Done(app.Restart),
                        "/kill" => Done(app.Kill),
                        "/update" => app.Update(),
                        "/sleep" => app.Sleep(),
                        "/users" => Done(() => Console.WriteLine($"{users.Users.Count}/{users.MaxUsers} players: {string.Join(", ", users.Users.Select(u => $"{u.Name} ({u.UID})"))}")),
                        _ => Done(() => ((IHasWriteableConsole)app).WriteLine(line))
                    };
                    Console.WriteLine($"[Result] {(result.Status ? "Success" : "Failure")} {result.Reason}");
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"[Result] {ex.GetType().FullName}: {ex.Message}");
                }
            }
        }

        private static ActionResult Done(Action action)
        {
            action();
            return ActionResult.Success;
        }
    }
}
