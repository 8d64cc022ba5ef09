/*
 * Stand-in for the game's executable (dedicated server or local game): creates the worlds and
 * their systems, starts BepInEx, runs frames until the game data has arrived, then takes game
 * events and chat from standard input, one line at a time, running one frame after each line.
 */
using BepInEx.Unity.IL2CPP;
using ProjectM;
using ProjectM.Hybrid;
using ProjectM.Network;
using ProjectM.Scripting;
using ProjectM.WeaponCoating;
using Stunlock.Core;
using Stunlock.Localization;
using Stunlock.Network;
using Unity.Entities;
using VampireCommandFramework;

namespace StandIn;

internal static class Host
{
    private static readonly List<World> Worlds = new();
    private static int _frames;

    /// <summary>GameHost &lt;game folder&gt; [--client]</summary>
    private static int Main(string[] args)
    {
        string folder = args.FirstOrDefault(a => !a.StartsWith("--"));
        if (folder == null)
        {
            Console.Error.WriteLine("usage: GameHost <game folder> [--client]");
            return 2;
        }
        bool client = args.Contains("--client");
        // Application.productName is read-only in Unity, where it comes from the player settings.
        // The stub lets the host assign it, picking the server or client name from the --client
        // flag.
        UnityEngine.Application.productName = client ? "Game" : "GameServer";

        Worlds.Add(CreateWorld("Server", server: true));
        if (client) Worlds.Add(CreateWorld("Client_0", server: false));

        IL2CPPChainloader.Instance.Initialize(folder);
        IL2CPPChainloader.Instance.LoadPlugins();

        for (int i = 0; i < 100 && !Worlds.All(w => w.GetExistingSystemManaged<GameDataManager>().GameDataInitialized); i++) Frame();
        Frame();
        Frame();
        Console.Out.WriteLine($"game: ready after {_frames} frame(s) ({string.Join(", ", Worlds.Select(w => w.Name))})");
        Console.Out.Flush();

        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            line = line.Trim();
            if (line.Length == 0 || line.StartsWith('#')) continue;
            Console.Out.WriteLine("> " + line);
            try
            {
                Handle(line);
            }
            catch (Exception e)
            {
                Console.Out.WriteLine($"error: {e.GetType().Name}: {e.Message}");
            }
            Frame();
            Console.Out.Flush();
        }

