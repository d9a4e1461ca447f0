/*
 * Holds one microbe species read from a MICROBE config node, and derives the values and text shown
 * for it. Load fills the public fields, using defaults for missing keys, and must run before the
 * display members are read. AdjustedScienceValue scales the base science by the hazard multiplier,
 * and ScienceDisplay prints that scaled value. IconTexture loads its texture on first use and
 * keeps it.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;

public class Microbe
{
    public string name;
    public string category;
    public string homePlanet;
    public string biomes;
    public string flavorText;
    public float  spawnChance;
    public float  scienceValue;
    public string iconPath;
    public List<string> trophicRelations = new List<string>(); // Microbe names this species preys on / feeds on
    public HazardLevel hazardLevel;
    public SituationRequirement situation;

    private Texture2D _iconTexture;

    /// <summary>
    /// Worked example: a scienceValue of 20 gives 20 at Safe, 30 at Risky and 60 at Hazardous.
    /// </summary>
    private static readonly Dictionary<HazardLevel, float> HazardMultipliers =
        new Dictionary<HazardLevel, float> { { HazardLevel.Safe, 1f }, { HazardLevel.Risky, 1.5f }, { HazardLevel.Hazardous, 3f } };

    public float AdjustedScienceValue => scienceValue * HazardMultipliers[hazardLevel];

    public bool Load(ConfigNode node)
    {
        name        = node.GetValue("name")        ?? "Unknown Microbe";
        category    = node.GetValue("category")    ?? "Unknown";
        homePlanet  = node.GetValue("homePlanet")  ?? "Unknown";
        biomes      = node.GetValue("biomes")      ?? "Any";
        flavorText  = node.GetValue("flavorText")  ?? "No data available.";
        iconPath    = node.GetValue("icon")        ?? "";
        // A missing or unreadable value leaves 0 here. Invariant culture makes "0.5" parse the
        // same under every locale.
        float.TryParse(node.GetValue("spawnChance"),  NumberStyles.Float, CultureInfo.InvariantCulture, out spawnChance);
        float.TryParse(node.GetValue("scienceValue"), NumberStyles.Float, CultureInfo.InvariantCulture, out scienceValue);
        // Zero, negative or unparsable science becomes 25. With that default, a Risky microbe is
        // worth 37.5 after the multiplier.
        if (scienceValue <= 0f) scienceValue = 25f;
        string hazardStr = node.GetValue("hazardLevel") ?? "Safe";
        // Parsing ignores case; unknown values, numbers of no defined level among them, fall back
        // to Safe and Any.
        if (!System.Enum.TryParse(hazardStr, true, out hazardLevel) || !System.Enum.IsDefined(typeof(HazardLevel), hazardLevel)) hazardLevel = HazardLevel.Safe;
        string situationStr = node.GetValue("situation") ?? "Any";
        if (!System.Enum.TryParse(situationStr, true, out situation) || !System.Enum.IsDefined(typeof(SituationRequirement), situation)) situation = SituationRequirement.Any;
        // Parse trophic relations (comma-separated microbe names this species can prey on)
        string relationStr = node.GetValue("trophicRelations") ?? "";
        // Clearing first keeps a repeated Load on the same instance from piling up duplicate
        // entries.
        trophicRelations.Clear();
        if (!string.IsNullOrEmpty(relationStr))
        {
            // For example, "A, B,,C" yields A, B and C, because blanks and surrounding spaces are
            // dropped.
            foreach (string rel in relationStr.Split(','))
            {
                string trimmed = rel.Trim();
                if (!string.IsNullOrEmpty(trimmed))
                    trophicRelations.Add(trimmed);
            }
        }
        // The ?? above never leaves name null, so this fails only when the key is present with an
        // empty value.
        return !string.IsNullOrEmpty(name);
    }

    public string Name           => name;
    public string DisplayName    => name;
    public string Description    => flavorText;
    public string CategoryTag    => $"{category} — {homePlanet}";
    public string ScienceDisplay => $"+{AdjustedScienceValue} Science";

    public string HazardDisplay
    {
        get
        {
            switch (hazardLevel)
            {
                case HazardLevel.Risky:     return "<color=#FFAA00>⚠ Risky</color>";
                case HazardLevel.Hazardous: return "<color=#FF4444>☣ Hazardous</color>";
                default:                    return "<color=#88FF88>✓ Safe</color>";
            }
        }
    }

    // Numeric value for sorting
    public int HazardSortKey => (int)hazardLevel;

    public Texture2D IconTexture
    {
        get
        {
            // The lookup repeats on each access while no texture is found. ".png" is stripped
            // because GameDatabase texture paths carry no extension.
            if (_iconTexture == null && !string.IsNullOrEmpty(iconPath))
                _iconTexture = GameDatabase.Instance.GetTexture(iconPath.Replace(".png", ""), false);
            return _iconTexture;
        }
    }
}
