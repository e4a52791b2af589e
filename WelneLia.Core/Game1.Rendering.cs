using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using WelneLia.Core.Board;
using WelneLia.Core.Gameplay;
using WelneLia.Core.Rendering;

namespace WelneLia.Core;

public partial class Game1
{
    // Draws the static track base into a render target the size of the back buffer, using the
    // *world* transform (zoom/pan) so it lines up with the rest of the world-space drawing.
    private void PreRenderTrackRoad(Matrix worldTransform)
    {
        // A single point has no segments, so there is nothing to pre-render.
        if (_trackPolyline.Count < 2)
        {
            return;
        }
        var pp = GraphicsDevice.PresentationParameters;
        // Recreate the target only when the back buffer size changes, and dispose the old one
        // first to release its GPU memory.
        if (_trackRT is null || _trackRT.Width != pp.BackBufferWidth || _trackRT.Height != pp.BackBufferHeight)
        {
            _trackRT?.Dispose();
            _trackRT = new RenderTarget2D(GraphicsDevice, pp.BackBufferWidth, pp.BackBufferHeight);
        }

        GraphicsDevice.SetRenderTarget(_trackRT);
        // Clear to transparent, because the target is later blended over the scene at low opacity.
        GraphicsDevice.Clear(Color.Transparent);

        var dotOrigin = new Vector2(32, 32);

        // Deferred order makes every glow dot come out below every base disc, which gives the
        // layered road edge.
        _spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, worldTransform);

        var glowColor = new Color(40, 100, 255);
        const float glowScale = 1.1875f;
        for (int i = 0; i < _trackPolyline.Count; i++)
        {
            _spriteBatch.Draw(_circle, _trackPolyline[i],
                null, glowColor, 0f, dotOrigin, glowScale,
                SpriteEffects.None, 0f);
        }

        var baseColor = new Color(20, 36, 90);
        const float baseScale = 1.0f;
        for (int i = 0; i < _trackPolyline.Count; i++)
        {
            _spriteBatch.Draw(_disc, _trackPolyline[i],
                null, baseColor, 0f, dotOrigin, baseScale,
                SpriteEffects.None, 0f);
        }