        IL2CPPChainloader.Instance.UnloadPlugins();
        Console.Out.Flush();
        return 0;
    }

    private static World CreateWorld(string name, bool server)
    {
        var world = new World(name);
        world.CreateSystemManaged<PrefabCollectionSystem>();
        world.CreateSystemManaged<GameDataSystem>();
        world.CreateSystemManaged<GameDataManager>();
        if (server)
        {
            world.CreateSystemManaged<ServerScriptMapper>();
            world.CreateSystemManaged<DebugEventsSystem>();
            world.CreateSystemManaged<ServerBootstrapSystem>();
            world.CreateSystemManaged<BuffListSystem>();
        }
        else
        {
            world.CreateSystemManaged<CopySnapshotsToEntitiesSystem>();
            world.CreateSystemManaged<HybridModelSystem>();
        }
        return world;
    }

    /// <summary>One frame: every world's systems, then the behaviours' Update.</summary>
    private static void Frame()
    {
        foreach (var world in Worlds) world.Update();
        // Unity has no public MonoBehaviour.RunUpdates, because its player loop calls each
        // behaviour's Update itself. Here behaviours update only when the host runs a frame by
        // hand, after every world's systems have updated.
        UnityEngine.MonoBehaviour.RunUpdates();
        _frames++;
    }

    private static World Server => Worlds[0];
    private static World Client => Worlds.Count > 1 ? Worlds[1] : null;

    private static void Handle(string line)
    {
        if (line.StartsWith('.'))
        {
            var (user, character) = Admin();
            var e = new VChatEvent(user, character, Server.EntityManager.GetComponentData<User>(user));
            var ctx = new ChatCommandContext(e, reply =>
            {
                foreach (var text in (reply ?? "").Split('\n')) Console.Out.WriteLine(text.TrimEnd('\r'));
            });
            CommandRegistry.Handle(ctx, line);
            return;
        }

        string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        switch (words[0])
        {
            case "!tick":
                int n = words.Length > 1 ? int.Parse(words[1]) : 1;
                for (int i = 0; i < n; i++) Frame();
                Console.Out.WriteLine($"tick: {n} frame(s), frame {_frames}");
                break;
            case "!wait":
                double seconds = double.Parse(words[1], System.Globalization.CultureInfo.InvariantCulture);
                var end = DateTime.Now.AddSeconds(seconds);
                int count = 0;
                while (DateTime.Now < end)
                {
                    Frame();
                    count++;
                    Thread.Sleep(100);
                }
                Console.Out.WriteLine($"wait: {seconds:0.##} s, {count} frame(s)");
                break;
            case "!inventory":
                Inventory();
                break;
            case "!equip" when words.Length > 1:
                Equip(words[1], words.Length > 2 && words[2].Equals("female", StringComparison.OrdinalIgnoreCase));
                break;
            case "!uncoat":
                Console.Out.WriteLine($"uncoat: {Equipping.Uncoat(Server, Admin().Character)} item(s) cleared");
                break;
            case "!registeritems":
                foreach (var world in Worlds)
                {
                    var gds = world.GetExistingSystemManaged<GameDataSystem>();
                    gds.RegisterItems();
                    Console.Out.WriteLine($"registeritems: {world.Name} {gds.ItemHashLookupMap.Count()} item(s)");
                }
                break;
            case "!language" when words.Length > 1:
                Localization.LoadLocalization(words[1]);
                Console.Out.WriteLine($"language: {Localization.CurrentLanguage}");
                break;
            case "!connect":
                Server.GetExistingSystemManaged<ServerBootstrapSystem>().OnUserConnected(new NetConnectionId { Id = 1 });
                var (u, _) = Admin();
                var connected = Server.EntityManager.GetComponentData<User>(u);
                Console.Out.WriteLine($"connect: {connected.CharacterName} connected={connected.IsConnected}");
                break;
            default:
                Console.Out.WriteLine($"unknown event: {line}");
                break;
        }
    }

    /// <summary>The admin's user and character entities in the server world.</summary>
    private static (Entity User, Entity Character) Admin()
    {
        var em = Server.EntityManager;
        var users = em.CreateEntityQuery(ComponentType.ReadOnly<User>()).ToEntityArray(Unity.Collections.Allocator.Temp);
        if (users.Length == 0) throw new InvalidOperationException("no player yet");
        return (users[0], em.GetComponentData<User>(users[0]).LocalCharacter);
    }

    /// <summary>A prefab's name: the game's own, else its spawnable name (the mod's clones), else the number.</summary>
    private static string Name(World world, PrefabGUID guid)
    {
        var pcs = world.GetExistingSystemManaged<PrefabCollectionSystem>();
        if (pcs._PrefabLookupMap.TryGetName(guid, out var name)) return name;
        var entries = pcs._SpawnableNameToPrefabGuidDictionary.GetEnumerator();
        while (entries.MoveNext())
        {
            if (entries.Current.Value == guid) return entries.Current.Key;
        }
        return guid._Value.ToString();
    }

    private static void Inventory()
    {
        var em = Server.EntityManager;
        var character = Admin().Character;
        var inventory = em.GetBuffer<InventoryBuffer>(character);
        int used = 0;
        for (int i = 0; i < inventory.Length; i++)
        {
            if (inventory[i].Amount <= 0) continue;
            used++;
            Console.Out.WriteLine($"slot {i}: {Shown(inventory[i].ItemType, inventory[i].ItemEntity, inventory[i].Amount)}");
        }
        Console.Out.WriteLine($"inventory: {used}/{inventory.Length} slot(s) used");
        foreach (var (type, slot) in Equipping.Slots(em.GetComponentData<Equipment>(character)))
        {
            if (slot.SlotId._Value != 0) Console.Out.WriteLine($"equipped {type}: {Shown(slot.SlotId, slot.SlotEntity, 1)}");
        }
        var buffs = em.GetBuffer<BuffBuffer>(character);
        var names = new List<string>();
        for (int i = 0; i < buffs.Length; i++) names.Add(Name(Server, buffs[i].PrefabGuid));
        Console.Out.WriteLine($"buffs: {(names.Count == 0 ? "none" : string.Join(", ", names))}");
    }

    /// <summary>"name xN | desc: … | icon: … | coating: … | prefab: …" as the game shows the item.</summary>
    private static string Shown(PrefabGUID itemType, Entity item, int amount)
    {
        var data = (Client ?? Server).GetExistingSystemManaged<GameDataSystem>().ManagedDataRegistry.GetOrDefault<ManagedItemData>(itemType);
        string name = data == null ? "<no item data>" : Text(data.Name);
        string desc = data == null ? "none" : Text(data.Description);
        string icon = data?.Icon != null ? data.Icon.name : "none";
        var em = Server.EntityManager;
        string coating = em.HasComponent<Coatable>(item) && em.GetComponentData<Coatable>(item).CoatingGuid._Value != 0
            ? Name(Server, em.GetComponentData<Coatable>(item).CoatingGuid)
            : "none";
        return $"{name} x{amount} | desc: {desc} | icon: {icon} | coating: {coating} | prefab: {Name(Server, itemType)}";
    }

    private static string Text(LocalizationKey key)
    {
        if (key.Key.Equals(default(AssetGuid))) return "none";
        return Localization.Text(key)?.Replace("\r", "").Replace('\n', ' ') ?? $"<no text {key.Key}>";
    }

    private static void Equip(string prefab, bool female)
    {
        var pcs = Server.GetExistingSystemManaged<PrefabCollectionSystem>();
        if (!pcs._SpawnableNameToPrefabGuidDictionary.TryGetValue(prefab, out var guid))
        {
            Console.Out.WriteLine($"equip: unknown prefab {prefab}");
            return;
        }
        var character = Admin().Character;
        var result = Equipping.Equip(Server, character, guid, out string error);
        if (result == null)
        {
            Console.Out.WriteLine($"equip: {prefab}: {error}");
            return;
        }

        var em = Server.EntityManager;
        Console.Out.WriteLine($"equip: {prefab} -> {result.Type} (was {(result.Previous._Value == 0 ? "empty" : Name(Server, result.Previous))})");
        if (result.Buff == Entity.Null)
        {
            Console.Out.WriteLine("buff: none");
        }
        else
        {
            Console.Out.WriteLine($"buff: {Name(Server, em.GetComponentData<PrefabGUID>(result.Buff))}");
            if (em.HasComponent<ReplaceAbilityOnSlotBuff>(result.Buff))
            {
                var slots = em.GetBuffer<ReplaceAbilityOnSlotBuff>(result.Buff);
                for (int i = 0; i < slots.Length; i++) Console.Out.WriteLine($"ability {slots[i].Slot}={Name(Server, slots[i].NewGroupId)}");
            }
        }
        if (result.CoatingBuff != Entity.Null)
        {
            var life = em.HasComponent<LifeTime>(result.CoatingBuff) ? $" ({em.GetComponentData<LifeTime>(result.CoatingBuff).Duration:0} s)" : "";
            Console.Out.WriteLine($"coating buff: {Name(Server, em.GetComponentData<PrefabGUID>(result.CoatingBuff))}{life}");
        }

        if (Client == null) return;
        var shown = Client.GetExistingSystemManaged<HybridModelSystem>().GetEquipmentPrefab(guid, female);
        if (shown == null)
        {
            Console.Out.WriteLine("model: none");
            return;
        }
        Console.Out.WriteLine($"model: {shown.gameObject.name}{(female ? " (female)" : "")}");
        Console.Out.WriteLine(Hierarchy.Describe(shown.gameObject).TrimEnd());
    }
}
