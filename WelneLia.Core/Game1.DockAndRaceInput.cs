/*
 * Draws the space dock and engine-selection screens and turns taps on those screens and on the
 * race board into game actions. Each draw method rebuilds its UiButton fields and hit lists every
 * frame. The tap handlers test a virtual-space point from ScreenToVirtual against those same
 * objects, so a screen has to be drawn before taps on it can hit anything. Unlock state, purchases
 * and credits go through ProgressManager. An open settings overlay or popup takes taps before
 * anything underneath. During the race, HandleButtonTap checks popups first, then the
 * always-visible buttons, then controls that depend on the turn state, and in multiplayer it
 * commits each resolved turn on a background task.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using WelneLia.Core.Audio;
using WelneLia.Core.Auth;
using WelneLia.Core.Gameplay;
using WelneLia.Core.Multiplayer;
using WelneLia.Core.Rendering;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace WelneLia.Core
{
    public partial class Game1 : Game
    {
        /// <summary>
        /// Rebuilds every dock button each frame, so the hit tests in the tap handlers always match
        /// the latest layout. The settings overlay is drawn last so it covers the rest of the
        /// screen.
        /// </summary>
        private void DrawSpaceDockMenu()
        {
            Vector2 titleSize = _displayFont.MeasureString("SPACE DOCK");
            // The title is centred by moving its left edge back by half its measured width from
            // the screen midpoint.
            DrawShadowedString(_displayFont, "SPACE DOCK", new Vector2(VirtualWidth / 2f - titleSize.X / 2f, 36f), AccentCyan);

            DrawCreditsXpStrip(84);

            // Until this menu has been drawn once, the button fields are null, which is why the
            // tap handlers test them with ?.
            _spaceDockBackButton = new UiButton { Bounds = new Rectangle(30, 26, 130, 42), Label = "Back" };
            DrawButton(_spaceDockBackButton);

            // Settings
            _settingsButton = new UiButton { Bounds = new Rectangle(VirtualWidth - 68, 22, 48, 48), Label = "" };
            DrawButton(_settingsButton);
            DrawIconCentered(_settingsIcon, _settingsButton.Bounds, 28);

            Texture2D shipTexture = _shipTextures[_selectedShipIndex];

            // Player ship with its current flame drawn at each engine mount.
            Vector2 shipCenter = new Vector2(VirtualWidth / 2f, 290f);
            {
                Texture2D flame = _flameTextures[_selectedFlameIndex];
                // This is an integer division of the strip's width by its height, used as the
                // first argument to FrameRect. For example, a 768×128 strip gives 6.
                int frameW = flame.Width / flame.Height;
                int frameH = flame.Height;
                Rectangle frame = SpriteStripAnimator.FrameRect(frameW, frameH, _elapsedSeconds, 24f);
                // The flame is scaled so its frame height maps to 120 px, then squashed more
                // vertically than horizontally. With frameH = 128, the scale is 0.9375 and the
                // stretch is about (0.75, 0.42).
                float flameScale = 120f / frameH;
                Vector2 flameStretch = new Vector2(flameScale * 0.8f, flameScale * 0.45f);
                Color flameTint = Color.White * 0.8f;
                var engineMounts = ShipCatalog.Ships[_selectedShipIndex].EngineMounts;
                // A zero-angle rotation, so the mounts are placed with the ship untilted.
                Matrix tiltTransform = Matrix.CreateRotationZ(0f);
                foreach (Vector2 mount in engineMounts)
                {
                    // Mount offsets are scaled by 80 px around the ship centre. For example, a
                    // mount at (-0.3, 0.9) lands 24 px left of and 72 px below centre. The flames
                    // are drawn before the hull so the ship sprite overlaps them.
                    Vector2 mountWorld = shipCenter + Vector2.Transform(mount * 80f, tiltTransform);
                    _spriteBatch.Draw(flame, mountWorld, frame, flameTint, 0f, EngineFlameOrigin, flameStretch, SpriteEffects.None, 0f);
                }

                // Fits the longest side of the ship texture to 160 px. A 320×200 texture gets a
                // scale of 0.5 and is drawn 160×100 about its own centre.
                float playerScale = 160f / MathF.Max(shipTexture.Width, shipTexture.Height);
                Vector2 playerCenter = new Vector2(shipTexture.Width / 2f, shipTexture.Height / 2f);
                _spriteBatch.Draw(shipTexture, shipCenter, null, Color.White, 0f, playerCenter, playerScale, SpriteEffects.None, 0f);
            }

            // Names
            string shipName = ShipCatalog.Ships[_selectedShipIndex].Name;
            Vector2 shipNameSize = _font.MeasureString(shipName);
            DrawShadowedString(_font, shipName, new Vector2(VirtualWidth / 2f - shipNameSize.X / 2f, 380f), AccentCyan);
            string flameName = FlameCatalog.Flames[_selectedFlameIndex].DisplayName;
            // The measured size is multiplied by the same 0.85 passed as the draw scale, so the
            // centring uses the width that is actually drawn.
            Vector2 flameNameSize = _font.MeasureString(flameName) * 0.85f;
            DrawShadowedString(_font, flameName, new Vector2(VirtualWidth / 2f - flameNameSize.X / 2f, 400f), new Color(160, 200, 240), 0.85f);

            // Action buttons. Side-by-side so the two actions read as choices.
            int actionTotalW = (260 * 2) + 40;
            // Two 260 px buttons with a 40 px gap make 560 px in all. Subtracting half of that
            // from the screen midpoint centres the pair; with a 1280 px virtual width, the left
            // button starts at x = 360.
            int actionLeftX = (VirtualWidth / 2) - (actionTotalW / 2);
            _spaceDockSelectShipButton = new UiButton { Bounds = new Rectangle(actionLeftX, 475, 260, 110), Label = "Select Ship" };
            DrawButton(_spaceDockSelectShipButton);
            _spaceDockFlameButton = new UiButton { Bounds = new Rectangle(actionLeftX + 260 + 40, 475, 260, 110), Label = "Customise Engines" };
            DrawButton(_spaceDockFlameButton);

            if (_settingsOpen)
            {
                DrawSettingsOverlay();
            }
        }

        private void DrawFlameSelectMenu()
        {
            Vector2 titleSize = _displayFont.MeasureString("CHOOSE YOUR ENGINES");
            DrawShadowedString(_displayFont, "CHOOSE YOUR ENGINES", new Vector2(VirtualWidth / 2f - titleSize.X / 2f, 28f), AccentCyan, 0.85f);

            _flameSelectBackButton = new UiButton { Bounds = new Rectangle(30, 22, 130, 42), Label = "Back" };
            DrawButton(_flameSelectBackButton);

            _settingsButton = new UiButton { Bounds = new Rectangle(VirtualWidth - 68, 22, 48, 48), Label = "" };
            DrawButton(_settingsButton);
            DrawIconCentered(_settingsIcon, _settingsButton.Bounds, 28);

            // The card hit list is emptied and then refilled by each DrawFlameCard call, so it
            // holds exactly the cards drawn this frame.
            _flameSelectButtons.Clear();

            // Kinetic series — 6 engines in one centred row of six.
            DrawLabel(_font, "Kinetic Series",
                new Vector2(VirtualWidth / 2f - MeasureLabelWidth(_font, "Kinetic Series", 2f) / 2f, 104f),
                new Color(160, 210, 255), 2f);
            // Six 128 px cards with five 16 px gaps make 848 px, centred like the dock buttons.
            // This row uses flame indices 0 to 5.
            int kineticTotalW = (128 * 6) + (16 * 5);
            int kineticLeftX = (VirtualWidth / 2) - (kineticTotalW / 2);
            for (int i = 0; i < 6; i++)
            {
                Rectangle card = new Rectangle(kineticLeftX + (i * (128 + 16)), 128, 128, 128);
                DrawFlameCard(card, i);
            }

            // Nova Series — 4 engines in one centred row of four.
            DrawLabel(_font, "Nova Series",
                new Vector2(VirtualWidth / 2f - MeasureLabelWidth(_font, "Nova Series", 2f) / 2f, 276f),
                new Color(200, 160, 255), 2f);
            int novaTotalW = (128 * 4) + (16 * 3);
            int novaLeftX = (VirtualWidth / 2) - (novaTotalW / 2);
            for (int i = 0; i < 4; i++)
            {
                // The Nova row continues from index 6, so its four cards show indices 6 to 9. Its
                // width is 4×128 + 3×16 = 560 px.
                int flameIndex = 6 + i;
                Rectangle card = new Rectangle(novaLeftX + (i * (128 + 16)), 300, 128, 128);
                DrawFlameCard(card, flameIndex);
            }

            // Vortex Series — 8 engines in one centred row of eight.
            DrawLabel(_font, "Vortex Series",
                new Vector2(VirtualWidth / 2f - MeasureLabelWidth(_font, "Vortex Series", 2f) / 2f, 448f),
                new Color(255, 210, 130), 2f);
            int vortexTotalW = (128 * 8) + (16 * 7);
            int vortexLeftX = (VirtualWidth / 2) - (vortexTotalW / 2);
            for (int i = 0; i < 8; i++)
            {
                // The Vortex row uses indices 10 to 17, so the flame catalog and the texture array
                // each need at least 18 entries or the indexing throws. Its width is 8×128 + 7×16
                // = 1136 px.
                int flameIndex = 10 + i;
                Rectangle card = new Rectangle(vortexLeftX + (i * (128 + 16)), 472, 128, 128);
                DrawFlameCard(card, flameIndex);
            }

            if (_settingsOpen)
            {
                DrawSettingsOverlay();
            }
        }

        /// Draws one flame-engine card: panel + animated engine preview + name
        /// + selected/locked state. Shared by all three series rows. The sprite
        /// is drawn scaled into a fixed preview box above the name band.
        private void DrawFlameCard(Rectangle card, int flameIndex)
        {
            // The border has three states: light cyan when selected, white when unlocked, and dim
            // grey when locked. Selected takes precedence.
            bool isSelected = flameIndex == _selectedFlameIndex;
            var flame = FlameCatalog.Flames[flameIndex];
            bool unlocked = ProgressManager.IsFlameUnlocked(flame.ContentPath);
            var borderColor = isSelected
                ? new Color(200, 240, 255)
                : (unlocked ? Color.White : new Color(80, 85, 100));
            NineSlice.Draw(_spriteBatch, _panelLandscape, card, PanelLandscapeCornerInset, borderColor);
            Texture2D tex = _flameTextures[flameIndex];
            // The frame rectangle is chosen the same way as for the dock preview, so every card
            // animates in step at 24 (the rate passed to FrameRect).
            int frameW = tex.Width / tex.Height;
            Rectangle frame = SpriteStripAnimator.FrameRect(frameW, tex.Height, _elapsedSeconds, 24f);
            const int previewBox = 72;
            const int labelBand = 46;
            int previewX = card.X + ((card.Width - previewBox) / 2);
            int availableH = card.Height - labelBand;
            // The 72 px preview is centred in the part of the card above the 46 px name band. On a
            // 128 px card that space is 82 px, so the preview sits (82 − 72) / 2 = 5 px below the
            // top of the card.
            Rectangle previewDest = new Rectangle(previewX, card.Y + ((availableH - previewBox) / 2), previewBox, previewBox);
            _spriteBatch.Draw(tex, previewDest, frame,
                unlocked ? Color.White : new Color(60, 65, 80));
            string[] words = flame.DisplayName.Split(' ');
            // The first word of the display name is dropped to fit the card, so "Kinetic Blue
            // Flame" becomes "Blue Flame". A one-word name is kept whole.
            string shortName = words.Length >= 2 ? string.Join(" ", words[1..]) : flame.DisplayName;
            var nameColor = isSelected ? AccentCyan : (unlocked ? new Color(190, 210, 240) : new Color(90, 95, 115));
            Vector2 nameSize = _font.MeasureString(shortName) * 0.85f;
            DrawShadowedString(_font, shortName, new Vector2(card.Center.X - nameSize.X / 2f, card.Bottom - 44), nameColor, 0.85f);
            if (isSelected)
            {
                // The tag width is measured at scale 1 and then scaled by 0.8 to match the draw
                // scale, so the tag stays centred.
                float tagW = MeasureLabelWidth(_font, "SELECTED", 1f) * 0.8f;
                DrawLabel(_font, "SELECTED", new Vector2(card.Center.X - tagW / 2f, card.Bottom - 22),
                    new Color(140, 255, 190), 0.8f);
            }
            else if (!unlocked)
            {
                string priceLabel = flame.Price.ToString();
                // Pill-style price badge with coin icon.
                Rectangle pricePill = new Rectangle(card.Center.X - 28, card.Bottom - 24, 56, 18);
                DrawRoundedPanel(pricePill, new Color(20, 18, 40), new Color(255, 200, 60), 3, 1);
                _spriteBatch.Draw(_lasCoinIcon, new Rectangle(pricePill.X + 3, pricePill.Y + 1, 14, 14), Color.White);
                DrawShadowedString(_font, priceLabel,
                    new Vector2(pricePill.X + 20, pricePill.Y + 1), new Color(255, 220, 100), 0.8f);
                // Show "Need X more" in red when buy fails due to insufficient credits
                if (_flameBuyFlashTimers.TryGetValue(flameIndex, out var flashT) && flashT > 0f)
                {
                    // The shortfall is computed when drawn, so it follows the current credit
                    // balance.
                    int needed = flame.Price - ProgressManager.LasCredits;
                    string needText = $"Need {needed} more";
                    float needTextW = _font.MeasureString(needText).X * 0.7f;
                    // The text is fully opaque while the timer is at or above 0.3 and fades out
                    // over its last 0.3 s. For example, flashT = 0.15 gives fade = 0.5.
                    float fade = Math.Min(1f, flashT / 0.3f);
                    DrawShadowedString(_font, needText,
                        new Vector2(card.Center.X - needTextW / 2f, card.Y + 2),
                        new Color(255, 100, 80) * fade, 0.7f);
                }
            }
            // The whole card is registered as the tap target together with its flame index.
            _flameSelectButtons.Add((new UiButton { Bounds = card, Label = "" }, flameIndex));
        }

        /// <summary>
        /// Returns true when the tap was consumed. An open settings overlay receives every tap.
        /// Otherwise the settings button, then the back button, then the ship cards are tested, in
        /// that order.
        /// </summary>
        private bool HandleShipSelectTap(Point virtualPoint)
        {
            if (_settingsOpen)
            {
                return HandleSettingsOverlayTap(virtualPoint);
            }

            if (_settingsButton?.Contains(virtualPoint) == true)
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                _settingsOpen = true;
                return true;
            }

            if (_shipSelectBackButton?.Contains(virtualPoint) == true)
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                _stage = GameStage.SpaceDock;
                return true;
            }

            foreach (var (button, shipIndex) in _shipSelectButtons)
            {
                if (button.Contains(virtualPoint))
                {
                    AudioManager.PlaySfx(Sfx.ButtonClick);
                    ShipSpec ship = ShipCatalog.Ships[shipIndex];
                    // An unlocked ship is simply selected. A locked ship is bought and selected in
                    // one step if TryPurchaseShip succeeds. Otherwise the ship's flash timer is
                    // set to 1.5 s to show the shortfall, and the selection does not change.
                    if (ProgressManager.IsShipUnlocked(ship.Id))
                    {
                        _selectedShipIndex = shipIndex;
                        // The drawn player texture and the saved selection are updated together
                        // with the index, so the ship shown and the ship stored stay the same.
                        _playerShip = _shipTextures[shipIndex];
                        ProgressManager.SetSelectedShip(ship.Id);
                    }
                    else if (ProgressManager.TryPurchaseShip(ship.Id, ship.Price))
                    {
                        // Purchased + activated in one tap.
                        _selectedShipIndex = shipIndex;
                        _playerShip = _shipTextures[shipIndex];
                        ProgressManager.SetSelectedShip(ship.Id);
                    }
                    else
                    {
                        // Not enough credits — flash the badge for a moment.
                        _shipBuyFlashTimers[shipIndex] = 1.5f;
                    }
                    // Any tap on a ship card counts as handled, even when the purchase fails.
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Each store button opens its link externally and closes the popup. A tap anywhere else
        /// just closes it. The method always returns true, so no tap reaches the screen beneath
        /// while the popup is up.
        /// </summary>
        private bool HandleDownloadAppPopupTap(Point virtualPoint)
        {
            if (_downloadAppleButton?.Contains(virtualPoint) == true)
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                SupabaseAuth.OpenExternally(AppleStoreUrl);
                _showDownloadAppPopup = false;
            }
            else if (_downloadAndroidButton?.Contains(virtualPoint) == true)
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                SupabaseAuth.OpenExternally(AndroidStoreUrl);
                _showDownloadAppPopup = false;
            }
            else if (_downloadFinanceButton?.Contains(virtualPoint) == true)
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                SupabaseAuth.OpenExternally(FinanceGameUrl);
                _showDownloadAppPopup = false;
            }
            else if (_downloadWindowsButton?.Contains(virtualPoint) == true)
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                SupabaseAuth.OpenExternally(WindowsDownloadUrl);
                _showDownloadAppPopup = false;
            }
            else
            {
                _showDownloadAppPopup = false;
            }
            return true;
        }

        /// <summary>
        /// Tests the race controls in a fixed priority order: info popup, download popup, download
        /// button, menu, speed, view toggle, then the controls for the current turn state. The
        /// first hit wins and returns true; false means nothing was tapped.
        /// </summary>
        private bool HandleButtonTap(Point virtualPoint)
        {
            if (HandleInfoPopupTap(virtualPoint)) return true;

            if (_showDownloadAppPopup)
            {
                return HandleDownloadAppPopupTap(virtualPoint);
            }

            if (_downloadAppButtonRect.Contains(virtualPoint))
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                _showDownloadAppPopup = true;
                return true;
            }

            if (_menuButton?.Contains(virtualPoint) == true)
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                AudioManager.PlayMusic(Music.Menu, true);
                _stage = GameStage.BoardSelect;
                return true;
            }

            if (!_isMultiplayer)
            {
                // -1 means no speed button was hit. The three buttons map to a speed of 0 (pause),
                // 1 (normal) and 3 (fast). Speed controls are only tested outside multiplayer.
                int newGameSpeed = -1;
                if (_speedPauseButton?.Contains(virtualPoint) == true) newGameSpeed = 0;
                else if (_speedNormalButton?.Contains(virtualPoint) == true) newGameSpeed = 1;
                else if (_speedFastButton?.Contains(virtualPoint) == true) newGameSpeed = 3;
                if (newGameSpeed >= 0)
                {
                    AudioManager.PlaySfx(Sfx.ButtonClick);
                    _gameSpeed = newGameSpeed;
                    return true;
                }
            }

            if (_viewToggleButton?.Contains(virtualPoint) == true)
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                _viewMode = _viewMode == ViewMode.Overview ? ViewMode.Cinematic : ViewMode.Overview;
                return true;
            }

            // Once the game is over, every tap is consumed here, including taps that miss both
            // buttons, so no turn controls below can react.
            if (_turns.State == TurnState.GameOver)
            {
                if (_playAgainButton?.Contains(virtualPoint) == true)
                {
                    AudioManager.PlaySfx(Sfx.ButtonClick);
                    // Play again skips the board-select screen and keeps the
                    // selected board's music.
                    StartNewGame(1);
                    AudioManager.PlayMusic(BoardIndexToMusic(_selectedBoardIndex), true);
                }
                else if (_gameOverQuitButton?.Contains(virtualPoint) == true)
                {
                    AudioManager.PlaySfx(Sfx.ButtonClick);
                    if (_isMultiplayer)
                    {
                        MultiplayerSession session = MultiplayerManager.ActiveSession;
                        // A session that is not yet completed is abandoned on a background task
                        // that is not awaited. The local session is cleared straight afterwards.
                        if (session != null && session.Status != "completed")
                        {
                            _ = Task.Run(MultiplayerManager.AbandonSessionAsync);
                        }
                    }
                    MultiplayerManager.ClearSession();
                    _isMultiplayer = false;
                    _stage = GameStage.BoardSelect;
                }
                return true;
            }

            if (_turns.State == TurnState.AwaitingRoll && _turns.CanRoll)
            {
                if (_rollButton?.Contains(virtualPoint) == true)
                {
                    // In multiplayer, a roll tap is swallowed while waiting for the opponent, so
                    // the turn cannot advance out of order.
                    if (_isMultiplayer && _mpWaitingForOpponent) return true;
                    AudioManager.PlaySfx(Sfx.DiceRoll);
                    _turns.RequestRoll();
                    return true;
                }
            }

            // Story taps are ignored during the freeze and jump intros and on AI turns.
            if (_turns.State == TurnState.ShowingStory && !IsFreezeIntroActive && !IsJumpIntroActive && !_turns.ActivePlayer.IsAi)
            {
                if (_continueButton?.Contains(virtualPoint) == true)
                {
                    AudioManager.PlaySfx(Sfx.ButtonClick);
                    _turns.RequestContinueStory();
                    return true;
                }
            }

            if (_turns.State == TurnState.ShowingFeedback && !_turns.ActivePlayer.IsAi)
            {
                if (_continueButton?.Contains(virtualPoint) == true)
                {
                    AudioManager.PlaySfx(Sfx.ButtonClick);
                    // The active player is saved before continuing, so a change of reference
                    // afterwards shows that the turn resolved.
                    Player playerBefore = _turns.ActivePlayer;
                    _turns.RequestContinueFeedback();

                    // Commit the turn once the player advances past the
                    // feedback screen. The active slot has changed (or the game has
                    // ended), which is the signal that the turn resolved.
                    if (_isMultiplayer && MultiplayerManager.ActiveSession != null
                        && !ReferenceEquals(_turns.ActivePlayer, playerBefore))
                    {
                        // The player fields are copied into new state objects on this thread, so
                        // the background commit sends the values as they were at this moment.
                        MultiplayerPlayerState[] states = _turns.Players
                            .Select((p, i) => new MultiplayerPlayerState
                            {
                                TileIndex = p.TileIndex,
                                Fuel = p.Fuel,
                                FrozenNextTurn = p.FrozenNextTurn,
                                HasFinished = p.HasFinished
                            })
                            .ToArray();
                        int mySlot = MultiplayerManager.ActiveSession.MySlot;
                        // This assumes two slots: 0 hands over to 1 and 1 to 0.
                        int nextSlot = 1 - mySlot;
                        bool gameOver = _turns.State == TurnState.GameOver;
                        // Waiting is switched on and the poll timer reset before the commit
                        // starts, so roll taps are already blocked while the request is in flight.
                        SetMpWaiting(true);
                        _multiplayerPollTimer = 0f;
                        _ = Task.Run(async () =>
                        {
                            bool ok = await MultiplayerManager.CommitTurnAsync(states, nextSlot, gameOver);
                            if (!ok)
                            {
                                // One retry; if that also fails, stop waiting.
                                ok = await MultiplayerManager.CommitTurnAsync(states, nextSlot, gameOver);
                            }
                            // The commit is tried at most twice. If both attempts fail, waiting is
                            // cleared so the local player is not stuck.
                            if (!ok) SetMpWaiting(false);
                        });
                    }
                    return true;
                }
            }

            if (_turns.State == TurnState.ShowingQuestion && !_turns.ActivePlayer.IsAi)
            {
                // A vocabulary question is answered by tapping an option button. Any other
                // question uses the numeric keypad.
                if (_turns.CurrentVocabQuestion != null)
                {
                    foreach (var (button, index) in _vocabOptionButtons)
                    {
                        if (button.Contains(virtualPoint))
                        {
                            AudioManager.PlaySfx(Sfx.QuestionAppears);
                            _turns.AnswerVocabSelected(index);
                            return true;
                        }
                    }
                }
                else
                {
                    foreach (var (button, key) in _keypadButtons)
                    {
                        if (button.Contains(virtualPoint))
                        {
                            HandleKeypadKey(key);
                            return true;
                        }
                    }
                }
            }

            return false;
        }

        /// <summary>
        /// Enter submits the typed digits, but only when there are some. Backspace removes the last
        /// digit, so "12" becomes "1", and does nothing on empty input. Any other key is appended
        /// only while the input is shorter than MaxAnswerDigits.
        /// </summary>
        private void HandleKeypadKey(char key)
        {
            if (key == '\r')
            {
                if (_answerInput.Length > 0)
                {
                    AudioManager.PlaySfx(Sfx.QuestionAppears);
                    _turns.AnswerSelected(int.Parse(_answerInput));
                }
            }
            else if (key == '\b')
            {
                if (_answerInput.Length > 0)
                {
                    AudioManager.PlaySfx(Sfx.KeypadTap);
                    _answerInput = _answerInput.Substring(0, _answerInput.Length - 1);
                }
            }
            else if (_answerInput.Length < MaxAnswerDigits)
            {
                AudioManager.PlaySfx(Sfx.KeypadTap);
                _answerInput += key;
            }
        }

        /// <summary>
        /// Converts a point in physical screen space to the virtual design space
        /// the UI hit-test layout is built on, using the inverse of the screen transform.
        /// </summary>
        private Point ScreenToVirtual(Point screenPoint)
        {
            // The inverse is computed on every call. For example, with a transform that scales by
            // 1.5 and shifts x by 40, the screen point (340, 150) maps to (200, 100).
            var toVirtual = Matrix.Invert(_screenTransform);
            return Vector2.Transform(screenPoint.ToVector2(), toVirtual).ToPoint();
        }

        private void EnterBoardSelectFromOnboarding()
        {
            _stage = GameStage.BoardSelect;
            // The tutorial starts only if it has never been seen and is not already running, so it
            // does not restart on a repeat entry.
            if (!ProgressManager.TutorialSeen && !_tutorial.IsActive)
            {
                _tutorial.Start(0);
            }
        }
    }
}
