/*
 * Turns a board's JSON design file into a LoadedBoard. It reads and deserializes the file, then
 * computes a padded world rectangle around the sun and every object, and picks a background. It
 * splits objects into orbiting decorations and functional tiles, deals a seeded shuffle of facts
 * to the positionable tiles in Uid order, and fixes play order from the saved tileOrder or from a
 * greedy nearest-neighbour walk. Textures load through a per-call cache keyed by content path, and
 * asset ids map to paths by a fixed naming scheme. Orbit speeds, directions and bobbing come from
 * an FNV-1a hash, so they repeat on every load without being stored.
 */
using System.IO;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Rendering;

namespace WelneLia.Core.Board;

public static class BoardDesignLoader
{
    /// <summary>
    /// A fixed seed makes the fact shuffle repeat on every load of the same spec, provided
    /// BuildFacts returns the same list each time.
    /// </summary>
    private const int LayoutSeed = 42;

    /// <summary>Loads the first board in the catalog.</summary>
    public static LoadedBoard LoadBoard1(ContentManager content) =>
        LoadBoard(content, BoardCatalog.Boards[0]);

    /// <summary>Loads a board from its spec: parses the board JSON, resolves assets, shuffles facts, etc.</summary>
    public static LoadedBoard LoadBoard(ContentManager content, BoardSpec spec)
    {
        // The cache lives only for this call, so each distinct content path reaches content.Load
        // once per load, however many objects share it.
        var textureCache = new Dictionary<string, Texture2D>();
        Texture2D Tex(string path)
        {
            if (!textureCache.TryGetValue(path, out var t))
            {
                t = content.Load<Texture2D>(path);
                textureCache[path] = t;
            }
            return t;
        }
        (Texture2D texture, Rectangle? sourceRect) ResolveAsset(string assetId)
        {
            // MapAssetIdToContent throws on an unrecognised id, so one bad assetId aborts the
            // whole board load.
            var (path, sourceRect) = MapAssetIdToContent(assetId);
            return (Tex(path), sourceRect);
        }

        string json;
        using (var stream = TitleContainer.OpenStream(Path.Combine(content.RootDirectory, $"Boards/{spec.Id}.json")))
        using (var reader = new StreamReader(stream))
            json = reader.ReadToEnd();

        var jsonOptions = new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase };
        // The camelCase policy maps JSON keys such as bgId, tileOrder and assetId onto the DTO
        // properties. A JSON null deserializes to null and is replaced by an empty file.
        var designFile = JsonSerializer.Deserialize<BoardDesignFile>(json, jsonOptions) ?? new BoardDesignFile();

        var objects = designFile.Objects;

        // Compute system bounds first — needed for the per-board background below.
        var systemBounds = ComputeBackgroundWorldRect(objects);

        // Background: boards that ask for a full-board picture get one sized to the
        // system bounds; all others resolve their bgId to a backdrop texture.
        Texture2D backgroundTexture;
        // Only set for full-board pictures, where it equals systemBounds; a tiled backdrop leaves
        // it null.
        Rectangle? backgroundWorldRect = null;
        if (spec.UseFullBoardBackground)
        {
            // For example, spec.Id "board1" loads "Backgrounds/Boards/Board1Full".
            backgroundTexture = Tex($"Backgrounds/Boards/{CapitalizeId(spec.Id)}Full");
            backgroundWorldRect = systemBounds;
        }
        else
            backgroundTexture = ResolveBackground(designFile.BgId, Tex);

        // Partition objects into decorations vs functional tiles.
        var decorationRoles = new HashSet<string> { "DecorativeMoon", "BeltMember" };
        // Any role not in decorationRoles lands here, including unrecognised ones, which BuildTile
        // later rejects with an exception.
        var decorationObjects = new List<BoardDesignObjectDto>();
        var functionalObjects = new List<BoardDesignObjectDto>();
        foreach (var obj in objects)
        {
            if (decorationRoles.Contains(obj.Role))
                decorationObjects.Add(obj);
            else
                functionalObjects.Add(obj);
        }

