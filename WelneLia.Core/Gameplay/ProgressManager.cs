/*
 * Keeps the player's persistent progress (credits, XP, name, selected ship and flame, unlock sets,
 * tutorial flag) in static state and saves it after each change. Every mutator updates memory and
 * then calls Save, which writes a local JSON file and, if a cloud delegate is set, pushes to the
 * cloud and records whether that push failed. Load reads the file back. ToSnapshot and the two
 * apply methods exchange progress with the cloud, and ApplySnapshotReconciling merges instead of
 * overwriting when the previous push never succeeded. Audio volumes are stored in the same file
 * through AudioManager.
 */
using WelneLia.Core.Auth;
using WelneLia.Core.Audio;
using WelneLia.Core.Board;
using System.Text.Json;

namespace WelneLia.Core.Gameplay;

public static class ProgressManager
{
    /// <summary>
    /// Sits under the per-user local application data folder; WriteLocalFile creates the folder if
    /// it does not exist.
    /// </summary>
    private static readonly string SavePath = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JalbeNo",
        "progress.json"
    );

    public static int LasCredits { get; private set; }
    public static int TotalXp { get; private set; }
    public static string PlayerName { get; private set; } = "";
    public static string SelectedShipId { get; private set; } = "shuttle001";
    public static string SelectedFlameId { get; private set; } = "Ships/Flames/T1_Blue";
    /// <summary>
    /// Each set starts with the free default id, the same id Load falls back to when the file has
    /// no list.
    /// </summary>
    private static HashSet<string> _unlockedShips = ["shuttle001"];
    private static HashSet<string> _unlockedFlames = ["Ships/Flames/T1_Blue"];
    private static HashSet<string> _unlockedBoards = ["board1"];
    public static bool AllUnlockedOverride { get; private set; }
    /// <summary>
    /// Set when a cloud push did not complete with true. It is persisted, so the next cloud
    /// snapshot is merged rather than applied.
    /// </summary>
    public static bool HasPendingCloudSync => _cloudSyncPending;
    private static bool _cloudSyncPending;

    /// <summary>
    /// When null, Save stays local-only and the pending flag keeps its value. The task's bool
    /// result reports whether the cloud save succeeded.
    /// </summary>
    public static Func<Task<bool>>? CloudSaveDelegate { get; set; }
    /// <summary>
    /// Receives an XP amount and a source tag; callers here neither await nor observe the returned
    /// task.
    /// </summary>
    public static Func<int, string, Task>? CloudAwardXpDelegate { get; set; }

    /// <summary>
    /// AllUnlockedOverride makes every id count as unlocked without touching the stored sets, so
    /// turning it off restores the real unlock state.
    /// </summary>
    public static bool IsShipUnlocked(string id) => AllUnlockedOverride || _unlockedShips.Contains(id);
    public static bool IsFlameUnlocked(string id) => AllUnlockedOverride || _unlockedFlames.Contains(id);
    public static bool IsBoardUnlocked(string id) => AllUnlockedOverride || _unlockedBoards.Contains(id);

    /// <summary>
    /// Credits equal the sum of the factors, so answering 7 × 8 earns 15 credits. XP is a flat 2,
    /// also sent to the cloud.
    /// </summary>
    public static void EarnFromCorrectAnswer(int factorA, int factorB)
    {
        LasCredits += factorA + factorB;
        TotalXp += 2;
        Save();
        CloudAwardXpDelegate?.Invoke(2, "math_game");
    }

    /// <summary>
    /// Rewards scale with the zero-based board position: boardIndex 0 gives 20 credits and 50 XP,
    /// and boardIndex 2 gives 60 credits and 150 XP.
    /// </summary>
    public static void AwardWinBonus(int boardIndex)
    {
        int mult = boardIndex + 1;
        LasCredits += mult * 20;
        TotalXp += mult * 50;
        Save();
        CloudAwardXpDelegate?.Invoke(mult * 50, "math_game_win");
    }

    /// <summary>
    /// A price equal to the balance succeeds and leaves 0. A failed check changes nothing and skips
    /// the save. TryPurchaseFlame follows the same rule.
    /// </summary>
    public static bool TryPurchaseShip(string id, int price)
    {
        if (LasCredits < price) return false;
        LasCredits -= price;
        _unlockedShips.Add(id);
        Save();
        return true;
    }

    public static bool TryPurchaseFlame(string id, int price)
    {
        if (LasCredits < price) return false;
        LasCredits -= price;
        _unlockedFlames.Add(id);
        Save();
        return true;
    }

    /// <summary>
    /// Finds the board after the given id in BoardCatalog order. An unknown id or the last board
    /// unlocks nothing and saves nothing.
    /// </summary>
    public static void UnlockNextBoard(string currentBoardId)
    {
        var boards = BoardCatalog.Boards;
        int idx = boards.ToList().FindIndex(b => b.Id == currentBoardId);
        if (idx >= 0 && idx + 1 < boards.Count)
        {
            _unlockedBoards.Add(boards[idx + 1].Id);
            Save();
        }
    }

    public static void SetSelectedShip(string id)
    {
        SelectedShipId = id;
        Save();
    }

    public static void SetSelectedFlame(string id)
    {
        SelectedFlameId = id;
        Save();
    }

    public static void SetPlayerName(string name)
    {
        PlayerName = name.Trim();
        Save();
    }

    public static void ToggleUnlockAll()
    {
        AllUnlockedOverride = !AllUnlockedOverride;
        Save();
    }

    /// <summary>
    /// WriteLocalFile reads the volumes from AudioManager, so a plain save stores them.
    /// </summary>
    public static void SaveAudioSettings() => Save();

    public static bool TutorialSeen { get; private set; }

    public static void SetTutorialSeen()
    {
        TutorialSeen = true;
        Save();
    }

    public static void AddCredits(int amount)
    {
        LasCredits += amount;
        Save();
    }

    public static void AddXp(int amount)
    {
        TotalXp += amount;
        Save();
    }

    /// <summary>
    /// Any failure, including bad JSON or an unreadable file, is swallowed. A missing file or null
    /// result leaves the current values in place. Missing strings and lists fall back to the
    /// defaults.
    /// </summary>
    public static void Load()
    {
        try
        {
            if (!File.Exists(SavePath)) return;
            var json = File.ReadAllText(SavePath);
            var data = JsonSerializer.Deserialize<ProgressData>(json);
            if (data is null) return;
            LasCredits = data.MilaTo;
            TotalXp = data.TotalXp;
            PlayerName = data.PlayerName ?? "";
            SelectedShipId = data.SelectedShipId ?? "shuttle001";
            SelectedFlameId = data.SelectedFlameId ?? "Ships/Flames/T1_Blue";
            AllUnlockedOverride = data.AllUnlockedOverride;
            _unlockedShips = new HashSet<string>(data.UnlockedShips ?? ["shuttle001"]);
            _unlockedFlames = new HashSet<string>(data.UnlockedFlames ?? ["Ships/Flames/T1_Blue"]);
            _unlockedBoards = new HashSet<string>(data.UnlockedBoards ?? ["board1"]);
            // The volumes are nullable, so a file without them leaves AudioManager's current
            // values alone.
            if (data.MusicVolume.HasValue) AudioManager.MusicVolume = data.MusicVolume.Value;
            if (data.SfxVolume.HasValue) AudioManager.SfxVolume = data.SfxVolume.Value;
            TutorialSeen = data.TutorialSeen;
            // Restoring this flag tells a later ApplySnapshotReconciling that the previous
            // session's push did not land.
            _cloudSyncPending = data.CloudSyncPending;
        }
        catch { }
    }

    /// <summary>
    /// The local write comes first, so progress is on disk before any cloud push. The continuation
    /// runs on the thread pool. It marks the sync pending unless the task completed with true, then
    /// writes the file again so the flag is persisted.
    /// </summary>
    public static void Save()
    {
        WriteLocalFile();
        var cloudTask = CloudSaveDelegate?.Invoke();
        if (cloudTask != null)
        {
            _ = cloudTask.ContinueWith(t =>
            {
                // Only a task that ran to completion has a Result; a faulted or cancelled push
                // stays pending.
                _cloudSyncPending = t.Status != TaskStatus.RanToCompletion || !t.Result;
                WriteLocalFile();
            }, TaskScheduler.Default);
        }
    }

    /// <summary>
    /// Every IO or serialisation error is swallowed, so callers are never told that a write failed.
    /// </summary>
    private static void WriteLocalFile()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath)!);
            var data = new ProgressData
            {
                MilaTo = LasCredits,
                TotalXp = TotalXp,
                PlayerName = PlayerName,
                SelectedShipId = SelectedShipId,
                SelectedFlameId = SelectedFlameId,
                AllUnlockedOverride = AllUnlockedOverride,
                UnlockedShips = [.. _unlockedShips],
                UnlockedFlames = [.. _unlockedFlames],
                UnlockedBoards = [.. _unlockedBoards],
                MusicVolume = AudioManager.MusicVolume,
                SfxVolume = AudioManager.SfxVolume,
                TutorialSeen = TutorialSeen,
                CloudSyncPending = _cloudSyncPending,
            };
            File.WriteAllText(SavePath, JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch { }
    }

    /// <summary>
    /// Carries only progress fields; the audio volumes, the tutorial flag and the pending flag stay
    /// local.
    /// </summary>
    public static ProgressSnapshot ToSnapshot() => new()
    {
        LasCredits = LasCredits,
        TotalXp = TotalXp,
        PlayerName = PlayerName,
        SelectedShipId = SelectedShipId,
        SelectedFlameId = SelectedFlameId,
        AllUnlockedOverride = AllUnlockedOverride,
        UnlockedShips = [.. _unlockedShips],
        UnlockedFlames = [.. _unlockedFlames],
        UnlockedBoards = [.. _unlockedBoards],
    };

    /// <summary>
    /// Overwrites the progress fields outright and does not save. Tutorial, audio and pending state
    /// are left untouched.
    /// </summary>
    public static void ApplySnapshot(ProgressSnapshot snap)
    {
        LasCredits = snap.LasCredits;
        TotalXp = snap.TotalXp;
        PlayerName = snap.PlayerName;
        SelectedShipId = snap.SelectedShipId;
        SelectedFlameId = snap.SelectedFlameId;
        AllUnlockedOverride = snap.AllUnlockedOverride;
        _unlockedShips = new HashSet<string>(snap.UnlockedShips);
        _unlockedFlames = new HashSet<string>(snap.UnlockedFlames);
        _unlockedBoards = new HashSet<string>(snap.UnlockedBoards);
    }

    /// <summary>
    /// With nothing pending, the cloud copy replaces local progress. Otherwise each side keeps its
    /// best: unlock sets are united, and credits and XP take the larger value, so local 50 credits
    /// against cloud 30 keeps 50. The override is on if either side had it, and the local name is
    /// kept unless it is empty. The selected ship and flame stay local, and nothing is saved here.
    /// </summary>
    public static void ApplySnapshotReconciling(ProgressSnapshot snap)
    {
        if (!_cloudSyncPending)
        {
            ApplySnapshot(snap);
            return;
        }
        // Push failed last session — union unlocks so local progress isn't lost.
        _unlockedShips.UnionWith(snap.UnlockedShips);
        _unlockedFlames.UnionWith(snap.UnlockedFlames);
        _unlockedBoards.UnionWith(snap.UnlockedBoards);
        LasCredits = Math.Max(LasCredits, snap.LasCredits);
        TotalXp = Math.Max(TotalXp, snap.TotalXp);
        AllUnlockedOverride = AllUnlockedOverride || snap.AllUnlockedOverride;
        if (string.IsNullOrEmpty(PlayerName)) PlayerName = snap.PlayerName;
    }

    /// <summary>
    /// Defines the shape of progress.json. Nullable members let Load tell a missing key from a
    /// stored value.
    /// </summary>
    private sealed class ProgressData
    {
        /// <summary>The credits balance, under the key existing save files use.</summary>
        public int MilaTo { get; set; }
        public int TotalXp { get; set; }
        public string? PlayerName { get; set; }
        public string? SelectedShipId { get; set; }
        public string? SelectedFlameId { get; set; }
        public bool AllUnlockedOverride { get; set; }
        public List<string>? UnlockedShips { get; set; }
        public List<string>? UnlockedFlames { get; set; }
        public List<string>? UnlockedBoards { get; set; }
        public float? MusicVolume { get; set; }
        public float? SfxVolume { get; set; }
        public bool TutorialSeen { get; set; }
        public bool CloudSyncPending { get; set; }
    }
}
