using System;
using System.Collections;
using System.IO;
using obnovik.util;
using obnovik.util_lic;
using Xunit;

namespace Enterprise.Tests
{
    // No licence file is ever made here: every test runs the refusal path.
    [Collection("Log")]
    public class LicenseTests : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "lic_" + Guid.NewGuid().ToString("N"));

        public LicenseTests()
        {
            Directory.CreateDirectory(dir);
            UsersTests.OpenLog(dir);
        }

        public void Dispose()
        {
            Directory.Delete(dir, true);
        }

        static bool Logged(string sess, string text)
        {
            return Log.getPersistentMessages(sess).Exists(m => m.Contains("E - ") && m.Contains(text));
        }

        [Theory]
        [InlineData(true, "No license file found!")]
        [InlineData(false, "Invalid license file!")]
        public void NoLicenceFileIsRefusedAndLogged(bool licenseFolder, string message)
        {
            if (licenseFolder)
                Directory.CreateDirectory(Path.Combine(dir, "license"));

            license lic = new license("lic", dir);

            Assert.Empty(lic.getLicenseModules());
            Assert.Null(lic.getLicenseModule("AD"));
            Assert.Null(lic.getSerial());
            Assert.True(Logged("lic", message));
        }

        [Fact]
        public void UsersFileWithoutLicenceHasNoActiveDirectory()
        {
            // A users file under "database" asks for the AD module of the licence beside it.
            string file = Path.Combine(Directory.CreateDirectory(Path.Combine(dir, "database")).FullName, "users.xml");
            UsersTests.WriteUsers(file, "<User><UserName>root</UserName><Password>R</Password></User>"
                + "<User><UserName>bob</UserName><Password>B</Password></User>");

            users us = new users(file, "lic" + Guid.NewGuid().ToString("N"));

            Assert.True(Logged("", "Invalid license file!"));
            Assert.True(us.getStatus());
            Assert.Equal(0, us.authenticate("bob", "B", 1)); // an AD user would keep no password
            Assert.True(us.changePassword("bob", "B", "New!pass1234567")); // and could not change it
        }

        [Fact]
        public void CheckAdPermissionsWithoutActiveDirectoryIsRefusedAndLogged()
        {
            license lic = new license("ad", dir);
            Hashtable groups = new Hashtable { { "ObnovikUsers", false } };

            lic.checkAdPermissions(groups, "LOCAL");
            lic.checkAdPermissions("bob", groups, "localhost");
            Assert.True(Logged("ad", "Local accounts are not supported."));
            Assert.Equal(2, Log.getPersistentMessages("ad").FindAll(m => m.Contains("Local accounts")).Count);

            lic.checkAdPermissions(groups, "LDAP://DC=obnovik,DC=invalid");
            Assert.True(Logged("ad", "No AD (Active Directory) support."));

            lic.checkAdPermissions("bob", groups, "LDAP://DC=obnovik,DC=invalid");
            Assert.True(Logged("ad", "Problem reading the user account from Active Directory"));
            Assert.False((bool)groups["ObnovikUsers"]);
        }
    }
}
