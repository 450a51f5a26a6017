/*
 * Stand-in for the WinRT system pieces the project calls: Windows.System.Launcher (a URI goes to
 * the package that declares its scheme as a protocol), the home region (the current region) and
 * the network status (from the machine's interfaces and their address changes).
 */
using System;
using System.Globalization;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading.Tasks;
using Windows.Management.Deployment;

namespace Windows.System
{
    public static class Launcher
    {
        /// <summary>Starts the executable of the package that handles the URI's scheme; false when none does.</summary>
        public static Task<bool> LaunchUriAsync(Uri uri)
        {
            return Task.Run(() =>
            {
                var handler = new PackageManager().FindPackagesForUser(string.Empty)
                    .FirstOrDefault(package => package.Protocols.Contains(uri.Scheme, StringComparer.OrdinalIgnoreCase));
                return handler != null && handler.Start("\"" + uri.OriginalString + "\"");
            });
        }
    }
}

namespace Windows.System.UserProfile
{
    public static class GlobalizationPreferences
    {
        public static string HomeGeographicRegion => RegionInfo.CurrentRegion.TwoLetterISORegionName;
    }
}

namespace Windows.Networking.Connectivity
{
    public enum NetworkConnectivityLevel
    {
        None,
        LocalAccess,
        ConstrainedInternetAccess,
        InternetAccess
    }

    public delegate void NetworkStatusChangedEventHandler(object sender);

    public sealed class ConnectionProfile
    {
        private readonly NetworkInterface networkInterface;

        internal ConnectionProfile(NetworkInterface networkInterface) => this.networkInterface = networkInterface;

        /// <summary>Internet access through an interface with a default gateway, local access without one.</summary>
        public NetworkConnectivityLevel GetNetworkConnectivityLevel()
        {
            if (networkInterface.OperationalStatus != OperationalStatus.Up)
            {
                return NetworkConnectivityLevel.None;
            }

            return networkInterface.GetIPProperties().GatewayAddresses.Any(g => !g.Address.Equals(global::System.Net.IPAddress.Any))
                ? NetworkConnectivityLevel.InternetAccess
                : NetworkConnectivityLevel.LocalAccess;
        }
    }

    public static class NetworkInformation
    {
        static NetworkInformation()
        {
            NetworkChange.NetworkAddressChanged += (sender, e) => NetworkStatusChanged?.Invoke(null);
            NetworkChange.NetworkAvailabilityChanged += (sender, e) => NetworkStatusChanged?.Invoke(null);
        }

        public static event NetworkStatusChangedEventHandler NetworkStatusChanged;

        /// <summary>The profile of the first working interface that has an address, preferring one with a gateway; null when none.</summary>
        public static ConnectionProfile GetInternetConnectionProfile()
        {
            var candidates = NetworkInterface.GetAllNetworkInterfaces()
                .Where(n => n.OperationalStatus == OperationalStatus.Up && n.NetworkInterfaceType != NetworkInterfaceType.Loopback)
                .Where(n => n.GetIPProperties().UnicastAddresses.Any(a => a.Address.AddressFamily == AddressFamily.InterNetwork || a.Address.AddressFamily == AddressFamily.InterNetworkV6))
                .Select(n => new ConnectionProfile(n))
                .ToList();
            return candidates.FirstOrDefault(p => p.GetNetworkConnectivityLevel() == NetworkConnectivityLevel.InternetAccess) ?? candidates.FirstOrDefault();
        }
    }
}
