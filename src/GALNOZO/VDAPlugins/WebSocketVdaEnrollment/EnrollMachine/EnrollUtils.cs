/*
 * Static helpers that inspect the local machine for enrollment: domain join state through
 * Netapi32, Azure AD join state, the MAC addresses of Ethernet adapters that are up, and the DNS
 * host name. They also derive a Guid from a string by hashing it. Failures become specific
 * exception types that the enrollment flow maps to exit codes. Only the AAD check swallows errors,
 * and it reports them as not joined.
 */
using System;
using System.Security.Cryptography;
using Obrotro.Cds.BrokerAgentUtilities;
using System.Collections.Generic;
using System.Linq;

namespace Obrotro.WebSocketVdaEnrollment
{
    using System.Net;
    using System.Net.NetworkInformation;
    using System.Net.Sockets;
    using System.Runtime.InteropServices;
    using System.Security.Principal;
    using System.Text;

    class EnrollUtils
    {
        private static readonly NLog.Logger Logger  = NLog.LogManager.GetCurrentClassLogger();

        [DllImport("Netapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        public static extern int NetGetJoinInformation(string server, out IntPtr domain, out NetAPI32.NetJoinStatus status);

        public static string GetArgumentParameter(string argument)
        {
            // Returns the text after the first colon, so -log:C:\logs\a.log gives C:\logs\a.log.
            // With no colon, IndexOf returns -1 and the whole argument comes back.
            return argument.Substring(argument.IndexOf(':') + 1);
        }

        public static bool IsAdministratorOrSystem()
        {
            var id = WindowsIdentity.GetCurrent();
            if (id.IsSystem)
            {
                return true;
            }

            return new WindowsPrincipal(id).IsInRole(WindowsBuiltInRole.Administrator);
        }

        public static bool IsMachineADJoined()
        {
            IntPtr info = IntPtr.Zero;
            try
            {
                var result = NetGetJoinInformation(null, out info, out NetAPI32.NetJoinStatus status);
                // Zero means success. Only NetSetupDomainName counts as joined, so workgroup and
                // unknown states return false.
                if (result == 0)
                {
                    return status == NetAPI32.NetJoinStatus.NetSetupDomainName;
                }

                throw new FailedToDetermineMachineADJoinedStatusException($"NetAPI32.NetGetJoinInformation failure with code {result}");
            }
            finally
            {
                // Frees the buffer on both the success path and the throwing path.
                if (info != IntPtr.Zero)
                {
                    NetAPI32.NetApiBufferFree(info);
                }
            }
        }

        internal static bool IsMachineAadJoined(out string azureDeviceId)
        {
            // set default values
            azureDeviceId = null;

            // Check whether machine domain joined to AAD by calling AzureADHelper.IsAzureADJoined()
            try
            {
                if (!AzureADHelper.IsAzureADJoined(out string joinedDeviceId))
                {
                    return false;
                }
                else
                {
                    azureDeviceId = joinedDeviceId;
                }
            }
            catch (Exception ex)
            {
                // Any failure inside the helper is logged at Info and treated as not joined, so
                // the caller falls through to the non-domain-joined branch.
                Logger.Info("Error occurred when trying to determine machine AAD joined status: " + ex.Message + ". AAD joined is false.");
                return false;
            }

            // This check sits outside the try. A joined machine with an empty device id therefore
            // throws instead of being treated as not joined.
            if (string.IsNullOrEmpty(azureDeviceId))
            {
                Logger.Error("Error: azure device id null or empty.");
                throw new AADDeviceIdNullOrEmptyException();
            }

            return true;
        }

        internal static IList<string> GetMacAddresses()
        {
            var macAddresses = new List<string>();
            try
            {
                // Only adapters that are up and of Ethernet type count, in the order the system
                // lists them. The result may be empty, which is not an error here.
                foreach (var nic in NetworkInterface.GetAllNetworkInterfaces().Where(n => (n.OperationalStatus == OperationalStatus.Up) && (n.NetworkInterfaceType == NetworkInterfaceType.Ethernet)))
                {
                    macAddresses.Add(nic.GetPhysicalAddress().ToString());
                }
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to get list of network interfaces. " + ex.Message);
                throw new FailedToGetMacAddressForNonDomainJoinedMachineException("Failed to get list of network interfaces. " + ex.Message);
            }

            return macAddresses;
        }

        internal static Guid GuidFromString(string s)
        {
            // Takes the SHA-256 hash of the string and uses its first 16 bytes as the Guid bytes.
            // The same input always yields the same Guid, which keeps a machine's id stable
            // between runs.
            return new Guid(new ArraySegment<byte>(SHA256.Create().ComputeHash(Encoding.Default.GetBytes(s)), 0, 16).ToArray());
        }

        internal static string ComputerDnsName()
        {
            try
            {
                // An empty name asks DNS for the local host entry. Only SocketException is
                // translated; other exceptions pass through unchanged.
                return System.Net.Dns.GetHostEntry(string.Empty).HostName;
            }
            catch (SocketException ex)
            {
                Logger.Error("Error occurred while getting local machine FQDN. Error : " + ex.Message);
                throw new FailedToGetComputerHostNameException();
            }
        }
    }
}
