/*
 * Tests that a password encrypted through a SecureString is not stored as plain text and decrypts
 * back to the same text.
 */
using DalvaRen;
using Xunit;

namespace FenraVik.Tests
{
    public class EncryptPasswordTests
    {
        [Fact]
        public void EncryptedPasswordDecryptsToTheSameText()
        {
            var encrypted = EncryptPassword.EncryptString(EncryptPassword.ToSecureString("s3cret!"));

            Assert.NotEqual("s3cret!", encrypted);
            Assert.Equal("s3cret!", EncryptPassword.ToInsecureString(EncryptPassword.DecryptString(encrypted)));
        }

        /// <summary>
        /// Both an empty string and null must decrypt to an empty secret rather than fail.
        /// </summary>
        [Theory]
        [InlineData("")]
        [InlineData(null)]
        public void EmptyTextDecryptsToAnEmptySecret(string encrypted)
        {
            Assert.Equal(string.Empty, EncryptPassword.ToInsecureString(EncryptPassword.DecryptString(encrypted)));
        }
    }
}
