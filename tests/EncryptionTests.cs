/*
 * Checks both user-encryption wrappers by round trips. The password-based one must decrypt its own
 * output after serialisation and give null for a wrong password. The key-based one must decrypt
 * with a wrapper rebuilt from its serialised key details.
 */
using DesktopServerPOC.Auth;
using Xunit;

namespace Tests
{
    public class EncryptionTests
    {
        [Fact]
        public void PasswordBasedEncryptionRoundTripsAndRefusesAWrongPassword()
        {
            var values = UserEncryptionWrapper.Setup("correct horse");

            var wrapper = UserEncryptionWrapper.Load(values, "correct horse");
            var encrypted = wrapper.Encrypt("client secret");

            Assert.Equal("client secret", wrapper.Decrypt(EncryptionDetails.Deserialize(encrypted.Serialize())));
            Assert.Null(UserEncryptionWrapper.Load(values, "wrong horse"));
        }

        [Fact]
        public void KeyBasedEncryptionSurvivesSerialisation()
        {
            // Only the serialised key details are kept, so each wrapper below is rebuilt from text
            // and must still share one key.
            var serialised = UserEncryptionWrapper2.SetupNew().SerializeUserKeyDetails();

            var wrapper = UserEncryptionWrapper2.LoadExisting(PublicAuthValues2.DeserialUserKeyDetails(serialised));
            var encrypted = wrapper.Encrypt("token").Serialize();

            Assert.Equal("token", UserEncryptionWrapper2.LoadExisting(PublicAuthValues2.DeserialUserKeyDetails(serialised))
                .Decrypt(EncryptionDetails.Deserialize(encrypted)));
        }
    }
}
