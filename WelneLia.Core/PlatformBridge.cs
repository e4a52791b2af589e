using System;

namespace WelneLia.Core
{
    /// <summary>
    /// Per-platform hooks the game assembly can't reach directly, set by each host launcher.
    /// </summary>
    public static class PlatformBridge
    {
        /// <summary>
        /// Volatile because the host can update it from a different thread than the game loop reads
        /// it on.
        /// </summary>
        public static volatile bool IsForeground;

        /// <summary>
        /// Null until a host sets it.
        /// </summary>
        public static (int Width, int Height)? DisplaySize { get; set; }
        public static Action ShowKeyboard { get; set; }
        public static Action HideKeyboard { get; set; }
        public static Action<char> CharacterInput { get; set; }

        public static Action<string, string> PushTokenReceived { get; set; }

        public static (string Token, string Platform)? LastPushToken { get; set; }

        public static string Platform { get; set; }

        public static Action<string, string, string> PushMessageReceived { get; set; }
        public static Action<string> InviteSessionId { get; set; }

        public static Action<string> OpenUrl { get; set; }
        public static Action CloseUrl { get; set; }
        public static Action<string> OpenUrlExternally { get; set; }

        public static Action<nint> WindowHandleReady { get; set; }
        /// <summary>
        /// Defaults to standard error, so logging works before any host assigns its own sink.
        /// </summary>
        public static Action<string> Log { get; set; } = Console.Error.WriteLine;
        /// <summary>
        /// Shows the player a short notice (title, message); by default it goes to <see cref="Log"/>.
        /// </summary>
        public static Action<string, string> InAppNotify { get; set; } = (title, message) => Log($"{title}: {message}");
    }
}
