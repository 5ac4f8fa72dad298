/*
 * Tests flow address building and SQL connection strings. Address tests use a fixed base URI with
 * an empty or non-empty suffix. The connection string test encrypts the password first, then
 * checks that it comes back in plain text.
 */
using BrariNia;
using BrariNia.Tools;
using DalvaRen;
using Xunit;

namespace FenraVik.Tests
{
    public class HelpersTests
    {
        /// <summary>
        /// With an empty suffix the root is the base URI plus "/". With "test" the suffix is added
        /// as one more path segment.
        /// </summary>
        [Theory]
        [InlineData("", "https://flow.example.test/")]
        [InlineData("test", "https://flow.example.test/test/")]
        public void FlowAddressesFollowTheSuffix(string suffix, string root)
        {
            var flow = VariablesHelper.GetFlow("https://flow.example.test", "Main", suffix, "t-1");

            // Each endpoint is the root followed by a fixed segment and a trailing slash.
            Assert.Equal(root + "anaxes/", flow.Api.MetadataEndpointAddress);
            Assert.Equal(root + "corellia/", flow.Api.ExecutionEndpointAddress);
            Assert.Equal(root + "designer/", flow.Designer.BaseUri);
            Assert.Equal(root + "portal/", flow.Portal.BaseUri);
            Assert.Equal(("Main", "t-1"), (flow.Instance, flow.TenantId));
        }

        [Fact]
        public void NoFlowGivesEmptyAddresses()
        {
            var flow = VariablesHelper.GetFlow(string.Empty, string.Empty, string.Empty, string.Empty);

            // Joining all four addresses checks with one assert that every one of them is empty.
            Assert.Equal("", flow.Api.MetadataEndpointAddress + flow.Api.ExecutionEndpointAddress + flow.Designer.BaseUri + flow.Portal.BaseUri);
        }

        [Fact]
        public void ConnectionStringUsesWindowsOrTheDecryptedUser()
        {
            // A user name of a single space still selects Windows authentication, and the password
            // argument is then not used.
            Assert.Contains("Integrated Security=True", DatabaseConnectionstringHelper.GetConnectionString(" ", "ignored", "sql01", "pbInVision_prod"));

            var password = EncryptPassword.EncryptString(EncryptPassword.ToSecureString("pw!"));
            var withUser = DatabaseConnectionstringHelper.GetConnectionString("sa", password, "sql01", "pbInVision_prod");
            // StartsWith allows further settings after the password.
            Assert.StartsWith("Data Source=sql01;Initial Catalog=pbInVision_prod;Integrated Security=False;User ID=sa;Password=pw!;", withUser);
        }
    }
}
