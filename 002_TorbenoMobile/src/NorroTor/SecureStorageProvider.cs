using System.Collections.Generic;
using System.Threading.Tasks;
using Xamarin.Essentials;

namespace Torbeno.Mobile.NorroTor
{
    /// <summary>
    /// Keeps the 2FA values of a login in the device's secure storage, one entry per value and
    /// login: the keys start with the login's settings key (SecureStorageParams).
    /// </summary>
    public static class SecureStorageProvider
    {
        /// <summary>
        /// The value is null when the key has no entry.
        /// </summary>
        public static async Task<KeyValuePair<string, string>> GetKeyValue(string key)
        {
            var value = await SecureStorage.GetAsync(key).ConfigureAwait(false);
            return new KeyValuePair<string, string>(key, value);
        }

        /// <summary>
        /// The secure storage keeps no null, so a null value removes the entry (it then reads as
        /// null again).
        /// </summary>
        public static async Task SetKeyValue(string key, string value)
        {
            if (value == null)
            {
                SecureStorage.Remove(key);
                return;
            }
            await SecureStorage.SetAsync(key, value).ConfigureAwait(false);
        }

        public static void RemoveKeyValue(string key)
        {
            SecureStorage.Remove(key);
        }

        /// <summary>
        /// The key names of one login's 2FA values. Without a settings key there is no general
        /// key (Sk2FAGeneral is null).
        /// </summary>
        public class SecureStorageParams
        {
            public SecureStorageParams(string settingsKey)
            {
                Sk2FAGeneral = string.IsNullOrEmpty(settingsKey) ? null : "2FA_" + settingsKey;
            }

            public string Sk2FAGeneral { get; private set; }

            public string Token2FAKey
            {
                get { return Sk2FAGeneral + "_Token"; }
            }

            public string Email2FAKey
            {
                get { return Sk2FAGeneral + "_Email"; }
            }

            public string ExpirationDate2FAKey
            {
                get { return Sk2FAGeneral + "_ExpirationDate"; }
            }

            public string Code2FAKey
            {
                get { return Sk2FAGeneral + "_Code"; }
            }

            public string Guid2FAKey
            {
                get { return Sk2FAGeneral + "_Guid"; }
            }
        }
    }
}
