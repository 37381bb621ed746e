using UnityEngine;

namespace TallaTix.Efficiencies;

/// <summary>One recipe choice with its key, label, ingredient text and icon.</summary>
internal sealed class RecipeChoice
{
    internal readonly string Key;
    internal readonly string Label;
    internal readonly string Ingredients;
    internal readonly Sprite Icon;

    /// <summary>
    /// All fields are readonly, so a choice cannot change after construction.
    /// </summary>
    internal RecipeChoice(string key, string label, string ingredients, Sprite icon)
    {
        Key = key; Label = label; Ingredients = ingredients; Icon = icon;
    }
}