        // Collect visible planet world positions so decorative moons can be assigned
        // to their nearest planet.
        var planetPositions = functionalObjects
            .Where(o => o.Role == "Planet")
            .Select(o => new Vector2((float)o.X, (float)o.Y))
            .ToList();

        // Shuffle facts deterministically
        var facts = spec.BuildFacts();
        // In-place Fisher–Yates with the fixed seed, so fact order depends only on the spec's fact
        // list.
        Shuffle(facts, new Random(LayoutSeed));

        // Assign facts to positionable tiles: Planet + MoonTile + BeltAnchor + Stranded, sorted by Uid.
        var positionableTiles = functionalObjects
            .Where(o => o.Role == "Planet" || o.Role == "MoonTile" || o.Role == "BeltAnchor" || o.Role == "Stranded")
            .OrderBy(o => o.Uid, StringComparer.Ordinal)
            .ToList();

        var factByUid = new Dictionary<string, (int a, int b)>();
        // Facts go to tiles by ordinal Uid order, not play order. With 12 positionable tiles and
        // 10 facts, the last two Uids get no entry and later read (0,0); with more facts than
        // tiles, the surplus is unused.
        int assignCount = Math.Min(positionableTiles.Count, facts.Count);
        for (int i = 0; i < assignCount; i++)
            factByUid[positionableTiles[i].Uid] = facts[i];

        // Boards that save a tileOrder chain use it as the playing order; otherwise the
        // order falls back to nearest-neighbor reconstruction below.
        if (designFile.TileOrder is { Count: > 0 } tileOrderUids)
        {
            // ToDictionary throws ArgumentException if two functional objects share a Uid.
            var uidMap = functionalObjects.ToDictionary(o => o.Uid);
            // Uids in tileOrder that match no functional object, such as decorations or deleted
            // tiles, are skipped.
            var orderedObjects = tileOrderUids
                .Where(uidMap.ContainsKey)
                .Select(uid => uidMap[uid])
                .ToList();
            // Functional objects left out of tileOrder are appended in file order, so every tile
            // still gets a play index.
            var orderedSet = new HashSet<string>(designFile.TileOrder);
            foreach (var o in functionalObjects)
                if (!orderedSet.Contains(o.Uid))
                    orderedObjects.Add(o);
            functionalObjects = orderedObjects;
        }
        else
        {
            // Reconstruct playing order via nearest-neighbor: Start → Finish, always picking
            // the closest remaining tile.
            var startTile = functionalObjects.FirstOrDefault(o => o.Role == "Start") ?? functionalObjects[0];
            // Only the first Finish is kept; remaining excludes every Start and Finish role, so
            // extra ones do not appear in the order.
            var finishTile = functionalObjects.FirstOrDefault(o => o.Role == "Finish");
            var remaining = functionalObjects
                .Where(o => o != startTile && o.Role != "Start" && o.Role != "Finish")
                .ToList();

            // The new list starts with the start tile, and each loop pass appends the tile closest
            // to the last one placed.
            functionalObjects = new List<BoardDesignObjectDto>(functionalObjects.Count) { startTile };
            while (remaining.Count > 0)
            {
                var current = functionalObjects[^1];
                int nearest = 0;
                double nearestDist = double.MaxValue;
                for (int i = 0; i < remaining.Count; i++)
                {
                    double dx = remaining[i].X - current.X;
                    double dy = remaining[i].Y - current.Y;
                    // Squared distance is enough for comparing and avoids a square root. Because
                    // the test is strict, ties keep the earlier tile; from (0,0), the tiles (3,4)
                    // and (5,0) both give 25, and the first in remaining wins.
                    double d = dx * dx + dy * dy;
                    if (d < nearestDist) { nearestDist = d; nearest = i; }
                }
                functionalObjects.Add(remaining[nearest]);
                remaining.RemoveAt(nearest);
            }
            // Finish is placed last whatever its distance from the final walked tile.
            if (finishTile != null) functionalObjects.Add(finishTile);
        }

