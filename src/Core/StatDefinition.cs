/*
 * One stat entry read from JSON: a stat name, a value, a mode that defaults to "Add", and a
 * replace flag that defaults to false.
 */
using System.Text.Json.Serialization;

namespace Armory.Core;

public sealed class StatDefinition
{
    [JsonPropertyName("stat")]    public string Stat { get; set; } = "";
    [JsonPropertyName("value")]   public float Value { get; set; }
    [JsonPropertyName("mode")]    public string Mode { get; set; } = "Add";
    [JsonPropertyName("replace")] public bool Replace { get; set; }
}
