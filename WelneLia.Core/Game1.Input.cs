/*
 * Reads touch or mouse input once per frame and sends each new press through a fixed chain of
 * modal layers before the tap handler for the current GameStage sees it. The layers are the
 * waiting-activity panel, the tutorial offer, the tutorial's own verdict and the invite popup. A
 * press that no handler claims in the overview view starts a camera pan. Wheel zoom, pinch zoom
 * and drag panning all write _overviewZoom and _overviewPanOffset and then call
 * ClampOverviewToBackground, which keeps the view inside the rectangle that BuildCameraWorldRect
 * produces. Multiplayer tap handlers start background tasks that report back through status text,
 * _stage or _pendingMultiplayerLaunch, while TickMultiplayerPollAsync polls for the current stage
 * and copies remote player state into _turns. Press and release detection depends on
 * _previousPointerDown, which HandleInput updates on every return path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using WelneLia.Core.Audio;
using WelneLia.Core.Auth;
using WelneLia.Core.Board;
using WelneLia.Core.Gameplay;
using WelneLia.Core.Multiplayer;
using WelneLia.Core.Rendering;
using WelneLia.Core.Tutorial;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Input.Touch;

namespace WelneLia.Core;

public partial class Game1 : Game
{
    /// <summary>
    /// Keeps the virtual height fixed and derives VirtualWidth from the viewport's aspect ratio,
    /// then scales so the virtual height fills the screen height. Because of this, tx only absorbs
    /// the fraction lost when VirtualWidth is truncated to an int. Example: VirtualHeight 500 on a
    /// 1000x800 viewport gives VirtualWidth 625 and scale 1.6, so 625 * 1.6 = 1000 and tx = 0.
    /// </summary>
    private void UpdateScreenTransform()
    {
        // Clamping to at least 1 keeps the aspect ratio and scale finite when the viewport reports
        // a zero size.
        int screenWidth = Math.Max(1, GraphicsDevice.Viewport.Width);
        int screenHeight = Math.Max(1, GraphicsDevice.Viewport.Height);
        VirtualWidth = (int)(VirtualHeight * ((float)screenWidth / screenHeight));
        float scale = (float)screenHeight / VirtualHeight;
        float tx = (screenWidth - VirtualWidth * scale) / 2f;
        _screenTransform = Matrix.CreateScale(scale) * Matrix.CreateTranslation(tx, 0f, 0f);
    }

    // ─────────────────────────────────────────────────────────────────────────
    // Input
    // ─────────────────────────────────────────────────────────────────────────

    private void HandleInput()
    {
        // The touch state is read once and reused, and its count decides pinch handling, the
        // pointer source and whether a pan may start or continue.
        TouchCollection touches = TouchPanel.GetState();

        // Pinch-to-zoom: two-finger pinch adjusts _overviewZoom and suppresses
        // normal panning for those frames.
        if (_stage == GameStage.Playing && touches.Count >= 2 && _viewMode == ViewMode.Overview && !_tutorial.IsActive)
        {
            HandlePinchZoom(touches);
        }
        else
        {
            // Forgetting the last distance makes the next pinch begin by only recording a
            // distance, instead of comparing against a stale gesture and jumping the zoom.
            _previousPinchDistance = null;
        }

        Point rawPos;
        // Unified pointer state: mouse button or a pressed/moved touch.
        bool isDown;
        // Touch takes precedence over the mouse: while any touch is present the mouse is not read
        // this frame, wheel included.
        if (touches.Count > 0)
        {
            // Use the primary touch for all pointer interactions (tap + drag).
            var t = touches[0];
            rawPos = new Point((int)t.Position.X, (int)t.Position.Y);
            // A Released touch counts as up, so lifting the finger yields justReleased on that
            // same frame.
            isDown = t.State == TouchLocationState.Pressed ||
                     t.State == TouchLocationState.Moved;
        }
        else
        {
            MouseState mouse = Mouse.GetState();
            rawPos = mouse.Position;
            isDown = mouse.LeftButton == ButtonState.Pressed;

            // Scroll-wheel zoom (mouse only — no equivalent on touch).
            if (_stage == GameStage.Playing && !_tutorial.IsActive)
            {
                HandleScrollZoom(mouse);
            }
            else
            {
                _previousScrollValue = mouse.ScrollWheelValue;
            }
        }

        // Edges are found against the previous frame, so holding the pointer fires justPressed on
        // a single frame only, and taps act on press rather than on release.
        bool justPressed  =  isDown && !_previousPointerDown;
        bool justReleased = !isDown &&  _previousPointerDown;

        if (justPressed)
        {
            // Waiting-activity panel is modal — takes the entire tap before
            // tutorial or anything else gets a look in.
            if (_waitingActivityOpen)
            {
                HandleWaitingActivityTap(ScreenToVirtual(rawPos));
                _previousPointerDown = isDown;
                return;
            }

            // With no tutorial running, the verdict stays PassThrough and the stage handler always
            // sees the tap.
            TapVerdict tutorialVerdict = TapVerdict.PassThrough;

            if (_tutorial.IsActive)
            {
                var pt = ScreenToVirtual(rawPos);
                // The offer step is handled before OnTap, and only its yes and no buttons act.
                // Every other tap is dropped so no stage button can fire behind the prompt.
                if (_tutorial.Current.Id == TutorialStepId.Offer)
                {
                    if (_tutorialYesButton?.Contains(pt) == true)
                    {
                        AudioManager.PlaySfx(Sfx.ButtonClick);
                        _tutorial.Advance();
                    }
                    else if (_tutorialNoButton?.Contains(pt) == true)
                    {
                        AudioManager.PlaySfx(Sfx.ButtonClick);
                        _tutorial.Skip();
                    }
                    _previousPointerDown = isDown;
                    return; // swallow all other taps while the offer prompt is up
                }
                // Swallow stops the stage handler from running, while PassThroughAndAdvance lets
                // it run and then advances the tutorial below.
                tutorialVerdict = _tutorial.OnTap(pt, _stage);
            }

            // Invite popup swallows all taps while visible.
            if (_invitePopupVisible)
            {
                // The tutorial's OnTap has already run for this press by the time the invite popup
                // consumes it.
                HandleInvitePopupTap(ScreenToVirtual(rawPos));
                _previousPointerDown = isDown;
                return;
            }

            // Swallow = modal gate closed, ignore the tap entirely.
            bool handled = tutorialVerdict == TapVerdict.Swallow;

            if (!handled)
            {
                // Each stage handler returns true when it claimed the tap. Stages not listed here,
                // Playing included, fall through to HandleButtonTap.
                bool stageHandled = _stage switch
                {
                    GameStage.Login             => HandleLoginTap(ScreenToVirtual(rawPos)),
                    GameStage.Register          => HandleRegisterTap(ScreenToVirtual(rawPos)),
                    GameStage.Subscribe         => HandleSubscribeTap(ScreenToVirtual(rawPos)),
                    GameStage.NameEntry         => HandleNameEntryTap(ScreenToVirtual(rawPos)),
                    GameStage.BoardSelect       => HandleBoardSelectTap(ScreenToVirtual(rawPos)),
                    GameStage.ModeSelect        => HandleModeSelectTap(ScreenToVirtual(rawPos)),
                    GameStage.MultiplayerMenu      => HandleMultiplayerMenuTap(ScreenToVirtual(rawPos)),
                    GameStage.MultiplayerLobby     => HandleMultiplayerLobbyTap(ScreenToVirtual(rawPos)),
                    GameStage.MultiplayerSearching => HandleMultiplayerSearchingTap(ScreenToVirtual(rawPos)),
                    GameStage.OpponentSelect    => HandleOpponentSelectTap(ScreenToVirtual(rawPos)),
                    GameStage.SpaceDock         => HandleSpaceDockTap(ScreenToVirtual(rawPos)),
                    GameStage.ShipSelect        => HandleShipSelectTap(ScreenToVirtual(rawPos)),
                    GameStage.FlameSelect       => HandleFlameSelectTap(ScreenToVirtual(rawPos)),
                    GameStage.FriendsList              => HandleFriendsListTap(ScreenToVirtual(rawPos)),
                    GameStage.FriendsInvitePicker     => HandleFriendsInvitePickerTap(ScreenToVirtual(rawPos)),
                    _                                 => HandleButtonTap(ScreenToVirtual(rawPos)),
                };
                handled = stageHandled;
            }

            bool tutorialAdvanceRequested = tutorialVerdict == TapVerdict.PassThroughAndAdvance;

            // Advance runs after the stage handler, so any stage change the tap made is already
            // applied when the tutorial step moves on.
            if (tutorialAdvanceRequested)
            {
                _tutorial.Advance();
            }

            // Begin a pan drag only when the tap didn't land on a button and
            // we're in the overview (the planetary system view can pan).
            if (!handled && _stage == GameStage.Playing && _viewMode == ViewMode.Overview && touches.Count <= 1)
            {
                // The start point and start offset are stored so that UpdatePan can measure each
                // frame from the drag origin instead of adding up per-frame deltas.
                _isPanning        = true;
                _panDragStartScreen = rawPos;
                _panDragStartOffset = _overviewPanOffset;
            }
        }
        else if (isDown && _isPanning && touches.Count <= 1)
        {
            // Dragging continues only while a single pointer is down. A second finger skips this
            // and also ends the pan just below.
            UpdatePan(rawPos);
        }

        // A second touch cancels the pan outright, so after a pinch the user must press again to
        // pan.
        if (justReleased || touches.Count >= 2)
        {
            _isPanning = false;
        }

        _previousPointerDown = isDown;
    }

    /// <summary>
    /// The zoom multiplier compounds per wheel click. Example: a delta of 240 gives 1.1^2 = 1.21,
    /// and a delta of -120 gives 1/1.1 ≈ 0.909, before clamping to the min and max zoom.
    /// </summary>
    private void HandleScrollZoom(MouseState mouse)
    {
        // MonoGame reports the wheel as a running total. The stored previous value follows the
        // wheel outside play too, so scrolling done elsewhere does not jump the zoom here.
        int scrollDelta = mouse.ScrollWheelValue - _previousScrollValue;
        _previousScrollValue = mouse.ScrollWheelValue;

        // Outside the overview view the wheel delta is consumed and discarded, so it has no
        // delayed effect once the overview is shown.
        if (scrollDelta != 0 && _viewMode == ViewMode.Overview)
        {
            // Each standard wheel click is 120 units; zoom 10% per click.
            float multiplier = MathF.Pow(1.10f, scrollDelta / 120f);
            _overviewZoom = Math.Clamp(_overviewZoom * multiplier, MinOverviewZoom, MaxOverviewZoom);
            ClampOverviewToBackground();
        }
    }

    /// <summary>
    /// Zoom scales by the ratio of finger spacing between frames. Example: spacing going from 200
    /// to 220 pixels multiplies the zoom by 1.1. The first frame of a pinch only records the
    /// distance.
    /// </summary>
    private void HandlePinchZoom(TouchCollection touches)
    {
        float distance = Vector2.Distance(touches[0].Position, touches[1].Position);

        // The previous > 1 check avoids dividing by a near-zero distance when both fingers start
        // almost on the same spot.
        if (_previousPinchDistance is float previous && previous > 1f)
        {
            float scale = distance / previous;
            _overviewZoom = Math.Clamp(_overviewZoom * scale, MinOverviewZoom, MaxOverviewZoom);
            ClampOverviewToBackground();
        }

        _previousPinchDistance = distance;
    }

    /// <summary>
    /// Converts the drag to virtual units and then to world units by dividing by zoom. Example: at
    /// zoom 2, a 100-unit drag to the right moves the offset 50 units left of its value at drag
    /// start.
    /// </summary>
    private void UpdatePan(Point currentMouseScreen)
    {
        Vector2 startVirtual = ScreenToVirtual(_panDragStartScreen).ToVector2();
        Vector2 currentVirtual = ScreenToVirtual(currentMouseScreen).ToVector2();

        // Drag right should make the world move right-ish, i.e. offset moves
        // the opposite way. Scale by the current zoom level so panning feels
        // consistent regardless of how far in we're zoomed.
        Vector2 screenDelta = currentVirtual - startVirtual;
        _overviewPanOffset = _panDragStartOffset - screenDelta / _overviewZoom;
        ClampOverviewToBackground();
    }

    /// <summary>
    /// Builds a rectangle centred on the origin whose half-size is 1.5 times the farthest system
    /// edge on each axis, with floors of 6000 horizontally and 2200 vertically. Example: bounds
    /// Left -3000, Right 5000, Top -1000, Bottom 1000 give half-sizes 7500 and 2200, so the result
    /// is (-7500, -2200, 15000, 4400).
    /// </summary>
    private static Rectangle BuildCameraWorldRect(Rectangle systemBounds)
    {
        float horizontalExtent = Math.Max(Math.Abs(systemBounds.Left), Math.Abs(systemBounds.Right));
        float verticalExtent = Math.Max(Math.Abs(systemBounds.Top), Math.Abs(systemBounds.Bottom));
        float width = Math.Max(horizontalExtent * 1.5f, 6000f);
        float height = Math.Max(verticalExtent * 1.5f, 2200f);

        return new Rectangle((int)-width, (int)-height, (int)(width * 2f), (int)(height * 2f));
    }

    private void ClampOverviewToBackground()
    {
        // Does nothing until a camera world rectangle has been assigned, leaving zoom and pan
        // unclamped.
        if (_cameraWorldRect is not Rectangle bg)
        {
            return;
        }

        float virtualWidth = VirtualWidth;
        float virtualHeight = 550f;

        // Zoom floor: the zoom level at which the viewport exactly fills the camera
        // world width. min = max(virtualWidth / cameraWorldWidth, virtualHeight /
        // cameraWorldHeight) so both axes are fully covered — no empty edges can
        // appear. Once min > MinOverviewZoom, scroll-out reaches the floor and stops.
        float minZoom = Math.Max(virtualWidth / bg.Width, virtualHeight / bg.Height);
        _overviewZoom = Math.Clamp(_overviewZoom, Math.Max(MinOverviewZoom, minZoom), MaxOverviewZoom);

        // Pan limits use the zoom capped at MaxBackgroundZoom, so zooming in past that cap does
        // not widen the range the pivot may move in.
        float panZoom  = Math.Min(_overviewZoom, MaxBackgroundZoom);
        float halfVisW = virtualWidth  / 2f / panZoom;
        float halfVisH = virtualHeight / 2f / panZoom;

        // Pan pivot = SunCenter + panOffset.
        Vector2 pivot = _layout.SunCenter + _overviewPanOffset;

        // Keep the visible rect inside the camera world bounds.
        float xLo = bg.Left + halfVisW;
        float xHi = bg.Right - halfVisW;
        float yLo = bg.Top + halfVisH;
        float yHi = bg.Bottom - halfVisH;

        // When the visible span is wider than the world on an axis, xLo ends up above xHi. The
        // pivot is then centred on that axis, because Math.Clamp throws when its minimum exceeds
        // its maximum.
        pivot.X = xLo <= xHi ? Math.Clamp(pivot.X, xLo, xHi) : bg.Center.X;
        pivot.Y = yLo <= yHi ? Math.Clamp(pivot.Y, yLo, yHi) : bg.Center.Y;

        // The clamped pivot is converted back to an offset relative to SunCenter, which is the
        // form the rest of the code stores.
        _overviewPanOffset = pivot - _layout.SunCenter;
    }

    /// <summary>
    /// Any tap while an info popup is open closes it and is consumed, even when it lands on the
    /// other hitbox. Otherwise the credits or XP hitbox opens its popup.
    /// </summary>
    private bool HandleInfoPopupTap(Point pt)
    {
        if (_infoPopup != InfoPopupKind.None)
        {
            _infoPopup = InfoPopupKind.None;
            return true;
        }
        if (_creditsHitbox.Contains(pt)) { _infoPopup = InfoPopupKind.Credits; return true; }
        if (_xpHitbox.Contains(pt))      { _infoPopup = InfoPopupKind.Xp;      return true; }
        return false;
    }

    /// <summary>
    /// Checks run in priority order: info popups, the download popup, the settings overlay, the
    /// menu buttons, the locked-board popup and then the board buttons. Because the menu buttons
    /// come before the popup check, they still work while the locked-board popup is showing.
    /// </summary>
    private bool HandleBoardSelectTap(Point virtualPoint)
    {
        if (HandleInfoPopupTap(virtualPoint)) return true;

        if (_showDownloadAppPopup)
        {
            return HandleDownloadAppPopupTap(virtualPoint);
        }
        // While the settings overlay is up, it owns the entire surface —
        // backdrop taps swallow silently rather than firing now-hidden buttons.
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
        if (_financeGameMenuButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            SupabaseAuth.OpenExternally(FinanceGameUrl);
            return true;
        }
        if (_downloadAppMenuButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _showDownloadAppPopup = true;
            return true;
        }
        if (_changeShipButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _stage = GameStage.SpaceDock;
            return true;
        }
        if (_friendsButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            OpenFriendsList();
            return true;
        }
        // A positive timer means the locked-board popup is showing. Any tap other than its
        // subscribe button just dismisses it.
        if (_lockedBoardPopupTimer > 0f)
        {
            if (_lockedBoardNeedsSubscription && _lockedBoardSubscribeButton?.Contains(virtualPoint) == true)
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                _lockedBoardPopupTimer = 0f;
                _subscribeFromSettings = true;
                _stage = GameStage.Subscribe;
                return true;
            }
            _lockedBoardPopupTimer = 0f;
            return true; // swallow the tap but keep popup dismiss-on-tap feel
        }
        foreach (var (button, index) in _boardSelectButtons)
        {
            if (button.Contains(virtualPoint))
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                // Each button is paired with its index into BoardCatalog.Boards, and that index
                // selects the spec carried into mode selection.
                _pendingBoardSpec = BoardCatalog.Boards[index];
                _stage = GameStage.ModeSelect;
                return true;
            }
        }
        foreach (var (button, index) in _lockedBoardButtons)
        {
            if (button.Contains(virtualPoint))
            {
                _lockedBoardPopupTimer = 5f;
                // The subscribe button in the popup only acts when the cached access level is
                // None.
                _lockedBoardNeedsSubscription = SupabaseAuth.CachedAccessLevel == AccessLevel.None;
                return true;
            }
        }
        return false;
    }

    private bool HandleModeSelectTap(Point virtualPoint)
    {
        if (_modeSelectBackButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _stage = GameStage.BoardSelect;
            return true;
        }
        if (_modeSelectSingleButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _isMultiplayer = false;
            _stage = GameStage.OpponentSelect;
            return true;
        }
        // Entering multiplayer resets join mode, join input and status text, so the menu always
        // opens in its plain state.
        if (_modeSelectMultiButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _isMultiplayer = true;
            _mpJoinMode = false;
            _multiplayerJoinInput = "";
            _multiplayerStatusText = "";
            _stage = GameStage.MultiplayerMenu;
            return true;
        }
        return false;
    }

    private bool HandleMultiplayerMenuTap(Point virtualPoint)
    {
        if (_mpBackButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _multiplayerStatusText = "";
            // Back first leaves join mode and hides the keyboard. Only a second back returns to
            // mode selection.
            if (_mpJoinMode)
            {
                _mpJoinMode = false;
                PlatformBridge.HideKeyboard?.Invoke();
            }
            else
            {
                _isMultiplayer = false;
                _stage = GameStage.ModeSelect;
            }
            return true;
        }

        if (_mpJoinMode)
        {
            if (_mpJoinConfirmButton?.Contains(virtualPoint) == true)
            {
                // Codes shorter than 4 characters are ignored, but the tap is still reported as
                // handled.
                if (_multiplayerJoinInput.Length >= 4)
                {
                    _multiplayerStatusText = "Joining...";
                    // The continuation runs on a thread-pool thread and writes UI fields and
                    // _stage directly. It is not marshalled to the game thread.
                    // The code is taken at the tap, so edits made after it don't change what is sent.
                    string joinCode = _multiplayerJoinInput;
                    Task.Run(async () =>
                    {
                        var (ok, err) = await MultiplayerManager.JoinSessionAsync(joinCode);
                        if (ok)
                        {
                            _multiplayerStatusText = "";
                            _mpJoinMode = false;
                            PlatformBridge.HideKeyboard?.Invoke();
                            _stage = GameStage.MultiplayerLobby;
                        }
                        else
                        {
                            _multiplayerStatusText = err ?? "Room not found";
                        }
                    });
                }
                return true;
            }
            // In join mode only confirm and back respond. Any other tap falls through as
            // unhandled.
            return false;
        }

        if (_mpCreateButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            // Create, random and friends all need a board chosen beforehand. Without one they send
            // the player back to mode selection.
            if (_pendingBoardSpec == null) { _stage = GameStage.ModeSelect; return true; }
            _multiplayerStatusText = "Creating game...";
            Task.Run(async () =>
            {
                var (ok, _, err) = await MultiplayerManager.CreateSessionAsync(
                    _pendingBoardSpec.Id, 2, "room_code");
                if (ok)
                {
                    _multiplayerStatusText = "";
                    _stage = GameStage.MultiplayerLobby;
                }
                else
                {
                    _multiplayerStatusText = err ?? "Failed to create game";
                }
            });
            return true;
        }

        if (_mpJoinButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _mpJoinMode = true;
            PlatformBridge.ShowKeyboard?.Invoke();
            _multiplayerJoinInput = "";
            _multiplayerStatusText = "";
            return true;
        }

        if (_mpRandomButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            if (_pendingBoardSpec == null) { _stage = GameStage.ModeSelect; return true; }
            _multiplayerStatusText = "";
            _multiplayerPollTimer = 99f; // fire immediately on first searching frame
            _stage = GameStage.MultiplayerSearching;
            return true;
        }

        if (_mpFriendsButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            if (_pendingBoardSpec == null) { _stage = GameStage.ModeSelect; return true; }
            _friendsListBusy = true;
            _friendsStatusText = "";
            // An empty picker list is set before the stage switch so the picker has a list to show
            // while _friendsListBusy is true. The task then replaces it with accepted friends, all
            // unselected.
            _invitePickerList = new List<(FriendEntry, bool)>();
            _inviteMaxPlayers = 2;
            Task.Run(async () =>
            {
                var entries = await FriendsManager.GetFriendsAsync();
                _friendsList = new List<FriendEntry>(entries);
                _invitePickerList = _friendsList
                    .Where(f => f.Status == "accepted")
                    .Select(f => (f, false))
                    .ToList();
                _friendsListBusy = false;
            });
            _stage = GameStage.FriendsInvitePicker;
            return true;
        }

        return false;
    }

    private bool HandleMultiplayerLobbyTap(Point virtualPoint)
    {
        if (_mpBackButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            // The session is abandoned in the background while the stage changes at once, without
            // waiting for the result.
            _ = Task.Run(MultiplayerManager.AbandonSessionAsync);
            _isMultiplayer = false;
            _stage = GameStage.ModeSelect;
            return true;
        }
        if (_mpStartButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _ = Task.Run(async () =>
            {
                // The flag is set only when the start succeeds. The launch itself happens wherever
                // _pendingMultiplayerLaunch is read.
                if (await MultiplayerManager.StartGameAsync())
                    _pendingMultiplayerLaunch = true;
            });
            return true;
        }
        return false;
    }

    private bool HandleMultiplayerSearchingTap(Point virtualPoint)
    {
        if (_mpSearchCancelButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _ = Task.Run(MultiplayerManager.CancelMatchmakingAsync);
            // The local session is cleared immediately, while the cancel request finishes in the
            // background.
            MultiplayerManager.ClearSession();
            _isMultiplayer = false;
            _stage = GameStage.ModeSelect;
            return true;
        }
        return false;
    }

    private void LaunchMultiplayerGame()
    {
        var session = MultiplayerManager.ActiveSession;
        // With no session, or a board id missing from the catalog, the method returns without
        // changing any state.
        if (session == null) return;

        var spec = BoardCatalog.Boards
            .FirstOrDefault(b => b.Id == session.BoardId);
        if (spec == null) return;

        _pendingBoardSpec      = spec;
        // For multiplayer, opponent count mirrors total players minus the human.
        _pendingOpponentCount  = session.TotalSlots - 1;
        _isMultiplayer         = true;
        // Clearing the revealed set resets the waiting-activity state for the new game.
        _waitingActivityRevealed.Clear();
        SetMpWaiting(!session.IsMyTurn);

        LoadSelectedBoard(spec);

        // Set the actual starting player after the game is initialised.
        _turns?.SetActivePlayer(session.CurrentActiveSlot);
    }

    /// <summary>
    /// Acts only when the value changes. The panel therefore opens when waiting starts and closes
    /// when it ends, and repeated calls with the same value leave a panel the player closed alone.
    /// </summary>
    private void SetMpWaiting(bool waiting)
    {
        if (waiting == _mpWaitingForOpponent) return;
        _mpWaitingForOpponent = waiting;
        _waitingActivityOpen  = waiting;
    }

    private void CommitMultiplayerGameOverIfIWon()
    {
        if (!_isMultiplayer) return;
        var session = MultiplayerManager.ActiveSession;
        if (session == null) return;
        if (_turns.Winner == null) return;
        // Only the client whose own slot holds the winner commits. The bounds check keeps an
        // out-of-range slot from indexing Players.
        if (session.MySlot >= _turns.Players.Count
            || _turns.Winner != _turns.Players[session.MySlot]) return;

        // The player states and slot are captured on the calling thread before the background task
        // uses them.
        var states = _turns.Players.Select(p => new MultiplayerPlayerState
        {
            TileIndex       = p.TileIndex,
            Fuel            = p.Fuel,
            FrozenNextTurn  = p.FrozenNextTurn,
            HasFinished     = p.HasFinished,
        }).ToArray();

        int slot = session.MySlot;
        _ = Task.Run(async () =>
        {
            if (!await MultiplayerManager.CommitTurnAsync(states, slot, true))
                await MultiplayerManager.CommitTurnAsync(states, slot, true); // one retry
        });
    }

    /// <summary>
    /// Does one poll for the current stage, and any other stage does nothing. Matchmaking and the
    /// lobby only raise _pendingMultiplayerLaunch, while an in-game poll with no change returns
    /// before touching local state.
    /// </summary>
    private async Task TickMultiplayerPollAsync()
    {
        if (_stage == GameStage.MultiplayerSearching)
        {
            if (_pendingBoardSpec == null) return;
            var (result, _) = await MultiplayerManager
                .PollMatchmakingAsync(_pendingBoardSpec.Id);

            if (result == MatchmakingResult.Matched)
                _pendingMultiplayerLaunch = true;
            return;
        }

        if (_stage == GameStage.MultiplayerLobby)
        {
            var (status, names, _) = await MultiplayerManager.PollLobbyAsync();
            var lobbySession = MultiplayerManager.ActiveSession;
            if (lobbySession != null)
                lobbySession.PlayerNames = names;
            if (status == "in_progress")
                _pendingMultiplayerLaunch = true;
            return;
        }

        if (_stage == GameStage.Playing && _isMultiplayer)
        {
            var poll = await MultiplayerManager.PollSessionAsync();
            if (!poll.Changed) return;

            if (poll.Status == "abandoned")
            {
                MultiplayerManager.ClearSession();
                _isMultiplayer = false;
                SetMpWaiting(false);
                return;
            }

            // Apply authoritative remote state to local players.
            if (_turns != null && poll.PlayerStates.Length > 0)
            {
                // Copies state index by index up to the shorter of the two lists, so extra local
                // players beyond the remote count stay as they are.
                for (int i = 0; i < _turns.Players.Count && i < poll.PlayerStates.Length; i++)
                {
                    var ps = poll.PlayerStates[i];
                    _turns.Players[i].TileIndex      = ps.TileIndex;
                    _turns.Players[i].Fuel           = ps.Fuel;
                    _turns.Players[i].FrozenNextTurn = ps.FrozenNextTurn;
                    _turns.Players[i].HasFinished    = ps.HasFinished;
                }
            }

            if (poll.Status == "completed")
            {
                if (_turns != null && _turns.State != TurnState.GameOver)
                {
                    // The first player marked finished is taken as the winner. If none is, no game
                    // over is forced, but waiting is still cleared.
                    int winner = Array.FindIndex(
                        poll.PlayerStates,
                        ps => ps.HasFinished);
                    if (winner >= 0) _turns.ForceGameOver(winner);
                }
                SetMpWaiting(false);
                return;
            }

            // Advance session slot tracker.
            if (MultiplayerManager.ActiveSession != null)
                MultiplayerManager.ActiveSession.CurrentActiveSlot = poll.ActiveSlot;

            // The local active player is reassigned only while awaiting a roll, so a move in
            // progress is not interrupted by a remote slot change.
            if (_turns != null && _turns.State == TurnState.AwaitingRoll)
            {
                // If the remote state now shows it's our turn, unblock.
                if (MultiplayerManager.ActiveSession is { } s
                    && poll.ActiveSlot == s.MySlot
                    && _mpWaitingForOpponent)
                {
                    _turns.SetActivePlayer(poll.ActiveSlot);
                }
            }

            // Flip the waiting-for-opponent flag (and with it, the auto-open
            // state of the modal) whenever the session's active slot changes.
            // Always sync to the canonical session state.
            var sess = MultiplayerManager.ActiveSession;
            SetMpWaiting(sess != null && !sess.IsMyTurn);
        }
    }

    private bool HandleOpponentSelectTap(Point virtualPoint)
    {
        if (_opponentSelectBackButton?.Contains(virtualPoint) == true)
        {
            AudioManager.PlaySfx(Sfx.ButtonClick);
            _stage = GameStage.ModeSelect;
            return true;
        }

        for (int i = 0; i < _opponentCountButtons.Count; i++)
        {
            if (_opponentCountButtons[i].Contains(virtualPoint))
            {
                AudioManager.PlaySfx(Sfx.ButtonClick);
                // Button index i means i + 1 opponents. Example: the third button loads the board
                // with 3 opponents.
                _pendingOpponentCount = i + 1;
                LoadSelectedBoard(_pendingBoardSpec);
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Field 1 applies the credits input and field 2 applies the XP input, with XP also sent
    /// through AwardXpAsync without being awaited. Non-numeric or non-positive input leaves the
    /// text in place, and the active field is reset in every case.
    /// </summary>
    private void ApplyCheat(int field)
    {
        if (field == 1)
        {
            if (int.TryParse(_cheatCreditsInput, out int amt) && amt > 0)
            {
                ProgressManager.AddCredits(amt);
                _cheatCreditsInput = "";
            }
        }
        else if (field == 2)
        {
            if (int.TryParse(_cheatXpInput, out int amt) && amt > 0)
            {
                ProgressManager.AddXp(amt);
                _ = SupabaseAuth.AwardXpAsync(amt, "cheat");
                _cheatXpInput = "";
            }
        }
        _cheatActiveField = 0;
    }
}
