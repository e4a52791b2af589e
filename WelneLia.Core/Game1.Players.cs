/*
 * Draws everything tied to the players: ship tokens with animated engine flames, the jump and
 * freeze effects, the footer HUD (player card, credits, app button, dice, roll button, turn
 * banner) and the story popup. DrawPlayers asks PlayerTokenPosition where each token goes, then
 * DrawAvatarWithEngine picks an engine state, draws the flames and finishes with DrawAvatar for
 * the hull and any frost overlay. Animation comes from _elapsedSeconds and the shared effect
 * timers, so these methods only read game state and never advance it. Several draw methods also
 * store rectangles and buttons (_coinSlotRect, _creditsHitbox, _downloadAppButtonRect,
 * _rollButton, _continueButton, _playerFuelBarRect) that are rebuilt on every call.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Gameplay;
using WelneLia.Core.Board;
using WelneLia.Core.Rendering;
using WelneLia.Core.Multiplayer;

#nullable disable

namespace WelneLia.Core
{
    public partial class Game1 : Game
    {
        /// <summary>
        /// Draws a sprite centered on a point, scaled so its longer side fills the
        /// given box, with a rotation.
        /// </summary>
        private void DrawDesignSprite(Texture2D texture, Rectangle? sourceRect, Vector2 center, float boxSize, float rotation)
        {
            // Uses the source rectangle's size when given, otherwise the whole texture. Example: a
            // 64x32 frame with boxSize 80 gives scale 1.25, so it is drawn 80x40 around its own
            // center.
            float w = sourceRect?.Width ?? texture.Width;
            float h = sourceRect?.Height ?? texture.Height;
            float scale = boxSize / MathF.Max(w, h);
            var origin = new Vector2(w / 2f, h / 2f);
            _spriteBatch.Draw(texture, center, sourceRect, Color.White, rotation, origin, scale, SpriteEffects.None, 0f);
        }

        private void DrawPortal(Vector2 center, TileDefinition tile, float baseBoxSize)
        {
            // pulse swings between 0 and 1 about every 3.9 seconds (2π/1.6), so box ranges from
            // 0.9 to 1.05 of baseBoxSize and the halo alpha from 28 to 50.
            float pulse = 0.5f + 0.5f * MathF.Sin(_elapsedSeconds * 1.6f);
            float box = baseBoxSize * (0.9f + 0.15f * pulse);

            // Soft pulsing halo behind the portal
            FillCircle(center, box / 2f * 1.06f, new Color(160, 120, 255, (int)(28 + 22 * pulse)));

            // The spin (0.7 radians per second) is separate from the pulse, and the sprite fills
            // the same pulsing box the halo is sized from.
            DrawDesignSprite(tile.SpriteTexture!, tile.SpriteSourceRect, center, box, _elapsedSeconds * 0.7f);
        }
        /// <summary>
        /// Matches by reference, not by equality, and returns 0 when the active player is not in
        /// the list or the list is empty.
        /// </summary>
        private int ActivePlayerIndex() { for (int i = 0; i < _turns.Players.Count; i++) if (ReferenceEquals(_turns.Players[i], _turns.ActivePlayer)) return i; return 0; }

        private Vector2 PlayerTokenPosition(int playerIndex)
        {
            var p = _turns.Players[playerIndex];
            // The active player's token follows the live movement position while its turn is in
            // the Moving state, and it is never spread sideways.
            bool isMoving = ReferenceEquals(p, _turns.ActivePlayer) && _turns.State == TurnState.Moving;
            var baseCenter = isMoving ? ActivePlayerWorldPosition() : _layout.TileCenter(p.TileIndex);
            if (isMoving) return baseCenter;

            // Gathers, in list order, the indices of all non-moving players on this player's tile;
            // the list is only allocated once a match is found, and the player always matches
            // itself.
            List<int>? occupants = null;
            for (int i = 0; i < _turns.Players.Count; i++)
            {
                var other = _turns.Players[i];
                bool otherMoving = ReferenceEquals(other, _turns.ActivePlayer) && _turns.State == TurnState.Moving;
                if (otherMoving) continue;
                if (other.TileIndex == p.TileIndex) (occupants ??= new List<int>()).Add(i);
            }
            // A lone occupant stays on the tile center.
            if (occupants == null || occupants.Count <= 1) return baseCenter;

            // Spreads occupants symmetrically 30 units apart around the center. With three on a
            // tile the offsets are -30, 0 and +30; with two they are -15 and +15.
            float offsetAmount = (occupants.IndexOf(playerIndex) - (occupants.Count - 1) / 2f) * 30f;
            // This is the heading direction turned a quarter turn, so shared tokens line up side
            // by side across their facing rather than nose to tail.
            var sidewaysDirection = new Vector2(-MathF.Sin(p.Heading), MathF.Cos(p.Heading));
            return baseCenter + sidewaysDirection * offsetAmount;
        }

        private void DrawPlayers()
        {
            for (int i = 0; i < _turns.Players.Count; i++)
            {
                var p = _turns.Players[i];
                bool isMoving = ReferenceEquals(p, _turns.ActivePlayer) && _turns.State == TurnState.Moving;
                // Every token is drawn at radius 22; isMoving only changes the engine look here,
                // since position was already resolved above.
                DrawAvatarWithEngine(PlayerTokenPosition(i), 22f, p, isMoving);
            }
        }

        private void DrawAvatarWithEngine(Vector2 center, float radius, Player player, bool isMoving)
        {
            // While a jump effect runs for this player, it replaces the flames and the normal
            // token entirely.
            if (_jumpEffectActive && ReferenceEquals(player, _jumpPlayer)) { DrawJumpEffect(player, radius); return; }

            bool frozenNow = player.FrozenNextTurn;
            float freezeOverlayAlpha = 0f;
            // The freeze intro overlay only applies while the player is not yet frozen. Alpha is 0
            // when the timer equals FreezeIntroDuration, 0.425 at half, and approaches 0.85 as the
            // timer nears 0.
            if (!frozenNow && ReferenceEquals(_freezeIntroPlayer, player) && _freezeIntroTimer > 0f)
            {
                freezeOverlayAlpha = MathHelper.Clamp(1f - (_freezeIntroTimer / FreezeIntroDuration), 0f, 1f) * 0.85f;
            }

            // The flame texture is treated as a horizontal strip of square frames, so the frame
            // count is width divided by height; a 256x32 strip gives 8 frames.
            var sourceFlame = _flameTextures[player.FlameIndex];
            int frameHeight = sourceFlame.Height;
            var sourceRect = SpriteStripAnimator.FrameRect(sourceFlame.Width / frameHeight, frameHeight, _elapsedSeconds, 24f);
            // Flames and hull are both drawn at heading plus a quarter turn, so the sprites' own
            // orientation is a quarter turn off from Heading.
            float flameRotation = player.Heading + MathHelper.PiOver2;
            var mounts = ShipCatalog.Ships[player.ShipIndex].EngineMounts;
            // Makes a flame frame 1.5 radii tall; with radius 22 and 32-pixel frames the scale is
            // about 1.03.
            float baseFlameScale = radius * 1.5f / frameHeight;

            // Engine state: stranded (off) > frozen (flicker) > hyper drive (stretched) > moving (full) / idle (dim)
            bool stranded = ReferenceEquals(player, _turns.ActivePlayer) && _turns.IsActivePlayerStranded;
            Vector2 engineScale;
            Color engineTint;
            bool inHyperDrive = _hyperDriveFlashActive && ReferenceEquals(player, _hyperDrivePlayer);
            if (stranded) { engineScale = Vector2.Zero; engineTint = Color.Transparent; }
            else if (frozenNow) { float flicker = MathF.Max(0f, MathF.Sin(_elapsedSeconds * 11f) * 0.5f + MathF.Sin(_elapsedSeconds * 23f + 1.3f) * 0.3f); engineScale = new Vector2(baseFlameScale * 0.7f, baseFlameScale * 0.3f * flicker); engineTint = Color.White * (0.5f * flicker); }
            else if (inHyperDrive)
            {
                // t rises from 0 to 1 as the flash timer falls from HyperDriveFlashDuration to 0.
                // At t = 1 the flame is 3.4 times longer, 1.35 times wider, and the tint has moved
                // from pale yellow to white.
                float t = 1f - MathHelper.Clamp(_hyperDriveFlashTimer / HyperDriveFlashDuration, 0f, 1f);
                float scaleMul = 1f + 2.4f * t;       // ~3.4x
                float widthMul = 1f + 0.35f * t;      // slightly wider
                engineScale = new Vector2(baseFlameScale * widthMul, baseFlameScale * scaleMul);
                engineTint = Color.Lerp(new Color(255, 255, 210), Color.White, t);
            }
            else { engineScale = isMoving ? new Vector2(baseFlameScale, baseFlameScale) : new Vector2(baseFlameScale * 0.8f, baseFlameScale * 0.45f); engineTint = isMoving ? Color.White : Color.White * 0.7f; }

            // Engine mounts are offsets scaled by radius and turned by the same rotation as the
            // hull, so the flames stay attached as the ship turns.
            var rotationMatrix = Matrix.CreateRotationZ(flameRotation);
            foreach (var mountNorm in mounts)
            {
                var offset = mountNorm * radius;
                var flameCenter = center + Vector2.Transform(offset, rotationMatrix);
                if (inHyperDrive)
                {
                    // Adds a burst behind each engine that grows to 0.7 radius and alpha 200 as t
                    // goes to 1.
                    float t = 1f - MathHelper.Clamp(_hyperDriveFlashTimer / HyperDriveFlashDuration, 0f, 1f);
                    FillCircle(flameCenter, radius * 0.7f * t, new Color(255, 250, 210, (int)(200f * t)));
                }
                _spriteBatch.Draw(sourceFlame, flameCenter, sourceRect, engineTint, flameRotation, EngineFlameOrigin, engineScale, SpriteEffects.None, 0);
            }
            // Passes the current frozen flag as an override so DrawAvatar shows the frozen hull,
            // and hands on the intro alpha for the overlay.
            DrawAvatar(center, radius, player, flameRotation, frozenOverride: frozenNow, freezeOverlayAlpha: freezeOverlayAlpha);
        }

        private void DrawJumpEffect(Player player, float radius)
        {
            float flameRotation = player.Heading + MathHelper.PiOver2;
            // Two phases: the ship stretches and fades out at the start point, then reappears and
            // settles at the end point.
            if (_jumpEffectTimer < JumpEffectOutDuration)
            {
                // Over the out phase p goes from 0 to 1: the ship narrows to 0.35 and lengthens to
                // 2.6, fades to invisible, and its halo grows from 1 to 3.2 radii while fading.
                float p = _jumpEffectTimer / JumpEffectOutDuration;
                var stretch = new Vector2(MathHelper.Lerp(1f, 0.35f, p), MathHelper.Lerp(1f, 2.6f, p));
                var tint = Color.White * (1f - p);
                FillCircle(_jumpFromWorld, radius * (1f + p * 2.2f), new Color(160, 220, 255, (int)(150f * (1f - p))));
                DrawAvatar(_jumpFromWorld, radius, player, flameRotation, stretch, tint);
            }
            else
            {
                // The in phase is normalized over the remaining time and clamped, so the ship
                // starts at 0.6 by 1.8 with 20% opacity and eases to normal as the halo shrinks
                // and fades.
                float p = MathHelper.Clamp((_jumpEffectTimer - JumpEffectOutDuration) / (JumpEffectTotalDuration - JumpEffectOutDuration), 0f, 1f);
                var stretch = new Vector2(MathHelper.Lerp(0.6f, 1f, p), MathHelper.Lerp(1.8f, 1f, p));
                var tint = Color.White * MathHelper.Lerp(0.2f, 1f, p);
                FillCircle(_jumpToWorld, radius * (1f + (1f - p) * 2.2f), new Color(160, 220, 255, (int)(150f * (1f - p))));
                DrawAvatar(_jumpToWorld, radius, player, flameRotation, stretch, tint);
            }
        }

        private void DrawAvatar(Vector2 center, float radius, Player player, float rotation = 0f, Vector2? stretch = null, Color? tint = null, bool frozenOverride = false, float freezeOverlayAlpha = 0f)
        {
            // Either the caller's override or the player's own frozen flag selects the frozen hull
            // texture.
            bool useFrozen = frozenOverride || player.FrozenNextTurn;
            Texture2D shipTexture = SelectShipTexture(player, useFrozen);
            // Scales so the texture's longer side equals the diameter; any stretch then multiplies
            // each axis separately.
            float baseScale = (radius * 2f) / Math.Max(shipTexture.Width, shipTexture.Height);
            Vector2 scale = stretch.HasValue ? new Vector2(baseScale * stretch.Value.X, baseScale * stretch.Value.Y) : new Vector2(baseScale, baseScale);
            var origin = new Vector2(shipTexture.Width / 2f, shipTexture.Height / 2f);
            _spriteBatch.Draw(shipTexture, center, null, tint ?? Color.White, rotation, origin, scale, SpriteEffects.None, 0f);

            // A player who is already frozen always gets the fixed 0.8 overlay, which takes
            // precedence over the intro alpha passed in.
            float localFreezeAlpha = player.FrozenNextTurn ? 0.8f : freezeOverlayAlpha;
            if (localFreezeAlpha > 0f)
            {
                // Prefers the per-ship mask when the array has an entry for this ship index, then
                // falls back to the shared overlay, and draws nothing if both are null. The mask
                // reuses the hull's origin and scale, so it lines up when it has the ship's size,
                // as BuildFrozenShipMask makes it.
                var mask = _shipFrozenMasks is { Length: > 0 } && player.ShipIndex < _shipFrozenMasks.Length
                    ? _shipFrozenMasks[player.ShipIndex]
                    : null;
                mask ??= _frozenOverlay;
                if (mask is not null)
                    _spriteBatch.Draw(mask, center, null, Color.White * localFreezeAlpha, rotation, origin, scale, SpriteEffects.None, 0f);
            }
        }

        /// <summary>
        /// Returns a new ship-sized texture showing the frozen overlay only where the ship is
        /// opaque, or null when no overlay is loaded. It begins and ends _spriteBatch itself, so it
        /// must be called outside any open Begin/End pair. The caller owns the returned render
        /// target.
        /// </summary>
        private Texture2D? BuildFrozenShipMask(Texture2D ship)
        {
            if (_frozenOverlay is null) return null;

            // Save the current render target bindings and redirect to a fresh RT
            var prev = GraphicsDevice.GetRenderTargets();
            var rt = new RenderTarget2D(GraphicsDevice, ship.Width, ship.Height,
                false, SurfaceFormat.Color, DepthFormat.None);

            GraphicsDevice.SetRenderTarget(rt);
            GraphicsDevice.Clear(Color.Transparent);

            // Pass 1 — draw the ship's own alpha silhouette
            _spriteBatch.Begin(SpriteSortMode.Immediate, BlendState.AlphaBlend,
                SamplerState.PointClamp);
            // Pass 1 writes the ship's alpha into the target; pass 2 relies on that alpha as its
            // destination alpha.
            _spriteBatch.Draw(ship, Vector2.Zero, Color.White);
            _spriteBatch.End();

            // Pass 2 — lay the frozen overlay over that silhouette: the overlay color is
            // weighted by the ship's alpha and the ship's alpha is kept, so the overlay
            // only shows where the ship's pixels are opaque.
            using var sourceInBlend = new BlendState
            {
                ColorSourceBlend = Blend.DestinationAlpha,
                ColorDestinationBlend = Blend.InverseSourceAlpha,
                AlphaSourceBlend = Blend.Zero,
                AlphaDestinationBlend = Blend.One
            };
            _spriteBatch.Begin(SpriteSortMode.Immediate, sourceInBlend,
                SamplerState.PointClamp);
            // The overlay is stretched to the ship's exact size, whatever its own dimensions.
            _spriteBatch.Draw(_frozenOverlay,
                new Rectangle(0, 0, ship.Width, ship.Height), Color.White);
            _spriteBatch.End();

            // Restore original render targets
            GraphicsDevice.SetRenderTargets(prev);

            // The target stays valid after the bindings are restored and is not disposed here.
            return rt;
        }
        /// <summary>
        /// Frozen players get the AI or human frozen hull and fall back to their normal ship when
        /// that texture is null; ShipIndex must be a valid index into _shipTextures.
        /// </summary>
        private Texture2D SelectShipTexture(Player player, bool frozen)
        {
            var baseShip = _shipTextures[player.ShipIndex];
            if (!frozen) { return baseShip; }
            return player.IsAi ? (_aiShipFrozen ?? baseShip) : (_playerShipFrozen ?? baseShip);
        }
        /// <summary>
        /// Ranks by tile index, highest first, and breaks ties by original list order. Example:
        /// tiles 5, 9, 5 rank as player 1, then 0, then 2.
        /// </summary>
        private List<Player> GetRankedPlayers() { return _turns.Players.Select((p, i) => (p, i)).OrderByDescending(t => t.p.TileIndex).ThenBy(t => t.i).Select(t => t.p).ToList(); }

        private void DrawFooter()
        {
            // Only the first player's card is shown in the footer.
            if (_turns.Players.Count > 0) DrawPlayerCard(0, FrameSlot(0.006f, 0.8629f, 0.1677f, 0.1371f));

            var coinSlot = FrameSlot(0.1796f, 0.8629f, 0.1192f, 0.1371f);
            // The coin slot is stored as both the coin rectangle and the credits hitbox on every
            // draw.
            _coinSlotRect = coinSlot; _creditsHitbox = coinSlot;
            string creditsText = ProgressManager.LasCredits.ToString();
            var creditsSize = _displayFont.MeasureString(creditsText) * 0.85f;
            float creditsX = coinSlot.X + 8;
            // The 48-pixel coin icon and the 0.85-scaled credits text are each centered vertically
            // in the slot, with the text 6 pixels right of the icon.
            float coinIconY = coinSlot.Y + (coinSlot.Height - 48) / 2f;
            float creditsY = coinSlot.Y + (coinSlot.Height - creditsSize.Y) / 2f;
            _spriteBatch.Draw(_lasCoinIcon, new Rectangle((int)creditsX, (int)coinIconY, 48, 48), Color.White);
            DrawShadowedString(_displayFont, creditsText, new Vector2(creditsX + 48 + 6, creditsY), new Color(255, 220, 100), 0.85f);

            var appButtonArea = InsetRect(FrameSlot(0.2988f, 0.8629f, 0.4018f, 0.1371f), 7);
            // Fits the button inside the inset area while keeping its aspect ratio. Example: a
            // 400x60 area and an 800x200 button give min(0.5, 0.3) = 0.3, so 240x60, centered.
            float appButtonScale = Math.Min((float)appButtonArea.Width / _downloadAppButton.Width, (float)appButtonArea.Height / _downloadAppButton.Height);
            int appButtonWidth = (int)(_downloadAppButton.Width * appButtonScale);
            int appButtonHeight = (int)(_downloadAppButton.Height * appButtonScale);
            _downloadAppButtonRect = new Rectangle(appButtonArea.Center.X - appButtonWidth / 2, appButtonArea.Center.Y - appButtonHeight / 2, appButtonWidth, appButtonHeight);
            _spriteBatch.Draw(_downloadAppButton, _downloadAppButtonRect, Color.White);

            var diceSlot = FrameSlot(0.7006f, 0.8629f, 0.1377f, 0.1371f);
            DrawDice(new Vector2(diceSlot.Center.X, diceSlot.Center.Y + 14), _turns.LastRoll);
            var rollSlot = FrameSlot(0.8383f, 0.8629f, 0.1557f, 0.1371f);
            // Rolling needs the AwaitingRoll state, CanRoll, and, in multiplayer, that it is not
            // the opponent's turn.
            bool rollEnabled = _turns.State == TurnState.AwaitingRoll && _turns.CanRoll && (!_isMultiplayer || !_mpWaitingForOpponent);
            // The button object is rebuilt on every call, but it is only drawn when rolling is
            // enabled.
            _rollButton = new UiButton { Bounds = InsetRect(rollSlot, 24), Label = "ROLL" };
            if (rollEnabled) DrawButton(_rollButton);
            else if (_turns.State == TurnState.AwaitingRoll && (_turns.ActivePlayer.IsAi || (_isMultiplayer && _mpWaitingForOpponent)))
            { string busyText = _isMultiplayer && _mpWaitingForOpponent ? GetOpponentName() + " is rolling..." : _turns.ActivePlayer.Name + " is rolling..."; var busyTextSize = _font.MeasureString(busyText); _spriteBatch.DrawString(_font, busyText, new Vector2(rollSlot.Center.X - busyTextSize.X / 2f, rollSlot.Center.Y - busyTextSize.Y / 2f), Color.LightGray); }

            if (_isMultiplayer && MultiplayerManager.ActiveSession != null)
            {
                string turnText = _mpWaitingForOpponent ? GetOpponentName() + "'s Turn" : ProgressManager.PlayerName + "'s Turn";
                Color turnColor = _mpWaitingForOpponent ? new Color(255, 200, 100) : new Color(100, 220, 160);
                var turnSize = _font.MeasureString(turnText);
                int boxW = (int)turnSize.X + 40;
                // A 30-pixel banner is centered horizontally and placed 4 pixels above the footer
                // row's top edge, padded 20 pixels on each side of the text.
                var turnBox = new Rectangle(VirtualWidth / 2 - boxW / 2, FrameSlot(0f, 0.8629f, 0f, 0f).Y - 30 - 4, boxW, 30);
                NineSlice.Draw(_spriteBatch, _panelLandscape, turnBox, PanelLandscapeCornerInset, new Color(15, 18, 32, 220));
                _spriteBatch.DrawString(_font, turnText, new Vector2(turnBox.X + 20, turnBox.Y + (30f - _font.MeasureString(turnText).Y) / 2f), turnColor);
            }
        }

        private string GetOpponentName()
        {
            var session = MultiplayerManager.ActiveSession;
            if (session == null) return "Opponent";
            // Treats the session as two slots, so slots 0 and 1 map to each other. A missing,
            // out-of-range or empty name falls back to "Opponent".
            int opponentSlot = 1 - session.MySlot;
            if (opponentSlot < session.PlayerNames.Length && !string.IsNullOrEmpty(session.PlayerNames[opponentSlot]))
                return session.PlayerNames[opponentSlot];
            return "Opponent";
        }

        private void DrawPlayerCard(int playerIndex, Rectangle slot)
        {
            var player = _turns.Players[playerIndex];
            bool active = ReferenceEquals(player, _turns.ActivePlayer);
            // The card uses a small 12-radius avatar without engines; the active player's name is
            // drawn in gold with a shadow.
            var avatarCenter = new Vector2(slot.X + 22, slot.Y + 38);
            DrawAvatar(avatarCenter, 12f, player);
            var nameOffset = new Vector2(slot.X + 40, slot.Y + 24);
            if (active) DrawShadowedString(_font, player.Name, nameOffset, Color.Gold, 1f);
            else _spriteBatch.DrawString(_font, player.Name, nameOffset, new Color(210, 215, 235));
            var fuelRect = new Rectangle(slot.X + 10, slot.Y + 52, 108, 14);
            // Only a human player's card records the fuel bar rectangle, made 36 pixels tall
            // starting 4 above the bar.
            if (!player.IsAi) _playerFuelBarRect = new Rectangle(fuelRect.X, fuelRect.Y - 4, fuelRect.Width, 36);
            // Fuel is shown as a fraction of 12; fuel 6 fills half the bar.
            DrawFuelBar(fuelRect, player.Fuel / 12f);
            DrawLabel(_font, "Fuel", new Vector2(slot.X + 10, slot.Y + 68), new Color(150, 170, 215), 1f);
        }

        private void DrawFuelBar(Rectangle rect, float fillFraction)
        {
            NineSlice.Draw(_spriteBatch, _fuelBarBackground, rect, FuelBarCornerInset);
            // The width is clamped to 0..1 of the rectangle; a 108-pixel bar at 0.5 fills 54
            // pixels. The source crop takes the same fraction of the foreground texture, so the
            // fill is cut off rather than squashed.
            int filledWidth = (int)(rect.Width * MathHelper.Clamp(fillFraction, 0f, 1f));
            if (filledWidth <= 0) return;
            var sourceFill = new Rectangle(0, 0, (int)(_fuelBarForeground.Width * fillFraction), _fuelBarForeground.Height);
            var destinationFill = new Rectangle(rect.X, rect.Y, filledWidth, rect.Height);
            // Fill tint: red at or below 0.33, yellow at or below 0.66, white above.
            var fillTint = fillFraction <= 0.33f ? new Color(255, 120, 120) : (fillFraction <= 0.66f ? new Color(255, 220, 120) : Color.White);
            _spriteBatch.Draw(_fuelBarForeground, destinationFill, sourceFill, fillTint);
        }

        private void DrawDice(Vector2 center, int value)
        {
            // A 52-pixel die is centered on the point, with pips of radius 4 at offsets of 14.
            var box = new Rectangle((int)center.X - 26, (int)center.Y - 26, 52, 52);
            DrawRoundedPanel(box, Color.White, new Color(200, 200, 220), 10, 2);
            var dotColor = new Color(30, 30, 50);
            // Values 1 to 5 map to their pip patterns; any other value, including 0 before a roll,
            // shows six pips.
            var dots = value switch
            {
                1 => new[] { Vector2.Zero },
                2 => new[] { new Vector2(-14, -14), new Vector2(14, 14) },
                3 => new[] { new Vector2(-14, -14), Vector2.Zero, new Vector2(14, 14) },
                4 => new[] { new Vector2(-14, -14), new Vector2(14, -14), new Vector2(-14, 14), new Vector2(14, 14) },
                5 => new[] { new Vector2(-14, -14), new Vector2(14, -14), Vector2.Zero, new Vector2(-14, 14), new Vector2(14, 14) },
                _ => new[] { new Vector2(-14, -14), new Vector2(14, -14), new Vector2(-14, 0), new Vector2(14, 0), new Vector2(-14, 14), new Vector2(14, 14) }
            };
            foreach (var d in dots) FillCircle(center + d, 4f, dotColor);
        }

        private void DrawStoryPopup()
        {
            // The popup is a fixed 480x260 box at y 230, centered horizontally.
            var box = new Rectangle(VirtualWidth / 2 - 240, 230, 480, 260);
            NineSlice.Draw(_spriteBatch, _panelLandscape, box, PanelLandscapeCornerInset);
            DrawPopupPlayerBanner(box);
            DrawAiCharacterBesidePopup(box);
            DrawLabel(_font, "Incoming Transmission", new Vector2(box.X + PanelSafeLeft, box.Y + PanelSafeTop), AccentCyan, 1.5f);
            // The message is wrapped to the box width less 48, and each line is centered, spaced
            // by its height plus 4.
            var wrapped = WrapText(_font, _turns.StoryMessage, box.Width - 48);
            float y = box.Y + PanelSafeTop + 40;
            foreach (var line in wrapped)
            {
                var size = _font.MeasureString(line);
                _spriteBatch.DrawString(_font, line, new Vector2(box.Center.X - size.X / 2f, y), Color.White);
                y += size.Y + 4;
            }
            // A human player gets a Continue button; for an AI, a status line is shown and
            // _continueButton is not rebuilt here.
            if (!_turns.ActivePlayer.IsAi)
            {
                _continueButton = new UiButton { Bounds = new Rectangle(box.Center.X - 90, box.Bottom - 66, 180, 46), Label = "Continue" };
                DrawButton(_continueButton);
            }
            else _spriteBatch.DrawString(_font, _turns.ActivePlayer.Name + " is reacting...", new Vector2(box.X + 24, box.Bottom - 40), Color.LightGray);
        }

        /// <summary>
        /// A greedy wrap on single spaces: words are added until the measured width would exceed
        /// maxWidth. A word wider than maxWidth still gets its own line, unbroken, and empty text
        /// returns an empty list.
        /// </summary>
        private static List<string> WrapText(SpriteFont font, string text, float maxWidth)
        {
            var lines = new List<string>();
            var words = text.Split(' ');
            var current = "";
            foreach (var w in words)
            {
                string test = current.Length == 0 ? w : current + " " + w;
                // A line is only flushed when it already holds text, so the first word of every
                // line is always accepted.
                if (font.MeasureString(test).X > maxWidth && current.Length > 0) { lines.Add(current); current = w; }
                else current = test;
            }
            if (current.Length > 0) lines.Add(current);
            return lines;
        }
    }
}
