/*
 * Derives a stable device fingerprint by hashing the machine name, the OS version string and the
 * hex hardware addresses of active network interfaces, leaving out loopback and tunnel interfaces.
 * It returns the first 16 bytes of the SHA-256 hash as 32 uppercase hex characters.
 */
using System.Net.NetworkInformation;
using System.Security.Cryptography;
using System.Text;

namespace ZalnoRel.Report.Client;

public static class InstanceIdentity
{
    public static string CreateDeviceFingerprint()
    {
        var source = new StringBuilder();
        source.AppendLine(Environment.MachineName);
        source.AppendLine(Environment.OSVersion.VersionString);
        foreach (var nic in NetworkInterface.GetAllNetworkInterfaces()
                     .Where(n => n.OperationalStatus == OperationalStatus.Up &&
                                 n.NetworkInterfaceType is not NetworkInterfaceType.Loopback and not NetworkInterfaceType.Tunnel)
                     .OrderBy(n => n.Id, StringComparer.Ordinal))
        {
            var physical = nic.GetPhysicalAddress().GetAddressBytes();
            if (physical.Length > 0)
            {
                source.AppendLine(Convert.ToHexString(physical));
            }
        }

        var bytes = SHA256.HashData(Encoding.UTF8.GetBytes(source.ToString()));
        return Convert.ToHexString(bytes.AsSpan(0, 16));
    }
}
