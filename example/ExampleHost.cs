// The example host: does the plugin host's part for the plugin, and no more. It starts the store stand-in
// unless TEBEXPLUS_API_URL is set, creates the plugin and calls Init, applies the patches, loads the world
// session, and runs the lines typed into its console.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Sandbox.Game;
using Sandbox.Game.Entities;
using Sandbox.Game.World;
using StoreStandIn;
using TebexPlus;
using Torch;
using Torch.Commands;
using Torch.Managers;
using Torch.Managers.PatchManager;
using Torch.Session;
using VRage.Game.ModAPI;

namespace Example;

public class ExampleHost
{
    public const string ApiUrlVariable = "TEBEXPLUS_API_URL";
    public const string Lines = "join STEAMID [admin] | STEAMID !command | !command | inventory STEAMID | quit";

    /// <summary>The store stand-in this process started, unless TEBEXPLUS_API_URL names another.</summary>
    private static StoreServer _store;

    private readonly TorchSessionManager _sessions;
    private readonly MultiplayerManagerDedicated _players = new();
    private readonly CommandManager _commands = new();

    public TorchBase Torch { get; } = new();
    public PluginMain Plugin { get; } = new();

    public ExampleHost(string storagePath, bool enableWhitelist = false)
    {
        if (Environment.GetEnvironmentVariable(ApiUrlVariable) == null)
        {
            _store = new StoreServer();
            Environment.SetEnvironmentVariable(ApiUrlVariable, _store.Url);
        }

        // The host loads the other plugins before any patch runs.
        Assembly.Load("QuantumHangar");
        MySession.Static = new MySession();
        Torch.Config.EnableWhitelist = enableWhitelist;
        _sessions = new TorchSessionManager(Torch);
        Torch.Managers.Add(_sessions);

        Plugin.StoragePath = storagePath;
        Plugin.Init(Torch);
        _commands.RegisterPluginCommands(Plugin);
        new PatchManager().ApplyPatches(typeof(PluginMain).Assembly);

        var session = new TorchSession();
        session.Managers.Add(_players);
        _sessions.Load(session);
    }

    /// <summary>
    /// Runs one console line: "join STEAMID [admin]", "STEAMID !command words" (a player's chat),
    /// "!command words" (the console), "inventory STEAMID" or "quit". Returns what it answers.
    /// </summary>
    public List<string> Run(string line)
    {
        var answers = new List<string>();
        var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (words.Length == 0)
            return answers;

        if (words[0] == "quit")
        {
            _sessions.Unload();
        }
        else if (words[0] == "join" && words.Length > 1 && ulong.TryParse(words[1], out var joining))
        {
            _players.Join(joining, words.Length > 2 && words[2] == "admin" ? MyPromoteLevel.Admin : MyPromoteLevel.None);
            answers.Add($"{joining} joined");
        }
        else if (words[0] == "inventory" && words.Length > 1 && ulong.TryParse(words[1], out var owner))
        {
            var inventory = Utilities.TryGetPlayerBySteamId(owner)?.Character.GetInventory();
            answers.AddRange(inventory?.GetItems().Select(item => $"{item.Content.GetType().Name.Replace("MyObjectBuilder_", "")}/{item.Content.SubtypeName} x {item.Amount}")
                             ?? [$"{owner} has not joined"]);
        }
        else if (words[0].StartsWith('!'))
        {
            if (!_commands.HandleCommand(line.Trim(), null, answers.Add))
                answers.Add("Unknown command");
        }
        else if (ulong.TryParse(words[0], out var sender) && words.Length > 1 && words[1].StartsWith('!'))
        {
            var player = Utilities.TryGetPlayerBySteamId(sender);
            if (player == null)
                answers.Add($"{sender} has not joined");
            else if (!_commands.HandleCommand(line.Substring(line.IndexOf('!')), player, answers.Add))
                answers.Add("Unknown command");
        }
        else
        {
            answers.Add("Lines: " + Lines);
        }
        return answers;
    }
}
