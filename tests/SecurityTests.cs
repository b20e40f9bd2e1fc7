/*
 * Checks that the token seal opens back to the same text, that a changed MAC or an empty token or
 * challenge opens to an empty string, and that TripleDES decrypts what it encrypts.
 */
using System.Linq;
using Xunit;
using ZALNERA.SSO.Security;
using ZALNERA.SSO.Security.KeyGenerator;

namespace ZALNERA.SSO.Tests
{
    public class SecurityTests
    {
        private static string Challenge()
        {
            return GeneralConverter.ToBase64String(BytesGenerator.GeneratorCR1());
        }

        [Fact]
        public void SealedTokenOpensToTheSameText()
        {
            string challenge = Challenge();
            string token = "systemCodes=APP%2cApp%2c1%2c1%2chttp%3a%2f%2fapp%3bOA&logonUserID=张三&expireTime=08:00:00";
            var facade = new AuthTokenFacade();
            AuthContents contents = facade.Encrypt(token, challenge);
            // Encrypt stores the challenge as AuthNum, so the holder opens the token with its own
            // AuthNum.
            Assert.Equal(challenge, contents.AuthNum);
            Assert.Equal(token, facade.Decrypt(contents, contents.AuthNum));
        }

        [Fact]
        public void ChangedMacEmptyTokenOrEmptyChallengeGiveNothing()
        {
            string challenge = Challenge();
            var facade = new AuthTokenFacade();
            AuthContents contents = facade.Encrypt("logonUserID=u1", challenge);
            // A MAC of 64 zeros stands in for any tampered MAC; Decrypt returns an empty string
            // rather than throwing.
            var changed = new AuthContents { AuthNum = contents.AuthNum, AuthToken = contents.AuthToken, AuthMAC = new string('0', 64) };
            Assert.Equal("", facade.Decrypt(changed, challenge));
            Assert.Equal("", facade.Decrypt(new AuthContents { AuthToken = "", AuthMAC = contents.AuthMAC }, challenge));
            Assert.Equal("", facade.Decrypt(contents, ""));
        }

        [Fact]
        public void TripleDesRoundTrips()
        {
            // TripleDES takes a 24-byte key and an 8-byte IV here.
            byte[] key = BytesGenerator.Generator(24);
            byte[] iv = BytesGenerator.Generator(8);
            byte[] data = GeneralConverter.GetUTF8Bytes("单点登录 token");
            byte[] sealedData = TripleDES.Encrypt(data, key, iv);
            // The first bytes of the output must differ from the plain bytes, so the output is not
            // the input passed through.
            Assert.NotEqual(data, sealedData.Take(data.Length).ToArray());
            Assert.Equal(data, TripleDES.Decrypt(sealedData, key, iv));
        }
    }
}
