/*
 * Lists eighteen flame styles in three tiers: six Kinetic, four Nova and eight Vortex, priced 30,
 * 75 and 150 credits, plus one free starter.
 */
namespace WelneLia.Core.Gameplay;

/// <summary>
/// Price defaults to 0 when omitted; every entry here sets it explicitly, and only the first is
/// free.
/// </summary>
public record FlameSpec(string DisplayName, string ContentPath, int Price = 0);

public static class FlameCatalog
{
    /// <summary>
    /// The free first entry's ContentPath equals the default flame id that ProgressManager selects
    /// and unlocks, so flames are tracked by content path rather than by display name.
    /// </summary>
    public static readonly IReadOnlyList<FlameSpec> Flames = new List<FlameSpec>
    {
        new("Kinetic Cobalt",   "Ships/Flames/T1_Blue",       0),
        new("Kinetic Viridian", "Ships/Flames/T1_Green",      30),
        new("Kinetic Amethyst", "Ships/Flames/T1_Purple",     30),
        new("Kinetic Crimson",  "Ships/Flames/T1_Red",        30),
        new("Kinetic Frost",    "Ships/Flames/T1_White",      30),
        new("Kinetic Solar",    "Ships/Flames/T1_Yellow",     30),
        new("Nova Twilight",    "Ships/Flames/T2_BluePurple", 75),
        new("Nova Aqua",        "Ships/Flames/T2_BlueTurquoise", 75),
        new("Nova Ember",       "Ships/Flames/T2_RedOrange",  75),
        new("Nova Verdant",     "Ships/Flames/T2_YellowGreen",75),
        new("Vortex Sapphire",  "Ships/Flames/T3_Blue",      150),
        new("Vortex Gilded",    "Ships/Flames/T3_GoldTurquoise",150),
        new("Vortex Jade",      "Ships/Flames/T3_Green",     150),
        new("Vortex Nebula",    "Ships/Flames/T3_Purple",    150),
        new("Vortex Scarlet",   "Ships/Flames/T3_Red",       150),
        new("Vortex Dusk",      "Ships/Flames/T3_RedViolet", 150),
        new("Vortex Stellar",   "Ships/Flames/T3_White",     150),
        new("Vortex Aurora",    "Ships/Flames/T3_Yellow",    150),
    };
}
