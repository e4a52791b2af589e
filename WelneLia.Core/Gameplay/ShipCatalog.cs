/*
 * Lists the thirteen ships a player can own. Each entry pairs a stable id with a display name, a
 * content path, a set of engine mount offsets and a credit price.
 */
using Microsoft.Xna.Framework;

namespace WelneLia.Core.Gameplay;

/// <summary>
/// Id is kept separate from ContentPath, and ProgressManager's default unlocked and selected ship
/// id is the first entry's Id. EngineMounts holds two to five Vector2 offsets per ship. Price
/// defaults to 0 when omitted, though every entry here sets it.
/// </summary>
public record ShipSpec(string Id, string Name, string ContentPath, Vector2[] EngineMounts, int Price = 0);

public static class ShipCatalog
{
    /// <summary>
    /// Entries run in ascending price order, from 0 for Shuttle 001 to 800 for Jade Sentinel. The
    /// free first entry is the one unlocked by default, and the others must be bought with credits.
    /// Mount x values fall on both sides of zero, and some ships also have a mount at or near 0.
    /// </summary>
    public static readonly IReadOnlyList<ShipSpec> Ships = new List<ShipSpec>
    {
        new("shuttle001",      "Shuttle 001",      "Ships/PlayerShip",
            [new Vector2(-0.316f, 0.765f), new Vector2(0.300f,  0.771f), new Vector2(0.000f, 0.652f)],
            0),
        new("falconinterceptor", "Falcon Interceptor", "Ships/FalconInterceptor",
            [new Vector2(-0.203f, 0.652f), new Vector2(0.206f,  0.648f)],
            80),
        new("atlashauler",     "Atlas Hauler",     "Ships/AtlasHauler",
            [new Vector2(-0.635f, 0.590f), new Vector2(0.623f,  0.581f)],
            100),
        new("nightshadestealth", "Nightshade Stealth", "Ships/NightshadeStealth",
            [new Vector2(-0.316f, 0.777f), new Vector2( 0.000f, 0.710f), new Vector2(0.332f, 0.790f)],
            120),
        new("snowhawk",        "Snowhawk",         "Ships/Snowhawk",
            [new Vector2(-0.268f, 0.684f), new Vector2(-0.074f, 0.619f),
             new Vector2( 0.081f, 0.623f), new Vector2( 0.274f, 0.716f)],
            150),
        new("solarwraith",     "Solar Wraith",     "Ships/SolarWraith",
            [new Vector2(-0.094f, 0.758f), new Vector2(0.087f,  0.758f)],
            180),
        new("ionspecter",      "Ion Specter",      "Ships/IonSpecter",
            [new Vector2(-0.245f, 0.758f), new Vector2(-0.126f, 0.794f),
             new Vector2( 0.119f, 0.787f), new Vector2( 0.235f, 0.765f)],
            220),
        new("emberstrike",     "Ember Strike",     "Ships/EmberStrike",
            [new Vector2(-0.203f, 0.619f), new Vector2(0.200f,  0.613f)],
            260),
        new("coralvoyager",    "Coral Voyager",    "Ships/CoralVoyager",
            [new Vector2(-0.587f, 0.461f), new Vector2(0.577f,  0.448f),
             new Vector2(-0.177f, 0.758f), new Vector2(0.003f,  0.832f), new Vector2(0.168f, 0.761f)],
            320),
        new("glacierrunner",   "Glacier Runner",   "Ships/GlacierRunner",
            [new Vector2(-0.706f, 0.690f), new Vector2(0.677f,  0.681f),
             new Vector2(-0.106f, 0.768f), new Vector2(0.081f,  0.768f)],
            400),
        new("dunerace",        "Dune Racer",       "Ships/DuneRacer",
            [new Vector2(-0.406f, 0.700f), new Vector2(-0.061f, 0.732f),
             new Vector2( 0.081f, 0.739f), new Vector2( 0.410f, 0.710f)],
            480),
        new("cometblade",      "Comet Blade",      "Ships/CometBlade",
            [new Vector2(-0.006f, 0.839f), new Vector2(-0.455f, 0.745f), new Vector2(0.468f, 0.758f)],
            600),
        new("jadesentinel",    "Jade Sentinel",    "Ships/JadeSentinel",
            [new Vector2(-0.206f, 0.803f), new Vector2(0.206f,  0.806f)],
            800),
    };
}