        // Build BoardLayout with a zero origin offset
        var positions = functionalObjects.Select(o => new Vector2((float)o.X, (float)o.Y)).ToList();
        // positions shares the final tile order, so positions[i] is tile i's location;
        // BuildQuestionTile depends on this.
        var layout = new BoardLayout(Vector2.Zero, positions);

        // Build TileDefinitions. Facts come from the shuffled pool above — tiles themselves
        // don't carry their own factor pair in the board JSON.
        var tiles = new List<TileDefinition>(functionalObjects.Count);
        // i is the play-order index, which becomes TileDefinition.Index.
        for (int i = 0; i < functionalObjects.Count; i++)
        {
            var obj     = functionalObjects[i];
            var tile    = BuildTile(obj, i, factByUid, ResolveAsset, positions, planetPositions);
            tiles.Add(tile);
        }

        // Build decorations
        var decorations = new List<SceneDecoration>(decorationObjects.Count);
        foreach (var obj in decorationObjects)
        {
            // Decorations without an asset have nothing to draw and are skipped.
            if (obj.AssetId == null) continue;
            var (tex, rect) = ResolveAsset(obj.AssetId);
            var pos        = new Vector2((float)obj.X, (float)obj.Y);
            bool isMoon    = obj.Role == "DecorativeMoon";
            // Moons circle their nearest planet. Belt members, and moons on a board with no
            // planets, circle the world origin, the sun centre used by ComputeBackgroundWorldRect.
            var orbitCenter = (isMoon && planetPositions.Count > 0)
                ? NearestPosition(pos, planetPositions)
                : Vector2.Zero;
            // Radius and phase come from the authored offset, so the orbit starts at the object's
            // placed position. For example, pos (100,0) around (0,0) gives radius 100 and phase 0.
            var offset     = pos - orbitCenter;
            float orbitRadius = offset.Length();
            float orbitPhase  = MathF.Atan2(offset.Y, offset.X);
            // hashFraction lies in 0–0.999 and is stable for a given Uid across loads.
            float hashFraction = (StableHash(obj.Uid) % 1000) / 1000f;
            // The direction is hashed from the centre, so all decorations around the same centre
            // turn the same way.
            float orbitDir    = OrbitDirection(orbitCenter);
            // Moons turn at 0.3–0.7 and belt members at 0.015–0.045, both signed by
            // OrbitDirection; e.g. hashFraction 0.5 gives a moon speed of ±0.5.
            float orbitSpeed  = isMoon
                ? orbitDir * (0.3f + hashFraction * 0.4f)
                : orbitDir * (0.015f + hashFraction * 0.03f);
            // Only belt members bob, with an amplitude of 1.5–4.0; moons keep 0.
            float bobAmplitude = isMoon ? 0f : 1.5f + hashFraction * 2.5f;
            // The bob phase spreads over 0–2π, so belt members sharing a centre do not bob in
            // step.
            float bobPhase     = hashFraction * MathF.PI * 2f;
            decorations.Add(new SceneDecoration(tex,  rect,  (float)obj.Scale, (float)obj.Rotation,
                                                isMoon, orbitCenter, orbitRadius, orbitPhase, orbitSpeed,
                                                bobAmplitude, bobPhase));
        }

