// Stand-in for the game's developer console: ConsoleScript keeps the Commands list, fills it in
// RegisterAllCommands, runs a typed line through the matching Command and prints LogToConsole lines.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Command
{
    public delegate void Action(string[] args);
    public string name, description;
    public Action action;
    public string[] aliases;
    public (string name, string desc)[] args;

    public Command(string name, string description, Action action, string[] aliases, params (string name, string desc)[] args)
    {
        this.name = name; this.description = description; this.action = action; this.aliases = aliases; this.args = args;
    }
}

public class ConsoleScript : MonoBehaviour
{
    public static ConsoleScript instance;
    public List<Command> Commands = new List<Command>();

    void Awake()
    {
        instance = this;
        RegisterAllCommands();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RegisterAllCommands()
    {
        Commands.Clear();
        Commands.Add(new Command("help", "list the commands", _ =>
            LogToConsole(string.Join("\n", Commands.Select(c => c.name + " - " + c.description))), null));
    }

    public void LogToConsole(string text) => Console.WriteLine("[console] " + text);

    /// <summary>args[0] is the command's name; an exception from the command is printed.</summary>
    public void RunCommand(string line)
    {
        var args = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
        if (args.Length == 0) return;
        var cmd = Commands.FirstOrDefault(c => c.name == args[0] || (c.aliases?.Contains(args[0]) ?? false));
        if (cmd == null) { LogToConsole("Unknown command: " + args[0]); return; }
        try { cmd.action(args); }
        catch (Exception e) { LogToConsole(e.Message); }
    }
}
