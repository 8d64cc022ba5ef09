/*
 * Stand-in for VampireCommandFramework (VCF), the chat command framework of the game's mods:
 * [CommandGroup]/[Command] attributes, the command context, the registry that collects a plug-in
 * assembly's commands, and the dispatcher that runs a chat line such as ".armory give sword 2"
 * (arguments split on white space, converted to the method's parameter types, omitted optional
 * parameters take their defaults). It is loaded as the plug-in
 * "gg.deca.VampireCommandFramework" before every other plug-in.
 */
using System.Globalization;
using System.Reflection;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using BepInEx.Unity.IL2CPP;
using ProjectM.Network;
using Unity.Entities;

namespace VampireCommandFramework
{
    /// <summary>Names the group of a class's commands: ".name command".</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class CommandGroupAttribute : Attribute
    {
        public CommandGroupAttribute(string name) => Name = name;

        public string Name { get; }
    }

    /// <summary>A chat command method; its first parameter is the <see cref="ChatCommandContext"/>.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class CommandAttribute : Attribute
    {
        public CommandAttribute(string name, string description = null, bool adminOnly = false)
        {
            Name = name;
            AdminOnly = adminOnly;
        }

        public string Name { get; }
        public bool AdminOnly { get; }
    }

    /// <summary>A chat message: who sent it.</summary>
    public class VChatEvent
    {
        public VChatEvent(Entity senderUserEntity, Entity senderCharacterEntity, User user)
        {
            SenderUserEntity = senderUserEntity;
            SenderCharacterEntity = senderCharacterEntity;
            User = user;
        }

        public Entity SenderUserEntity { get; }
        public Entity SenderCharacterEntity { get; }
        public User User { get; }
        public bool IsAdmin => User.IsAdmin;
    }

    /// <summary>What a command gets: the chat event and a way to answer the sender.</summary>
    public class ChatCommandContext
    {
        private readonly Action<string> _output;

        public ChatCommandContext(VChatEvent e, Action<string> output)
        {
            Event = e;
            _output = output;
        }

        public VChatEvent Event { get; }
        public bool IsAdmin => Event.IsAdmin;
        /// <summary>The sender's character name.</summary>
        public string Name => Event.User.CharacterName.ToString();

        /// <summary>Sends the text to the sender as it is (rich-text tags included).</summary>
        public void Reply(string v) => _output(v);

        /// <summary>An exception to throw: the dispatcher shows its message as an error.</summary>
        public CommandException Error(string message) => new(message);
    }

    /// <summary>A command's own failure, shown to the sender.</summary>
    public class CommandException : Exception
    {
        public CommandException(string message) : base(message)
        {
        }
    }

    /// <summary>The registered commands of every plug-in, and the chat line dispatcher.</summary>
    public static class CommandRegistry
    {
        private static readonly List<Command> Commands = new();
        private static readonly ManualLogSource Log = new("VampireCommandFramework");

        /// <summary>Registers the [Command] methods of the calling assembly's classes.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void RegisterAll() => Register(Assembly.GetCallingAssembly());

        /// <summary>Removes every command of the calling assembly.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void UnregisterAssembly()
        {
            var assembly = Assembly.GetCallingAssembly();
            Commands.RemoveAll(c => c.Assembly == assembly);
        }

        private static void Register(Assembly assembly)
        {
            Commands.RemoveAll(c => c.Assembly == assembly);
            foreach (var type in assembly.GetTypes())
            {
                var group = type.GetCustomAttribute<CommandGroupAttribute>();
                var flags = BindingFlags.Public | BindingFlags.Instance | BindingFlags.Static | BindingFlags.DeclaredOnly;
                foreach (var method in type.GetMethods(flags))
                {
                    var attribute = method.GetCustomAttribute<CommandAttribute>();
                    if (attribute == null) continue;
                    var parameters = method.GetParameters();
                    if (parameters.Length == 0 || parameters[0].ParameterType != typeof(ChatCommandContext))
                    {
                        Log.LogWarning($"{type.FullName}.{method.Name}: a command's first parameter must be ChatCommandContext, not registered");
                        continue;
                    }
                    Commands.Add(new Command(assembly, group, attribute, method, parameters[1..]));
                }
            }
            Log.LogDebug($"{Commands.Count(c => c.Assembly == assembly)} command(s) registered from {assembly.GetName().Name}");
        }