        var board = new BoardDefinition { Title = spec.Title, Subtitle = spec.Subtitle, Tiles = tiles };
        return new LoadedBoard
        {
            Board                = board,
            Layout               = layout,
            Decorations          = decorations,
            Background           = backgroundTexture,
            BackgroundWorldRect  = backgroundWorldRect,
            SystemBounds         = systemBounds,
        };
    }

    /// <summary>
    /// An empty id is returned as is, so the indexing below never runs on an empty string.
    /// </summary>
    private static string CapitalizeId(string id)
        => id.Length == 0 ? id : char.ToUpperInvariant(id[0]) + id[1..];

    /// <summary>
    /// The sun at the origin and each object expand the box. The box is then padded by 7.5% of its
    /// span on each side, with at least 6000 horizontally and 2200 vertically.
    /// </summary>
    private static Rectangle ComputeBackgroundWorldRect(List<BoardDesignObjectDto> objects)
    {
        double minX = double.MaxValue, maxX = double.MinValue;
        double minY = double.MaxValue, maxY = double.MinValue;

        // A local function that updates the four bounds captured from the enclosing method.
        void Expand(double x, double y, double radius)
        {
            minX = Math.Min(minX, x - radius);
            maxX = Math.Max(maxX, x + radius);
            minY = Math.Min(minY, y - radius);
            maxY = Math.Max(maxY, y + radius);
        }

        // Always include sun center so the sun is visible even for single-tile boards.
        Expand(0, 0, BoardLayout.SunRadius);

        foreach (var obj in objects)
        {
            // Each object counts as a square whose half-width is 30 times its Scale; Scale 2
            // reaches 60 units from its centre.
            double radius = 30 * obj.Scale;
            Expand(obj.X, obj.Y, radius);
        }

        // Ensure the background always extends well beyond the planet bounding box.
        const double minMarginX = 6000, minMarginY = 2200;
        double spanX = maxX - minX;
        double spanY = maxY - minY;
        // For a 20000-wide span, 7.5% is 1500, so the 6000 floor applies. For a 100000-wide span,
        // the margin is 7500.
        double marginX = Math.Max(spanX * 0.075, minMarginX);
        double marginY = Math.Max(spanY * 0.075, minMarginY);
        minX -= marginX; maxX += marginX;
        minY -= marginY; maxY += marginY;

        // The int casts truncate toward zero, so fractional bounds lose their fraction.
        return new Rectangle(
            (int)minX, (int)minY,
            (int)(maxX - minX), (int)(maxY - minY));
    }

    // ── Helpers ──────────────────────────────────────────────────────────────

    /// <summary>Builds a <see cref="TileDefinition"/> from a board-file object DTO.</summary>
    private static TileDefinition BuildTile(BoardDesignObjectDto obj, int index,
        Dictionary<string, (int a, int b)> factByUid,
        Func<string, (Texture2D, Rectangle?)> resolveAsset,
        List<Vector2> positions,
        List<Vector2> planetPositions)
    {
        // Start, Finish, JumpAhead, SpaceWarp and HyperDrive share StaticTile, which differs only
        // in label and jump distance. SpaceFreeze is a marker with no sprite. Any other role
        // throws.
        return obj.Role switch
        {
            "Start"         => StaticTile(TileType.Start,  "START",  0, obj, index, factByUid, resolveAsset),
            "Finish"        => StaticTile(TileType.Finish, "FINISH", 0, obj, index, factByUid, resolveAsset),
            "Planet"        => BuildQuestionTile(obj, index, factByUid, resolveAsset, positions, planetPositions, isBeltAnchor: false, isMoonTile: false),
            "MoonTile"      => BuildQuestionTile(obj, index, factByUid, resolveAsset, positions, planetPositions, isBeltAnchor: false, isMoonTile: true),
            "BeltAnchor"    => BuildQuestionTile(obj, index, factByUid, resolveAsset, positions, planetPositions, isBeltAnchor: true,  isMoonTile: false),
            "Stranded"      => BuildStrandedTile(obj, index, factByUid),
            "JumpAhead"     => StaticTile(TileType.JumpAhead,  "JUMP 3",     3, obj, index, factByUid, resolveAsset),
            "SpaceWarp"     => StaticTile(TileType.SpaceWarp,  "Space Warp", 4, obj, index, factByUid, resolveAsset),
            "HyperDrive"    => StaticTile(TileType.HyperDrive, "Hyper Drive",0, obj, index, factByUid, resolveAsset),
            "SpaceFreeze"   => BuildMarkerTile(TileType.SpaceFreeze, "Space Freeze", index),
            _               => throw new InvalidOperationException($"Unknown functional tile role: {obj.Role}"),
        };
    }

    /// <summary>
    /// Builds a Question tile whose label and factors come from the dealt fact. Moon tiles also get
    /// an orbit around the nearest planet.
    /// </summary>
    private static TileDefinition BuildQuestionTile(BoardDesignObjectDto obj, int index,
        Dictionary<string, (int a, int b)> factByUid,
        Func<string, (Texture2D, Rectangle?)> resolveAsset,
        List<Vector2> positions, List<Vector2> planetPositions,
        bool isBeltAnchor, bool isMoonTile)
    {
        // A tile with no dealt fact gets default (0,0), giving the label "0x0".
        factByUid.TryGetValue(obj.Uid, out var fact);
        Texture2D? spriteTex   = null;
        Rectangle? spriteRect  = null;
        if (obj.AssetId != null)
        {
            var (tex, rect) = resolveAsset(obj.AssetId);
            spriteTex  = tex;
            spriteRect = rect;
        }
        Vector2?  orbitCenter = null;
        float     orbitRadius = 0f, orbitPhase = 0f, orbitSpeed = 0f;
        // A moon tile on a board without planets stays fixed, with a null MoonOrbitCenter.
        if (isMoonTile && planetPositions.Count > 0)
        {
            // index is the play-order index, valid here because positions was built from the same
            // ordered list.
            var pos    = positions[index];
            var center = NearestPosition(pos, planetPositions);
            var off    = pos - center;
            orbitCenter = center;
            orbitRadius = off.Length();
            orbitPhase  = MathF.Atan2(off.Y, off.X);
            float hashFraction = (StableHash(obj.Uid) % 1000) / 1000f;
            // The same 0.3–0.7 speed range and centre-based direction as decorative moons, so a
            // moon tile moves like the moons beside it.
            orbitSpeed  = OrbitDirection(center) * (0.3f + hashFraction * 0.4f);
        }
        return new TileDefinition
        {
            Index            = index,
            Type             = TileType.Question,
            Label            = $"{fact.a}x{fact.b}",
            TileName         = obj.Name ?? "",
            FactorA          = fact.a,
            FactorB          = fact.b,
            SpriteTexture    = spriteTex,
            SpriteSourceRect = spriteRect,
            SpriteScale      = (float)obj.Scale,
            IsBeltAnchor     = isBeltAnchor,
            MoonOrbitCenter  = orbitCenter,
            MoonOrbitRadius  = orbitRadius,
            MoonOrbitPhase   = orbitPhase,
            MoonOrbitSpeed   = orbitSpeed,
        };
    }

    /// <summary>
    /// Stranded tiles keep their dealt factors but get an empty label and no sprite.
    /// </summary>
    private static TileDefinition BuildStrandedTile(BoardDesignObjectDto obj, int index,
        Dictionary<string, (int a, int b)> factByUid)
    {
        factByUid.TryGetValue(obj.Uid, out var strandedFact);
        return new TileDefinition
        {
            Index      = index,
            Type       = TileType.Stranded,
            Label      = "",
            FactorA    = strandedFact.a,
            FactorB    = strandedFact.b,
            SpriteTexture = null,
        };
    }

    /// <summary>
    /// Scale is taken from the file only when there is a sprite; without an asset the scale stays
    /// 1.
    /// </summary>
    private static TileDefinition StaticTile(TileType type, string label, int jumpDistance,
        BoardDesignObjectDto obj, int index,
        Dictionary<string, (int a, int b)> factByUid,
        Func<string, (Texture2D, Rectangle?)> resolveAsset)
    {
        Texture2D? spriteTex           = null;
        Rectangle? spriteRect          = null;
        float      spriteScale         = 1f;
        if (obj.AssetId != null)
        {
            var (tex, rect) = resolveAsset(obj.AssetId);
            spriteTex   = tex;
            spriteRect  = rect;
            spriteScale = (float)obj.Scale;
        }
        // Start, Finish and the jump roles are never dealt facts, so they normally read (0,0).
        factByUid.TryGetValue(obj.Uid, out var fact);
        return new TileDefinition
        {
            Index        = index,
            Type         = type,
            Label        = label,
            FactorA      = fact.a,
            FactorB      = fact.b,
            JumpDistance = jumpDistance,
            SpriteTexture = spriteTex,
            SpriteSourceRect = spriteRect,
            SpriteScale  = spriteScale,
        };
    }

    /// <summary>
    /// SpaceFreeze markers carry only index, type and label; their factors and jump distance stay
    /// 0.
    /// </summary>
    private static TileDefinition BuildMarkerTile(TileType type, string label, int index) =>
        new()
        {
            Index = index,
            Type = type,
            Label = label,
            SpriteTexture = null,
        };

    /// <summary>
    /// Resolves an <c>assetId</c> to a content path and source rect. Formats:
    /// <list type="bullet">
    ///   <item><c>solid_&lt;variant&gt;</c> → <c>Planets/Solid/&lt;variant&gt;_01-256x256</c>.</item>
    ///   <item><c>moon_&lt;n&gt;</c> → <c>Planets/Moon_&lt;n&gt;</c>.</item>
    ///   <item><c>asteroidshape_&lt;n&gt;</c> (n = 0–2) → <c>Planets/AsteroidShape_&lt;n&gt;</c>.</item>
    ///   <item>Named one-offs (<c>startEarth</c>, <c>blackHole</c>, suns, giants, …) → their flat asset.</item>
    /// </list>
    /// </summary>
    internal static (string path, Rectangle? sourceRect) MapAssetIdToContent(string assetId)
    {
        // Prefixes are checked in order with ordinal comparison, so matching is case-sensitive.
        if (assetId.StartsWith("solid_", StringComparison.Ordinal))
        {
            var variant = assetId["solid_".Length..];
            return ($"Planets/Solid/{variant}_01-256x256", null);
        }
        if (assetId.StartsWith("moon_", StringComparison.Ordinal))
        {
            // int.Parse throws on a non-numeric suffix and drops leading zeros, so "moon_03" maps
            // to "Planets/Moon_3".
            int n = int.Parse(assetId["moon_".Length..]);
            return ($"Planets/Moon_{n}", null);
        }
        if (assetId.StartsWith("asteroidshape_", StringComparison.Ordinal))
        {
            int n = int.Parse(assetId["asteroidshape_".Length..]);
            // Only shapes 0, 1 and 2 are accepted; other numbers throw.
            if (n is < 0 or > 2)
                throw new InvalidOperationException($"Unknown asteroidshape index: {n}");
            return ($"Planets/AsteroidShape_{n}", null);
        }

        // Remaining ids must match one of these names exactly; anything else throws.
        return assetId switch
        {
            "startEarth"      => ("Planets/EarthLikePlanet",          null),
            "blackHole"       => ("Planets/Black_hole",               null),
            "foozleAsteroid"  => ("Planets/Asteroid01",               null),
            "sunBlue"         => ("Planets/Sun_Blue_01-256x256",      null),
            "sunYellow"       => ("Planets/Sun_Yellow_01-256x256",    null),
            "giantBlue"       => ("Planets/BlueGiant_01-256x256",     null),
            "giantGreen"      => ("Planets/GreenGiant_01-256x256",    null),
            "giantOrange"     => ("Planets/OrgangeGiant_01-256x256",  null),
            "giantRed"        => ("Planets/RedGiant_01-256x256",      null),
            "giantYellow"     => ("Planets/YellowGiant_01-256x256",   null),
            _ => throw new InvalidOperationException($"Unknown assetId: {assetId}")
        };
    }

    /// <summary>
    /// Maps a board's <c>bgId</c> (e.g. <c>starfield_3</c>, <c>blueneb_3</c>) to its asset
    /// path. The format is <c>&lt;family&gt;_&lt;n&gt;</c>; a missing or unknown bgId falls
    /// back to <c>starfield_1</c>.
    /// </summary>
    private static Texture2D ResolveBackground(string? bgId, Func<string, Texture2D> load)
    {
        var path = BackgroundPath(bgId);
        return load(path);
    }

    private static string BackgroundPath(string? bgId)
    {
        if (!string.IsNullOrEmpty(bgId))
        {
            // LastIndexOf lets a family name contain underscores. split > 0 requires a non-empty
            // family before the last underscore.
            int split = bgId.LastIndexOf('_');
            // The number must parse and be at least 1. "blueneb_3" pads to "03", giving
            // Blue_Nebula_03, while 12 stays "12".
            if (split > 0 && int.TryParse(bgId[(split + 1)..], out int n) && n >= 1)
            {
                string family = bgId[..split];
                string padded = n.ToString("00");
                string? path = family switch
                {
                    "starfield"  => $"Backgrounds/Starfields/Starfield_{padded}-1024x1024",
                    "blueneb"    => $"Backgrounds/BlueNebula/Blue_Nebula_{padded}-1024x1024",
                    "greenneb"   => $"Backgrounds/GreenNebula/Green_Nebula_{padded}-1024x1024",
                    "purpleneb"  => $"Backgrounds/PurpleNebula/Purple_Nebula_{padded}-1024x1024",
                    _ => null
                };
                if (path != null) return path;
            }
        }
        // Reached for a null or empty id, a malformed suffix, or an unknown family.
        return "Backgrounds/Starfields/Starfield_01-1024x1024";
    }

    /// <summary>Picks the swing direction for a moon orbit from a stable hash of its center.</summary>
    private static float OrbitDirection(Vector2 center)
        => (StableHash($"{center.X:F1},{center.Y:F1}") & 1) != 0 ? -1f : 1f;

    /// <summary>
    /// candidates must be non-empty because candidates[0] is read first; both callers check Count
    /// &gt; 0. On a tie, the earlier candidate wins.
    /// </summary>
    private static Vector2 NearestPosition(Vector2 point, List<Vector2> candidates)
    {
        var best = candidates[0];
        var bestDist = Vector2.DistanceSquared(point, best);
        for (int i = 1; i < candidates.Count; i++)
        {
            var d = Vector2.DistanceSquared(point, candidates[i]);
            if (d < bestDist) { bestDist = d; best = candidates[i]; }
        }
        return best;
    }

    /// <summary>FNV-1a hash that returns a non-negative int — used to pseudo-randomise
    /// per-decoration orbit parameters without storing them in the design file.</summary>
    private static int StableHash(string s)
    {
        unchecked
        {
            // These are the 32-bit FNV offset basis and prime. Each UTF-16 char is XORed in whole,
            // not byte by byte.
            uint h = 2166136261u;
            foreach (char c in s)
            {
                h ^= c;
                h *= 16777619u;
            }
            // Clearing the top bit keeps the result non-negative, so callers' % 1000 yields 0–999.
            return (int)(h & 0x7fffffff);
        }
    }

    private static void Shuffle<T>(IList<T> list, Random random)
    {
        for (int i = list.Count - 1; i > 0; i--)
        {
            // j is drawn from 0 to i inclusive, so an element may stay in place.
            int j = random.Next(i + 1);
            (list[i], list[j]) = (list[j], list[i]);
        }
    }

    /// <summary>Mirrors the editor's board JSON shape.</summary>
    private sealed class BoardDesignFile
    {
        public string? BgId { get; set; }
        /// <summary>
        /// When present and non-empty, this list sets the play order; otherwise order is rebuilt
        /// from positions.
        /// </summary>
        public List<string>? TileOrder { get; set; }
        public List<BoardDesignObjectDto> Objects { get; set; } = new();
    }

    private sealed class BoardDesignObjectDto
    {
        public string Uid { get; set; } = "";
        /// <summary>
        /// Kind is deserialized but never read by the loader.
        /// </summary>
        public string Kind { get; set; } = "";
        public string? AssetId { get; set; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Rotation { get; set; }
        /// <summary>
        /// A missing scale in the JSON keeps 1.0 rather than 0.
        /// </summary>
        public double Scale { get; set; } = 1.0;
        /// <summary>
        /// Role decides whether an object is a decoration or a tile, and which tile builder runs.
        /// </summary>
        public string Role { get; set; } = "";
        public string? Name { get; set; }
    }
}
