// Stand-in for Jotunn (Valheim modding library): CommandManager; the F5 console hands typed lines to registered commands and answers help with each one's Help. Only what the mod, the host and the tests use.
using System;
using System.Collections.Generic;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn.Managers
{
    public class CommandManager
    {
        private static CommandManager _instance;
        private readonly Dictionary<string, ConsoleCommand> _commands =
            new Dictionary<string, ConsoleCommand>(StringComparer.OrdinalIgnoreCase);

        public static CommandManager Instance => _instance ?? (_instance = new CommandManager());

        public void AddConsoleCommand(ConsoleCommand cmd)
        {
            _commands[cmd.Name] = cmd;
        }

        // Stand-in only: runs one line typed into the console, as the game's console does for Jotunn commands.
        public void Run(string line)
        {
            string[] words = (line ?? string.Empty).Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0) return;
            Terminal context = UnityEngine.Object.FindObjectOfType<Terminal>();
            if (context == null) context = new GameObject("Console").AddComponent<Terminal>();
            if (string.Equals(words[0], "help", StringComparison.OrdinalIgnoreCase))
            {
                foreach (ConsoleCommand registered in _commands.Values) context.AddString(registered.Name + " - " + registered.Help);
                return;
            }
            if (!_commands.TryGetValue(words[0], out ConsoleCommand command))
            {
                context.AddString("Unknown command " + words[0]);
                return;
            }
            string[] args = new string[words.Length - 1];
            Array.Copy(words, 1, args, 0, args.Length);
            command.Run(args, context);
        }
    }
}
