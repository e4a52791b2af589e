/*
 * Builds the scripted tutorial and renders every frame of the game. BuildTutorialSteps returns the
 * ordered list of tutorial steps. Each step pairs a stage with lambdas that read live fields when
 * they run, so one step can yield a different highlight rectangle or hint from frame to frame.
 * Draw chooses between one screen-space batch for every menu stage and a layered sequence of
 * batches for play: starfield, screen-fixed drifters, board art, players, then HUD and modals. The
 * camera builders and DrawStarfield share a world-to-screen matrix, and the login and register
 * screens rebuild their buttons on each draw.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WelneLia.Core.Gameplay;
using WelneLia.Core.Rendering;
using WelneLia.Core.Tutorial;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace WelneLia.Core;

public partial class Game1 : Game
{
    /// <summary>
    /// The order of the list is the tutorial's order. Each focus lambda returns null when nothing
    /// should be highlighted, and each text lambda is evaluated later, so list indexes such as
    /// _boardSelectButtons[0] are checked for emptiness inside the lambda rather than here.
    /// </summary>
    private List<TutorialStep> BuildTutorialSteps()
    {
        return
        [
            // Offer tutorial when reaching BoardSelect stage (first time)
            new TutorialStep(
                TutorialStepId.Offer,
                GameStage.BoardSelect,
                () => null,
                () => "Hi racer! Would you like a quick tutorial before your first race?"),

            // Welcome + instructions
            new TutorialStep(
                TutorialStepId.Welcome,
                GameStage.BoardSelect,
                () => null,
                () => "I'm Bolt, Nexa's little brother and your co-pilot. Let's learn how to race! Tap to start.",
                TapAnywhere: true),

            // Select Kestrel board
            new TutorialStep(
                TutorialStepId.PickSystem,
                GameStage.BoardSelect,
                () => _boardSelectButtons.Count > 0 ? BoundsOf(_boardSelectButtons[0].Btn) : null,
                () => "Every system is a space race! Tap the Kestrel System for your first race."),

            // Single Player Mode
            new TutorialStep(
                TutorialStepId.SinglePlayer,
                GameStage.ModeSelect,
                () => BoundsOf(_modeSelectSingleButton),
                () => "Tap Single Player to race against Ezi and the gang."),

            // Select 1 Rival
            new TutorialStep(
                TutorialStepId.OneRival,
                GameStage.OpponentSelect,
                () => _opponentCountButtons.Count > 0 ? BoundsOf(_opponentCountButtons[0]) : null,
                () => "Pick ONE rival for your first race. Tap the first card!"),

            // View the race board - highlights the finish tile as seen through the current camera.
            new TutorialStep(
                TutorialStepId.RaceBoard,
                GameStage.Playing,
                () =>
                {
                    // Without the empty check, Tiles.Count - 1 would be -1 and TileCenter would
                    // get an invalid index.
                    if (!IsInPlay() || _board.Tiles.Count == 0)
                        return null;
                    // The camera here is not multiplied by _screenTransform, so the rectangle
                    // comes out in the same virtual coordinates that the overlay batch in Draw
                    // uses.
                    var camera = _viewMode == ViewMode.Cinematic
                        ? BuildCinematicCamera()
                        : BuildOverviewCamera();
                    // The 110-pixel square is centred on the finish tile. A finish tile that lands
                    // at virtual (400, 300) gives Rectangle(345, 245, 110, 110).
                    Vector2 finish = Vector2.Transform(_layout.TileCenter(_board.Tiles.Count - 1), camera);
                    return new Rectangle((int)finish.X - 55, (int)finish.Y - 55, 110, 110);
                },
                () => "This is the race track! Fly from Start to the Finish Line portal to win. Tap to continue.",
                TapAnywhere: true),

            new TutorialStep(
                TutorialStepId.ViewToggle,
                GameStage.Playing,
                () => BoundsOf(_viewToggleButton),
                () => "Tap View to ride inside your ship - it looks awesome! Tap it again any time to see the whole system."),

            // Roll/Dice
            new TutorialStep(
                TutorialStepId.Roll,
                GameStage.Playing,
                () => ResolveFocusTarget(() => null),
                () => ResolveHint("Get ready, racer..."),
                TapAnywhere: false),

            // Watch player move
            new TutorialStep(
                TutorialStepId.WatchMove,
                GameStage.Playing,
                () => null,
                () => "Zoom! Every planet you pass uses 1 fuel.",
                AutoAdvance: () => IsInPlay() && _turns.State != TurnState.Moving && _turns.State != TurnState.AwaitingRoll,
                TapAnywhere: false),

            // Fuel explanation
            new TutorialStep(
                TutorialStepId.Fuel,
                GameStage.Playing,
                () => _playerFuelBarRect,
                () => "This is your fuel tank. Run out and you drift back to Start! Tap to continue.",
                TapAnywhere: true),

            // Question
            new TutorialStep(
                TutorialStepId.Question,
                GameStage.Playing,
                () => ResolveFocusTarget(() => _turns.State == TurnState.ShowingQuestion ? _keypadPanelRect : null),
                () => ResolveHint(IsInPlay() && _turns.State == TurnState.ShowingQuestion
                    ? _turns.LastAnswerWasHuman && !_turns.LastAnswerWasCorrect
                        ? "Oops, not quite! Try again, racer - you've got this!"
                        : "Answer the maths question to refuel! Type the answer and tap OK."
                    : "Here comes a question..."),
                // Completes the moment a human answer is judged right, while the feedback popup
                // is showing, so the tutorial moves on to the next step ("Dollars").
                AutoAdvance: () => IsInPlay()
                    && _turns.State == TurnState.ShowingFeedback
                    && _turns.LastAnswerWasHuman
                    && _turns.LastAnswerWasCorrect,
                TapAnywhere: false,
                AdvanceOnTap: false),

            // Dollars earned - highlight coin slot
            new TutorialStep(
                TutorialStepId.Dollars,
                GameStage.Playing,
                () => _coinSlotRect,
                () => "Correct! You earned LAS dollars. Spend them in the Space Dock on new ships!",
                TapAnywhere: true),

            // Continue button
            new TutorialStep(
                TutorialStepId.Continue,
                GameStage.Playing,
                () => IsInPlay() && _turns.State == TurnState.ShowingFeedback ? BoundsOf(_continueButton) : null,
                () => "Tap Continue to finish your turn.",
                AutoAdvance: () => IsInPlay() && _turns.State != TurnState.ShowingFeedback),

            // Rival Turn
            new TutorialStep(
                TutorialStepId.RivalTurn,
                GameStage.Playing,
                () => null,
                () => "Now watch your rival take a turn!",
                AutoAdvance: () => IsInPlay() && !_turns.ActivePlayer.IsAi && _turns.State == TurnState.AwaitingRoll),

            // Menu button for shop
            new TutorialStep(
                TutorialStepId.MenuBtn,
                GameStage.Playing,
                () => BoundsOf(_menuButton),
                () => "Great racing! Let's visit the Space Dock. Tap Menu.",
                TapAnywhere: false),

            // Back in Menu
            new TutorialStep(
                TutorialStepId.SpaceDock,
                GameStage.BoardSelect,
                () => BoundsOf(_changeShipButton),
                () => "Tap Space Dock to see the ships you can buy.",
                TapAnywhere: false),

            // Select Ship button
            new TutorialStep(
                TutorialStepId.SelectShip,
                GameStage.SpaceDock,
                () => BoundsOf(_spaceDockSelectShipButton),
                () => "Tap Select Ship to look at the ships. You can customize your engines here too!",
                TapAnywhere: false),

            // Ship Selection
            new TutorialStep(
                TutorialStepId.BackToDock,
                GameStage.ShipSelect,
                () => BoundsOf(_shipSelectBackButton),
                () => "Cool ships! Earn more LAS dollars to unlock them. Tap Back.",
                TapAnywhere: false),

            // Back to boards
            new TutorialStep(
                TutorialStepId.BackToBoards,
                GameStage.SpaceDock,
                () => BoundsOf(_spaceDockBackButton),
                () => "Tap Back to return to the systems.",
                TapAnywhere: false),

            // Done
            new TutorialStep(
                TutorialStepId.Done,
                GameStage.BoardSelect,
                () => null,
                () => "You're ready, racer! Only the Kestrel System is open for now. Get a perfect score - every answer right - to unlock the next system, and so on!",
                TapAnywhere: true),
        ];
    }

    /// <summary>
    /// The clear colour shows only where nothing is drawn over it. Menu stages return early, after
    /// their own single batch, and never reach the camera setup used during play.
    /// </summary>
    protected override void Draw(GameTime gameTime)
    {
        GraphicsDevice.Clear(new Color(8, 6, 28));

        switch (_stage)
        {
            case GameStage.Login:
            case GameStage.Register:
            case GameStage.Subscribe:
            case GameStage.NameEntry:
            case GameStage.BoardSelect:
            case GameStage.ModeSelect:
            case GameStage.MultiplayerMenu:
            case GameStage.MultiplayerLobby:
            case GameStage.MultiplayerSearching:
            case GameStage.OpponentSelect:
            case GameStage.SpaceDock:
            case GameStage.ShipSelect:
            case GameStage.FlameSelect:
            case GameStage.FriendsList:
            case GameStage.FriendsInvitePicker:
                // All menu stages share one batch under _screenTransform. The starfield and
                // drifters go first so the stage's own screen is drawn over them.
                _spriteBatch.Begin(transformMatrix: _screenTransform);
                DrawMenuStarfield();
                DrawAmbientDrifters();
                switch (_stage)
                {
                    case GameStage.Login: DrawLoginScreen(); break;
                    case GameStage.Register: DrawRegisterScreen(); break;
                    case GameStage.Subscribe: DrawSubscribeScreen(); break;
                    case GameStage.NameEntry: DrawNameEntryScreen(); break;
                    case GameStage.BoardSelect: DrawBoardSelectMenu(); break;
                    case GameStage.ModeSelect: DrawModeSelectMenu(); break;
                    case GameStage.MultiplayerMenu: DrawMultiplayerMenuScreen(); break;
                    case GameStage.MultiplayerLobby: DrawMultiplayerLobbyScreen(); break;
                    case GameStage.MultiplayerSearching: DrawMultiplayerSearchingScreen(); break;
                    case GameStage.OpponentSelect: DrawOpponentSelectMenu(); break;
                    case GameStage.SpaceDock: DrawSpaceDockMenu(); break;
                    case GameStage.ShipSelect: DrawShipSelectMenu(); break;
                    case GameStage.FlameSelect: DrawFlameSelectMenu(); break;
                    case GameStage.FriendsList: DrawFriendsListScreen(); break;
                    case GameStage.FriendsInvitePicker: DrawFriendsInvitePickerScreen(); break;
                }
                // The popups follow the screen and the tutorial overlay comes last, so each
                // overlay covers what came before it in this batch.
                if (_invitePopupVisible) DrawInvitePopup();
                if (_infoPopup != InfoPopupKind.None) DrawInfoPopup();
                if (_showDownloadAppPopup) DrawDownloadAppPopup();
                if (_tutorial.IsActive) DrawTutorialOverlay();
                _spriteBatch.End();
                // base.Draw must still run on this early-return path, just as it does at the end
                // of the method.
                base.Draw(gameTime);
                return;
        }

        // The world-to-virtual camera comes first and _screenTransform second, so board drawing in
        // world units ends up in real screen pixels.
        Matrix boardCamera = (_viewMode == ViewMode.Cinematic ? BuildCinematicCamera() : BuildOverviewCamera())
                             * _screenTransform;
        // When _cameraWorldRect is set, the background camera uses the same view but caps its zoom
        // at MaxBackgroundZoom. Otherwise it simply reuses boardCamera.
        Matrix starfieldCamera = _cameraWorldRect is not null
            ? (_viewMode == ViewMode.Cinematic
                ? BuildCinematicCamera(Math.Min(CinematicZoom, MaxBackgroundZoom))
                : BuildOverviewCamera(Math.Min(_overviewZoom, MaxBackgroundZoom))) * _screenTransform
            : boardCamera;
        // Pre-render the track road to an offscreen canvas for this camera.
        PreRenderTrackRoad(boardCamera);

        // LinearWrap is needed because DrawStarfield can ask for source rectangles that lie
        // outside the texture, and wrapping tiles the texture instead of clamping it.
        _spriteBatch.Begin(transformMatrix: starfieldCamera, samplerState: SamplerState.LinearWrap);
        DrawStarfield(starfieldCamera);
        _spriteBatch.End();

        // Ambient drifters sit *behind* the planets and board art and stay unzoomed.
        _spriteBatch.Begin(transformMatrix: _screenTransform);
        // These use _screenTransform alone, so drifters keep their screen positions whatever the
        // camera does.
        DrawAmbientDrifters();
        _spriteBatch.End();

        // The sun, decorations, track and board share the board camera, and the order of these
        // calls is their back-to-front order.
        _spriteBatch.Begin(transformMatrix: boardCamera);
        DrawSun();
        DrawDecorations();
        DrawTrack(boardCamera);
        DrawBoard();
        _spriteBatch.End();

        // Point sampling draws player sprites nearest-neighbour instead of blending texels, and
        // this batch comes after the board so tokens sit on top of it.
        _spriteBatch.Begin(samplerState: SamplerState.PointClamp, transformMatrix: boardCamera);
        DrawPlayers();
        _spriteBatch.End();

        // The HUD and every modal use screen space. This batch stays open until the end of the
        // method, so the later overlays are painted over the HUD.
        _spriteBatch.Begin(transformMatrix: _screenTransform);
        DrawCockpitFrame();
        DrawHeader();
        DrawRankingsPanel();
        DrawFooter();

        // Only one of the turn-state popups is drawn. A story is held back while the freeze or
        // jump intro is active.
        if (_turns.State == TurnState.ShowingStory && !IsFreezeIntroActive && !IsJumpIntroActive)
            DrawStoryPopup();
        else if (_turns.State == TurnState.ShowingQuestion)
        {
            DrawQuestionPopup();
        }
        else if (_turns.State == TurnState.ShowingFeedback)
            DrawFeedbackBanner();
        else if (_turns.State == TurnState.GameOver)
            DrawGameOver();

        if (_freezeFlashTimer > 0f)
        {
            // The sine makes the flash rise and fall. When _freezeFlashTimer is half of
            // JumpEffectTotalDuration, sin(π/2) = 1 and the overlay alpha is 0.55. At the full
            // duration sin(π) = 0, so the overlay is invisible.
            float intensity = MathF.Sin(_freezeFlashTimer / JumpEffectTotalDuration * MathF.PI);
            FillRect(new Rectangle(0, 0, VirtualWidth, VirtualHeight), new Color(140, 200, 255) * (intensity * 0.55f));
        }

        // The info popup, download popup and tutorial overlay are drawn after the turn popups so
        // they cover them.
        if (_infoPopup != InfoPopupKind.None)
        {
            DrawInfoPopup();
        }

        if (_showDownloadAppPopup)
            DrawDownloadAppPopup();

        if (_tutorial.IsActive)
            DrawTutorialOverlay();

        // Drawn last so it always sits on top of everything, even other modals.
        if (_waitingActivityOpen)
            DrawWaitingActivityOverlay();

        _spriteBatch.End();

        base.Draw(gameTime);
    }

    /// <summary>
    /// XNA applies these matrices left to right. The player moves to the origin, is scaled, and
    /// then lands at (VirtualWidth/2, 360). With zoom 2, a point 10 world units right of the player
    /// appears 20 virtual pixels right of that spot. zoomOverride lets Draw build the same view at
    /// a capped zoom for the background.
    /// </summary>
    private Matrix BuildCinematicCamera(float? zoomOverride = null)
    {
        Vector2 playerPos = PlayerTokenPosition(ActivePlayerIndex());
        float zoom = zoomOverride ?? CinematicZoom;
        return Matrix.CreateTranslation(-playerPos.X, -playerPos.Y, 0f)
               * Matrix.CreateScale(zoom)
               * Matrix.CreateTranslation(VirtualWidth / 2f, 360f, 0f);
    }

    /// <summary>
    /// This works like the cinematic camera but is anchored on the sun plus the user's pan offset,
    /// which is placed at (VirtualWidth/2, 345).
    /// </summary>
    private Matrix BuildOverviewCamera(float? zoomOverride = null)
    {
        Vector2 anchor = _layout.SunCenter + _overviewPanOffset;
        float anchorX = VirtualWidth / 2f;
        const float ScreenY = 345;
        float zoom = zoomOverride ?? _overviewZoom;
        return Matrix.CreateTranslation(-anchor.X, -anchor.Y, 0f)
               * Matrix.CreateScale(zoom)
               * Matrix.CreateTranslation(anchorX, ScreenY, 0f);
    }

    /// <summary>
    /// When the player is not moving, this is the centre of the player's tile. While moving, it is
    /// the point MoveProgress along the spline that starts at that tile.
    /// </summary>
    private Vector2 ActivePlayerWorldPosition()
    {
        Player active = _turns.ActivePlayer;
        if (_turns.State != TurnState.Moving)
            return _layout.TileCenter(active.TileIndex);
        return SplinePoint(active.TileIndex, _turns.MoveProgress);
    }

    private void DrawStarfield(Matrix worldTransform)
    {
        // A fixed background rectangle, when present, is stretched over its world area and the
        // tiling path below is skipped.
        if (_backgroundWorldRect is {} background)
        {
            _spriteBatch.Draw(_starfieldTexture, background, Color.White);
            return;
        }
        // Inverting the full transform turns the viewport's pixel corners back into world space,
        // which gives the world rectangle currently visible. The real viewport size is used
        // because the transform includes _screenTransform.
        Matrix inverse = Matrix.Invert(worldTransform);
        Vector2 topLeft = Vector2.Transform(Vector2.Zero, inverse);
        Vector2 bottomRight = Vector2.Transform(new Vector2(GraphicsDevice.Viewport.Width, GraphicsDevice.Viewport.Height), inverse);

        Rectangle worldRect = new(
            (int)MathF.Floor(topLeft.X),
            (int)MathF.Floor(topLeft.Y),
            (int)MathF.Ceiling(bottomRight.X - topLeft.X),
            (int)MathF.Ceiling(bottomRight.Y - topLeft.Y));

        // Sample the texture at a fixed pixels-per-world-unit scale so the wrapped starfield
        // stays continuous as the camera pans.
        float sourceScale = _starfieldTexture.Width / StarfieldTileWorldSize;  // pixels per world unit
        // The world coordinates are scaled into texture pixels. For example, a 1024-pixel texture
        // with a 2048-unit tile gives 0.5 pixels per unit, so world x = -300 becomes source x =
        // -150, which LinearWrap wraps around.
        Rectangle source = new(
            (int)(worldRect.X * sourceScale),
            (int)(worldRect.Y * sourceScale),
            (int)(worldRect.Width * sourceScale),
            (int)(worldRect.Height * sourceScale));

        _spriteBatch.Draw(_starfieldTexture, worldRect, source, Color.White);
    }

    private void DrawMenuStarfield()
    {
        // Multiplying the colour by Alpha fades the whole colour, alpha included, which gives each
        // star its own brightness.
        foreach (MenuStar star in _menuStarfield.Stars)
        {
            FillCircle(star.Position, star.Size, new Color(220, 230, 255) * star.Alpha);
        }
    }

    private void DrawAmbientDrifters()
    {
        foreach (Drifter d in _ambient.Drifters)
        {
            // With the origin at the texture centre, Position marks the asteroid's centre and
            // rotation and scale turn around it.
            Vector2 origin = new(_asteroidTexture.Width / 2f, _asteroidTexture.Height / 2f);
            _spriteBatch.Draw(_asteroidTexture, d.Position, null, Color.White * d.Alpha, d.Rotation, origin, d.Scale, SpriteEffects.None, 0f);
        }
    }

    private void DrawSun()
    {
        Vector2 c = _layout.SunCenter;
        // The top-left corner is offset from SunCenter by SunRadius on both axes, and the sprite
        // is always drawn at a fixed 260×260 size.
        Rectangle dest = new((int)(c.X - BoardLayout.SunRadius), (int)(c.Y - BoardLayout.SunRadius), 260, 260);
        _spriteBatch.Draw(_sunTexture, dest, Color.White);
    }

    /// <summary>
    /// The fields are 480 wide and centred, one row every 88 pixels: index 0 sits at y 245 and
    /// index 1 at y 333.
    /// </summary>
    private Rectangle LoginFieldBounds(int index) => new(VirtualWidth / 2 - 240, 245 + index * 88, 480, 48);

    // Register has four fields, so its rows sit closer together than the login rows.
    private Rectangle RegisterFieldBounds(int index) => new(VirtualWidth / 2 - 240, 140 + index * 80, 480, 48);

    /// <summary>
    /// The label is drawn 26 pixels above the box. An active field gets a cyan border that is 2
    /// pixels thick instead of 1.
    /// </summary>
    private void DrawAuthField(Rectangle bounds, string label, string value, bool isPassword, bool active)
    {
        Color border = active ? AccentCyan : new Color(60, 80, 120);
        DrawRoundedPanel(bounds, new Color(10, 14, 34), border, 6, active ? 2 : 1);
        DrawLabel(_font, label, new Vector2(bounds.X, bounds.Y - 26), new Color(140, 160, 200), 2.0f);

        // Password fields show one '*' per character, so only the length is visible.
        string shown = isPassword ? new string('*', value.Length) : value;
        // The blinking cursor is replaced by a space when hidden, so the text does not shift as it
        // blinks.
        if (active)
            shown += _nameCursorVisible ? "|" : " ";
        // Measure a space when empty so the text stays vertically centred.
        Vector2 measured = _displayFont.MeasureString(shown.Length > 0 ? shown : " ") * 0.75f;
        DrawShadowedString(
            _displayFont,
            shown,
            new Vector2(bounds.X + 12, bounds.Y + (bounds.Height - measured.Y) / 2f),
            Color.White,
            0.75f);
    }

    private void DrawLoginScreen()
    {
        var title = _displayFont.MeasureString("SIGN IN");
        DrawShadowedString(_displayFont, "SIGN IN", new Vector2(VirtualWidth / 2f - title.X / 2f, 120f), AccentCyan, 1.0f);

        string[] labels = ["Email", "Password"];
        for (int i = 0; i < 2; i++)
        {
            // No field shows as active while an auth request is busy, so the cursor disappears
            // during submission.
            bool active = _activeField == i && !_authBusy;
            DrawAuthField(LoginFieldBounds(i), labels[i], _inputFields[i] ?? "", isPassword: i == 1, active);
        }

        // A null field turns the lifted comparison null > 0 into false, so the button stays
        // disabled until both fields hold text.
        bool ready = _inputFields[0]?.Length > 0 && _inputFields[1]?.Length > 0 && !_authBusy;
        // The button is rebuilt and stored on each draw, so its label and bounds follow the
        // current busy state.
        _authPrimaryButton = new UiButton { Bounds = new Rectangle(VirtualWidth / 2 - 120, 430, 240, 52), Label = _authBusy ? "Signing in..." : "Sign In" };
        if (ready) DrawButton(_authPrimaryButton);
        else
        {
            // The disabled look is drawn by hand with a dim tint and grey label, instead of
            // through DrawButton.
            NineSlice.Draw(_spriteBatch, _panelLandscape, _authPrimaryButton.Bounds, cornerInset: PanelLandscapeCornerInset,
                tint: new Color(40, 50, 80));
            var textSize = _font.MeasureString(_authPrimaryButton.Label);
            _spriteBatch.DrawString(_font, _authPrimaryButton.Label,
                new Vector2(VirtualWidth / 2f - textSize.X / 2f, 430 + 19f),
                new Color(70, 80, 110));
        }

        // Error text sits just below the primary button, at 430 + 52 + 11.
        if (!string.IsNullOrEmpty(_authStatusText))
        {
            var statusSize = _font.MeasureString(_authStatusText);
            _spriteBatch.DrawString(_font, _authStatusText,
                new Vector2(VirtualWidth / 2f - statusSize.X / 2f, 430 + 52 + 11f),
                new Color(255, 120, 100));
        }

        _authSecondaryButton = new UiButton { Bounds = new Rectangle(VirtualWidth / 2 - 100, 522, 200, 36), Label = "Create Account" };
        DrawButton(_authSecondaryButton);

        // A hint line points new visitors at Create Account.
        var hintSize = _font.MeasureString("New here? Create a free account and start playing - no payment needed.");
        _spriteBatch.DrawString(_font, "New here? Create a free account and start playing - no payment needed.",
            new Vector2(VirtualWidth / 2f - hintSize.X / 2f, 522 + 36 + 17f),
            new Color(140, 200, 255));
    }

    private void DrawRegisterScreen()
    {
        var title = _displayFont.MeasureString("CREATE ACCOUNT");
        DrawShadowedString(_displayFont, "CREATE ACCOUNT", new Vector2(VirtualWidth / 2f - title.X / 2f, 50f), AccentCyan, 1.0f);

        // Only the fourth field is optional. Index 2 is the password and is masked.
        string[] labels = ["Display Name", "Email", "Password (6+ chars)", "Agent Code (optional)"];
        for (int i = 0; i < 4; i++)
        {
            bool active = _activeField == i && !_authBusy;
            DrawAuthField(RegisterFieldBounds(i), labels[i], _inputFields[i] ?? "", isPassword: i == 2, active);
        }

        // Ready needs a name, an email and a password of at least 6 characters, which matches the
        // "6+ chars" label. The agent code is not checked.
        bool ready = _inputFields[0]?.Length > 0 && _inputFields[1]?.Length > 0
            && _inputFields[2]?.Length >= 6 && !_authBusy;
        _authPrimaryButton = new UiButton { Bounds = new Rectangle(VirtualWidth / 2 - 120, 470, 240, 52), Label = _authBusy ? "Creating..." : "Create Account" };
        if (ready) DrawButton(_authPrimaryButton);
        else
        {
            NineSlice.Draw(_spriteBatch, _panelLandscape, _authPrimaryButton.Bounds, cornerInset: PanelLandscapeCornerInset,
                tint: new Color(40, 50, 80));
            var textSize = _font.MeasureString(_authPrimaryButton.Label);
            _spriteBatch.DrawString(_font, _authPrimaryButton.Label,
                new Vector2(VirtualWidth / 2f - textSize.X / 2f, 470 + 17f),
                new Color(70, 80, 110));
        }

        // The status line is placed 8 pixels below the 52-pixel-tall primary button.
        if (!string.IsNullOrEmpty(_authStatusText))
        {
            var statusSize = _font.MeasureString(_authStatusText);
            _spriteBatch.DrawString(_font, _authStatusText,
                new Vector2(VirtualWidth / 2f - statusSize.X / 2f, 470 + 52 + 8f),
                new Color(255, 120, 100));
        }

        // The register screen's secondary button returns to login and is smaller than the login
        // screen's Create Account button.
        _authSecondaryButton = new UiButton { Bounds = new Rectangle(VirtualWidth / 2 - 80, 585, 160, 34), Label = "Back to Login" };
        DrawButton(_authSecondaryButton);
    }
}
