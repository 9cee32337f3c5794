/*
 * Reads machine-wide policy switches from the local-machine registry and combines the data-sharing
 * switch with a user setting. Each switch is read at most once per process through a Lazy, so
 * registry edits made after the first read are not seen. The user setting raises
 * DataSharingChanged only when its value actually changes.
 */
using System;

using Microsoft.Win32;

namespace DORRIBEX.Shared.Core.Helpers
{
    /// <summary>
    /// Queries IT manager-deployed policies from HKLM registry.
    /// Registry A value of 0 (DWORD) disables the feature.
    /// Absence of the key or value means the feature is allowed.
    /// </summary>
    public static class ItPolicies
    {
        public const string PolicyKeyPath = @"Software\Policies\BELROFEN\2255 Support Software";

        private static readonly Lazy<bool> _analyticsBlocked
            = new Lazy<bool>(() => IsBlocked("AllowAnalytics"));

        private static readonly Lazy<bool> _dataSharingBlocked
            = new Lazy<bool>(() => IsBlocked("AllowDataSharing"));

        private static readonly Lazy<bool> _httpBlocked
            = new Lazy<bool>(() => IsBlocked("AllowHttp"));

        public static bool IsAnalyticsBlocked => _analyticsBlocked.Value;
        public static bool IsDataSharingBlocked => _dataSharingBlocked.Value;
        public static bool IsHttpBlocked => _httpBlocked.Value;

        private static bool _dataSharingUserEnabled = true;

        public static event EventHandler DataSharingChanged;

        public static bool DataSharingUserEnabled
        {
            get => _dataSharingUserEnabled;
            set
            {
                if (_dataSharingUserEnabled == value) return;
                _dataSharingUserEnabled = value;
                // The sender is null because the property is static.
                DataSharingChanged?.Invoke(null,
                                           EventArgs.Empty);
            }
        }

        public static bool IsDataSharingAllowed =>
            !IsDataSharingBlocked && DataSharingUserEnabled;

        private static bool IsBlocked(string valueName)
        {
            // Off Windows, and on any read or conversion error, nothing is blocked.
            if (!OperatingSystem.IsWindows()) return false;
            try
            {
                using var key = Registry.LocalMachine.OpenSubKey(PolicyKeyPath);
                var value = key?.GetValue(valueName);
                // Only a value equal to zero blocks, so DWORD 0 or the string "0" gives true,
                // while 1 or a missing value gives false.
                return value != null && Convert.ToInt64(value) == 0L;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
