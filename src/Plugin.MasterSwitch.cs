/*
 * The plugin's master switch. Load binds it with the other config entries and, when it is off,
 * stops after loading the packs: nothing is patched and no ticker or command is added.
 */
using BepInEx.Configuration;

namespace Armory {
    public partial class Plugin {
        public static ConfigEntry<bool> Enabled { get; private set; } = null!;
    }
}
