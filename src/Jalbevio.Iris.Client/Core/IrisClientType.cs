using System;

namespace Jalbevio.Iris.Client.Core {
    /// <summary>
    /// Contains constants for various Iris client types.
    /// </summary>
    public class IrisClientType {
        /// <summary>
        /// Jukebox client type.
        /// </summary>
        public const string Jukebox = "Jukebox";

        /// <summary>
        /// Selector client type.
        /// </summary>
        public const string Selector = "Selector";

        /// <summary>
        /// GameChannel client type.
        /// </summary>
        public const string GameChannel = "GameChannel";

        /// <summary>
        /// MobileGameDevice client type.
        /// </summary>
        public const string MobileGameDevice = "MobileGameDevice";

        /// <summary>
        /// MobileMusicDevice client type.
        /// </summary>
        public const string MobileMusicDevice = "MobileMusicDevice";

        /// <summary>
        /// MobileOperatorDevice client type.
        /// </summary>
        public const string MobileOperatorDevice = "MobileOperatorDevice";

        /// <summary>
        /// TvGameClient client type.
        /// </summary>
        public const string TvGameClient = "TvGameClient";

        /// <summary>
        /// RealtimeServer client type.
        /// </summary>
        public const string RealtimeServer = "RealtimeServer";

        /// <summary>
        /// MobileServer client type.
        /// </summary>
        public const string MobileServer = "MobileServer";

        /// <summary>
        /// JukeboxServer client type.
        /// </summary>
        public const string JukeboxServer = "JukeboxServer";

        /// <summary>
        /// SelectorServer client type.
        /// </summary>
        public const string SelectorServer = "SelectorServer";

        /// <summary>
        /// IrisServer client type.
        /// </summary>
        public const string IrisServer = "IrisServer";

        /// <summary>
        /// TvServer client type.
        /// </summary>
        public const string TvServer = "TvServer";

        /// <summary>
        /// Administrator client type.
        /// </summary>
        public const string Administrator = "Administrator";

        /// <summary>
        /// GameServer client type.
        /// </summary>
        public const string GameServer = "GameServer";

        /// <summary>
        /// OperatorServer client type.
        /// </summary>
        public const string OperatorServer = "OperatorServer";

        /// <summary>
        /// Evaluates whether two client type strings are equal.  Comparison is case-insensitive.
        /// </summary>
        /// <param name="type1"></param>
        /// <param name="type2"></param>
        /// <returns></returns>
        public static bool Equals(string type1, string type2) {
            // Case-insensitive comparison, so "jukebox" matches Jukebox. This static method hides
            // object.Equals(object, object) for string arguments, and type1 must not be null.
            return type1.Equals(type2, StringComparison.InvariantCultureIgnoreCase);
        }
    }
}
