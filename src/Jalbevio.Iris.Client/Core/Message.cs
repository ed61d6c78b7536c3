using System;

namespace Jalbevio.Iris.Client.Core {
    /// <summary>
    /// The basic communication unit of Iris.  Contains destination, source, clientType, scrambler
    /// index, hop count, flags, error, and body fields.  Many of these fields are not necessary
    /// to create this object, thus there are two constructors, one with all fields and one with
    /// only the destination, source, and body.
    /// </summary>
    public class Message {
        /// <summary>
        /// Flag indicating that normal routing and error logic should apply.
        /// </summary>
        public static short FLG_NONE = 0;

        /// <summary>
        /// Indicates that this message contains control information.
        /// </summary>
        public static short FLG_CTRL = 1;

        /// <summary>
        /// Indicates that this message contains error information.
        /// </summary>
        public static short FLG_ERROR = 2;

        /// <summary>
        /// Destination client is not registered with Iris.
        /// </summary>
        public static short ERR_NODEST = 1;

        /// <summary>
        /// No error.
        /// </summary>
        public static short ERR_NONE = 0;

        /// <summary>
        /// Indicates that authentication information is attached to the message.
        /// </summary>
        public static short FLG_AUTH = 4;

        /// <summary>
        /// Indicates this is a broadcast event message.
        /// </summary>
        public static short FLG_EVENT = 8;

        private int _dest;
        private int _source;
        private string _clientType;
        private int _scramblerIndex;
        private int _hopCount;
        /// <summary>
        /// Flags is a bit set: FLG_CTRL 1, FLG_ERROR 2, FLG_AUTH 4, FLG_EVENT 8, combinable by OR,
        /// e.g. 9 is control plus event.
        /// </summary>
        private short _flags;
        private short _error;
        private byte[] _body;

        /// <summary>
        /// Creates a new Message object.
        /// </summary>
        /// <param name="dest">Client ID for the intended receiver of this message.</param>
        /// <param name="source">Sender's client ID.</param>
        /// <param name="clientType">Sender's client type, required for authentication.</param>
        /// <param name="scramblerIndex">Current scrambler index.</param>
        /// <param name="flags">Message flags, used for control, error, and routing.</param>
        /// <param name="error">Error flag: non-zero means there was an error.</param>
        /// <param name="body">Application data.</param>
        public Message(int dest, int source, string clientType, int scramblerIndex, short flags, short error, byte[] body) {
            _dest = dest;
            _source = source;
            _clientType = clientType;
            _scramblerIndex = scramblerIndex;
            // Hop count always starts at 0 on construction and has no setter here.
            _hopCount = 0;
            _flags = flags;
            _error = error;
            _body = body;
        }

        /// <summary>
        /// Creates a new Message object.
        /// </summary>
        /// <param name="dest">Client ID for the intended receiver of this message.</param>
        /// <param name="source">Sender's client ID.</param>
        /// <param name="body">Application data.</param>
        public Message(int dest, int source, byte[] body) : this(dest, source, "Unknown", 0, FLG_NONE, ERR_NONE, body) {}
        
        /// <summary>
        /// Client ID for the intended receiver of the message.
        /// </summary>
        public int Dest {
            get { return _dest; }
        }

        /// <summary>
        /// Sender's client ID.
        /// </summary>
        public int Source {
            get { return _source; }
        }

        /// <summary>
        /// Sender's client type, required for authentication.
        /// </summary>
        public string ClientType {
            get { return _clientType; }
        }

        /// <summary>
        /// Current scrambler index.
        /// </summary>
        public int ScramblerIndex {
            get { return _scramblerIndex; }
        }

        /// <summary>
        /// Number of Iris servers this message has been forwarded through.
        /// </summary>
        public int HopCount {
            get { return _hopCount; }
        }

        /// <summary>
        /// Message flags, used for control, error, and routing.
        /// </summary>
        public short Flags {
            get { return _flags; }
        }

        /// <summary>
        /// Error flag: non-zero means there was an error.
        /// </summary>
        public short Error {
            get { return _error; }
        }

        /// <summary>
        /// Application data.
        /// </summary>
        public byte[] Body {
            get { return _body; }
        }

        /// <summary>
        /// Returns true if the message is an error message.
        /// </summary>
        public bool isError {
            // Tests a single bit, so a message with flags 3 is both an error and a control
            // message.
            get { return (_flags & FLG_ERROR) != 0; }
        }

        /// <summary>
        /// Returns true if the message is a control message.
        /// </summary>
        public bool isControl {
            get { return (_flags & FLG_CTRL) != 0; }
        }

        /// <summary>
        /// Returns true if the message is an event.
        /// </summary>
        public bool isEvent {
            get { return (_flags & FLG_EVENT) != 0; }
        }

        public override string ToString() {
            return string.Format("<Message dest=\"{0}\" source=\"{1}\" flags=\"{2}\" error=\"{3}\" bodyLength=\"{4}\" />",
                                 _dest, _source, _flags, _error, _body.Length);
        }

        public override int GetHashCode() {
            // Error and body are left out of the hash; that is allowed because equal messages
            // still hash alike, and the sum can overflow and wrap without harm.
            return _dest + _source + _clientType.GetHashCode() + _scramblerIndex + _flags;
        }

        /// <summary>
        /// Messages are considered equal if all fields are equal except hop count.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(object obj) {
            // Same instance is equal without touching the body arrays.
            if (object.ReferenceEquals(this, obj)) {
                return true;
            }

            if (obj == null || !(obj is Message)) {
                return false;
            }

            Message m = (Message)obj;
            return _dest == m._dest &&
                   _source == m._source &&
                   _clientType == m._clientType &&
                   _scramblerIndex == m._scramblerIndex &&
                   _flags == m._flags &&
                   _error == m._error &&
                   CompareMsgBodies(_body, m._body);
        }

        private bool CompareMsgBodies(byte[] a, byte[] b) {
            // A length mismatch fails early, before any bytes are compared.
            if (a.Length != b.Length) {
                return false;
            }
            for (int i = 0; i < a.Length; i++) {
                if (a[i] != b[i]) {
                    return false;
                }
            }
            return true;
        }
    }
}
