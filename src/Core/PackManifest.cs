/*
 * Defines the shape of pack.json as read by System.Text.Json. Each property maps to the JSON name
 * in its attribute, and the initialisers supply a value when a key is absent. Nullable members
 * stay null when omitted, and the loader treats them as not set.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Armory.Core;

public sealed class PackManifest
{
    /// <summary>
    /// Defaults to 1 when omitted, which is the only format the loader accepts.
    /// </summary>
    [JsonPropertyName("format")] public int Format { get; set; } = 1;
    /// <summary>
    /// An omitted id stays empty and fails the loader's id pattern.
    /// </summary>
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("version")] public string Version { get; set; } = "0.0.0";
    [JsonPropertyName("name")] public string Name { get; set; } = "";
    [JsonPropertyName("authors")] public List<string> Authors { get; set; } = new();
    [JsonPropertyName("credits")] public List<CreditEntry> Credits { get; set; } = new();
    /// <summary>
    /// A path relative to the pack folder. The loader requires it whenever an item has a model.
    /// </summary>
    [JsonPropertyName("bundle")] public string? Bundle { get; set; }
    [JsonPropertyName("weapons")] public List<WeaponDefinition> Weapons { get; set; } = new();
    /// <summary>
    /// Armour entries share the weapon shape, but the loader rejects 'abilities' and 'coating' on
    /// them.
    /// </summary>
    [JsonPropertyName("armor")] public List<WeaponDefinition> Armor { get; set; } = new();
}

public sealed class CreditEntry
{
    [JsonPropertyName("asset")] public string Asset { get; set; } = "";
    [JsonPropertyName("author")] public string Author { get; set; } = "";
    [JsonPropertyName("source")] public string? Source { get; set; }
    [JsonPropertyName("license")] public string License { get; set; } = "";
}

public sealed class WeaponDefinition
{
    [JsonPropertyName("id")] public string Id { get; set; } = "";
    [JsonPropertyName("base")] public string Base { get; set; } = "";
    [JsonPropertyName("model")] public ModelDefinition? Model { get; set; }
    [JsonPropertyName("icon")] public string? Icon { get; set; }
    [JsonPropertyName("level")] public float? Level { get; set; }
    [JsonPropertyName("stats")] public List<StatDefinition>? Stats { get; set; }
    /// <summary>
    /// Each key names an ability slot and must be primary, q or e.
    /// </summary>
    [JsonPropertyName("abilities")] public Dictionary<string, string>? Abilities { get; set; }
    [JsonPropertyName("durability")] public float? Durability { get; set; }
    [JsonPropertyName("silverValue")] public float? SilverValue { get; set; }
    /// <summary>
    /// Optional, since nothing in the loader checks its range.
    /// </summary>
    [JsonPropertyName("tier")] public int? Tier { get; set; }
    [JsonPropertyName("coating")] public string? Coating { get; set; }
    [JsonPropertyName("recipe")] public RecipeDefinition? Recipe { get; set; }
}

public sealed class RecipeDefinition
{
    [JsonPropertyName("baseRecipe")] public string? BaseRecipe { get; set; }
    /// <summary>
    /// Null leaves requirements unset, while an empty list is reported as a problem.
    /// </summary>
    [JsonPropertyName("requirements")] public List<RecipeIngredient>? Requirements { get; set; }
    [JsonPropertyName("craftTime")] public float? CraftTime { get; set; }
    [JsonPropertyName("stations")] public List<string>? Stations { get; set; }
    [JsonPropertyName("techs")] public List<string>? Techs { get; set; }
    /// <summary>
    /// Must be base, always or tech, and tech also needs Techs.
    /// </summary>
    [JsonPropertyName("unlock")] public string Unlock { get; set; } = "base";
}
