// Stand-in for the host's chat command system: it finds a plugin's [Command] methods, checks their
// [Permission] against the caller's promote level, turns the chat words into the method's parameters
// and runs the method.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using Torch.Commands.Permissions;
using Torch.Utils;
using VRage.Game.ModAPI;

namespace Torch.Commands.Permissions
{
    [AttributeUsage(AttributeTargets.Method)]
    public class PermissionAttribute : Attribute
    {
        public MyPromoteLevel PromoteLevel { get; }

        public PermissionAttribute(MyPromoteLevel promoteLevel) => PromoteLevel = promoteLevel;
    }
}

namespace Torch.Commands
{
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public string Name { get; }
        public string Description { get; }

        public CommandAttribute(string name, string description = "")
        {
            Name = name;
            Description = description;
        }
    }

    public class CommandContext
    {
        private readonly Action<string> _respond;

        public CommandContext(TorchPluginBase plugin, IMyPlayer player, Action<string> respond)
        {
            Plugin = plugin;
            Player = player;
            _respond = respond;
        }

        public TorchPluginBase Plugin { get; }

        /// <summary>Null when the command comes from the server console.</summary>
        public IMyPlayer Player { get; }

        public void Respond(string message) => _respond(message);
    }

    public abstract class CommandModule
    {
        public CommandContext Context { get; internal set; }
    }

    public class CommandManager
    {
        private readonly List<(string[] Words, MethodInfo Method, TorchPluginBase Plugin)> _commands =
            new List<(string[], MethodInfo, TorchPluginBase)>();

        public void RegisterPluginCommands(TorchPluginBase plugin)
        {
            foreach (var type in plugin.GetType().Assembly.GetLoadableTypes().Where(t => t.IsSubclassOf(typeof(CommandModule)) && !t.IsAbstract))
            foreach (var method in type.GetMethods())
            {
                var command = method.GetCustomAttribute<CommandAttribute>();
                if (command != null)
                    _commands.Add((command.Name.Split(' '), method, plugin));
            }
        }

        /// <summary>
        /// Runs a chat line such as "!perks claim \"Starter Pack\" 42"; a null player is the console, which
        /// may run everything. Returns false when no command has that name.
        /// </summary>
        public bool HandleCommand(string message, IMyPlayer player, Action<string> respond)
        {
            var words = Regex.Matches(message.TrimStart('!'), "\"([^\"]*)\"|(\\S+)").Cast<Match>()
                .Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Groups[2].Value).ToArray();
            var (names, method, plugin) = _commands
                .Where(c => c.Words.Length <= words.Length && c.Words.SequenceEqual(words.Take(c.Words.Length), StringComparer.OrdinalIgnoreCase))
                .OrderByDescending(c => c.Words.Length).FirstOrDefault();
            if (method == null)
                return false;

            var required = method.GetCustomAttribute<PermissionAttribute>()?.PromoteLevel ?? MyPromoteLevel.None;
            if (player != null && player.PromoteLevel < required)
            {
                respond($"You need to be a {required} or higher to use that command.");
                return true;
            }

            var arguments = words.Skip(names.Length).ToArray();
            var parameters = method.GetParameters();
            if (arguments.Length > parameters.Length || parameters.Skip(arguments.Length).Any(p => !p.IsOptional))
            {
                respond($"Usage: !{string.Join(" ", names)} {string.Join(" ", parameters.Select(p => p.Name))}");
                return true;
            }

            object[] values;
            try
            {
                values = parameters.Select((p, i) => i < arguments.Length
                    ? Convert.ChangeType(arguments[i], p.ParameterType)
                    : p.DefaultValue).ToArray();
            }
            catch (Exception e) when (e is FormatException || e is OverflowException)
            {
                respond($"Could not read the arguments: {e.Message}");
                return true;
            }

            var module = (CommandModule)Activator.CreateInstance(method.DeclaringType);
            module.Context = new CommandContext(plugin, player, respond);
            method.Invoke(module, values);
            return true;
        }
    }
}
