/*
 * Checks sign-in, logout and password change, the licence calls with no key active, and the
 * program's own HTTP server. Unlike the tests' second server, that own server answers
 * INVALID_LICENSE on its licensed methods. The password test restores admin in finally because the
 * fixture and the other tests sign in with it.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using AppServerBase.Utils;
using Newtonsoft.Json.Linq;
using Xunit;
using static SNMPAgent.Tests.Agent;

namespace SNMPAgent.Tests
{
    public class AuthLicenseTests
    {
        private static JObject SignIn(string password) => Call("auth/auth", new { login = "admin", passhash = Hash(password) });

        [Fact]
        public void SignInNeedsTheStoredHash()
        {
            // Hash gives lower-case hex; the upper-cased copy is still accepted, so the hash is
            // compared without regard to case.
            JObject reply = Call("auth/auth", new { login = "admin", passhash = Hash("admin").ToUpper() });
            Assert.Equal("OK", Code(reply));
            Assert.NotEmpty((string)reply["token"]);
            Assert.Equal("INVALID_LOGIN", Code(SignIn("wrong")));
            // An empty login and an empty passhash each get their own message.
            Assert.Equal("Логин не указан!", (string)Call("auth/auth", new { login = "", passhash = Hash("admin") })["Message"]);
            Assert.Equal("Пароль не указан", (string)Call("auth/auth", new { login = "admin", passhash = "" })["Message"]);
        }

        [Fact]
        public void LogoutEndsTheSession()
        {
            string token = (string)SignIn("admin")["token"];
            Assert.Equal("OK", Code(Call("config/getGlobal", new { token })));
            Assert.Equal("OK", Code(Call("auth/logout", new { token })));
            // The token from this sign-in is refused once it has logged out.
            Assert.Equal("INVALID_TOKEN", Code(Call("config/getGlobal", new { token })));
        }

        [Fact]
        public void ChangedPasswordIsStoredAndNeeded()
        {
            // The wrong old hash changes nothing: the next call still succeeds with admin as the
            // old password.
            Assert.Equal("INVALID_PASSWORD", Code(Call("auth/changePassword", new { token = Token, oldPassHash = Hash("nope"), newPassHash = Hash("secret") })));
            Assert.Equal("OK", Code(Call("auth/changePassword", new { token = Token, oldPassHash = Hash("admin"), newPassHash = Hash("secret") })));
            try
            {
                // The new hash must reach cfg/config.json, not only memory.
                Assert.Contains(Hash("secret"), File.ReadAllText(ServerConfig.GetServerDir() + "cfg/config.json"));
                Assert.Equal("INVALID_LOGIN", Code(SignIn("admin")));
                Assert.Equal("OK", Code(SignIn("secret")));
            }
            finally
            {
                // Runs even when an assert fails, so later sign-ins with admin keep working.
                Call("auth/changePassword", new { token = Token, oldPassHash = Hash("secret"), newPassHash = Hash("admin") });
            }
        }

        [Fact]
        public void LicenceCallsWithoutAKey()
        {
            // The temporary key is SHA256Hash of the machine name.
            Assert.Equal(HashMethods.SHA256Hash(Environment.MachineName), (string)Call("license/getTempKey")["validationKey"]);
            JObject key = Call("license/getLicenseKey");
            Assert.Equal("", (string)key["Key"]);
            // 01.01.0001 is DateTime.MinValue in day.month.year form.
            Assert.Equal("01.01.0001", (string)key["ExpirationDate"]);

            // An empty key gets a message. A malformed key and a forged key shaped as date, dash
            // and hash both give INVALID_KEY and leave LicenseKey empty.
            Assert.Equal("Неверный ключ", (string)Call("license/activate", new { token = Token, key = "" })["Message"]);
            Assert.Equal("INVALID_KEY", Code(Call("license/activate", new { token = Token, key = "not a key" })));
            Assert.Equal("INVALID_KEY", Code(Call("license/activate", new { token = Token, key = "31.12.2099-" + Hash("forged") })));
            Assert.Equal("", ServerConfig.ConfData.LicenseKey);

            // Deactivating while no key is active still answers OK.
            Assert.Equal("OK", Code(Call("license/deactivate")));
            Assert.Equal("", (string)Call("license/getLicenseKey")["Key"]);
        }

        [Fact]
        public void ProgramsOwnServerRefusesUnlicensedCalls()
        {
            // With no key activated, the program's own server refuses these four paths but still
            // serves getLicenseKey. The tests' server accepts statistics/global.
            string own = ServerConfig.ConfData.HttpServerDomain;
            foreach (string path in new[] { "config/getGlobal", "scan/getScanStatus", "device/deviceList", "statistics/global" })
                Assert.Equal("INVALID_LICENSE", Code(Call(path, new { token = Token }, own)));
            Assert.Equal("OK", Code(Call("license/getLicenseKey", new { token = Token }, own)));
            Assert.Equal("OK", Code(Call("statistics/global", new { token = Token })));
            // An unknown module/method pair gives HTTP 404, not only a NOT_FOUND code.
            Assert.Equal(HttpStatusCode.NotFound, Client.Send(new HttpRequestMessage(HttpMethod.Post, own + "nosuch/thing")).StatusCode);
        }
    }
}
