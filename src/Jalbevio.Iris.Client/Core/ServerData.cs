using System;

namespace Jalbevio.Iris.Client.Core {
    /// <summary>
    /// Identifies an Iris server.  Only the server is used for hash comparisons.
    /// </summary>
    public class ServerData {
        /// <summary>
        /// Initializes a new IrisServer object.
        /// </summary>
        /// <param name="server">IP or Host name of the Iris server to connect to.</param>
        /// <param name="isSecure">True if this Iris server can use SSL.</param>
        public ServerData(string server, bool isSecure) {
            Server = server;
            IsSecure = isSecure;
        }

        /// <summary>
        /// IP or Host name of the Iris server to connect to.
        /// </summary>
        public string Server { get; set; }

        /// <summary>
        /// True if this Iris server can use SSL.
        /// </summary>
        public bool IsSecure { get; set; }

        /// <summary>
        /// Equality is determined based on server and IsSecure.
        /// </summary>
        /// <param name="obj"></param>
        /// <returns></returns>
        public override bool Equals(Object obj) {
            // Null and non-ServerData objects both compare unequal.
            bool ret = false;
            ServerData objectToCompare = obj as ServerData;
            if (objectToCompare != null) {
                // Server comparison is ordinal and case-sensitive, so "Host" and "host" are
                // different servers.
                ret = Server.Equals(objectToCompare.Server) && IsSecure.Equals(objectToCompare.IsSecure);
            }

            return ret;
        }

        /// <summary>
        /// Hash is determined based on server.
        /// </summary>
        /// <returns></returns>
        public override int GetHashCode() {
            // Equal objects share a Server, so hashing on Server alone stays consistent with
            // Equals; entries differing only in IsSecure share a bucket.
            return Server.GetHashCode();
        }

        public override string ToString() {
            return string.Format("<ServerData server=\"{0}\" isSecure=\"{1}\" />", Server, IsSecure);
        }
    }
}
