/*
 * Loads every asset and service hook the game needs, then advances the game each frame.
 * LoadContent fills the texture arrays indexed by the ship, flame and board catalogs and wires
 * platform and progress callbacks. It also starts a background auto-login that later overwrites
 * _stage, and renders board thumbnails into render targets. Update captures _prevTurnState before
 * input and simulation run, so UpdateAudio and UpdateEconomy react only to turn-state transitions
 * made this frame. Background tasks report back through pending fields such as
 * _pendingMultiplayerLaunch and _pendingPushSessionId, which Update checks on the game loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core.Audio;
using WelneLia.Core.Board;
using WelneLia.Core.Gameplay;
using WelneLia.Core.Multiplayer;
using WelneLia.Core.Rendering;
using WelneLia.Core.Tutorial;

namespace WelneLia.Core;

public partial class Game1 : Game
{
    /// <summary>
    /// Order matters here: _spriteBatch and _sunTexture must exist before GenerateBoardThumbnails
    /// draws with them, and the ship and flame arrays must be filled before the selected indices
    /// read from them.
    /// </summary>
    protected override void LoadContent()
    {
        _spriteBatch = new SpriteBatch(GraphicsDevice);
        _font = Content.Load<SpriteFont>("GameFont");
        _displayFont = Content.Load<SpriteFont>("GameFontDisplay");

        // A 1×1 white texture that can be stretched to any rectangle and tinted by the draw
        // colour.
        _pixel = new Texture2D(GraphicsDevice, 1, 1);
        _pixel.SetData(new[] { Color.White });
        _circle = Sprites.CreateCircle(GraphicsDevice, 64);
        _disc = Sprites.CreateDisc(GraphicsDevice, 64);

        _sunTexture = Content.Load<Texture2D>("Planets/Sun_Yellow_01-256x256");
        _asteroidTexture = Content.Load<Texture2D>("Planets/Asteroid01");
        _ambient = new AmbientAsteroids(VirtualWidth, VirtualHeight, seed: 1);
        _menuStarfield = new MenuStarfield(VirtualWidth, VirtualHeight, seed: 7);

        // Slot i holds the texture for ShipCatalog.Ships[i], so _selectedShipIndex must lie in [0,
        // Count) or the lookup below throws.
        _shipTextures = new Texture2D[ShipCatalog.Ships.Count];
        for (int i = 0; i < ShipCatalog.Ships.Count; i++)
        {
            _shipTextures[i] = Content.Load<Texture2D>(ShipCatalog.Ships[i].ContentPath);
        }
        _playerShip = _shipTextures[_selectedShipIndex];
        _aiShip = Content.Load<Texture2D>("Ships/AiShip");
        _aiEngineFlame = Content.Load<Texture2D>("Ships/EngineFlameRed");
        _flameTextures = new Texture2D[FlameCatalog.Flames.Count];
        for (int i = 0; i < FlameCatalog.Flames.Count; i++)
        {
            _flameTextures[i] = Content.Load<Texture2D>(FlameCatalog.Flames[i].ContentPath);
        }
        _playerEngineFlame = _flameTextures[_selectedFlameIndex];
        // The overlay asset is optional: a failed load is swallowed, and no frozen masks are
        // built, leaving every _shipFrozenMasks slot null.
        try { _frozenOverlay = Content.Load<Texture2D>("Effects/FrozenOverlay"); } catch { }
        _shipFrozenMasks = new Texture2D[_shipTextures.Length];
        if (_frozenOverlay != null)
        {
            for (int i = 0; i < _shipTextures.Length; i++)
                _shipFrozenMasks[i] = BuildFrozenShipMask(_shipTextures[i]);
        }
        // Loads 4 names × 4 moods = 16 avatars keyed "name_mood", e.g. "Leo_sad" from
        // "Avatars/Leo_sad"; a missing asset still gets its key, mapped to null, so readers must
        // handle a null texture.
        string[] aiNames = { "Nexa", "Ezi", "Clara", "Leo" };
        string[] aiMoods = { "wave", "think", "happy", "sad" };
        foreach (string name in aiNames)
        foreach (string mood in aiMoods)
        {
            string key = $"{name}_{mood}";
            try { _aiAvatarTextures[key] = Content.Load<Texture2D>($"Avatars/{key}"); }
            catch { _aiAvatarTextures[key] = null; }
        }
        _lasCoinIcon = Content.Load<Texture2D>("UI/LasCoin");

        // Progress + keyboard tutorial
        ProgressManager.Load();
        _tutorial = new TutorialManager(BuildTutorialSteps());
        // Finishing the tutorial records it as seen in saved progress and closes the settings
        // panel.
        _tutorial.Completed += () => { ProgressManager.SetTutorialSeen(); _settingsOpen = false; };
        _tutorial.StepChanged += () =>
        {
            Sfx[] voices = { Sfx.AlienTalk1, Sfx.AlienTalk2, Sfx.AlienTalk3 };
            // Post-increment cycles the three voices in turn: counts 0, 1, 2, 3, 4 pick
            // AlienTalk1, 2, 3, 1, 2.
            int idx = _tutorialVoiceIndex++ % 3;
            AudioManager.PlaySfx(voices[idx]);
        };
        PlatformBridge.CharacterInput = ProcessTextInput;

        // Push notifications
        PlatformBridge.PushTokenReceived = (token, platform) => _pendingPushToken = (token, platform);
        // Picks up a token the platform may have delivered before the callback above was assigned;
        // Update registers it once signed in.
        _pendingPushToken = PlatformBridge.LastPushToken;
        // Only the session id of a push message is kept, and only when non-empty; Update joins it
        // later.
        PlatformBridge.PushMessageReceived = (_, _, sessionId) =>
        {
            if (!string.IsNullOrEmpty(sessionId)) _pendingPushSessionId = sessionId;
        };
        // Invite links join on a background task; success only raises a flag, so
        // LaunchMultiplayerGame runs on the game loop in Update. The error text is discarded here.
        PlatformBridge.InviteSessionId = sessionId =>
        {
            _ = Task.Run(async () =>
            {
                var (ok, _) = await MultiplayerManager.JoinByInviteAsync(sessionId);
                if (ok) _pendingMultiplayerLaunch = true;
            });
        };

        // Cloud progress sync while signed in.
        ProgressManager.CloudSaveDelegate = async () =>
        {
            // When signed out there is nothing to upload, so the delegate reports true without a
            // network call.
            if (!Auth.SupabaseAuth.IsAuthenticated) return true;
            return await Auth.SupabaseAuth.SaveProgressAsync(ProgressManager.ToSnapshot());
        };

        // Server-authoritative XP award path.
        ProgressManager.CloudAwardXpDelegate = async (amount, category) =>
        {
            // XP is sent to the server only for signed-in players; signed out, the call returns
            // without awarding anything remotely.
            if (!Auth.SupabaseAuth.IsAuthenticated) return;
            await Auth.SupabaseAuth.AwardXpAsync(amount, category);
        };

        // The login screen shows a busy status while auto-login runs; the task below replaces
        // _stage and clears the busy flag when done.
        _stage = GameStage.Login;
        _authStatusText = "Signing in...";
        _authBusy = true;
        // Not awaited. On success it fetches the access level, reconciles the cloud snapshot into
        // local progress and saves it, then routes. A stored multiplayer session is polled first;
        // with none, a blank player name leads to name entry and anything else to board select. A
        // failed login stays on Login.
        Task.Run(async () =>
        {
            bool autoLoggedIn = await Auth.SupabaseAuth.TryAutoLoginAsync();
            if (autoLoggedIn)
            {
                await Auth.SupabaseAuth.GetAccessLevelAsync();
                var snapshot = await Auth.SupabaseAuth.LoadProgressAsync();
                if (snapshot != null)
                {
                    ProgressManager.ApplySnapshotReconciling(snapshot);
                    ProgressManager.Save();
                }
                ApplyProgressSelections();
                MultiplayerManager.LoadSession();
                if (MultiplayerManager.ActiveSession != null)
                {
                    var pollRes = await MultiplayerManager.PollSessionAsync();
                    // A finished or abandoned session is cleared, and none of the routing branches
                    // runs afterwards, so _stage keeps its Login value.
                    if (pollRes.Status == "completed" || pollRes.Status == "abandoned")
                    {
                        MultiplayerManager.ClearSession();
                    }
                    else if (pollRes.Status == "in_progress")
                    {
                        // "in_progress" and every other status both resume in the multiplayer
                        // lobby.
                        _isMultiplayer = true;
                        _stage = GameStage.MultiplayerLobby;
                    }
                    else
                    {
                        _isMultiplayer = true;
                        _stage = GameStage.MultiplayerLobby;
                    }
                }
                else if (string.IsNullOrEmpty(ProgressManager.PlayerName))
                {
                    _stage = GameStage.NameEntry;
                }
                else
                {
                    EnterBoardSelectFromOnboarding();
                }
            }
            else
            {
                _stage = GameStage.Login;
            }
            _authStatusText = "";
            _authBusy = false;
        });
        // Applies selections from local progress straight away; the login task applies them again
        // after any cloud snapshot is reconciled.
        ApplyProgressSelections();
        _settingsIcon = Content.Load<Texture2D>("UI/SettingsIcon");
        _cockpitFrame = Content.Load<Texture2D>("UI/CockpitFrame");
        _buttonNormal = Content.Load<Texture2D>("UI/ButtonNormal");
        _buttonActive = Content.Load<Texture2D>("UI/ButtonActive");
        _buttonDisabled = Content.Load<Texture2D>("UI/ButtonDisabled");
        _panelLandscape = Content.Load<Texture2D>("UI/PanelLandscape");
        _fuelBarBackground = Content.Load<Texture2D>("UI/FuelBarBackground");
        _fuelBarForeground = Content.Load<Texture2D>("UI/FuelBarForeground");
        _downloadAppButton = Content.Load<Texture2D>("UI/DownloadAppButton");

        // Runs after _spriteBatch, _sunTexture and the fonts are loaded, since the thumbnails are
        // drawn with them.
        GenerateBoardThumbnails();

        // Audio must be loaded before the menu music can start.
        AudioManager.Load(Content);
        AudioManager.PlayMusic(Music.Menu, loop: true);
    }

    /// <summary>
    /// Renders each available board into its own 480×360 render target, stored at the board's
    /// catalog index. Unavailable boards are skipped and leave their slot unset.
    /// </summary>
    private void GenerateBoardThumbnails()
    {
        const int W = 480, H = 360;
        for (int i = 0; i < BoardCatalog.Boards.Count; i++)
        {
            var spec = BoardCatalog.Boards[i];
            if (!spec.IsAvailable) continue;
            var loaded = BoardDesignLoader.LoadBoard(Content, spec);
            var sb = loaded.SystemBounds;
            // Fill the canvas uniformly — no rotation, centred.
            float scale = Math.Max((float)W / sb.Width, (float)H / sb.Height);
            // Matrices combine left to right: move the system centre to the origin, scale, then
            // move it to the canvas centre (240, 180).
            var thumbMatrix = Matrix.CreateTranslation(-sb.Center.X, -sb.Center.Y, 0f)
                            * Matrix.CreateScale(scale)
                            * Matrix.CreateTranslation(W / 2f, H / 2f, 0f);

            var rt = new RenderTarget2D(GraphicsDevice, W, H);
            // Draws go into the new target until it is reset to null after End, which restores the
            // back buffer.
            GraphicsDevice.SetRenderTarget(rt);
            GraphicsDevice.Clear(new Color(6, 8, 22));
            _spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend,
                               SamplerState.LinearClamp, transformMatrix: thumbMatrix);

            _spriteBatch.Draw(loaded.Background, sb, Color.White);

            // Sun at system centre, matching main-screen draw size (260 px).
            var sc = loaded.Layout.SunCenter;
            // The top-left corner is offset by BoardLayout.SunRadius from the sun centre, and the
            // size is fixed at 260 px.
            var sunRect = new Rectangle((int)(sc.X - BoardLayout.SunRadius), (int)(sc.Y - BoardLayout.SunRadius), 260, 260);
            _spriteBatch.Draw(_sunTexture, sunRect, Color.White);

            // Draw orbit decorations (satellites) at their base phase.
            foreach (var dec in loaded.Decorations)
            {
                // Places the decoration on its orbit at BasePhase radians: a radius of 100 at
                // phase 0 sits 100 units right of OrbitCenter.
                var centre = dec.OrbitCenter + dec.OrbitRadius *
                    new Vector2(MathF.Cos(dec.BasePhase), MathF.Sin(dec.BasePhase));
                // Every decoration is sized from the Question tile's box, scaled by its own Scale.
                float boxSize = DesignerBoxSize(TileType.Question) * dec.Scale;
                DrawDesignSprite(dec.Texture, dec.SourceRect, centre, boxSize, MathHelper.ToRadians(dec.RotationDegrees));
            }

            // Draw tile sprites (space stations).
            for (int ti = 0; ti < loaded.Board.Tiles.Count; ti++)
            {
                var td = loaded.Board.Tiles[ti];
                // Tiles without a sprite draw nothing in the thumbnail.
                if (td.SpriteTexture == null) continue;
                var tc = loaded.Layout.TileCenter(ti);
                float tileBoxSize = DesignerBoxSize(td.Type) * td.SpriteScale;
                DrawDesignSprite(td.SpriteTexture, td.SpriteSourceRect, tc, tileBoxSize, 0f);
            }

            _spriteBatch.End();
            GraphicsDevice.SetRenderTarget(null);
            _boardThumbnails[i] = rt;
        }
    }

    /// <summary>
    /// Replaces the board, layout, decorations and background in the fields, then starts a game on
    /// it. RebuildTrackPolyline runs only after the new board and layout are in place.
    /// </summary>
    private void LoadSelectedBoard(BoardSpec spec)
    {
        var loaded = BoardDesignLoader.LoadBoard(Content, spec);
        _board = loaded.Board;
        _layout = loaded.Layout;
        RebuildTrackPolyline();
        _decorations = loaded.Decorations;
        _starfieldTexture = loaded.Background;
        _backgroundWorldRect = loaded.BackgroundWorldRect;
        // The background's world rectangle, when defined, also bounds the camera; otherwise a
        // rectangle is built from the system bounds.
        _cameraWorldRect = loaded.BackgroundWorldRect ?? BuildCameraWorldRect(loaded.SystemBounds);
        // IndexOf returns -1 for a spec not in the catalog, which BoardIndexToMusic maps to
        // Board6.
        _selectedBoardIndex = BoardCatalog.Boards.ToList().IndexOf(spec);
        StartNewGame(_pendingOpponentCount);
        _stage = GameStage.Playing;
        AudioManager.PlayMusic(BoardIndexToMusic(_selectedBoardIndex), loop: true);
        AudioManager.PlaySfx(Sfx.GameStart);
    }

    /// <summary>
    /// Indices 0–4 map to Board1–Board5; any other value, including negatives, plays Board6.
    /// </summary>
    private static Music BoardIndexToMusic(int index) => index switch
    {
        0 => Music.Board1,
        1 => Music.Board2,
        2 => Music.Board3,
        3 => Music.Board4,
        4 => Music.Board5,
        _ => Music.Board6,
    };

    protected override void Update(GameTime gameTime)
    {
        var gp = GamePad.GetState(PlayerIndex.One);
        var kb = Keyboard.GetState();
        // Exit is checked first, every frame and in every stage.
        if (gp.Buttons.Back == ButtonState.Pressed || kb.IsKeyDown(Keys.Escape))
            Exit();

        float dt = (float)gameTime.ElapsedGameTime.TotalSeconds;
        _elapsedSeconds += dt;
        UpdateScreenTransform();

        // Snapshot taken before input and _turns.Update, so a transition caused by either this
        // frame shows up as a difference in UpdateAudio and UpdateEconomy.
        if (_stage == GameStage.Playing) _prevTurnState = _turns.State;
        HandleInput();
        _tutorial.Update(dt, _stage);

        // Typing target stays active during the tutorial's question step.
        if (_stage == GameStage.Playing && (!_tutorial.IsActive
            || _tutorial.Current.Id == TutorialStepId.Question))
            HandleAnswerTyping();

        if (_stage == GameStage.Playing)
        {
            // Single-player simulation is scaled by _gameSpeed; multiplayer always runs at real
            // time.
            float simDt = _isMultiplayer ? dt : dt * _gameSpeed;
            _turns.Update(simDt);
            UpdateAudio();
            UpdateEconomy();
            if (_earnPopupTimer > 0f) _earnPopupTimer -= simDt;
            UpdateActivePlayerHeading();
            UpdateShipEffects(simDt);

            // Debug keys fire once per press, compared against _debugPrevKeyboard. That snapshot
            // is updated only while Playing and is separate from the one HandleAnswerTyping uses.
            // F1 fakes a jump 400 right and 200 up, F2 and F3 set and clear the freeze, and F4
            // plays the hyper-drive flash.
            var dbgKb = Keyboard.GetState();
            bool DebugKeyPressed(Keys key) => dbgKb.IsKeyDown(key) && !_debugPrevKeyboard.IsKeyDown(key);
            if (DebugKeyPressed(Keys.F1))
            {
                _jumpEffectActive = true;
                _jumpEffectTimer = 0f;
                _jumpFromWorld = _layout.TileCenter(_turns.ActivePlayer.TileIndex);
                _jumpToWorld = _jumpFromWorld + new Vector2(400f, -200f);
                _jumpPlayer = _turns.ActivePlayer;
            }
            if (DebugKeyPressed(Keys.F2))
                _turns.ActivePlayer.FrozenNextTurn = true;
            if (DebugKeyPressed(Keys.F3))
                _turns.ActivePlayer.FrozenNextTurn = false;
            if (DebugKeyPressed(Keys.F4))
            {
                _hyperDriveFlashActive = true;
                _hyperDriveFlashTimer = 0f;
                _hyperDrivePlayer = _turns.ActivePlayer;
            }
            _debugPrevKeyboard = dbgKb;
        }

        // Menu backgrounds and shop flash timers advance in real time in every stage.
        _ambient.Update(dt);
        _menuStarfield.Update(dt);
        TickFlashTimers(_shipBuyFlashTimers, dt);
        TickFlashTimers(_flameBuyFlashTimers, dt);

        _nameCursorTimer += dt;
        // The cursor toggles every 0.5 s; resetting to zero drops any overshoot past the
        // threshold.
        if (_nameCursorTimer >= 0.5f)
        {
            _nameCursorTimer = 0f;
            _nameCursorVisible = !_nameCursorVisible;
        }
        if (_lockedBoardPopupTimer > 0f) _lockedBoardPopupTimer -= dt;
        // The flag is cleared before launching, so a success reported by a background join
        // launches only once.
        if (_pendingMultiplayerLaunch)
        {
            _pendingMultiplayerLaunch = false;
            LaunchMultiplayerGame();
        }

        // Polls on a timer while in the lobby, while searching, or in a multiplayer match, using
        // the matchmaking interval only while searching. Each poll runs as a fire-and-forget task.
        if (_stage == GameStage.MultiplayerLobby || _stage == GameStage.MultiplayerSearching
            || (_stage == GameStage.Playing && _isMultiplayer))
        {
            float pollInterval = _stage == GameStage.MultiplayerSearching ? MatchmakingPollInterval : MultiplayerPollInterval;
            _multiplayerPollTimer += dt;
            if (_multiplayerPollTimer >= pollInterval)
            {
                _multiplayerPollTimer = 0f;
                _ = Task.Run(TickMultiplayerPollAsync);
            }
        }
        // Register push token once auth is ready.
        if (_pendingPushToken is { } pushToken && Auth.SupabaseAuth.IsAuthenticated)
        {
            _pendingPushToken = null;
            PlatformBridge.Log("registering push token now that auth is ready");
            _ = Task.Run(async () => await FriendsManager.RegisterPushTokenAsync(pushToken.token, pushToken.platform));
        }

        // A pushed session waits while an invite popup is open; a failed join shows an in-app
        // notice, with fallback text when no error is given.
        if (_pendingPushSessionId is { } pushSid && !_invitePopupVisible)
        {
            _pendingPushSessionId = null;
            _ = Task.Run(async () => {
                var (success, error) = await MultiplayerManager.JoinByInviteAsync(pushSid);
                if (success)
                    _pendingMultiplayerLaunch = true;
                else
                    PlatformBridge.InAppNotify("Multiplayer invite", error ?? "Could not accept invite.");
            });
        }

        var pollStage = _stage;
        // Invites are polled only on the board and ship select screens while signed in and no
        // popup is open. A poll starts when the countdown reaches zero, then the countdown rearms
        // at 5 s; only the first pending invite is shown.
        if ((pollStage == GameStage.BoardSelect || pollStage == GameStage.ShipSelect) && Auth.SupabaseAuth.IsAuthenticated
            && !_invitePopupVisible)
        {
            _invitePollTimer -= dt;
            if (_invitePollTimer <= 0f)
            {
                _invitePollTimer = 5f;
                _ = Task.Run(async () =>
                {
                    var pending = await FriendsManager.GetPendingInvitesAsync();
                    if (pending.Length > 0)
                    {
                        _pendingInvite = pending[0];
                        _invitePopupVisible = true;
                    }
                });
            }
        }

        base.Update(gameTime);
    }

    /// <summary>
    /// Turns physical key presses into the same characters HandleKeypadKey takes: digits, '\b' for
    /// Backspace and '\r' for Enter. Presses count only for a human player's question.
    /// </summary>
    private void HandleAnswerTyping()
    {
        var kb = Keyboard.GetState();
        bool JustPressed(Keys k) => kb.IsKeyDown(k) && !_previousKeyboard.IsKeyDown(k);

        if (_turns.State == TurnState.ShowingQuestion && !_turns.ActivePlayer.IsAi)
        {
            foreach (var k in DigitKeys)
            {
                if (JustPressed(k))
                {
                    // NumPad keys come after D0–D9 in the Keys enum, so the comparison picks the
                    // offset: NumPad7 gives '7', and D3 gives '3'.
                    char digit = (char)('0' + ((k >= Keys.NumPad0) ? (int)k - (int)Keys.NumPad0 : (int)k - (int)Keys.D0));
                    HandleKeypadKey(digit);
                }
            }
            if (JustPressed(Keys.Back)) HandleKeypadKey('\b');
            if (JustPressed(Keys.Enter)) HandleKeypadKey('\r');
        }

        // Updated on every call, even outside the question state, so a key held before a question
        // opens does not count as a new press.
        _previousKeyboard = kb;
    }

    /// <summary>
    /// Points the moving ship along the track by sampling the spline 0.05 ahead. From t ≥ 0.95 it
    /// samples 0.05 into the next segment, clamped to Count − 2 so it never goes past the last
    /// segment.
    /// </summary>
    private void UpdateActivePlayerHeading()
    {
        if (_turns.State != TurnState.Moving) return;
        var p = _turns.ActivePlayer;
        float t = _turns.MoveProgress;
        var cur = SplinePoint(p.TileIndex, t);
        Vector2 next;
        if (t < 0.95f)
            next = SplinePoint(p.TileIndex, t + 0.05f);
        else
        {
            int dest = Math.Min(p.TileIndex + 1, _board.Tiles.Count - 2);
            next = SplinePoint(dest, 0.05f);
        }
        var dir = next - cur;
        // Directions shorter than 0.1 units keep the previous heading rather than take an unstable
        // angle from a near-zero vector.
        if (dir.LengthSquared() > 0.01f) p.Heading = MathF.Atan2(dir.Y, dir.X);
    }

    private void UpdateShipEffects(float dt)
    {
        // Pending effects are consumed from the turn manager, so each jump or hyper drive starts
        // its animation and sound once.
        var jump = _turns.ConsumePendingJumpEffect();
        if (jump != null)
        {
            var (type, from, to) = jump.Value;
            _jumpEffectActive = true;
            _jumpEffectTimer = 0f;
            _jumpFromWorld = _layout.TileCenter(from);
            _jumpToWorld = _layout.TileCenter(to);
            _jumpPlayer = _turns.ActivePlayer;
            AudioManager.PlaySfx(Sfx.JumpTeleport);
        }
        if (_jumpEffectActive)
        {
            _jumpEffectTimer += dt;
            if (_jumpEffectTimer >= JumpEffectTotalDuration) _jumpEffectActive = false;
        }

        if (_turns.ConsumePendingHyperDriveEffect())
        {
            _hyperDriveFlashActive = true;
            _hyperDriveFlashTimer = 0f;
            _hyperDrivePlayer = _turns.ActivePlayer;
            AudioManager.PlaySfx(Sfx.HyperDrive);
        }
        if (_hyperDriveFlashActive)
        {
            _hyperDriveFlashTimer += dt;
            if (_hyperDriveFlashTimer >= HyperDriveFlashDuration) _hyperDriveFlashActive = false;
        }

        // The freeze flash may step below zero, while both intro timers are clamped at zero.
        if (_freezeFlashTimer > 0f) _freezeFlashTimer -= dt;
        if (_freezeIntroTimer > 0f) _freezeIntroTimer = Math.Max(0f, _freezeIntroTimer - dt);
        if (_jumpIntroTimer > 0f) _jumpIntroTimer = Math.Max(0f, _jumpIntroTimer - dt);
    }

    /// <summary>
    /// Matches the same story text that UpdateAudio checks when it starts the freeze intro timer.
    /// </summary>
    private bool IsFreezeIntroActive =>
        _freezeIntroTimer > 0f && _turns.State == TurnState.ShowingStory && _turns.StoryMessage.Contains("frozen");

    private bool IsJumpIntroActive =>
        _jumpIntroTimer > 0f && _turns.State == TurnState.ShowingStory
        && (_turns.StoryMessage.Contains("burst of energy") || _turns.StoryMessage.Contains("space warp grabs"));

    /// <summary>
    /// Plays sounds only on the frame the turn state changes. Feedback sounds are chosen by the
    /// first keyword that matches, so text with both "Refueled" and "Correct" plays Refueled;
    /// unmatched text plays WrongAnswer.
    /// </summary>
    private void UpdateAudio()
    {
        var state = _turns.State;
        bool changed = state != _prevTurnState;

        if (changed)
        {
            switch (state)
            {
                case TurnState.ShowingQuestion:
                    AudioManager.PlaySfx(Sfx.QuestionAppears);
                    break;

                case TurnState.ShowingFeedback:
                    {
                        var msg = _turns.FeedbackMessage;
                        if (msg.Contains("Out of fuel"))
                            AudioManager.PlaySfx(Sfx.OutOfFuel);
                        else if (msg.Contains("Still frozen"))
                            AudioManager.PlaySfx(Sfx.Frozen);
                        else if (msg.Contains("Refueled") || msg.Contains("Tank's full") || msg.Contains("refuelled"))
                            AudioManager.PlaySfx(Sfx.Refueled);
                        else if (msg.Contains("Correct") || msg.Contains("Engines restarted") || msg.Contains("Engines reignited") || msg.Contains("free to move"))
                            AudioManager.PlaySfx(Sfx.CorrectAnswer);
                        else
                            AudioManager.PlaySfx(Sfx.WrongAnswer);
                        break;
                    }

                // Victory music and sound play on any game over, whoever won.
                case TurnState.GameOver:
                    AudioManager.PlayMusic(Music.Victory, loop: false);
                    AudioManager.PlaySfx(Sfx.PlayerWins);
                    CommitMultiplayerGameOverIfIWon();
                    break;

                case TurnState.ShowingStory:
                    if (_turns.StoryMessage.Contains("frozen"))
                    {
                        _freezeFlashTimer = JumpEffectTotalDuration;
                        _freezeIntroTimer = FreezeIntroDuration;
                        _freezeIntroPlayer = _turns.ActivePlayer;
                    }
                    else if (_turns.StoryMessage.Contains("burst of energy") || _turns.StoryMessage.Contains("space warp grabs"))
                    {
                        _jumpIntroTimer = JumpIntroDuration;
                    }
                    else if (_turns.StoryMessage.Contains("fuel leak"))
                    {
                        AudioManager.PlaySfx(Sfx.OutOfFuel);
                    }
                    break;

                case TurnState.AwaitingRoll:
                    if (_turns.ActivePlayer.IsAi)
                        AudioManager.PlaySfx(Sfx.AlienTalk1 + Random.Shared.Next(3));
                    break;
            }
        }

        // The engine loop starts on entering Moving and stops on leaving it.
        if (changed)
        {
            if (state == TurnState.Moving)
                AudioManager.StartEngineLoop();
            else if (_prevTurnState == TurnState.Moving)
                AudioManager.StopEngineLoop();
        }

        _turns.ConsumeStepSound();
    }

    /// <summary>
    /// Rewards are paid only on the frame the state changes, so a feedback state lasting many
    /// frames pays once.
    /// </summary>
    private void UpdateEconomy()
    {
        var state = _turns.State;
        if (state == _prevTurnState) return;

        if (state == TurnState.ShowingFeedback
            && _turns.LastAnswerWasHuman
            && _turns.LastAnswerWasCorrect)
        {
            // Earn credits + XP for answering the question correctly.
            ProgressManager.EarnFromCorrectAnswer(
                _turns.LastAnswerFactorA, _turns.LastAnswerFactorB);
            // Popup figures are computed here: factors 7 and 8 show 15 credits and 45 XP.
            _lastEarnedCredits = _turns.LastAnswerFactorA + _turns.LastAnswerFactorB;
            _lastEarnedXp = _lastEarnedCredits * 3;
            _earnPopupTimer = 2.0f;
        }

        // Board-completion bonus for the human who finishes first. The
        // perfect-game flag drives the unlock of the next board.
        if (state == TurnState.GameOver)
        {
            // Only a human winner earns the bonus; a perfect game also unlocks the board after the
            // current one.
            var winner = _turns.Winner;
            if (winner != null && !winner.IsAi)
            {
                ProgressManager.AwardWinBonus(_selectedBoardIndex);
                if (_turns.PerfectGameForHuman)
                    ProgressManager.UnlockNextBoard(BoardCatalog.Boards[_selectedBoardIndex].Id);
            }
        }
    }

    /// <summary>
    /// Expired timers are removed before the rest are decremented, so a timer that drops to zero or
    /// below survives one more frame. For example, 0.01 with dt 0.016 becomes −0.006 and is removed
    /// on the next tick. ToList snapshots the keys so the dictionary can change during the loops.
    /// </summary>
    private static void TickFlashTimers(Dictionary<int, float> timers, float dt)
    {
        foreach (var key in timers.Where(kv => kv.Value <= 0f).Select(kv => kv.Key).ToList())
            timers.Remove(key);
        foreach (var key in timers.Keys.ToList())
            timers[key] -= dt;
    }

}