        /// <summary>
        /// Runs a chat line such as ".armory give sword 2"; every answer (reply, error, usage) goes
        /// through the context's output. A line without the "." prefix is not a command.
        /// </summary>
        internal static void Handle(ChatCommandContext ctx, string input)
        {
            string text = input?.Trim() ?? "";
            if (!text.StartsWith('.')) return;
            var words = text[1..].Split((char[])null, StringSplitOptions.RemoveEmptyEntries).ToList();
            if (words.Count == 0) return;

            var named = Commands.Select(c => (Command: c, Args: c.Match(words))).Where(m => m.Args != null).ToList();
            if (named.Count == 0)
            {
                var group = Commands.Where(c => c.InGroup(words[0])).ToList();
                ctx.Reply(group.Count == 0
                    ? $"[vcf] Command not found: {text}"
                    : $"[vcf] Command not found: {text}. Commands: {string.Join(", ", group.Select(c => c.Invocation).Distinct())}");
                return;
            }
            var (command, args) = named.FirstOrDefault(m => m.Command.Accepts(m.Args.Count));
            if (command == null)
            {
                ctx.Reply($"[vcf] Wrong number of arguments. Usage: {string.Join(" | ", named.Select(m => m.Command.Usage))}");
                return;
            }
            if (command.AdminOnly && !ctx.IsAdmin)
            {
                ctx.Reply($"[vcf] Denied: {command.Invocation} is for admins only.");
                return;
            }

            var values = new object[command.Parameters.Length + 1];
            values[0] = ctx;
            for (int i = 0; i < command.Parameters.Length; i++)
            {
                var parameter = command.Parameters[i];
                if (i >= args.Count)
                {
                    values[i + 1] = parameter.DefaultValue;
                    continue;
                }
                var type = Nullable.GetUnderlyingType(parameter.ParameterType) ?? parameter.ParameterType;
                if (!TryConvert(args[i], type, out values[i + 1]))
                {
                    ctx.Reply($"[vcf] Cannot use '{args[i]}' for {parameter.Name}: expected {TypeName(type)}. Usage: {command.Usage}");
                    return;
                }
            }

            try
            {
                object target = command.Method.IsStatic ? null : Activator.CreateInstance(command.Method.DeclaringType);
                command.Method.Invoke(target, BindingFlags.DoNotWrapExceptions, null, values, CultureInfo.InvariantCulture);
            }
            catch (CommandException ex)
            {
                ctx.Reply($"[error] {ex.Message}");
            }
            catch (Exception ex)
            {
                Log.LogError($"{command.Invocation} failed for {ctx.Name}: {ex}");
                ctx.Reply($"[error] An error occurred while running {command.Invocation}, see the server log.");
            }
        }

        private static bool TryConvert(string text, Type type, out object value)
        {
            value = null;
            if (type == typeof(string))
            {
                value = text;
                return true;
            }
            if (!typeof(IConvertible).IsAssignableFrom(type)) return false;
            try
            {
                value = Convert.ChangeType(text, type, CultureInfo.InvariantCulture);
                return true;
            }
            catch (Exception ex) when (ex is FormatException or OverflowException or InvalidCastException)
            {
                return false;
            }
        }

        private static string TypeName(Type type) => type == typeof(int) ? "a whole number" : type.Name;

        /// <summary>One registered command method.</summary>
        private sealed class Command
        {
            private readonly CommandGroupAttribute _group;
            private readonly CommandAttribute _attribute;

            public Command(Assembly assembly, CommandGroupAttribute group, CommandAttribute attribute, MethodInfo method, ParameterInfo[] parameters)
            {
                Assembly = assembly;
                _group = group;
                _attribute = attribute;
                Method = method;
                Parameters = parameters;
            }

            public Assembly Assembly { get; }
            public MethodInfo Method { get; }
            /// <summary>The parameters after the context.</summary>
            public ParameterInfo[] Parameters { get; }
            public bool AdminOnly => _attribute.AdminOnly;
            public string Invocation => _group == null ? $".{_attribute.Name}" : $".{_group.Name} {_attribute.Name}";

            /// <summary>".group name &lt;required&gt; [optional=default]".</summary>
            public string Usage => Invocation + " " + string.Join(" ", Parameters.Select(p =>
                !p.HasDefaultValue ? $"<{p.Name}>"
                : p.DefaultValue == null || p.DefaultValue as string == "" ? $"[{p.Name}]"
                : $"[{p.Name}={Convert.ToString(p.DefaultValue, CultureInfo.InvariantCulture)}]"));

            public bool InGroup(string word) => _group != null && Is(word, _group.Name);

            /// <summary>The argument words when the line names this command, else null.</summary>
            public List<string> Match(List<string> words)
            {
                if (_group == null) return Is(words[0], _attribute.Name) ? words.Skip(1).ToList() : null;
                return words.Count > 1 && InGroup(words[0]) && Is(words[1], _attribute.Name)
                    ? words.Skip(2).ToList()
                    : null;
            }

            public bool Accepts(int count) => count <= Parameters.Length && count >= Parameters.Count(p => !p.HasDefaultValue);

            private static bool Is(string word, string name) => string.Equals(word, name, StringComparison.OrdinalIgnoreCase);
        }
    }

    /// <summary>The framework as the loaded plug-in "gg.deca.VampireCommandFramework".</summary>
    [BepInPlugin("gg.deca.VampireCommandFramework", "VampireCommandFramework", "0.9.0")]
    internal sealed class VcfPlugin : BasePlugin
    {
        public override void Load() => Log.LogDebug("Chat commands ready");
    }
}
