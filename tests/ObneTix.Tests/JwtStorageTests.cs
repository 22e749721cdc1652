/*
 * Checks that JwtStorage gives back the saved token and stores it as the current user's registry
 * value JWT in a form that doesn't show the token's text. After clearing, it returns null.
 */
using Microsoft.Win32;
using ObneTix.Navisworks.Services;
using Xunit;

namespace ObneTix.Tests
{
    public class JwtStorageTests
    {
        [Fact]
        public void TokenIsKeptEncryptedUntilCleared()
        {
            JwtStorage.SaveJwt("header.payload.signature");

            Assert.Equal("header.payload.signature", JwtStorage.GetJwt());
            using (var key = Registry.CurrentUser.OpenSubKey(@"SOFTWARE\ObneTix\Navisworks"))
            {
                string stored = (string)key.GetValue("JWT");
                Assert.DoesNotContain("payload", stored);
            }

            JwtStorage.ClearJwt();
            Assert.Null(JwtStorage.GetJwt());
        }
    }
}
