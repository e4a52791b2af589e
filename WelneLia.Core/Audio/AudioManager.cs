/*
 * Loads every Sfx and Music value from fixed content paths into two static dictionaries, and then
 * plays clips by key. Load must run before any play call. Until then PlaySfx and PlayMusic do
 * nothing for keys missing from the dictionaries, and the engine calls do nothing while the hum
 * instance is null. Songs go through MediaPlayer, which holds one current song at a time. Effects
 * play fire-and-forget at SfxVolume, and the engine hum is a single looping instance that is
 * started and stopped on its own.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Media;

namespace WelneLia.Core.Audio;

/// <summary>
/// Wraps MonoGame's SoundEffect + Song with a Load-then-Play API.
/// Missing asset files are tolerated silently so the game runs even
/// before real audio is dropped in — Load swallows exceptions per
/// clip and Play no-ops on a missing entry.
/// </summary>
public static class AudioManager
{
    /// <summary>
    /// Filled only by Load; a key absent here makes PlaySfx a no-op.
    /// </summary>
    private static readonly Dictionary<Sfx, SoundEffect> _sfx = new();
    private static readonly Dictionary<Music, Song> _songs = new();
    /// <summary>
    /// Last song PlayMusic started; lets a repeat request for the song still playing be skipped.
    /// </summary>
    private static Music? _currentMusic;
    private static SoundEffectInstance? _engineLoop;

    public static float MusicVolume
    {
        get => MediaPlayer.Volume;
        // Out-of-range values are clamped before reaching MediaPlayer, e.g. 1.5 becomes 1 and -0.2
        // becomes 0.
        set => MediaPlayer.Volume = Math.Clamp(value, 0f, 1f);
    }

    /// <summary>
    /// 0..1, applied to every SFX. Default is full. Separate from
    /// MediaPlayer volume so music and SFX can be set independently.
    /// </summary>
    public static float SfxVolume { get; set; } = 1.0f;

    public static void Load(ContentManager content)
    {
        TryLoadSfx(content, Sfx.ButtonClick,      "Audio/SFX/Blip_Select");
        TryLoadSfx(content, Sfx.KeypadTap,        "Audio/SFX/Blip_Select4");
        TryLoadSfx(content, Sfx.DiceRoll,         "Audio/SFX/Randomize");
        TryLoadSfx(content, Sfx.ShipStep,         "Audio/SFX/Jump");
        TryLoadSfx(content, Sfx.QuestionAppears,  "Audio/SFX/Laser_Shoot");
        TryLoadSfx(content, Sfx.CorrectAnswer,    "Audio/SFX/Pickup_Coin");
        TryLoadSfx(content, Sfx.Refueled,         "Audio/SFX/Powerup");
        TryLoadSfx(content, Sfx.JumpTeleport,     "Audio/SFX/Powerup3");
        TryLoadSfx(content, Sfx.HyperDrive,       "Audio/SFX/Powerup5");
        TryLoadSfx(content, Sfx.PlayerWins,       "Audio/SFX/Powerup10");
        TryLoadSfx(content, Sfx.WrongAnswer,      "Audio/SFX/Hit_Hurt");
        TryLoadSfx(content, Sfx.Frozen,           "Audio/SFX/Hit_Hurt4");
        TryLoadSfx(content, Sfx.OutOfFuel,        "Audio/SFX/Explosion");
        TryLoadSfx(content, Sfx.GameStart,         "Audio/Music/FX/start-level");
        TryLoadSfx(content, Sfx.AlienTalk1,        "Audio/Music/FX/alien-talk-1");
        TryLoadSfx(content, Sfx.AlienTalk2,        "Audio/Music/FX/alien-talk-2");
        TryLoadSfx(content, Sfx.AlienTalk3,        "Audio/Music/FX/alien-talk-3");

        TryLoadSong(content, Music.Menu,    "Audio/Music/menu");
        TryLoadSong(content, Music.Board1,  "Audio/Music/slow-travel");
        TryLoadSong(content, Music.Board2,  "Audio/Music/loading");
        TryLoadSong(content, Music.Board3,  "Audio/Music/battle");
        TryLoadSong(content, Music.Board4,  "Audio/Music/in-the-wreckage");
        // Board5 and Board6 reuse the Board3 and Board4 tracks by loading the same asset paths.
        TryLoadSong(content, Music.Board5,  "Audio/Music/battle");
        TryLoadSong(content, Music.Board6,  "Audio/Music/in-the-wreckage");
        TryLoadSong(content, Music.Victory, "Audio/Music/meet-the-princess");

        // Load the engine hum as a looping background instance
        try
        {
            // If the hum fails to load, _engineLoop stays null and the engine loop calls do
            // nothing.
            _engineLoop = content.Load<SoundEffect>("Audio/SFX/engine-hum").CreateInstance();
            _engineLoop.IsLooped = true;
            _engineLoop.Volume = 0f; // silent until started
        }
        catch { }

        // Starting music level, set through the clamping setter.
        MusicVolume = 0.6f;
    }

    private static void TryLoadSfx(ContentManager c, Sfx key, string path)
    {
        try { _sfx[key] = c.Load<SoundEffect>(path); }
        catch { /* missing asset is fine */ }
    }

    private static void TryLoadSong(ContentManager c, Music key, string path)
    {
        try { _songs[key] = c.Load<Song>(path); }
        catch { /* missing asset is fine */ }
    }

    public static void StartEngineLoop()
    {
        if (_engineLoop == null) return;
        // The hum runs 10% above SfxVolume, capped at 1: SfxVolume 0.8 gives 0.88, and 1.0 gives
        // 1.1, clamped to 1. Set on every call, so calling again while playing picks up a changed
        // SfxVolume.
        _engineLoop.Volume = Math.Min(SfxVolume * 1.1f, 1f);
        // Guarded so a repeat call does not restart the loop.
        if (_engineLoop.State != SoundState.Playing)
            _engineLoop.Play();
    }

    public static void StopEngineLoop()
    {
        _engineLoop?.Stop();
    }

    public static void PlaySfx(Sfx sfx)
    {
        // Pitch 0 means no shift and pan 0 is centred.
        if (_sfx.TryGetValue(sfx, out var s))
            s.Play(SfxVolume, pitch: 0f, pan: 0f);
    }

    public static void PlayMusic(Music music, bool loop = true)
    {
        // A repeat request for the current song is skipped only while it is Playing. A paused or
        // finished song is started again from the top.
        if (_currentMusic == music && MediaPlayer.State == MediaState.Playing) return;
        // A song that failed to load leaves the current music and _currentMusic untouched.
        if (!_songs.TryGetValue(music, out var song)) return;

        _currentMusic = music;
        MediaPlayer.IsRepeating = loop;
        MediaPlayer.Play(song);
    }

    public static void StopMusic()
    {
        // Cleared so no key counts as current.
        _currentMusic = null;
        MediaPlayer.Stop();
    }
}
