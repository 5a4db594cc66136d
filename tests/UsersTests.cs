/*
 * Tests the users store. A users file encrypted with AES (or DES, the former format) is loaded by
 * users under an instance name, then changed and queried, and reloaded from disk to check what was
 * saved. Each test writes its file into a new temp folder and opens the static Log there, which is
 * why the class joins the Log collection. The instance name is unique per test and is appended to
 * the PASSWORD_CONTROL_ and TEMPORARY_PASSWORD_VALIDITY_ environment variables, so a test can set
 * rules for its own instance and clear them in finally. Most results are integer codes, and the
 * tests pin down each one.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using obnovik.util;
using Xunit;

namespace Enterprise.Tests
{
    // Log is static: every test that opens it shares this collection.
    [Collection("Log")]
    public class UsersTests : IDisposable
    {
        /// <summary>
        /// Every user written by U gets this password: 14 characters with lower case, upper case,
        /// digit and special character, so it meets the default rules.
        /// </summary>
        const string P = "Pass!word12345";
        readonly string dir = Path.Combine(Path.GetTempPath(), "users_" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Appended to the environment variable names that users reads, so settings made here apply
        /// only to this instance.
        /// </summary>
        readonly string inst = "t" + Guid.NewGuid().ToString("N");

        public UsersTests()
        {
            Directory.CreateDirectory(dir);
            OpenLog(dir);
        }

        public void Dispose()
        {
            // Restores the static default language, which loading a file with a root language
            // changes.
            users.setDefaultLanguage("en-US");
            Directory.Delete(dir, true);
        }

        internal static void OpenLog(string dir)
        {
            // Log is static, so it is closed first to let each test reopen it in its own folder.
            Log.Close();
            Log.Open(dir, null, 1);
        }

        // The two formats users.cs reads: AES (current) and DES (former), with the code's keys.
        static SymmetricAlgorithm Alg(bool des)
        {
            SymmetricAlgorithm a = des ? (SymmetricAlgorithm)DES.Create() : Aes.Create();
            a.Key = Encoding.ASCII.GetBytes(des ? "DES_KEY1" : "KEY_PLACEHOLDER1");
            // DES uses the same ASCII string as key and IV; AES has a separate key and IV.
            a.IV = Encoding.ASCII.GetBytes(des ? "DES_KEY1" : "IV_PLACEHOLDER01");
            return a;
        }

        static string U(string name, string extra = "")
        {
            // Names and extra elements are inserted unescaped, so callers pass text that is
            // already valid XML.
            return "<User><UserName>" + name + "</UserName><Password>" + P + "</Password>" + extra + "</User>";
        }

        string Write(string body, bool des = false)
        {
            // Always users.xml in the test folder, which Load reads back when given no body.
            return WriteUsers(Path.Combine(dir, "users.xml"), body, des);
        }

        internal static string WriteUsers(string file, string body, bool des = false)
        {
            // Disposing the writer also disposes the CryptoStream, which writes the final padded
            // block and closes the file.
            using (var w = new StreamWriter(new CryptoStream(File.Create(file), Alg(des).CreateEncryptor(), CryptoStreamMode.Write)))
                w.Write("<Users>" + body + "</Users>");
            return file;
        }

        users Load(string body = null)
        {
            // With a body it writes a new file first; with null it reloads whatever the last save
            // left on disk.
            return new users(body == null ? Path.Combine(dir, "users.xml") : Write(body), inst);
        }

        static user Get(users us, string name)
        {
            // The list is keyed by user name; its values are cast to user.
            return (user)us.getUsersList()[name];
        }

        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void LoadsAesAndFormerDesFileAndRewritesItInAes(bool des)
        {
            // root has a language; bob has every optional field. M1's list appears twice, with the
            // second copy to be ignored, and root's mode x is not a number.
            string file = Write(U("root", "<CurrentLanguage>de-DE</CurrentLanguage>")
                + U("bob", "<Mail>b@x.org</Mail><Category>c1</Category><PreviousPassword>Old!pass1234567</PreviousPassword>"
                    + "<OTPSecret>JBFHX9CSUMMI2IFV</OTPSecret><PasswordModificationDate>2000-01-02</PasswordModificationDate><Init2FA>no</Init2FA>")
                + "<PrivilegeLists><PrivilegeList><ModelName>M1</ModelName><Privilege><UserName>bob</UserName><Mode>3</Mode></Privilege>"
                + "<Privilege><UserName>root</UserName><Mode>x</Mode></Privilege></PrivilegeList>"
                + "<PrivilegeList><ModelName>M1</ModelName><Privilege><UserName>bob</UserName><Mode>1</Mode></Privilege></PrivilegeList></PrivilegeLists>", des);

            users us = new users(file, inst);

            Assert.True(us.getStatus());
            Assert.Equal(2, us.getUsersList().Count);
            user bob = Get(us, "bob");
            Assert.Equal(new[] { P, "b@x.org", "c1", "Old!pass1234567", "JBFHX9CSUMMI2IFV" },
                new[] { bob.getPassword(), bob.getMail(), bob.getCategory(), bob.getPreviousPassword(), bob.getOTPSecret() });
            Assert.Equal(new DateTime(2000, 1, 2), bob.getPasswordModificationDate());
            // bob's Init2FA of no reads as false; root has no Init2FA element and reads as true.
            Assert.False(bob.getInit2FA());
            Assert.True(Get(us, "root").getInit2FA());
            Assert.Equal(32, Get(us, "root").getOTPSecret().Length); // a secret is made for each user
            Assert.Equal("de-DE", users.getDefaultLanguage()); // root's language is the default one
            Assert.Equal(3, us.getUserPrivilege("M1", "bob")); // the model defined twice keeps its first list
            Assert.Single(us.getModelPrivileges("M1"));   // the invalid mode is dropped

            // The file is now in the current format: AES, readable again.
            using (var r = new StreamReader(new CryptoStream(File.OpenRead(file), Alg(false).CreateDecryptor(), CryptoStreamMode.Read)))
                Assert.Contains("<UserName>bob</UserName>", r.ReadToEnd());
            // Reloading the AES-rewritten file gives bob the same secret.
            Assert.Equal("JBFHX9CSUMMI2IFV", Get(Load(), "bob").getOTPSecret());
        }

        [Fact]
        public void MissingOrUnreadableFileIsRefused()
        {
            // A missing file gives a false status without throwing; an unencrypted file throws
            // usersException instead.
            Assert.False(new users(Path.Combine(dir, "none.xml"), inst).getStatus());
            File.WriteAllText(Path.Combine(dir, "users.xml"), "<Users></Users>");
            Assert.StartsWith("File no checked or wrong XML file.", Assert.Throws<usersException>(() => Load()).Message);
        }

        [Fact]
        public void AddAndDeleteUsers()
        {
            // root's fr-FR becomes the default language, which ann later takes as her current
            // language.
            users us = Load(U("root", "<CurrentLanguage>fr-FR</CurrentLanguage>") + U("bob"));

            // Adding is refused for a duplicate or blank name, and deleting is refused the second
            // time.
            Assert.True(us.addUser("ann", P));
            Assert.False(us.addUser("ann", "other"));
            Assert.False(us.addUser("  ", P));
            Assert.True(us.deleteUser("bob"));
            Assert.False(us.deleteUser("bob"));

            // No save is called, yet the reload shows the add and delete, so these methods write
            // the file themselves.
            users back = Load();
            Assert.True(back.checkUser("ann"));
            Assert.False(back.checkUser("bob"));
            // The lookup ignores case and returns the name as stored.
            Assert.Equal("ann", back.checkUserCaseNonSensitive("ANN"));
            Assert.Equal("fr-FR", back.getCurrentLanguage("ann"));
            Assert.Equal(1, back.authenticate("ann", P, 1)); // a new user's password is to be changed first
        }

        [Fact]
        public void ChangePasswordChecksOldCurrentAndPrevious()
        {
            const string New = "New!pass1234567";
            users us = Load(U("root") + U("bob", "<PreviousPassword>Old!pass1234567</PreviousPassword>"));

            // The last argument is a level. Codes here: -1 for level 3, an unknown user or a new
            // password containing colons; 2 wrong old password; 3 new equals current; 4 new equals
            // previous; 0 success, at level 2 too.
            Assert.Equal(-1, us.changePassword("bob", P, New, 3));
            Assert.Equal(-1, us.changePassword("nobody", P, New, 1));
            Assert.Equal(2, us.changePassword("bob", "wrong", New, 1));
            Assert.Equal(3, us.changePassword("bob", P, P, 1));
            Assert.Equal(4, us.changePassword("bob", P, "Old!pass1234567", 1));
            Assert.Equal(-1, us.changePassword("bob", P, "New!pass:::12345", 1));
            Assert.Equal(0, us.changePassword("bob", P, New, 2));
            // 4 because the change just made turned P into the previous password.
            Assert.Equal(4, us.changePassword("bob", New, P, 1));

            user bob = Get(Load(), "bob");
            Assert.Equal(New, bob.getPassword());
            Assert.Equal(P, bob.getPreviousPassword());
            Assert.Equal(DateTime.Today, bob.getPasswordModificationDate().Date);

            // The older form: the old password, then the rules (the default ones when none are set).
            Assert.False(us.changePassword("bob", "wrong", P));
            // "short" fails the default rules, since no PASSWORD_CONTROL is set.
            Assert.False(us.changePassword("bob", New, "short"));
            // Accepted although P is bob's previous password: this form does not check the
            // previous one.
            Assert.True(us.changePassword("bob", New, P));
            Assert.Equal(0, Load().authenticate("bob", P, 1));
        }

        // PASSWORD_CONTROL: two digits of minimal length, one hex digit of flags
        // (1 lower case, 2 upper case, 4 number, 8 special character); none: 14 and all four.
        [Theory]
        [InlineData(null, "aB3!aB3!", 1)]
        [InlineData(null, "aB3!aB3!aB3!aB", 0)]
        [InlineData("8", "aB3aB3aB3aB3aB", 1)]
        [InlineData("083", "abcdEFGH", 0)]
        [InlineData("083", "abcDEF", 1)]
        [InlineData("083", "abcdefgh", 1)]
        [InlineData("083", "ABCDEFGH", 1)]
        [InlineData("08C", "1234567!", 0)]
        [InlineData("08C", "abcdefg!", 1)]
        [InlineData("08C", "abcdefg1", 1)]
        public void ChangePasswordFollowsPasswordControl(string control, string pw, int expected)
        {
            // Worked values: "083" means length 08 with flags 3 = 1 + 2 (lower and upper), so
            // abcdEFGH passes, abcDEF is too short, and all-lower or all-upper fails. "08C" needs
            // 12 = 4 + 8 (digit and special). With "8", a 14-character password with no special
            // character is refused.
            Environment.SetEnvironmentVariable("PASSWORD_CONTROL_" + inst, control);
            try
            {
                // 1 means the rules refused the password; only 0 saves it, as the reload then
                // checks.
                Assert.Equal(expected, Load(U("root") + U("bob")).changePassword("bob", P, pw, 1));
                Assert.Equal(expected == 0 ? pw : P, Get(Load(), "bob").getPassword());
            }
            finally
            {
                // Cleared in finally so that a failed assertion does not leave rules behind.
                Environment.SetEnvironmentVariable("PASSWORD_CONTROL_" + inst, null);
            }
        }

        [Fact]
        public void AdminResetGivesTemporaryPassword()
        {
            const string T = "Tmp!pass1234567";
            users us = Load(U("root") + U("ann"));

            // Refused when the caller targets itself, for an unknown user, for a password with
            // colons and for one too short.
            Assert.False(us.changePasswordByAdmin("ann", "ann", T));
            Assert.False(us.changePasswordByAdmin("root", "nobody", T));
            Assert.False(us.changePasswordByAdmin("root", "ann", "Tmp!pass:::1234"));
            Assert.False(us.changePasswordByAdmin("root", "ann", "short"));
            Assert.True(us.changePasswordByAdmin("root", "ann", T));

            user ann = Get(Load(), "ann");
            // The reset keeps the old password as previous and sets the validity end about one day
            // ahead; authenticate then gives 2, a temporary password.
            Assert.Equal(P, ann.getPreviousPassword());
            Assert.InRange(ann.getPasswordMaxValidityDate(), DateTime.Now.AddHours(23), DateTime.Now.AddDays(1));
            Assert.Equal(2, Load().authenticate("ann", T, 1));

            // The user's own change ends the temporary validity.
            Assert.Equal(0, us.changePassword("ann", T, "Own!pass1234567", 1));
            Assert.Equal(0, Load().authenticate("ann", "Own!pass1234567", 1));

            // The form with a level: same checks as the user's change, no temporary validity.
            Assert.Equal(-1, us.changePasswordByAdmin("root", "ann", T, 0));
            Assert.Equal(-1, us.changePasswordByAdmin("ann", "ann", T, 1));
            Assert.Equal(3, us.changePasswordByAdmin("root", "ann", "Own!pass1234567", 1));
            Assert.Equal(4, us.changePasswordByAdmin("root", "ann", T, 1));
            Assert.Equal(1, us.changePasswordByAdmin("root", "ann", "short", 1));
            Assert.Equal(0, us.changePasswordByAdmin("root", "ann", "Adm!pass1234567", 1));
            Assert.Equal(0, Load().authenticate("ann", "Adm!pass1234567", 1));

            // A validity already over: the temporary password has expired.
            Environment.SetEnvironmentVariable("TEMPORARY_PASSWORD_VALIDITY_" + inst, "-1");
            try
            {
                // With a validity of -1 the end date is already past, so the fresh temporary
                // password authenticates as 3, expired.
                Assert.True(Load().changePasswordByAdmin("root", "ann", T));
                Assert.Equal(3, Load().authenticate("ann", T, 1));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TEMPORARY_PASSWORD_VALIDITY_" + inst, null);
            }
        }

        [Fact]
        public void SetAndResetSecondFactor()
        {
            users us = Load(U("root") + U("bob"));

            // set2FA needs level 2: level 1 or an unknown user gives null; on success it returns a
            // 32-character secret, after which a level-2 login gives 5.
            Assert.Null(us.set2FA("bob", 1));
            Assert.Null(us.set2FA("nobody", 2));
            string secret = us.set2FA("bob", 2);
            Assert.Equal(32, secret.Length);
            Assert.Equal(5, us.authenticate("bob", P, 2));
            Assert.Equal(secret, Get(Load(), "bob").getOTPSecret());
            Assert.Equal(5, Load().authenticate("bob", P, 2));

            // reset2FA also needs level 2; after it, a level-2 login is back to 4.
            Assert.False(us.reset2FA("bob", 1));
            Assert.False(us.reset2FA("nobody", 2));
            Assert.True(us.reset2FA("bob", 2));
            Assert.Equal(4, Load().authenticate("bob", P, 2));
        }

        [Fact]
        public void AuthenticateGivesEachResultCode()
        {
            users us = Load(U("root") + U("exp", "<PasswordModificationDate>2000-01-01</PasswordModificationDate>")
                + U("tmp", "<MaxValidPasswordExpireDate>2999-01-01</MaxValidPasswordExpireDate>")
                + U("old", "<MaxValidPasswordExpireDate>2000-01-01</MaxValidPasswordExpireDate>")
                + U("fa", "<Init2FA>no</Init2FA>"));

            // -1 for a wrong password, an unknown user, or a level other than 1 or 2.
            Assert.Equal(new[] { -1, -1, -1, -1 }, new[] { us.authenticate("root", "wrong", 1),
                us.authenticate("nobody", P, 1), us.authenticate("root", P, 0), us.authenticate("root", P, 3) });
            Assert.Equal(0, us.authenticate("root", P, 1));
            // exp's password was changed in 2000, giving 1; tmp's validity end lies ahead, giving
            // 2; old's lies in the past, giving 3.
            Assert.Equal(1, us.authenticate("exp", P, 1));
            Assert.Equal(2, us.authenticate("tmp", P, 1));
            Assert.Equal(3, us.authenticate("old", P, 1));
            // At level 2, root, whose Init2FA defaults to true, gives 4; fa, with Init2FA no,
            // gives 5.
            Assert.Equal(4, us.authenticate("root", P, 2));
            Assert.Equal(5, us.authenticate("fa", P, 2));
        }

        [Fact]
        public void SavesAndReadsBackEncodedValues()
        {
            // The name and password contain XML special characters and an accented letter; reading
            // them back shows the save escapes and restores them.
            const string name = "a&b <c>", pw = "p<&>\"'é!";
            users us = Load(U("root"));
            Assert.True(us.addUser(name, pw));
            Assert.True(us.setCurrentModel(name, "Model & Co"));
            Assert.True(us.changeMail(name, "a&b@x.org", 1));
            Assert.True(us.saveUsersFile());
            // Saving leaves users.bak beside users.xml.
            Assert.True(File.Exists(Path.Combine(dir, "users.bak")));

            user back = Get(Load(), name);
            Assert.Equal(new[] { pw, "Model & Co", "a&b@x.org" }, new[] { back.getPassword(), back.getCurrentModel(), back.getMail() });
        }

        [Fact]
        public void ModelPrivileges()
        {
            users us = Load(U("root") + U("bob"));

            // With no privileges set, root gets 7 for any model and other users 0.
            Assert.Equal(7, us.getUserPrivilege("none", "root"));
            Assert.Equal(0, us.getUserPrivilege("none", "bob"));
            Assert.True(us.setUserPrivilege("M1", "bob", 3));
            // An unknown user's privilege is accepted here but not saved, as the reload below
            // shows.
            Assert.True(us.setUserPrivilege("M1", "ghost", 1));
            Assert.Equal(3, us.getUserPrivilege("M1", "bob"));
            Assert.Equal(0, us.getUserPrivilege("M1", "ann"));
            us.setUserPrivilege("M1", "bob", 5);

            // The clone is a separate copy: changing M2 afterwards leaves M1 at 5.
            us.clonePrivileges("M1", "M2");
            us.setUserPrivilege("M2", "bob", 1);
            Assert.Equal(5, us.getUserPrivilege("M1", "bob")); // the clone is a copy
            // Cloning a model with no privileges gives an empty list.
            us.clonePrivileges("none", "M3");
            Assert.Empty(us.getModelPrivileges("M3"));

            // After the rename, M2 has nothing and M4 holds bob's privilege.
            us.renameModelInPrivileges("M2", "M4");
            Assert.Equal(0, us.getUserPrivilege("M2", "bob"));
            Assert.Equal(1, us.getUserPrivilege("M4", "bob"));

            // Deleting is refused for a model with no list or a user without a privilege in it.
            Assert.False(us.deleteUserPrivilege("none", "bob"));
            Assert.False(us.deleteUserPrivilege("M1", "ann"));
            Assert.True(us.deleteUserPrivilege("M4", "bob"));

            users back = Load();
            Assert.Equal(5, back.getUserPrivilege("M1", "bob"));
            Assert.Single(back.getModelPrivileges("M1")); // privileges of unknown users are not saved
            Assert.Equal(0, back.getUserPrivilege("M4", "bob"));
            // The renamed model M2 no longer appears in the ACL list after reload.
            Assert.False(back.getModelAclList().ContainsKey("M2"));
        }
    }
}
