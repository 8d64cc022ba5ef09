/*
 * Data classes that System.Text.Json fills from a pack's item definitions, matching the camel-case
 * property names given in the attributes. They describe a recipe ingredient and an item's model,
 * which is either one mesh with an optional female variant, a mesh list, or a list of parts that
 * can each carry their own offset, rotation and scale.
 */
using System.Text.Json.Serialization;

namespace Armory.Core;

public sealed class RecipeIngredient
{
    [JsonPropertyName("item")]   public string Item { get; set; } = "";
    /// <summary>
    /// Defaults to 1 when the JSON leaves out "amount".
    /// </summary>
    [JsonPropertyName("amount")] public int Amount { get; set; } = 1;
}

public sealed class ModelDefinition
{
    [JsonPropertyName("mesh")]     public string Mesh { get; set; } = "";
    [JsonPropertyName("femaleMesh")] public string? FemaleMesh { get; set; }
    [JsonPropertyName("meshes")]   public List<string>? Meshes { get; set; }
    [JsonPropertyName("parts")]    public List<ModelPart>? Parts { get; set; }
    [JsonPropertyName("albedo")]   public string Albedo { get; set; } = "";
    [JsonPropertyName("normal")]   public string? Normal { get; set; }
    [JsonPropertyName("mask")]     public string? Mask { get; set; }
    [JsonPropertyName("emission")] public string? Emission { get; set; }
    [JsonPropertyName("emissionColor")] public float[]? EmissionColor { get; set; }
    [JsonPropertyName("offset")]   public float[]? Offset { get; set; }
    [JsonPropertyName("rotation")] public float[]? Rotation { get; set; }
    /// <summary>
    /// Defaults to 1 when "scale" is missing.
    /// </summary>
    [JsonPropertyName("scale")]    public float Scale { get; set; } = 1f;
}

public sealed class ModelPart
{
    /// <summary>
    /// Has no initializer, so it stays null when "mesh" is missing from a part.
    /// </summary>
    [JsonPropertyName("mesh")]     public string Mesh { get; set; }
    [JsonPropertyName("offset")]   public float[]? Offset { get; set; }
    [JsonPropertyName("rotation")] public float[]? Rotation { get; set; }
    /// <summary>
    /// Nullable, unlike ModelDefinition.Scale, so a part without "scale" keeps null instead of
    /// taking a default.
    /// </summary>
    [JsonPropertyName("scale")]    public float? Scale { get; set; }
}
