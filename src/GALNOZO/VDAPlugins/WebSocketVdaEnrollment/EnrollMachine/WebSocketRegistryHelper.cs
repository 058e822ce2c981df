/*
 * Stores the enrollment results under the HKLM WebSocket key.
 * InitializeWebSocketRegistryKeyForWriting must run first, because the save methods write through
 * _webSocketKey without checking it. Access errors and a null key both become
 * VirtualDesktopAgentRegistryKeyFailedToOpenException. Text values are written as REG_SZ, and the
 * join mode as a DWORD.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Security;

namespace Obrotro.WebSocketVdaEnrollment
{
    class WebSocketRegistryHelper
    {
        private const string WebSocketKeyPath = @"SOFTWARE\Obrotro\VirtualDesktopAgent\WebSocket";

        private RegistryKey _webSocketKey;

        internal void InitializeWebSocketRegistryKeyForWriting()
        {
            try
            {
                // Opens the key if it exists or creates it, with write access in both cases.
                _webSocketKey = Registry.LocalMachine.CreateSubKey(WebSocketKeyPath, true);
            }
            catch (Exception ex) when (ex is UnauthorizedAccessException || ex is SecurityException)
            {
                throw new VirtualDesktopAgentRegistryKeyFailedToOpenException($"Failed to open registry key HKLM\\{WebSocketKeyPath}: {ex.Message}");
            }

            if (_webSocketKey == null)
            {
                throw new VirtualDesktopAgentRegistryKeyFailedToOpenException($"Failed to open registry key HKLM\\{WebSocketKeyPath}.");
            }
        }

        internal void SaveWebSocketKeyInfo(MachineIdentityInfo machineIdentityInfo, WebSocketSettings webSocketSettings)
        {
            SaveString("MachineType", machineIdentityInfo.MachineType.ToString());
            SaveString("MachineId", machineIdentityInfo.MachineId);
            SaveString("CustomerId", webSocketSettings.CustomerId);
            SaveString("PublicKey", webSocketSettings.KeyPair.PublicKey);
            SaveString("PrivateKey", webSocketSettings.KeyPair.PrivateKey);
            SaveString("SiteAddress", webSocketSettings.SiteAddress);
            SaveString("VdaHostId", webSocketSettings.VdaHostId);
            SaveString("VirtualSid", webSocketSettings.VirtualSid);
            SaveString("VirtualSiteId", webSocketSettings.VirtualSiteId);
            // The bool is written as DWORD 1 or 0, which the tests read back as an int.
            _webSocketKey.SetValue("UseDomainJoinedMode", webSocketSettings.UseDomainJoinedMode ? 1 : 0, RegistryValueKind.DWord);
        }

        internal void SaveListOfDDCs(IList<string> listOfDDCs)
        {
            // For example, ["ddc1.example.local","ddc2.example.local"] becomes "ddc1.example.local
            // ddc2.example.local", and an empty list becomes "".
            SaveString("ListOfDDCs", string.Join(" ", listOfDDCs));
        }

        private void SaveString(string name, string value)
        {
            // A null value is stored as an empty string, because RegistryKey.SetValue throws on
            // null.
            _webSocketKey.SetValue(name, value ?? string.Empty, RegistryValueKind.String);
        }
    }
}
