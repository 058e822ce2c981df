// Stand-in for the maker's library Obrotro.Cds.BrokerAgentUtilities.
// The Azure AD join state comes from env STUB_AAD_DEVICE_ID: the machine is joined when it is set.
using System;
using System.Runtime.InteropServices;

namespace Obrotro.Cds.BrokerAgentUtilities
{
    public static class NetAPI32
    {
        public enum NetJoinStatus
        {
            NetSetupUnknownStatus = 0,
            NetSetupUnjoined,
            NetSetupWorkgroupName,
            NetSetupDomainName
        }

        [DllImport("Netapi32.dll", SetLastError = true)]
        public static extern int NetApiBufferFree(IntPtr buffer);
    }

    public static class ComputerAccountVirtualSid
    {
        /// <summary>
        /// The SID S-1-5-21-a-b-c-d, where a..d are the four little-endian UInt32s of the GUID's bytes.
        /// </summary>
        public static string ToSid(Guid guid)
        {
            var bytes = guid.ToByteArray();
            return string.Format("S-1-5-21-{0}-{1}-{2}-{3}",
                BitConverter.ToUInt32(bytes, 0), BitConverter.ToUInt32(bytes, 4), BitConverter.ToUInt32(bytes, 8), BitConverter.ToUInt32(bytes, 12));
        }
    }

    public static class AzureADHelper
    {
        public static bool IsAzureADJoined(out string deviceId)
        {
            deviceId = Environment.GetEnvironmentVariable("STUB_AAD_DEVICE_ID");
            return deviceId != null;
        }
    }
}
