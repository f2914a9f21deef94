using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using Torbeno.Mobile.NorroTor.ViewModels;
using Xunit;

namespace TorbenoMobile.Tests
{
    // The project login of a QR code or a torbeno://login link, decrypted by MainPageViewModelBase.
    public class LoginStringTests
    {
        // The password MainPageViewModelBase passes, as it stands in its code.
        const string Password = "PROJECT_LOGIN_PASSWORD_PLACEHOLDER";

        // AES-256-CBC then HMAC-SHA256, keys by PBKDF2 (SHA1, 10000) from the password and two 8-byte salts (jobs.md §5.1).
        internal static string Encrypt(string text)
        {
            var cryptSalt = RandomNumberGenerator.GetBytes(8);
            var authSalt = RandomNumberGenerator.GetBytes(8);
            var cryptKey = Rfc2898DeriveBytes.Pbkdf2(Password, cryptSalt, 10000, HashAlgorithmName.SHA1, 32);
            var authKey = Rfc2898DeriveBytes.Pbkdf2(Password, authSalt, 10000, HashAlgorithmName.SHA1, 32);
            using var aes = Aes.Create();
            aes.Key = cryptKey;
            aes.GenerateIV();
            var cipher = aes.EncryptCbc(Encoding.UTF8.GetBytes(text), aes.IV, PaddingMode.PKCS7);
            var message = cryptSalt.Concat(authSalt).Concat(aes.IV).Concat(cipher).ToArray();
            return Convert.ToBase64String(message.Concat(HMACSHA256.HashData(authKey, message)).ToArray());
        }

        [Fact]
        public void QrTextAndDeepLinkQueryGiveTheLoginAndAnAlteredOneNothing()
        {
            const string login = "server=bau.server.example&workspace=Neubau Süd&userName=polier&password=geh+eim";
            string data;
            do
            {
                data = Encrypt(login);
            }
            while (!data.Contains('+'));

            // A scanned QR code: the link with the data escaped.
            var link = "torbeno://login?data=" + Uri.EscapeDataString(data);
            Assert.Equal(login, MainPageViewModelBase.decryptProjectLoginString(link));

            // A deep link: MainPageView passes the link's decoded query, where '+' stands as it is.
            Assert.Equal(login, MainPageViewModelBase.decryptProjectLoginString(Android.Net.Uri.Parse(link).Query));

            var altered = Convert.FromBase64String(data);
            altered[40] ^= 1;
            Assert.Null(MainPageViewModelBase.decryptProjectLoginString("data=" + Uri.EscapeDataString(Convert.ToBase64String(altered))));
            Assert.Null(MainPageViewModelBase.decryptProjectLoginString("torbeno://login?data=kein-base64"));
        }
    }
}
