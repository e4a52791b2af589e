/*
 * Holds the state of the game's main MonoGame Game class and sets up the window, startup and the
 * start of each race. The constructor sizes a landscape back buffer, and Initialize runs the
 * framework's setup and passes the window handle to the platform layer. The _stage property swaps
 * screens and shows or hides the platform keyboard when moving into or out of a text-entry screen.
 * ApplyProgressSelections turns saved ship and flame ids into catalog indexes and textures.
 * StartNewGame then builds the racer list, either from the active multiplayer session or as the
 * local player plus AI opponents, and hands it with _board to a new TurnManager. So _board and the
 * ship and flame texture arrays must be set before a race starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using WelneLia.Core.Auth;
using WelneLia.Core.Board;
using WelneLia.Core.Gameplay;
using WelneLia.Core.Multiplayer;
using WelneLia.Core.Rendering;
using WelneLia.Core.Tutorial;

namespace WelneLia.Core;

/// <summary>
/// Root game class.
/// </summary>
public partial class Game1 : Game
{
    /// <summary>
    /// The constructor uses these as the back-buffer size when the platform reports no display
    /// size. The height is a constant, while the width is a property that can be reassigned.
    /// </summary>
    private const int VirtualHeight = 720;
    private int VirtualWidth { get; set; } = 1280;

    private const int PanelSafeLeft = 26;
    private const int PanelSafeTop = 50;

    private readonly GraphicsDeviceManager _graphics;
    private SpriteBatch _spriteBatch;
    private SpriteFont _font;
    private SpriteFont _displayFont;
    private Texture2D _pixel;
    private Texture2D _circle;
    /// <summary>Solid white filled ellipse.</summary>
    private Texture2D _disc;
    private RenderTarget2D _trackRT;
    private float _nameCursorTimer;

    // Current screen
    private GameStage _stageField = GameStage.NameEntry;

    /// <summary>Current screen. Entering a text-entry screen shows the
    /// platform keyboard, leaving one hides it.</summary>
    private GameStage _stage
    {
        // The initial NameEntry value is written straight into the backing field, so the setter
        // does not run at startup and no ShowKeyboard call is made then.
        get => _stageField;
        set
        {
            // Both flags test the same four stages. wasTextEntry has to be read before the field
            // is overwritten, because reading it afterwards would make the two flags equal and
            // neither keyboard call would fire.
            bool wasTextEntry = _stageField is GameStage.Login or GameStage.Register
                or GameStage.NameEntry or GameStage.FriendsList;
            bool isTextEntry = value is GameStage.Login or GameStage.Register
                or GameStage.NameEntry or GameStage.FriendsList;
            _stageField = value;
            // The keyboard is toggled only when the stage moves between the text-entry group and
            // the rest. Going from Login to Register, or setting the same stage again, leaves it
            // as it is. The null-conditional Invoke skips the call when the platform has not
            // assigned the delegate.
            if (isTextEntry && !wasTextEntry)
            {
                PlatformBridge.ShowKeyboard?.Invoke();
                return;
            }
            if (!isTextEntry && wasTextEntry)
            {
                PlatformBridge.HideKeyboard?.Invoke();
            }
        }
    }

    // Name entry
    private string _nameBuffer = "";
    private bool _nameCursorVisible = true;

    private float _earnPopupTimer;

    // Board select
    private readonly List<(UiButton Btn, int BoardIndex)> _boardSelectButtons = new();
    private readonly List<(UiButton Btn, int BoardIndex)> _lockedBoardButtons = new();
    /// <summary>
    /// There is one thumbnail slot per catalog board, sized once when the object is built, so a
    /// board's catalog index is also its slot here.
    /// </summary>
    private readonly Texture2D[] _boardThumbnails = new Texture2D[BoardCatalog.Boards.Count];
    private float _lockedBoardPopupTimer;
    private bool _lockedBoardNeedsSubscription;
    private UiButton _lockedBoardSubscribeButton;

    private UiButton _changeShipButton;

    private UiButton _friendsButton;

    // Ship selection
    private int _selectedShipIndex;
    private Texture2D[] _shipTextures;
    private UiButton _shipSelectBackButton;
    private readonly List<(UiButton Btn, int ShipIndex)> _shipSelectButtons = new();
    private MenuStarfield _menuStarfield;

    // Game state
    private BoardDefinition _board;
    private BoardLayout _layout;
    private TurnManager _turns;
    private AmbientAsteroids _ambient;
    private Texture2D _starfieldTexture;
    private Rectangle? _backgroundWorldRect;
    private Rectangle? _cameraWorldRect;
    private Texture2D _sunTexture;
    private Texture2D _asteroidTexture;
    private Texture2D _playerShip;
    private Texture2D _aiShip;

    // Track geometry and scenery
    private List<Vector2> _trackPolyline = new();
    private float[] _trackArcLength = Array.Empty<float>();
    private int[] _trackSegStart = Array.Empty<int>();
    private IReadOnlyList<SceneDecoration> _decorations = Array.Empty<SceneDecoration>();

    // Freeze power — overlay drawn on top of a frozen racer's model.
    private Texture2D _frozenOverlay;
    private float _freezeFlashTimer;

    private Texture2D _playerShipFrozen;
    private Texture2D _aiShipFrozen;
    private Texture2D[] _shipFrozenMasks;

    // Freeze intro animation
    private const float FreezeIntroDuration = 3f;
    private float _freezeIntroTimer;
    private Player _freezeIntroPlayer;

    // Jump intro animation
    private const float JumpIntroDuration = 3f;
    private float _jumpIntroTimer;

    // Engine flame
    private Texture2D _playerEngineFlame;
    private Texture2D _aiEngineFlame;
    private Texture2D[] _flameTextures = Array.Empty<Texture2D>();
    private int _selectedFlameIndex;
    private Dictionary<string, Texture2D> _aiAvatarTextures = new();
    private Texture2D _lasCoinIcon;
    private int _lastEarnedCredits;
    private int _lastEarnedXp;
    private BoardSpec _pendingBoardSpec;

    // Login / registration
    private readonly string[] _inputFields = { "", "", "", "" };
    private int _activeField;
    private bool _authBusy;
    private string _authStatusText = "";
    private UiButton _authPrimaryButton;
    private UiButton _authSecondaryButton;

    // Subscribe panel
    private UiButton _subscribeMonthButton;
    private UiButton _subscribeYearButton;
    private UiButton _subscribeManageButton;
    private UiButton _subscribeCheckButton;
    private UiButton _subscribeLogOutButton;
    private UiButton _subscribeBackButton;
    private bool _subscribeFromSettings;
    private int _familyPlanKids = 2;
    private bool _familyPlanYearly = true;
    private UiButton _familyPlanIntervalButton;
    private UiButton _familyPlanMinusButton;
    private UiButton _familyPlanPlusButton;
    private UiButton _familyPlanBuyButton;

    // Redeem-code popup.
    private UiButton _redeemCodeOpenButton;
    private bool _showRedeemCodePopup;
    private bool _redeemCodeBusy;
    private string _redeemCodeInput = "";
    private string _redeemCodeStatus = "";
    private UiButton _redeemCodeSubmitButton;
    private UiButton _redeemCodeCancelButton;

    // Manage-family-codes popup.
    private bool _showFamilyCodesPopup;
    private bool _familyCodesBusy;
    private string _familyCodesStatus = "";
    private FamilyCodeInfo[] _familyCodes = Array.Empty<FamilyCodeInfo>();
    private UiButton _familyCodesCloseButton;

    private InfoPopupKind _infoPopup;
    private UiButton _infoPopupFinanceButton;

    private Rectangle _creditsHitbox;
    private Rectangle _xpHitbox;

    // Settings-panel account buttons.
    private UiButton _settingsManageSubButton;
    private UiButton _settingsFamilyCodesButton;
    private UiButton _settingsLogOutButton;
    private UiButton _settingsUnlockAllButton;
    private UiButton _settingsAddCreditsButton;
    private UiButton _settingsAddXpButton;

    private int _cheatActiveField;
    private string _cheatCreditsInput = "";
    private string _cheatXpInput = "";

    private UiButton _spaceDockBackButton;
    private UiButton _spaceDockSelectShipButton;
    private UiButton _spaceDockFlameButton;
    private UiButton _flameSelectBackButton;
    private readonly List<(UiButton Btn, int FlameIndex)> _flameSelectButtons = new();

    // Game mode select (single vs multiplayer).
    private UiButton _modeSelectSingleButton;
    private UiButton _modeSelectMultiButton;
    private UiButton _modeSelectBackButton;

    // Opponent selection (single player).
    private UiButton _opponentSelectBackButton;
    private readonly List<UiButton> _opponentCountButtons = new();
    private int _pendingOpponentCount = 1;

    // Multiplayer
    private bool _isMultiplayer;
    private bool _pendingMultiplayerLaunch;
    private float _multiplayerPollTimer;
    private const float MultiplayerPollInterval = 2.5f;
    private string _multiplayerJoinInput = "";
    private string _multiplayerStatusText = "";
    private UiButton _mpCreateButton;
    private UiButton _mpJoinButton;
    private UiButton _mpRandomButton;
    private UiButton _mpJoinConfirmButton;
    private UiButton _mpBackButton;
    private UiButton _mpStartButton;
    private UiButton _mpSearchCancelButton;
    private const float MatchmakingPollInterval = 3f;

    // Friends / matchmaking
    private UiButton _mpFriendsButton;
    private bool _mpJoinMode;
    private bool _mpWaitingForOpponent;

    private bool _waitingActivityOpen;
    private UiButton _waitingActivityCloseButton;
    /// <summary>
    /// Each entry is keyed by the (Player, Index) pair. Because this is a HashSet, adding the same
    /// pair again leaves a single entry.
    /// </summary>
    private readonly HashSet<(int Player, int Index)> _waitingActivityRevealed = new();
    private readonly List<(UiButton Btn, int Player, int Index)> _waitingActivityCellButtons = new();
    private List<FriendEntry> _friendsList = new();
    private string _friendCodeInput = "";
    private string _friendsStatusText = "";
    private bool _friendsListBusy;
    private List<UiButton> _friendActionButtons = new();
    private UiButton _friendsAddConfirmButton;
    private UiButton _friendsBackButton;

    // Invite picker
    private List<(FriendEntry Friend, bool Selected)> _invitePickerList = new();
    private int _inviteMaxPlayers = 2;
    private UiButton _invitePickerConfirm;
    private UiButton _invitePickerBack;
    private UiButton _inviteMaxDecBtn;
    private UiButton _inviteMaxIncBtn;
    private float _invitePollTimer = 5f;

    // Incoming invite popup
    private bool _invitePopupVisible;
    private GameInvite _pendingInvite;
    private UiButton _inviteAcceptButton;
    private UiButton _inviteDeclineButton;

    // Pending push notification payload
    private string _pendingPushSessionId;
    /// <summary>
    /// This nullable tuple pairs a token with its platform string. A null value means no token is
    /// waiting.
    /// </summary>
    private (string token, string platform)? _pendingPushToken;

    private UiButton _unlockAllButton;
    private readonly Dictionary<int, float> _shipBuyFlashTimers = new();
    private readonly Dictionary<int, float> _flameBuyFlashTimers = new();

    // UI textures, loaded in LoadContent.
    private Texture2D _settingsIcon;
    private Texture2D _cockpitFrame;
    private Texture2D _buttonNormal;
    private Texture2D _buttonActive;
    private Texture2D _buttonDisabled;
    private Texture2D _panelLandscape;
    private Texture2D _fuelBarBackground;
    private Texture2D _fuelBarForeground;

    // "Download our app!" button and popup
    private Texture2D _downloadAppButton;
    private Rectangle _downloadAppButtonRect;
    private bool _showDownloadAppPopup;
    private UiButton _downloadAppleButton;
    private UiButton _downloadAndroidButton;
    private UiButton _downloadWindowsButton;
    private const string AppleStoreUrl = "https://apps.apple.com/us/app/example-app/id0000000000";
    private const string AndroidStoreUrl = "https://play.google.com/store/apps/details?id=com.example.app&pli=1";
    private const string WindowsDownloadUrl = "https://www.app-site.example/download";
    private const string FinanceGameUrl = "https://www.app-site.example/financial-game";
    private UiButton _financeGameMenuButton;
    private UiButton _downloadFinanceButton;

    private const float BoltBobAmplitude = 5f;

    private const int ButtonCornerInset = 16;

    private const int PanelLandscapeCornerInset = 45;

    private const int FuelBarCornerInset = 11;

    // Mouse state
    private bool _previousPointerDown;
    private float? _previousPinchDistance;

    private int _previousScrollValue;
    private float _elapsedSeconds;

    // Jump effect
    private bool _jumpEffectActive;
    private float _jumpEffectTimer;
    private Vector2 _jumpFromWorld;    // player's ship position
    private Vector2 _jumpToWorld;
    private Player _jumpPlayer;
    private const float JumpEffectTotalDuration = 0.6f;
    private const float JumpEffectOutDuration = 0.25f;

    // Hyperdrive flash
    private bool _hyperDriveFlashActive;
    private float _hyperDriveFlashTimer;
    private Player _hyperDrivePlayer;
    private const float HyperDriveFlashDuration = 0.7f;

    private int _selectedBoardIndex;

    private TurnState _prevTurnState;

    // Settings panel
    private bool _settingsOpen;
    private UiButton _settingsButton;
    private UiButton _downloadAppMenuButton;
    private UiButton _settingsCloseButton;
    private UiButton _changeNameButton;
    private UiButton _nameEntryConfirmButton;
    private UiButton _musicVolDownButton;
    private UiButton _musicVolUpButton;
    private UiButton _sfxVolDownButton;
    private UiButton _sfxVolUpButton;

    // Camera / view
    private Matrix _screenTransform = Matrix.Identity;
    private ViewMode _viewMode;
    private const float CinematicZoom = 3.5f;
    private const float MaxBackgroundZoom = 0.25f;
    private const float DefaultOverviewZoom = 0.5f;
    private const float MinOverviewZoom = 0.05f;
    private const float MaxOverviewZoom = 1.8f;
    /// <summary>
    /// The overview zoom starts at 0.5 and is bounded by MinOverviewZoom 0.05 and MaxOverviewZoom
    /// 1.8. StartNewGame resets it to the default and clears the pan offset before clamping against
    /// the background.
    /// </summary>
    private float _overviewZoom = DefaultOverviewZoom;
    private Vector2 _overviewPanOffset = Vector2.Zero;

    private bool _isPanning;
    private Point _panDragStartScreen;
    private Vector2 _panDragStartOffset;

    // In-game buttons
    private UiButton _rollButton;

    private UiButton _viewToggleButton;

    private UiButton _menuButton;
    private UiButton _speedPauseButton;
    private UiButton _speedNormalButton;
    private UiButton _speedFastButton;
    /// <summary>
    /// The starting speed is 1, and StartNewGame sets it back to 1 for every new race.
    /// </summary>
    private int _gameSpeed = 1;

    // End-of-game overlay
    private UiButton _playAgainButton;
    private UiButton _gameOverQuitButton;
    private UiButton _continueButton;

    // Typed answer input
    private const int MaxAnswerDigits = 3;
    private string _answerInput = "";
    private Question _answerInputQuestion;
    private readonly List<(UiButton Btn, char Ch)> _keypadButtons = new();
    private readonly List<(UiButton Btn, int Idx)> _vocabOptionButtons = new();

    // Tutorial
    private TutorialManager _tutorial;
    private UiButton _tutorialYesButton;
    private UiButton _tutorialNoButton;
    private UiButton _settingsReplayTutorialButton;
    private Rectangle? _coinSlotRect;
    private Rectangle? _playerFuelBarRect;
    private Rectangle? _keypadPanelRect;

    private int _tutorialVoiceIndex;

    // Keyboard
    private KeyboardState _previousKeyboard;
    private KeyboardState _debugPrevKeyboard;
    private const float StarfieldTileWorldSize = 512f;

    public Game1()
    {
        // By default the buffer is 1280×720. When the platform supplies a display size, the larger
        // side becomes the width and the smaller side the height, whatever order the pair arrives
        // in. For example, a report of 1080×2340 yields a 2340×1080 buffer.
        int nativeWidth = VirtualWidth, nativeHeight = VirtualHeight;
        if (PlatformBridge.DisplaySize is { } ds)
        {
            // Landscape hardware screen -> handset game orientation, always.
            nativeWidth = Math.Max(ds.Item1, ds.Item2);
            nativeHeight = Math.Min(ds.Item1, ds.Item2);
        }
        // Only the two landscape orientations are allowed, which matches the
        // width-greater-than-height sizing above.
        _graphics = new GraphicsDeviceManager(this)
        {
            PreferredBackBufferWidth = nativeWidth,
            PreferredBackBufferHeight = nativeHeight,
            SupportedOrientations = DisplayOrientation.LandscapeLeft | DisplayOrientation.LandscapeRight,
        };
        Content.RootDirectory = "Content";
        IsMouseVisible = true;

        Window.AllowUserResizing = true;
        // On each resize the back buffer is made to match the new client size.
        Window.ClientSizeChanged += (_, _) =>
        {
            int w = Window.ClientBounds.Width, h = Window.ClientBounds.Height;
            // Sizes of zero or below are ignored, so a degenerate client area never becomes a
            // back-buffer size.
            if (w <= 0 || h <= 0) return;
            // ApplyChanges is skipped when the buffer already has this size. A resize event raised
            // by applying the same size therefore stops here instead of applying it again.
            if (_graphics.PreferredBackBufferWidth == w && _graphics.PreferredBackBufferHeight == h) return;
            _graphics.PreferredBackBufferWidth = w;
            _graphics.PreferredBackBufferHeight = h;
            _graphics.ApplyChanges();
        };
    }

    protected override void Initialize()
    {
        // If base initialization fails on a missing method, load content directly.
        try
        {
            // Game.Initialize normally ends by calling LoadContent.
            base.Initialize();
        }
        catch (MissingMethodException)
        {
            // If a MissingMethodException escapes base initialization, content is loaded here so
            // that textures and fonts still exist. Any other exception type still propagates.
            LoadContent();
        }

        // Hand the window handle to the platform layer.
        try
        {
            // An unset delegate is skipped, and any exception thrown by the handler is swallowed
            // so it cannot stop startup.
            PlatformBridge.WindowHandleReady?.Invoke(Window.Handle);
        }
        catch { }

        // Record the first-open analytics event.
        WelneLia.Core.Analytics.FirstOpenTracker.TryRecordFirstOpenAsync(PlatformBridge.Platform ?? "unknown");
    }

    /// <summary>Restores the saved ship/flame/name choices from
    /// <see cref="ProgressManager"/>.</summary>
    private void ApplyProgressSelections()
    {
        // FindIndex returns -1 when the saved id matches no catalog entry, and the next lines turn
        // that into 0. For example, an unknown saved ship id selects the first catalog ship.
        _selectedShipIndex = ShipCatalog.Ships.ToList()
            .FindIndex(s => s.Id == ProgressManager.SelectedShipId);
        _selectedFlameIndex = FlameCatalog.Flames.ToList()
            .FindIndex(f => f.ContentPath == ProgressManager.SelectedFlameId);
        if (_selectedShipIndex < 0) _selectedShipIndex = 0;
        if (_selectedFlameIndex < 0) _selectedFlameIndex = 0;

        // Both texture arrays are indexed by catalog position, so they must already be loaded in
        // catalog order and hold an entry at the chosen index. Index 0 is used as the fallback, so
        // each array needs at least one entry.
        _playerShip = _shipTextures[_selectedShipIndex];
        _playerEngineFlame = _flameTextures[_selectedFlameIndex];
        // The name-entry buffer is filled from the saved name, so that screen opens showing the
        // name already stored.
        _nameBuffer = ProgressManager.PlayerName;
    }

    /// <summary>Starts a new game: rebuilds the players and the TurnManager
    /// from the current selection and resets the overview zoom and pan.</summary>
    private void StartNewGame(int opponentCount = 1)
    {
        // Per-race timers, speed and camera are reset before the racer list is built, so nothing
        // carries over from the previous race.
        _elapsedSeconds = 0f;
        _gameSpeed = 1;
        _overviewZoom = DefaultOverviewZoom;
        _overviewPanOffset = Vector2.Zero;
        _earnPopupTimer = 0f;
        ClampOverviewToBackground();
        // The current wheel value becomes the baseline, so the next scroll delta is measured from
        // now rather than from a value read before the race.
        _previousScrollValue = Mouse.GetState().ScrollWheelValue;

        // The session path runs only when the multiplayer flag is set and an active session
        // exists. Otherwise the single-player path runs, even with _isMultiplayer true.
        // opponentCount is ignored on this path.
        if (_isMultiplayer && MultiplayerManager.ActiveSession is { } session)
        {
            var colors = new[]
            {
                new Color(230, 70, 70),
                new Color(70, 130, 230),
                new Color(80, 200, 120),
                new Color(220, 140, 80),
            };
            var players = new List<Player>();
            // At least two slots are always built, even if the session reports fewer.
            int slotCount = Math.Max(2, session.TotalSlots);
            for (int i = 0; i < slotCount; i++)
            {
                // An entry that is missing or empty falls back to a numbered name. For example,
                // slot 2 with no name becomes "Player 3".
                string name = i < session.PlayerNames.Length && !string.IsNullOrEmpty(session.PlayerNames[i])
                    ? session.PlayerNames[i]
                    : $"Player {i + 1}";
                // The local slot uses the player's current ship and flame selection rather than
                // the ids stored in the session.
                bool isMe = i == session.MySlot;
                string shipId = i < session.PlayerShipIds.Length ? session.PlayerShipIds[i] : null;
                string flameId = i < session.PlayerFlameIds.Length ? session.PlayerFlameIds[i] : null;
                // A null id maps to 0, and an id not in the catalog gives -1 from FindIndex, which
                // Math.Max raises to 0. Either way the first catalog entry is used.
                int ResolveShipIndex(string id) =>
                    id is null ? 0 : Math.Max(0, ShipCatalog.Ships.ToList().FindIndex(s => s.Id == id));
                int ResolveFlameIndex(string id) =>
                    id is null ? 0 : Math.Max(0, FlameCatalog.Flames.ToList().FindIndex(f => f.ContentPath == id));
                // Every session player has IsAi set to false. Colors repeat every four slots
                // through i % colors.Length, so slot 4 gets the same color as slot 0.
                players.Add(new Player
                {
                    Name = name,
                    IsAi = false,
                    Color = colors[i % colors.Length],
                    ShipIndex = isMe ? _selectedShipIndex : ResolveShipIndex(shipId),
                    FlameIndex = isMe ? _selectedFlameIndex : ResolveFlameIndex(flameId),
                });
            }
            // The early return keeps the single-player AI setup below from also running.
            _turns = new TurnManager(_board, players);
            return;
        }

        // names and aiColors are paired by index, so the i-th AI racer gets the i-th name and the
        // i-th color.
        string[] names = { "Nexa", "Ezi", "Clara", "Leo" };
        var aiColors = new[]
        {
            new Color(160, 170, 190),
            new Color(180, 100, 220),
            new Color(80, 200, 120),
            new Color(220, 140, 80),
        };

        var racers = new List<Player>
        {
            new Player
            {
                // The local player is added first, so it holds index 0 in the list handed to
                // TurnManager, followed by the AI racers.
                Name = ProgressManager.PlayerName,
                IsAi = false,
                Color = new Color(230, 70, 70),
                ShipIndex = _selectedShipIndex,
                FlameIndex = _selectedFlameIndex,
            },
        };
        // The clamp keeps count within the four entries of names and aiColors. Without it, five or
        // more opponents would index past the end of those arrays.
        int count = Math.Clamp(opponentCount, 1, 4);
        for (int i = 0; i < count; i++)
        {
            racers.Add(new Player
            {
                Name = names[i],
                IsAi = true,
                Color = aiColors[i],
                ShipIndex = Random.Shared.Next(ShipCatalog.Ships.Count),
                FlameIndex = Random.Shared.Next(FlameCatalog.Flames.Count),
            });
        }

        // This TurnManager receives the local player plus one to four AI racers, so between two
        // and five players in all.
        _turns = new TurnManager(_board, racers);
    }
}
