// Stand-in for the meeting-room hub: loads a plug-in assembly by its path, creates its CFCPlugin
// class and calls Load(), prints the plug-in's UI, hub text, toasts, background transparency and
// log each time the plug-in fires them, and takes typed commands for what the hub does.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Intel.CFC.Plugin;

namespace Hub
{
    public static class Program
    {
        private const string Commands = "commands: show, click N, connect, disconnect, present, stop presenting, quit";
        private static readonly object consoleLock = new object();
        private static readonly List<HubUser> users = new List<HubUser>();
        private static List<PluginUIElement> shownElements = new List<PluginUIElement>();
        private static CFCPlugin plugin;

        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: mono Hub.exe PATH/TO/PLUGIN.dll");
                return 2;
            }
            var pluginType = Assembly.LoadFrom(args[0]).GetTypes().First(t => typeof(CFCPlugin).IsAssignableFrom(t) && !t.IsAbstract);
            plugin = (CFCPlugin)Activator.CreateInstance(pluginType);
            plugin.MessageLogged += (message, exception) => Print("log: " + message + (exception == null ? "" : exception.Message));
            plugin.UIUpdated += PrintUI;
            plugin.HubTextUpdated += PrintHubText;
            plugin.HubBackgroundTransparencyChanged += transparent => Print("hub background transparent: " + transparent);
            plugin.HubToastShown += (message, image, seconds) => Print("toast (" + seconds + " s): " + message);

            plugin.Load();
            var info = plugin.GetPluginInfo();
            Print("loaded plug-in " + info.Name + ": " + info.Description);
            PrintUI();
            PrintHubText();
            Print(Commands);

            string line;
            while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
            {
                Run(line.Trim());
            }
            plugin.UnLoad();
            Print("unloaded");
            return 0;
        }

        private static void Run(string command)
        {
            int number;
            if (command == "show")
            {
                PrintUI();
                PrintHubText();
            }
            else if (command.StartsWith("click ") && int.TryParse(command.Substring(6), out number))
            {
                if (number < 1 || number > shownElements.Count)
                {
                    Print("there is no element " + number);
                    return;
                }
                plugin.UIElementEvent(new UIEventArgs { ElementId = shownElements[number - 1].ElementId });
            }
            else if (command == "connect")
            {
                users.Add(new HubUser());
                plugin.UserConnected(CurrentUsers());
            }
            else if (command == "disconnect" && users.Count > 0)
            {
                users.RemoveAt(users.Count - 1);
                plugin.UserDisconnected(CurrentUsers());
            }
            else if (command == "present" && users.Any(u => !u.isPresenting))
            {
                users.First(u => !u.isPresenting).isPresenting = true;
                plugin.UserPresentationStart(CurrentUsers());
            }
            else if (command == "stop presenting" && users.Any(u => u.isPresenting))
            {
                users.First(u => u.isPresenting).isPresenting = false;
                plugin.UserPresentationEnd(CurrentUsers());
            }
            else if (command == "disconnect" || command == "present" || command == "stop presenting")
            {
                Print("no user can " + command + " (connected: " + users.Count + ", presenting: " + users.Count(u => u.isPresenting) + ")");
            }
            else if (command.Length > 0)
            {
                Print("unknown command: " + command + "; " + Commands);
            }
        }

        private static UserEventArgs CurrentUsers()
        {
            return new UserEventArgs { CurrentUsers = users.ToList() };
        }

        private static void PrintUI()
        {
            var ui = plugin.GetUI(CurrentUsers());
            if (ui == null)
            {
                Print("UI: none");
                return;
            }
            var lines = new List<string>();
            var shown = new List<PluginUIElement>();
            foreach (var group in ui.Groups)
            {
                lines.Add("UI group \"" + group.GroupName + "\", indicator " + group.IndicatorCount + ":");
                foreach (var element in group.UIElements.Where(e => !string.IsNullOrEmpty(e.Name)))
                {
                    shown.Add(element);
                    lines.Add("  " + shown.Count + ". " + element.Name + (string.IsNullOrEmpty(element.Description) ? "" : " (" + element.Description + ")"));
                }
            }
            shownElements = shown;
            Print(string.Join(Environment.NewLine, lines));
        }

        private static void PrintHubText()
        {
            Print("hub text: " + plugin.GetHubText());
        }

        private static void Print(string text)
        {
            lock (consoleLock)
            {
                Console.WriteLine(text);
            }
        }
    }
}
