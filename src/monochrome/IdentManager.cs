/*
 * Keeps one ident server slot per address family, one listening on any IPv4 address and one on any
 * IPv6 address. Bump refreshes both slots: a live server has its idle timer renewed, while a
 * missing or already stopped one is replaced by a new IdentServer for the given name. Shutdown
 * only asks the servers to stop, and each slot keeps its object until the next Bump finds it
 * stopped.
 */
using System.Net;
using System.Net.Sockets;

namespace monochrome {
    internal class IdentManager {
        private IdentServer server;

        private static IdentManager Instance = new IdentManager(IPAddress.Any);
        private static IdentManager InstanceV6 = new IdentManager(IPAddress.IPv6Any);

        private IPAddress m_listenAddress;

        private IdentManager(IPAddress listenAddress) {
            m_listenAddress = listenAddress;
        }

        /// <summary>
        /// A live server keeps the user name it was started with; name is used only when a new
        /// server has to be created. The lock keeps two callers from both starting a server for the
        /// same address.
        /// </summary>
        private void bump(string name) {
            lock (this) {
                if (server != null) {
                    if (!server.Bump()) {
                        server = null;
                    }
                }
                if (server == null) {
                    server = new IdentServer(name, m_listenAddress);
                }
            }
        }

        private void shutdown() {
            lock (this) {
                if (server != null) {
                    server.RequestShutdown();
                }
            }
        }

        private static IdentManager ResolveFamily(AddressFamily family) {
            switch (family) {
                case AddressFamily.InterNetwork:
                    return Instance;
                case AddressFamily.InterNetworkV6:
                    return InstanceV6;
            }
            return Instance;
        }

        public static void Bump(string name) {
            Instance.bump(name);
            InstanceV6.bump(name);
        }

        public static void Shutdown() {
            Instance.shutdown();
            InstanceV6.shutdown();
        }
    }
}