        _spriteBatch.End();
        // Restore the back buffer so drawing that follows does not land in the cached target.
        GraphicsDevice.SetRenderTarget(null);
    }

    // World-space track drawing — caller must set up the spriteBatch transform to the world matrix.
    // Uses a cached RenderTarget from PreRenderTrackRoad() to blit the static base instead of
    // re-drawing it every frame.
    private void DrawTrack(Matrix worldTransform)
    {
        if (_trackPolyline.Count < 2)
        {
            return;
        }

        // The last cumulative arc length is the full track length; a length of zero would make the
        // streak phase divide by zero.
        float totalLength = _trackArcLength[^1];
        if (totalLength <= 0f)
        {
            return;
        }

        var dotOrigin = new Vector2(32, 32);
        float streakT = _elapsedSeconds;

        // The cached target is already in screen pixels, so it is drawn at identity; drawing it
        // with the world transform would apply zoom and pan twice.
        if (_trackRT is not null)
        {
            // Close current world-transform batch, draw cached RT at identity, restart with world transform
            _spriteBatch.End();
            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
                null, null, null, null, default);
            _spriteBatch.Draw(_trackRT, Vector2.Zero, Color.White * 0.2f);
            _spriteBatch.End();
            _spriteBatch.Begin(SpriteSortMode.Deferred, null, null, null, null, null, worldTransform);
        }

        var streakColor = new Color(80, 200, 255);
        const float streakScale = 0.125f;
        for (int i = 0; i < _trackPolyline.Count; i++)
        {
            var pos = _trackPolyline[i];
            var s = _trackArcLength[i];
            // The last sample has no next point, so it reuses the direction from its previous
            // neighbour.
            var seg = i < _trackPolyline.Count - 1
                ? _trackPolyline[i + 1] - pos
                : pos - _trackPolyline[i - 1];
            float segLen = seg.Length();
            // Near-duplicate samples give no usable direction; normalising them would produce NaN.
            if (segLen < 0.01f)
            {
                continue;
            }

            // Unit perpendicular scaled to 30px, so streak dots sit on both sides of the road.
            var normal = new Vector2(-seg.Y / segLen, seg.X / segLen) * 30f;

            // The phase runs from 0 to 1 along the track and drifts a quarter cycle per second; C#
            // % keeps the sign, so negatives are wrapped below.
            float localT = ((s / totalLength) - streakT * 0.25f) % 1f;
            if (localT < 0f)
            {
                localT += 1f;
            }
            float wavePhase = 0.5f + 0.5f * MathF.Sin(localT * MathF.Tau);
            var waveColor = streakColor * (0.55f + 0.45f * wavePhase);

            _spriteBatch.Draw(_disc, pos + normal, null, waveColor, 0f, dotOrigin, streakScale, SpriteEffects.None, 0f);
            _spriteBatch.Draw(_disc, pos - normal, null, waveColor, 0f, dotOrigin, streakScale, SpriteEffects.None, 0f);
        }

        // One arrow pair every 200px, moving at 100px/s, so the pattern repeats every 2 seconds.
        float travelPeriod = 200f;
        float travelSpeed = 100f;
        float travelOffset = (streakT * travelSpeed) % travelPeriod;
        var arrowOrigin = new Vector2(0.0f, 1.5f);
        var arrowColor = new Color(120, 210, 255);

        // ">" triangle rendered as two 14x3 rectangle strokes at ±45°
        for (float loopS = travelOffset; loopS < totalLength; loopS += travelPeriod)
        {
            for (int j = 0; j < 2; j++)
            {
                // The second chevron trails 22px behind and is dimmer, which gives a motion echo.
                float chevronS = loopS - j * 22f;
                if (chevronS < 0f || chevronS > totalLength)
                {
                    continue;
                }
                var pos = TrackPositionAtLength(chevronS);
                var tangent = TrackTangentAtLength(chevronS);
                float angle = MathF.Atan2(tangent.Y, tangent.X);
 
                var drawColor = arrowColor * (j == 0 ? 0.9f : 0.5f);
                // Turning by pi plus or minus pi/4 points both strokes backward from the tip,
                // forming a ">" along the tangent.
                _spriteBatch.Draw(_pixel, pos, null, drawColor,
                    angle + MathF.PI + MathF.PI / 4f, arrowOrigin, new Vector2(14f, 3f),
                    SpriteEffects.None, 0f);
                _spriteBatch.Draw(_pixel, pos, null, drawColor,
                    angle + MathF.PI - MathF.PI / 4f, arrowOrigin, new Vector2(14f, 3f),
                    SpriteEffects.None, 0f);
            }
        }
    }

    // Sample the tile centres into a Catmull-Rom polyline. Endpoint-reflected control points
    // (q_{-1} = q0 + (q0-q1)) and clamped control-point distances keep the spline anchored near
    // its tiles; samples that still stray too far fall back to the straight line between tiles.
    private void RebuildTrackPolyline()
    {
        // The whole polyline and its lookup arrays are rebuilt together, since SplinePoint and the
        // arc-length lookups index into all three.
        _trackPolyline.Clear();
        int n = _board.Tiles.Count;

        if (n < 2)
        {
            _trackArcLength = Array.Empty<float>();
            _trackSegStart = Array.Empty<int>();
            return;
        }

        for (int i = 0; i < n - 1; i++)
        {
            var p1 = _layout.TileCenter(i);
            var p2 = _layout.TileCenter(i + 1);
            float segLength = (p2 - p1).Length();

            // Mirroring the neighbour across the endpoint supplies the missing control point at
            // each end of the track.
            var p0 = i > 0 ? _layout.TileCenter(i - 1) : 2f * p1 - p2;
            var p3 = i < n - 2 ? _layout.TileCenter(i + 2) : 2f * p2 - p1;

            // Clamp control points so they don't stray too far from their anchor (p1 / p2)
            float maxCtrlDist = segLength;
            var q0 = ClampControlPoint(p0, p1, maxCtrlDist);
            var q3 = ClampControlPoint(p3, p2, maxCtrlDist);

            // About one sample every 2px, at least 4 per segment
            int samplesPerSegment = Math.Max(4, (int)MathF.Ceiling(segLength / 2f));
            for (int s = 0; s < samplesPerSegment; s++)
            {
                // t stays below 1, so each segment leaves out its end tile; the next segment's
                // first sample supplies it, and the final tile is added after the loop.
                float t = (float)s / samplesPerSegment;
                var spline = BoardLayout.CatmullRom(q0, p1, p2, q3, t);
                var lerp = Vector2.Lerp(p1, p2, t);
                // Use the straight line where the spline drifts more than a segment length away from it
                bool gated = (spline - lerp).LengthSquared() > segLength * segLength;
                if (!gated)
                {
                    _trackPolyline.Add(spline);
                }
                else
                {
                    _trackPolyline.Add(lerp);
                }
            }
        }

        // Append final tile position
        _trackPolyline.Add(_layout.TileCenter(n - 1));

        // Soften every turn sharper than 90°.
        var smoothed = LimitTurnsTo90(_trackPolyline, 30);
        _trackPolyline.Clear();
        _trackPolyline.AddRange(smoothed);

        // _trackSegStart[i] = index of the polyline sample closest to tile i's centre
        _trackSegStart = new int[n];
        // Smoothing moves samples, so the nearest sample to each tile is searched after smoothing.
        // This brute-force search costs tiles times samples.
        for (int i = 0; i < n; i++)
        {
            var wp = _layout.TileCenter(i);
            float closestSq = float.MaxValue;
            int closestIdx = 0;
            for (int s = 0; s < _trackPolyline.Count; s++)
            {
                float distSq = (_trackPolyline[s] - wp).LengthSquared();
                if (distSq < closestSq)
                {
                    closestSq = distSq;
                    closestIdx = s;
                }
            }
            _trackSegStart[i] = closestIdx;
        }

        // Recompute cumulative arc lengths from the adjusted polyline coordinates
        _trackArcLength = new float[_trackPolyline.Count];
        for (int s = 1; s < _trackPolyline.Count; s++)
        {
            _trackArcLength[s] = _trackArcLength[s - 1] + (_trackPolyline[s] - _trackPolyline[s - 1]).Length();
        }
    }

    // Pull every sample where the track turns by more than 90° towards the midpoint of its
    // neighbours (taken 30px of arc length away), repeating until nothing changes or maxPasses is reached.
    private static List<Vector2> LimitTurnsTo90(List<Vector2> input, int maxPasses = 20)
    {
        var result = new List<Vector2>(input);
        for (int pass = 0; pass < maxPasses; pass++)
        {
            bool changed = false;
            // Accumulate arc-length prefix first (so the neighbour radius check is cheap per pass)
            float[] prefix = new float[result.Count];
            for (int s = 1; s < result.Count; s++)
            {
                prefix[s] = prefix[s - 1] + (result[s] - result[s - 1]).Length();
            }
            for (int s = 1; s < result.Count - 1; s++)
            {
                const float maxNeighbourRadius = 30f;
                // Walk to the neighbours by arc length, not by index, since sample spacing varies.
                int before = s;
                while (before > 0 && prefix[s] - prefix[before] < maxNeighbourRadius) before--;
                int after = s;
                while (after < result.Count - 1 &&
                    prefix[after] - prefix[s] < maxNeighbourRadius)
                {
                    after++;
                }

                // Endpoints within 30px of either end have no neighbour at that distance and are
                // left alone.
                if (before == s || after == s)
                {
                    continue;
                }

                var dirIn = Vector2.Normalize(result[s] - result[before]);
                var dirOut = Vector2.Normalize(result[after] - result[s]);
                // The angle between the incoming and outgoing directions is the turn; the clamp
                // guards Acos against rounding past plus or minus 1.
                if (MathF.Acos(Math.Clamp(Vector2.Dot(dirIn, dirOut), -1f, 1f)) <= MathF.PI / 2f)
                {
                    continue;
                }
                // Each pass moves the sample 80% of the way to the midpoint, and changes within a
                // pass affect later samples in the same pass.
                result[s] = Vector2.Lerp(result[s], (result[before] + result[after]) * 0.5f, 0.8f);
                changed = true;
            }

            if (!changed)
            {
                break;
            }
        }

        return result;
    }

    // Pull a control point that strays more than 1.5× maxDist from its anchor (p1/p2) back toward it.
    // Keeps the spline from going into high-curvature bulges that exceed the tile spacing.
    private static Vector2 ClampControlPoint(Vector2 ctrl, Vector2 anchor, float maxDist)
    {
        var delta = ctrl - anchor;
        float dist = delta.Length();
        // The tiny-distance check leaves coincident points unchanged.
        if (dist <= maxDist * 1.5f || dist <= 0.001f)
        {
            return ctrl;
        }
        // Scales the offset to exactly 1.5 times maxDist, e.g. maxDist 40 and distance 100 give a
        // point 60 from the anchor.
        return anchor + delta * (maxDist * 1.5f / dist);
    }

    // Interpolate a position on the smoothed track between two adjacent tiles.
    // tileIdx: the "from" tile of the segment (0 .. n-2), t: 0..1 within that segment.
    private Vector2 SplinePoint(int tileIdx, float t)
    {
        if (_trackSegStart.Length == 0 || _trackPolyline.Count < 2)
        {
            // Without a built track this falls back to the tile centre, clamped to a valid tile.
            return _layout.TileCenter(Math.Clamp(tileIdx, 0, _board.Tiles.Count - 1));
        }
        int n = _board.Tiles.Count;
        tileIdx = Math.Clamp(tileIdx, 0, n - 2);
        t = Math.Clamp(t, 0f, 1f);

        int segStart = _trackSegStart[tileIdx];
        // segEnd is the first sample belonging to the NEXT segment — it's also the last sample
        // we should interpolate toward within the current segment
        int segEnd = (tileIdx + 1 < _trackSegStart.Length ? _trackSegStart[tileIdx + 1] : _trackPolyline.Count - 1);
        // Tile-nearest indices may not increase when smoothing bends the path, so a zero or
        // negative span returns one sample.
        int segLen = segEnd - segStart;

        if (segLen <= 0)
        {
            return _trackPolyline[Math.Min(segStart, _trackPolyline.Count - 1)];
        }

        // Fractional position within the segment's sample range
        float exact = t * segLen;
        int localIdx = Math.Min((int)exact, segLen - 1);
        float frac = exact - localIdx;

        // Keeps a inside the segment when t is 1.
        int a = Math.Min(segStart + localIdx, segStart + segLen - 1);
        int b = Math.Min(a + 1, segEnd);
        return Vector2.Lerp(_trackPolyline[a], _trackPolyline[b], frac);
    }

    // First index in _trackArcLength whose arc length reaches s (s is clamped to the track).
    private int TrackArcLengthIndex(float s)
    {
        if (_trackArcLength.Length == 0)
        {
            return 0;
        }
        // Binary search over the non-decreasing cumulative lengths for the first entry that
        // reaches s.
        s = Math.Clamp(s, 0f, _trackArcLength[^1]);
        int lo = 0, hi = _trackArcLength.Length - 1;
        while (lo < hi)
        {
            int mid = (lo + hi) / 2;
            if (_trackArcLength[mid] < s)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid;
            }
        }
        return lo;
    }

    private Vector2 TrackPositionAtLength(float s)
    {
        if (_trackPolyline.Count == 0)
        {
            return Vector2.Zero;
        }
        return _trackPolyline[TrackArcLengthIndex(s)];
    }

    private Vector2 TrackTangentAtLength(float s)
    {
        if (_trackPolyline.Count < 2)
        {
            return Vector2.UnitX;
        }
        int idx = TrackArcLengthIndex(s);
        // A central difference over idx-1 and idx+1 gives a steadier direction than one segment
        // would.
        int a = Math.Max(0, idx - 1);
        int b = Math.Min(_trackPolyline.Count - 1, idx + 1);
        var delta = _trackPolyline[b] - _trackPolyline[a];
        if (delta.LengthSquared() <= 0.001f)
        {
            return Vector2.UnitX;
        }
        return Vector2.Normalize(delta);
    }

    // Name banner of the active AI player painted at the top of the popup panel. Screen space.
    private void DrawPopupPlayerBanner(Rectangle panel)
    {
        var player = _turns.ActivePlayer;
        if (!player.IsAi)
        {
            return;
        }
        var banner = new Rectangle(panel.X + 4, panel.Y + 4, panel.Width - 8, 28);
        FillRect(banner, player.Color * 0.55f);
        // ToUpper is culture-sensitive, so the banner text follows the current culture.
        string text = player.Name.ToUpper() + "'S TURN";
        var size = _font.MeasureString(text) * 0.75f;
        var pos = new Vector2(banner.X + 10, banner.Center.Y - size.Y / 2f);
        FillCircle(new Vector2(banner.X + 6, banner.Center.Y), 5f, player.Color);
        // A 1px offset dark copy gives the shadow.
        _spriteBatch.DrawString(_font, text, pos + new Vector2(1, 1), new Color(0, 0, 0, 150),
            0f, Vector2.Zero, 0.75f, SpriteEffects.None, 0f);
        _spriteBatch.DrawString(_font, text, pos, Color.White, 0f, Vector2.Zero, 0.75f, SpriteEffects.None, 0f);
    }

    // Emotion pose for the AI character drawn beside the popup, based on the turn's flow.
    private string AiExpressionKey()
    {
        return _turns.State switch
        {
            TurnState.ShowingQuestion => "think",
            TurnState.ShowingFeedback => _turns.LastFeedbackWasPositive ? "happy" : "sad",
            _ => "wave",
        };
    }

    // Active AI's expression portrait drawn beside the popup panel. Screen space. Falls back to
    // the initial on a coloured circle if no art is registered.
    private void DrawAiCharacterBesidePopup(Rectangle panel)
    {
        var player = _turns.ActivePlayer;
        if (!player.IsAi)
        {
            return;
        }
        float cx = panel.X + 40;
        float cy = panel.Center.Y;

        // Art is looked up by name plus pose, such as "_think"; a missing key leaves portrait
        // null, which selects the fallback.
        string key = player.Name + "_" + AiExpressionKey();
        _aiAvatarTextures.TryGetValue(key, out var portrait);
        if (portrait is not null)
        {
            // Scaled to 350px tall, keeping the aspect ratio.
            float scale = 350f / portrait.Height;
            float width = portrait.Width * scale;
            var origin = new Vector2(portrait.Width / 2f, portrait.Height / 2f);
            // The origin is the texture centre, so the art is centred on a point one half-width to
            // the left of cx.
            var dest = new Vector2(cx - width / 2f, cy);
            _spriteBatch.Draw(portrait, dest, null, Color.White, 0f, origin, scale, SpriteEffects.None, 0f);
            return;
        }

        float radius = 127.5f;
        var circleCentre = new Vector2(cx - radius, cy);
        FillCircle(circleCentre, radius, player.Color * 0.75f);
        string initial = player.Name.Length > 0 ? player.Name.Substring(0, 1) : "?";
        var initialSize = _displayFont.MeasureString(initial);
        _spriteBatch.DrawString(_displayFont, initial,
            new Vector2(circleCentre.X - initialSize.X / 2f, circleCentre.Y - initialSize.Y / 2f),
            Color.White);
    }

    private void DrawBoard()
    {
        for (int i = 0; i < _board.Tiles.Count; i++)
        {
            var tile = _board.Tiles[i];
            var pos = _layout.TileCenter(i);
            // SpaceFreeze and Stranded tiles are not drawn here.
            bool suppressSquareCard = tile.Type is TileType.SpaceFreeze or TileType.Stranded;
            if (!suppressSquareCard)
            {
                if (tile.SpriteTexture is { } tileSprite)
                {
                    float boxSize = DesignerBoxSize(tile.Type) * tile.SpriteScale;
                    if (tile.Type == TileType.Finish)
                    {
                        DrawPortal(pos, tile, boxSize);
                    }
                    else
                    {
                        Vector2 center = pos;
                        if (tile.MoonOrbitCenter is { } moonCenter)
                        {
                            // Moon tiles are drawn orbiting their centre, so the sprite moves away
                            // from its layout position while the track stays fixed.
                            center = moonCenter + tile.MoonOrbitRadius *
                                     new Vector2(MathF.Cos(tile.MoonOrbitPhase + tile.MoonOrbitSpeed * _elapsedSeconds),
                                                 MathF.Sin(tile.MoonOrbitPhase + tile.MoonOrbitSpeed * _elapsedSeconds));
                        }
                        DrawDesignSprite(tileSprite, tile.SpriteSourceRect, center, boxSize, 0f);
                    }
                }

                // Tile-name label stays for the standard (non-moon-orbit) question tiles.
                if (tile.Type == TileType.Question && !tile.IsBeltAnchor && tile.MoonOrbitCenter is null 
                    && !string.IsNullOrEmpty(tile.TileName))
                {
                    // Counter-scale the caption by the camera zoom so it stays readable.
                    float zoom = _viewMode == ViewMode.Cinematic ? CinematicZoom : _overviewZoom;
                    // The clamp stops captions from growing without limit when zoomed far out or
                    // shrinking to nothing when zoomed in.
                    float inverse = Math.Clamp(1f / zoom, 0.5f, 3f);
                    float labelScale = 0.9f * inverse;
                    string display = tile.TileName.ToUpper();
                    var textSize = _font.MeasureString(display) * labelScale;

                    float pillOffset = 42f * inverse;
                    var textPos = pos + new Vector2(-textSize.X / 2f, pillOffset);
                    float pillPad = 10f * inverse;
                    float pillV = 4f * inverse;
                    var pill = new Rectangle(
                        (int)(textPos.X - pillPad),
                        (int)(textPos.Y - pillV),
                        (int)(textSize.X + pillPad * 2f),
                        (int)(textSize.Y + pillV * 2f));
                    FillRect(pill, new Color(10, 30, 60, 180));
                    var borderColor = new Color(60, 180, 255, 160);
                    // The border is at least 1px, so it never disappears at high zoom.
                    float bt = Math.Max(1f, inverse);
                    FillRect(new Rectangle(pill.X, pill.Y, pill.Width, (int)bt), borderColor);
                    FillRect(new Rectangle(pill.X, pill.Bottom - (int)bt, pill.Width, (int)bt), borderColor);
                    FillRect(new Rectangle(pill.X, pill.Y, (int)bt, pill.Height), borderColor);
                    FillRect(new Rectangle(pill.Right - (int)bt, pill.Y, (int)bt, pill.Height), borderColor);

                    _spriteBatch.DrawString(_font, display, textPos, new Color(180, 230, 255),
                        0f, Vector2.Zero, labelScale, SpriteEffects.None, 0f);
                }
            }
        }
    }

    private void DrawDecorations()
    {
        foreach (var decoration in _decorations)
        {
            float angle = decoration.BasePhase + decoration.AngularSpeed * _elapsedSeconds;
            var pos = decoration.OrbitCenter + decoration.OrbitRadius *
                      new Vector2(MathF.Cos(angle), MathF.Sin(angle));
            float rotation = MathHelper.ToRadians(decoration.RotationDegrees);
            if (decoration.WobbleAmplitude > 0f)
            {
                float offset = MathF.Sin(_elapsedSeconds * 2.2f + decoration.WobblePhase)
                               * decoration.WobbleAmplitude;
                var perp = new Vector2(-MathF.Sin(angle), MathF.Cos(angle));
                pos += perp * offset;
                // Only wobbling decorations also spin, six times as fast as they orbit.
                rotation += _elapsedSeconds * decoration.AngularSpeed * 6f;
            }
            float boxSize = DesignerBoxSize(TileType.Question) * decoration.Scale;
            DrawDesignSprite(decoration.Texture, decoration.SourceRect, pos, boxSize, rotation);
        }
    }

    // Size of the box a design sprite is fitted into; the Start tile gets a larger box.
    private static float DesignerBoxSize(TileType type) => type switch
    {
        TileType.Start => 76f,
        _ => 60f
    };
}
