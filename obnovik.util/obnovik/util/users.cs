/*
 * Loads a user store from an encrypted XML file into two in-memory tables, keeps them in memory,
 * and writes them back after each change that goes through a saving method. The first table maps
 * each user name to a user object holding password, language, model, mail, dates and second-factor
 * state. The second maps each model name to a table of per-user privilege modes. The constructor
 * reads password policy from environment variables, checks the license for an AD module, decrypts
 * and parses the file, then rewrites it in the current format. Most mutators call saveUsersFile,
 * which backs up the old file, writes the new one and reloads it to confirm that it can still be
 * read.
 */
using System;
using System.Collections.Generic;
using System.Collections;
using System.Xml;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Net;
using obnovik.util_lic;


namespace obnovik.util
{

    /**
     * <code>users</code> manages Obnovik users
    */ 
    public class users
    {
        /// <summary>
        /// Static, so every instance and every caller in the process share one value;
        /// setDefaultLanguage replaces it for all of them.
        /// </summary>
        public static String defaultLanguage = "en-US";
        /// <summary>
        /// Evaluated once, when the type is first used, by asking the license class for its version
        /// string.
        /// </summary>
        public static String CURVERSION = obnovik.util_lic.license.version();
        public static String genericUserName = "root";

        /** List of users. */
        private Hashtable users_list = null;

        /** Models privileges. */
        private Hashtable model_acl_list = null;

        /** Users file. */
        private String users_file = null;

        /** Log and license identifier. */
        private String md = "";

        /** Active Directory flag. */
        private bool ad = false;

        /** Number of days after which a password expires. */
        private double password_change_min_days_nb = 0;

        /** Temporary password validity in days. */
        private double temporary_password_validity_period = 0;

        /** Password control settings read from the environment. */
        private String passwordControlValue = null;

        /** Instance name. */
        private String instanceName = null;



        /**
         * Gets current version number.
         * @return version number.
         */
        public static String version()
        {
            // Returns the value that was fixed when the class was first used; later license
            // changes are not picked up.
            return (CURVERSION);
        }
        
        /**
         * Sets the default language
         * @param dl language code.
         */
        public static void setDefaultLanguage(String dl)
        {
            // No validation: any string, including null, becomes the process-wide default.
            defaultLanguage = dl;
        }

        /**
         * Gets the default language
         * @return default language code.
         */
        public static String getDefaultLanguage()
        {
            return defaultLanguage;
        }

        /// <summary>
        /// Every text value that saveUsersFile writes goes through this, and the constructor reads
        /// it back through HTMLDecodeSpecialChars, so a value survives a save/load round trip only
        /// if both sides keep using this pair.
        /// </summary>
        public string HTMLEncodeSpecialChars(string text)
        {
            return WebUtility.HtmlEncode(text);
        }

        /// <summary>
        /// Reverses HTMLEncodeSpecialChars; applied to each text child the constructor reads, after
        /// the XML parser has already undone its own escaping.
        /// </summary>
        public string HTMLDecodeSpecialChars(string text)
        {
            return WebUtility.HtmlDecode(text);
        }

        /** Status */
        private bool status = true;

        /**
         * Get users list status.
         * @return false if users file is not valid.
         */
        public bool getStatus()
        {
            // False only when the constructor found no users file; every other load failure throws
            // usersException instead of returning with this flag cleared.
            return (status);
        }


        /**
         * Constructor.
         * Reads password settings, license and users file.
         * @param uf users file path.
         * @param instName instance name.
         */
        public users(String uf, string instName)
        {
            // Stored before anything else because all three environment lookups below add it as a
            // suffix, and saveUsersFile passes it on to the checking instance it builds.
            instanceName = instName;

            // Number of days after which a password expires.
            String passwordChangeValue = null;
            // With instance name "PROD" the variable looked up is PASSWORD_CHANGE_MIN_DAYS_PROD;
            // with a null instance name it is the bare name, so instances can carry separate
            // settings.
            String environmentName = "PASSWORD_CHANGE_MIN_DAYS";
            if (instanceName != null)
                environmentName += "_" + instanceName;

            // Walks the whole environment and stops at the first key equal to the wanted name;
            // Equals is ordinal, so the match is case-sensitive.
            foreach (DictionaryEntry de in Environment.GetEnvironmentVariables())
            {
                String strKey = (string)de.Key;
                String strValue = (string)de.Value;

                // A key that only differs in case never matches, so such a variable is ignored and
                // the default below applies.
                if (strKey.Equals(environmentName) && strValue != null)
                {
                    passwordChangeValue = strValue;
                    break;
                }
            }

            // No variable found: passwords expire once more than 30 days have passed since their
            // last change, as checked in authenticate.
            if (passwordChangeValue == null)
            {
                password_change_min_days_nb = 30;
            }
            else
            {
                try
                {
                    password_change_min_days_nb = Convert.ToDouble(passwordChangeValue);
                }
                catch (Exception)
                {
                    // An unparsable value is reported both to the log and to the user-facing text
                    // box, and then the same 30-day default as for a missing variable is used.
                    Log.Error(md, "users constructor : Invalid password change days number : " + passwordChangeValue + ".");
                    Log.TextBox(md, "Invalid password change days number : " + passwordChangeValue + ".");
                    password_change_min_days_nb = 30;
                }
            }

            // Temporary password validity period.
            String temporaryValidityValue = null;
            // Same lookup pattern as above, reusing environmentName with the
            // TEMPORARY_PASSWORD_VALIDITY prefix and the optional instance suffix.
            environmentName = "TEMPORARY_PASSWORD_VALIDITY";
            if (instanceName != null)
                environmentName += "_" + instanceName;

            foreach (DictionaryEntry de in Environment.GetEnvironmentVariables())
            {
                String strKey = (string)de.Key;
                String strValue = (string)de.Value;

                if (strKey.Equals(environmentName) && strValue != null)
                {
                    temporaryValidityValue = strValue;
                    break;
                }
            }

            // Default of one day: a password set by changePasswordByAdmin(bool) stays usable for
            // 24 hours before authenticate reports it as expired.
            if (temporaryValidityValue == null)
            {
                temporary_password_validity_period = 1;
            }
            else
            {
                try
                {
                    // Fractional days are allowed; for example 0.5 gives a temporary password that
                    // expires twelve hours after it is set.
                    temporary_password_validity_period = Convert.ToDouble(temporaryValidityValue);
                }
                catch (Exception)
                {
                    Log.Error(md, "users constructor : Invalid temporary password validity period : " + temporaryValidityValue + ".");
                    Log.TextBox(md, "Invalid temporary password validity period : " + temporaryValidityValue + ".");
                    temporary_password_validity_period = 1;
                }
            }

            // Password control settings.
            environmentName = "PASSWORD_CONTROL";
            // The raw value is stored unparsed; each password-changing method decodes it again, so
            // a bad value is only reported when a password change is attempted.
            if (instanceName != null)
                environmentName += "_" + instanceName;

            foreach (DictionaryEntry de in Environment.GetEnvironmentVariables())
            {
                String strKey = (string)de.Key;
                String strValue = (string)de.Value;

                if (strKey.Equals(environmentName) && strValue != null)
                {
                    // Expected layout is three characters: two decimal digits for minimum length,
                    // then one hex digit of rule flags, decoded in the changePassword methods.
                    passwordControlValue = strValue;
                    break;
                }
            }

            // Kept so saveUsersFile can later write to the same path and derive its .bak companion
            // from it.
            users_file = uf;

            // A missing file is the only case in which construction returns normally with status
            // false; both tables then stay null, so the other methods must not be used on such an
            // instance.
            if (!File.Exists(users_file))
            {
                Log.Error(md, "users constructor : Users file " + users_file + " not found.");
                Log.TextBox(md, "Users file " + users_file + " does not exist.");
                status = false;
                return;
            }

            // Active Directory license.
            if (users_file.IndexOf("/database") != -1)
            {
                // Takes everything before the first "/database" and appends "/license.lic"; for
                // "/srv/app/database/users.dat" that gives "/srv/app/license.lic". Only forward
                // slashes are matched, so a path written with backslashes skips the license check
                // and ad stays false.
                string licFile = users_file.Substring(0, users_file.IndexOf("/database")) + "/license.lic";

                license lic = new license(md, licFile);

                // The license table is keyed by module name; a null table leaves ad false.
                Hashtable mm = lic.getLicenseModules();
                if (mm != null)
                {
                    ArrayList aa = new ArrayList(mm.Keys);

                    for (int i = 0; i < aa.Count; i++)
                    {
                        licenseModule lm = (licenseModule)mm[aa[i]];

                        // Only the module keyed exactly "AD" matters, and it counts only if
                        // checkValidity succeeds; the flag is then passed to every user created by
                        // this instance and blocks most password changes.
                        if (aa[i].Equals("AD"))
                        {
                            if (lm.checkValidity())
                                ad = true;
                        }
                    }
                }
            }

            // Declared outside the try so the catch block can close the stream whichever decoding
            // attempt failed.
            FileStream fs = null;
            StreamReader reader = null;
            XmlDocument xd = new XmlDocument();
            // With no resolver, Load will not fetch external DTDs or entities referenced by the
            // file.
            xd.XmlResolver = null;
            try
            {
                // Opened read-only; the file is rewritten later by saveUsersFile through a
                // separate stream, after this one is closed.
                fs = new FileStream(users_file, FileMode.Open, FileAccess.Read);

                // Records whether the current AES format worked, so the older format is tried only
                // after that attempt has failed.
                bool loaded = false;

                try
                {
                    // Key and IV come from fixed ASCII strings that must match the ones
                    // saveUsersFile encrypts with; changing either side alone makes every existing
                    // file unreadable.
                    Aes IAES = Aes.Create();

                    IAES.Key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER1");
                    IAES.IV = Encoding.ASCII.GetBytes("IV_PLACEHOLDER01");
                    ICryptoTransform ICT = IAES.CreateDecryptor(IAES.Key, IAES.IV);

                    CryptoStream CS = new CryptoStream(fs,
                                               ICT,
                                               CryptoStreamMode.Read);

                    reader = new StreamReader(CS);
                    // Decrypts on the fly while parsing; a padding error or malformed XML throws
                    // here and is swallowed by the empty catch below.
                    xd.Load(reader);
                    // Reached only when both decryption and parsing succeeded.
                    loaded = true;
                }
                catch (Exception)
                {
                }

                // Any exception in the AES attempt, from the cipher or from the parser, leads
                // here; the stream is reopened because the first attempt consumed part of it.
                if (!loaded)
                {
                    // Users file in the former format.
                    fs.Close();
                    // A fresh stream starts at offset zero, which the DES decryptor needs to
                    // decode from the first block.
                    fs = new FileStream(users_file, FileMode.Open, FileAccess.Read);

                    // Key and IV are built from the same fixed string; unlike the AES attempt, a
                    // failure here is not caught locally and escapes to the outer catch, which
                    // throws usersException.
                    DESCryptoServiceProvider IDES = new DESCryptoServiceProvider();
                    IDES.Key = Encoding.ASCII.GetBytes("DES_KEY1");
                    IDES.IV = Encoding.ASCII.GetBytes("DES_KEY1");
                    ICryptoTransform ICT = IDES.CreateDecryptor();

                    CryptoStream CS = new CryptoStream(fs,
                                               ICT,
                                               CryptoStreamMode.Read);

                    reader = new StreamReader(CS);
                    // A new document, again without a resolver, so nothing partly loaded by the
                    // failed AES attempt remains.
                    xd = new XmlDocument();
                    xd.XmlResolver = null;
                    xd.Load(reader);
                }

                // Both tables are created only after a successful decrypt, replacing nothing: a
                // failed load leaves them null.
                users_list = new Hashtable();
                model_acl_list = new Hashtable();

                // Get users list.
                XmlNodeList users_nodes = xd.GetElementsByTagName("User");
                // GetElementsByTagName searches the whole document, so User elements are found at
                // any depth, not only directly under the root.
                for (int i = 0; i < users_nodes.Count; i++)
                {
                    XmlNode user_node = users_nodes[i];

                    String userName = null;
                    String password = null;
                    String current_language = null;
                    String current_model = null;
                    String category = null;
                    String mail = null;
                    String previous_password = null;
                    // 1 January 1900 is the "not set" marker that authenticate and the password
                    // methods compare against; the three dates start there and keep it when the
                    // element is absent or unparsable.
                    System.DateTime modificationDate = new System.DateTime(1900, 1, 1);
                    System.DateTime userCreationDate = new System.DateTime(1900, 1, 1);
                    String OTP_secret = null;
                    System.DateTime maxValidityPasswordDate = new System.DateTime(1900, 1, 1);
                    // Absent Init2FA means true, so authenticate will ask a level-2 user to
                    // initialise the second factor.
                    bool init_2FA = true;

                    // A User element with no children creates no entry at all.
                    if (!user_node.HasChildNodes)
                    {
                        continue;
                    }

                    // Children are matched by name in any order; if a name repeats, the last
                    // occurrence wins because each match overwrites the local variable.
                    for (int k = 0; k < user_node.ChildNodes.Count; k++)
                    {
                        XmlNode child = user_node.ChildNodes[k];

                        if (child.Name.Equals("UserName"))
                        {
                            userName = HTMLDecodeSpecialChars(child.InnerText);
                        }

                        if (child.Name.Equals("Password"))
                        {
                            password = HTMLDecodeSpecialChars(child.InnerText);
                        }

                        if (child.Name.Equals("CurrentLanguage"))
                        {
                            current_language = HTMLDecodeSpecialChars(child.InnerText);
                        }

                        if (child.Name.Equals("CurrentModel"))
                        {
                            current_model = HTMLDecodeSpecialChars(child.InnerText);
                        }

                        if (child.Name.Equals("Category"))
                        {
                            category = HTMLDecodeSpecialChars(child.InnerText);
                        }

                        if (child.Name.Equals("Mail"))
                        {
                            mail = HTMLDecodeSpecialChars(child.InnerText);
                        }

                        if (child.Name.Equals("PreviousPassword"))
                        {
                            previous_password = HTMLDecodeSpecialChars(child.InnerText);
                        }

                        if (child.Name.Equals("OTPSecret"))
                        {
                            OTP_secret = HTMLDecodeSpecialChars(child.InnerText);
                        }

                        if (child.Name.Equals("PasswordModificationDate"))
                        {
                            try
                            {
                                // Convert.ToDateTime parses with the current culture, and
                                // saveUsersFile writes with DateTime.ToString in the current
                                // culture, so files move safely only between machines with the
                                // same date format.
                                modificationDate = Convert.ToDateTime(HTMLDecodeSpecialChars(child.InnerText));
                            }
                            catch (System.Exception)
                            {
                                Log.Error(md, "users constructor : Date error. It is reset !");
                                Log.TextBox(md, "Date error. It is reset !");
                                modificationDate = new System.DateTime(1900, 1, 1);
                            }
                        }

                        if (child.Name.Equals("User_creation_date"))
                        {
                            try
                            {
                                userCreationDate = Convert.ToDateTime(HTMLDecodeSpecialChars(child.InnerText));
                            }
                            catch (System.Exception)
                            {
                                Log.Error(md, "users constructor : Date error. It is reset !");
                                Log.TextBox(md, "Date error. It is reset !");
                                userCreationDate = new System.DateTime(1900, 1, 1);
                            }
                        }

                        if (child.Name.Equals("MaxValidPasswordExpireDate"))
                        {
                            try
                            {
                                maxValidityPasswordDate = Convert.ToDateTime(HTMLDecodeSpecialChars(child.InnerText));
                            }
                            catch (System.Exception)
                            {
                                Log.Error(md, "users constructor : Date error. It is reset !");
                                Log.TextBox(md, "Date error. It is reset !");
                                maxValidityPasswordDate = new System.DateTime(1900, 1, 1);
                            }
                        }

                        if (child.Name.Equals("Init2FA"))
                        {
                            // Only the exact lowercase text "no" disables the flag; "No", "false"
                            // or an empty element all leave it true.
                            if (HTMLDecodeSpecialChars(child.InnerText).Equals("no"))
                            {
                                init_2FA = false;
                            }
                        }
                    }

                    // Each user gets an OTP secret.
                    if (OTP_secret == null)
                    {
                        // Twenty random bytes encode to a 32-character Base32 secret; it is
                        // generated in memory and reaches the file when the saveUsersFile(false)
                        // call at the end of the constructor writes it out.
                        byte[] OTP_secret_bytes = OtpNet.KeyGeneration.GenerateRandomKey(20);
                        OTP_secret = OtpNet.Base32Encoding.ToString(OTP_secret_bytes);
                    }

                    // Create user.
                    user newUser =
                        new user(userName, password, ad);

                    // A child that was missing passes null to the setter, and saveUsersFile later
                    // omits the element again for the optional fields.
                    newUser.setCurrentLanguage(current_language);
                    newUser.setCurrentModel(current_model);
                    newUser.setCategory(category);
                    newUser.setMail(mail);
                    newUser.setPreviousPassword(previous_password);
                    newUser.setPasswordModificationDate(modificationDate);
                    newUser.setUserCreationDate(userCreationDate);
                    newUser.setOTPSecret(OTP_secret);
                    newUser.setPasswordMaxValidityDate(maxValidityPasswordDate);
                    newUser.setInit2FA(init_2FA);

                    // Hashtable.Add throws on a duplicate user name or a null one (a User without
                    // UserName); the outer catch turns either case into usersException and the
                    // whole load fails.
                    users_list.Add(userName, newUser);
                }


                // Get models acl list.
                XmlNodeList privilege_lists = xd.GetElementsByTagName("PrivilegeList");
                // Each PrivilegeList builds its own user-to-privilege table, attached to
                // model_acl_list only if a ModelName was found.
                for (int i = 0; i < privilege_lists.Count; i++)
                {
                    XmlNode list_node = privilege_lists[i];
                    String modelName = null;
                    Hashtable acl_list = new Hashtable();

                    // An empty PrivilegeList is skipped without creating a model entry.
                    if (!list_node.HasChildNodes)
                    {
                        continue;
                    }

                    for (int j = 0; j < list_node.ChildNodes.Count; j++)
                    {
                        // ModelName can come before or after the Privilege children; it is read in
                        // the same pass and used only after the loop.
                        if (list_node.ChildNodes[j].Name.Equals("ModelName"))
                        {
                            modelName = HTMLDecodeSpecialChars(list_node.ChildNodes[j].InnerText);
                        }

                        if (list_node.ChildNodes[j].Name.Equals("Privilege"))
                        {
                            XmlNode privilege_node = list_node.ChildNodes[j];
                            string userName = null;
                            // -1 marks "no mode yet", so a Mode of -1 in the file is
                            // indistinguishable from a missing one and the privilege is dropped.
                            int mode = -1;

                            // This continue skips only the empty Privilege, not the rest of the
                            // list.
                            if (!privilege_node.HasChildNodes)
                            {
                                continue;
                            }

                            for (int l = 0; l < privilege_node.ChildNodes.Count; l++)
                            {
                                if (privilege_node.ChildNodes[l].Name.Equals("UserName"))
                                {
                                    userName = HTMLDecodeSpecialChars(privilege_node.ChildNodes[l].InnerText);
                                }

                                if (privilege_node.ChildNodes[l].Name.Equals("Mode"))
                                {
                                    try
                                    {
                                        // Only FormatException is caught; a number too large for
                                        // Int32 throws OverflowException, which reaches the outer
                                        // catch and fails the whole load.
                                        mode = Convert.ToInt32(privilege_node.ChildNodes[l].InnerText);
                                    }
                                    catch (System.FormatException e)
                                    {
                                        Log.Error(md, "users constructor : User : " + privilege_node.ChildNodes[l].InnerText + ", exception = " + e.ToString());
                                    }
                                }

                                // Tested after each child, so the entry is made as soon as both
                                // UserName and Mode have been seen; once a user is present, later
                                // Privilege elements for the same user are ignored, so the first
                                // one wins.
                                if (userName != null && mode != -1)
                                {
                                    if (!acl_list.ContainsKey(userName))
                                    {
                                        userPrivilege privilege =
                                            new userPrivilege(userName, mode);

                                        acl_list.Add(userName, privilege);
                                    }
                                }
                            }
                        }
                    }

                    // A list with no ModelName is dropped. For a model defined twice, the first
                    // list is kept and the second is only logged.
                    if (modelName != null)
                    {
                        if (!model_acl_list.ContainsKey(modelName))
                        {
                            model_acl_list.Add(modelName, acl_list);
                        }
                        else
                        {
                            Log.Error(md, "users constructor : Model " + modelName + " privileges are defined twice.");
                        }
                    }
                }

                // Closes the source stream before the saveUsersFile(false) call below, which
                // truncates and rewrites this same file, so files read through the DES fallback
                // are stored in the AES format from now on; passing false avoids building another
                // checking instance from inside a constructor.
                fs.Close();

                // Rewrites the file in the current format.
                saveUsersFile(false);
            }
            catch (Exception e)
            {
                // Any failure after the file-exists check lands here: decryption, parsing,
                // duplicate names, overflowing modes or the rewrite itself.
                Log.TextBox(md, "users constructor : " + e.ToString());
                Log.Error(md, "users constructor : " + e.ToString());
                status = false;
                if (fs != null)
                {
                    fs.Close();
                }
                // Construction fails with usersException, so status false is only visible to code
                // that somehow keeps the instance; saveUsersFile relies on this exception to
                // detect an unreadable saved file.
                throw new usersException("File no checked or wrong XML file. " + e.ToString());
            }
        }

        /**
         * Get temporary password validity  (in number of days).
         * @return temporary password validity period.
         */
        public double getTemporaryPasswordValidityPeriod()
        {
            // Value in days, taken from TEMPORARY_PASSWORD_VALIDITY or its one-day default.
            return (temporary_password_validity_period);
        }

        /// <summary>
        /// Adds a user and persists it. Duplicate names and names that are empty or whitespace are
        /// refused with false; a null name throws from ContainsKey, because Hashtable keys may not
        /// be null.
        /// </summary>
        public bool addUser(string name, string password)
        {

            // The duplicate test comes first; it is exact and case-sensitive, so "Bob" and "bob"
            // can both exist unless callers use checkUserCaseNonSensitive beforehand.
            if (users_list.ContainsKey(name))
            {
                Log.Error(md, "users addUser error : " + name + " already exists.");
                Log.TextBox(md, "Add user error : " + name + " already exists.");
                return (false);
            }
            else if (name.Trim().Equals(""))
            {
                Log.Error(md, "users addUser error : empty user name.");
                Log.TextBox(md, "Add user error : user name can not be empty.");
                return (false);
            }
            else
            {
                // creates a new user.
                user u = new user(name, password, ad);

                // As the user is new, it has never been connected.
                u.setPasswordMaxValidityDate(new System.DateTime(1900, 1, 1));

                // The user is in memory before the save; if the save fails the entry stays, and
                // the method still returns true.
                users_list.Add(name, u);
                // Saves with read-back checking, so this also rewrites the .bak file and reloads
                // the whole store.
                saveUsersFile();
                
                return (true);
            }
        }

        /// <summary>
        /// Same checks as addUser, but the caller chooses the AD argument, no max-validity date is
        /// set here, and nothing is written until some later call saves.
        /// </summary>
        public bool addUserWithoutSave(string name, string password,
                                       bool checkADLicense)
        {
            if (users_list.ContainsKey(name))
            {
                Log.Error(md, "users addUser error : " + name + " already exists.");
                Log.TextBox(md, "Add user error : " + name + " already exists.");
                return (false);
            }
            else if (name.Trim().Equals(""))
            {
                Log.Error(md, "users addUser error : empty user name.");
                Log.TextBox(md, "Add user error : user name can not be empty.");
                return (false);
            }
            else
            {
                // creates a new user.
                user u = new user(name, password, checkADLicense);

                // Only the in-memory table changes; batch callers are expected to call
                // saveUsersFile themselves.
                users_list.Add(name, u);

                return (true);
            }
        }


        /// <summary>
        /// Removes the user but leaves its privilege entries in model_acl_list; saveUsersFile then
        /// skips them with a warning, so they disappear from the file while staying in memory.
        /// </summary>
        public bool deleteUser(String name)
        {
            // Checks name.
            if (!users_list.ContainsKey(name))
            {
                Log.Error(md, "users deleteUser error : " + name + " not in users list.");
                Log.TextBox(md, "Delete user error : " + name + " not in users list.");
                return (false);
            }


            // Removal happens before the save, and the save's result is not reported: true means
            // the entry was removed from memory.
            users_list.Remove(name);
            saveUsersFile();
            return (true);
        }

        /// <summary>
        /// In-memory counterpart of deleteUser with the same checks; the caller must save.
        /// </summary>
        public bool deleteUserWithoutSave(String name)
        {
            bool b;

            // Checks name.
            if (!users_list.ContainsKey(name))
            {
                Log.Error(md, "users deleteUser error : " + name + " not in users list.");
                Log.TextBox(md, "Delete user error : " + name + " not in users list.");
                b = false;
            }
            else
            {
                users_list.Remove(name);
                b = true;
            }
            return (b);
        }


        /// <summary>
        /// Gives the user a fresh OTP secret and returns it; null is returned for any level other
        /// than 2 and for an unknown user, the latter being logged without an early return.
        /// </summary>
        public string set2FA(string name, int authenticationLevel)
        {

            String authApp = null;
            user u;
            byte[] OTP_secret_bytes;
            string OTP_secret = null;

            // Second-factor setup is only accepted at level 2, the same value for which
            // authenticate returns 4 or 5.
            if (authenticationLevel != 2)
            {
                Log.Error(md, "set2FA error : invalid authentication level.");
                Log.TextBox(md, Log.E,
                            "Authentication level must be set at 2 in order to use 2FA");
                return (null);
            }
            // An unknown user leaves authApp null, so the caller receives null, as for a wrong
            // level.
            if (!users_list.ContainsKey(name))
            {
                Log.Error(md, "set2FA error : unknown user " + name);
                Log.TextBox(md, Log.E, "Unknown user : " + name);
            }
            else
            {
                u = (user)users_list[name];

                // Each call replaces the previous secret, so anything initialised with the old one
                // stops matching.
                OTP_secret_bytes = OtpNet.KeyGeneration.GenerateRandomKey(20);
                OTP_secret = OtpNet.Base32Encoding.ToString(OTP_secret_bytes);
                u.setOTPSecret(OTP_secret);
                // Clearing the flag moves the user from result 4 to result 5 in authenticate, so
                // the next level-2 login asks for a code instead of setup.
                u.setInit2FA(false);
                saveUsersFile();
                authApp = OTP_secret;
            }
            // Returns the Base32 secret in clear text, or null on any refusal.
            return (authApp);
        }

        /// <summary>
        /// Marks the second factor for re-initialisation without touching the secret; authenticate
        /// then returns 4 until set2FA runs again.
        /// </summary>
        public bool reset2FA(string name, int authenticationLevel)
        {
            bool b;
            user u;

            if (authenticationLevel != 2)
            {
                Log.Error(md, "reset2FA error : invalid authentication level.");
                Log.TextBox(md, Log.E,
                            "Authentication level must be set at 2 in order to use 2FA");
                b = false;
            }
            else
            {
                if (!users_list.ContainsKey(name))
                {
                    Log.Error(md, "reset2FA error : unknown user " + name);
                    Log.TextBox(md, Log.E, "Unknown user : " + name);
                    b = false;
                }
                else
                {
                    u = (user)users_list[name];

                    // Setting the flag to true is all this does; the secret itself is replaced
                    // later by set2FA.
                    u.setInit2FA(true);
                    saveUsersFile();
                    b = true;
                }
            }
            return (b);
        }

        /// <summary>
        /// Self-service change that returns only true/false. Unlike the int overload it does not
        /// refuse the current or previous password and does not update the previous password,
        /// modification date or max-validity date.
        /// </summary>
        public bool changePassword(string name, // User name.
                                   string oldPassword, // Old password.
                                   string newPassword)
        {
            bool lowerCase, upperCase, number, specialChar;
            int minLength;
            // Passed unchanged to IsValidPassword; its meaning lives in that method.
            int modeControl = 1;
            uint passwordControlSettings;

            // Only user root can change a password managed by the Active Directory.
            if (ad && !name.Equals("root"))
            {
                // When the AD license is active, every user except the literal "root" is refused
                // here, before the name is even looked up.
                Log.Error(md, "Change password error : " + name + " is managed by the Active Directory.");
                Log.TextBox(md, Log.E, "Change password refused for user " + name + " is managed by the Active Directory.");
                return (false);
            }

            // Checks name.
            if (!users_list.ContainsKey(name))
            {
                Log.Error(md, "Change password error : unknown user " + name);
                Log.TextBox(md, Log.E, "Unknown user : " + name);
                return (false);
            }

            // A known user is guaranteed by the check above, so the cast cannot see null.
            user u = (user)users_list[name];

            // Check old password.
            if (!u.getPassword().Equals(oldPassword))
            {
                Log.Error(md, "Change password error : old password doesn't match for user " + name);
                Log.TextBox(md, "Old password doesn't match for user " + name);
                return (false);
            }

            // Policy used when PASSWORD_CONTROL is absent or malformed: at least 14 characters,
            // with lower case, upper case, digit and special character all required.
            minLength = 14;
            lowerCase = true;
            upperCase = true;
            number = true;
            specialChar = true;

            // Only this overload treats an empty string as "not set"; the other password methods
            // send it down the length check and log it as invalid before using the same defaults.
            if (passwordControlValue != null && !passwordControlValue.Equals(""))
            {
                // Any length other than exactly three keeps the defaults but is logged each time a
                // password is changed.
                if (passwordControlValue.Length != 3)
                {
                    Log.Error(md, "Invalid password control settings.");
                    Log.TextBox(md, "Invalid password control settings.");
                }
                else
                {
                    passwordControlSettings = 0;
                    try
                    {
                        // The first two characters are a decimal minimum length, for example "12"
                        // in "12F" gives 12; if they do not parse, minLength stays 14.
                        minLength = Convert.ToInt32(passwordControlValue.Substring(0, 2));
                    }
                    catch (Exception)
                    {
                        Log.Error(md, "Invalid password minimal length : " + passwordControlValue.Substring(0, 2));
                        Log.TextBox(md, "Invalid password minimal length : " + passwordControlValue.Substring(0, 2));
                    }

                    try
                    {
                        // The third character is one hex digit of rule flags. If it fails to parse
                        // the settings stay 0, so all four character-class rules are turned off
                        // while the length rule remains.
                        passwordControlSettings = (uint)int.Parse(passwordControlValue.Substring(2), System.Globalization.NumberStyles.HexNumber);
                    }
                    catch (Exception)
                    {
                        Log.Error(md, "Invalid password control flags : " + passwordControlValue.Substring(2));
                        Log.TextBox(md, "Invalid password control flags : " + passwordControlValue.Substring(2));
                    }

                    // Bit 0 lower case, bit 1 upper case, bit 2 digit, bit 3 special character.
                    // "12F" gives 0xF = 1111, all four required; "10A" gives 0xA = 1010, so upper
                    // case and special are required while lower case and digits are not.
                    lowerCase = (passwordControlSettings & 1) != 0;
                    upperCase = ((passwordControlSettings >> 1) & 1) != 0;
                    number = ((passwordControlSettings >> 2) & 1) != 0;
                    specialChar = ((passwordControlSettings >> 3) & 1) != 0;
                }
            }

            // The argument order is special, number, upper, lower, the reverse of the order in
            // which the flags were decoded above.
            if (!Obnovik.Share.Password.PasswordAction.IsValidPassword(newPassword,
                                                                      minLength,
                                                                      modeControl,
                                                                      specialChar,
                                                                      number,
                                                                      upperCase,
                                                                      lowerCase))
            {
                Log.Error(md, "Change password error : new password is not valid.");
                Log.TextBox(md, "Change password error : new password is not valid ! Please fix password settings in help menu for user " + name);
                return (false);
            }

            // Checked after the policy, so a password containing ":::" that passes IsValidPassword
            // is still refused here.
            if (newPassword.IndexOf(":::") != -1)
            {
                Log.Error(md, "Change password error : new password contains a forbidden character sequence.");
                Log.TextBox(md, "New password of user " + name + " contains a forbidden character sequence.");
                return (false);
            }

            // The AD flag is passed through to the user object, which decides how to store the new
            // password.
            u.setPassword(newPassword, ad);
            saveUsersFile();

            return (true);
        }

        /**
         * Changes the password of a user.
         * @return 0 password changed.
         * -1 error.
         * 1 new password not valid.
         * 2 old password doesn't match.
         * 3 new password is the current one.
         * 4 new password is the previous one.
         */
        public int changePassword(string name, // User name.
                                   string oldPassword, // Old password.
                                   string newPassword,
                                   int authenticationLevel)
        {
            // Self-service change that reports why it refused. The checks run in a fixed order and
            // return at the first failure: level (-1), AD (-1), unknown user (-1), old password
            // mismatch (2), same as current (3), same as previous (4), policy (1), ":::" (-1).
            user u;

            bool lowerCase, upperCase, number, specialChar;
            int minLength;
            int modeControl = 1;
            uint passwordControlSettings;

            // Only levels 1 and 2 are accepted, matching the values authenticate treats as valid.
            if (authenticationLevel != 1 && authenticationLevel != 2)
            {
                Log.Error(md, "Change password error : invalid authentication level.");
                Log.TextBox(md, Log.E, "Invalid authentication level.");
                return (-1);
            }

            // Only user root can change a password managed by the Active Directory.
            if (ad && !name.Equals("root"))
            {
                // With the AD license only "root" may change its own password here; this returns
                // -1, not a specific code.
                Log.Error(md, "Change password error : " + name + " is managed by the Active Directory.");
                Log.TextBox(md, Log.E, "Change password refused for user " + name + " is managed by the Active Directory.");
                return (-1);
            }

            // Checks name.
            if (!users_list.ContainsKey(name))
            {
                Log.Error(md, "Change password error : unknown user " + name);
                Log.TextBox(md, Log.E, "Unknown user : " + name);
                return (-1);
            }

            // The user exists at this point, so getPassword can be called directly.
            u = (user)users_list[name];

            // Check old password.
            if (!u.getPassword().Equals(oldPassword))
            {
                Log.Error(md, "Change password error : old password doesn't match for user " + name);
                Log.TextBox(md, "Old password doesn't match for user " + name);
                return (2);
            }

            // Compared before the policy check, so a repeat of a weak current password returns 3
            // rather than 1.
            if (u.getPassword().Equals(newPassword))
            {
                Log.Error(md, "Change password error : new password is the current one for user " + name);
                Log.TextBox(md, "New password can not be the current one for user " + name);
                return (3);
            }

            // Only one older password is kept, so the password used two changes ago is accepted
            // again.
            if (u.getPreviousPassword() != null && u.getPreviousPassword().Equals(newPassword))
            {
                Log.Error(md, "Change password error : new password can not be the old one for user : " + name);
                Log.TextBox(md, "New password can not be the previous one for user " + name);
                return (4);
            }

            // Same defaults and PASSWORD_CONTROL decoding as the bool overload; see the bit layout
            // there.
            minLength = 14;
            lowerCase = true;
            upperCase = true;
            number = true;
            specialChar = true;

            // Here an empty variable is not skipped: length 0 fails the length check, which logs
            // an error and keeps the defaults.
            if (passwordControlValue != null)
            {
                if (passwordControlValue.Length != 3)
                {
                    Log.Error(md, "Invalid password control settings.");
                    Log.TextBox(md, "Invalid password control settings.");
                }
                else
                {
                    passwordControlSettings = 0;
                    try
                    {
                        minLength = Convert.ToInt32(passwordControlValue.Substring(0, 2));
                    }
                    catch (Exception)
                    {
                        Log.Error(md, "Invalid password minimal length : " + passwordControlValue.Substring(0, 2));
                        Log.TextBox(md, "Invalid password minimal length : " + passwordControlValue.Substring(0, 2));
                    }

                    try
                    {
                        passwordControlSettings = (uint)int.Parse(passwordControlValue.Substring(2), System.Globalization.NumberStyles.HexNumber);
                    }
                    catch (Exception)
                    {
                        Log.Error(md, "Invalid password control flags : " + passwordControlValue.Substring(2));
                        Log.TextBox(md, "Invalid password control flags : " + passwordControlValue.Substring(2));
                    }

                    lowerCase = (passwordControlSettings & 1) != 0;
                    upperCase = ((passwordControlSettings >> 1) & 1) != 0;
                    number = ((passwordControlSettings >> 2) & 1) != 0;
                    specialChar = ((passwordControlSettings >> 3) & 1) != 0;
                }
            }

            // Returns 1 on failure, the only code that means the policy rejected the password.
            if (!Obnovik.Share.Password.PasswordAction.IsValidPassword(newPassword,
                                                                      minLength,
                                                                      modeControl,
                                                                      specialChar,
                                                                      number,
                                                                      upperCase,
                                                                      lowerCase))
            {
                Log.Error(md, "Change password error : new password is not valid.");
                Log.TextBox(md, "Change password error : new password is not valid ! Please fix password settings in help menu for user " + name);
                return (1);
            }

            // Returns -1 rather than 1 because this refusal does not come from the configurable
            // policy.
            if (newPassword.IndexOf(":::") != -1)
            {
                Log.Error(md, "Change password error : new password contains a forbidden character sequence.");
                Log.TextBox(md, "New password of user " + name + " contains a forbidden character sequence.");
                return (-1);
            }

            // The outgoing password becomes the one that the "previous password" check (code 4)
            // compares against on the next change.
            u.setPreviousPassword(u.getPassword());
            u.setPasswordModificationDate(System.DateTime.Now);
            // Resetting to the 1900 marker ends any temporary-password state set by
            // changePasswordByAdmin(bool), so authenticate no longer returns 2 or 3.
            u.setPasswordMaxValidityDate(new System.DateTime(1900, 1, 1));
            u.setPassword(newPassword, ad);

            // Saved with read-back checking; the method returns 0 even if the save reports
            // failure.
            saveUsersFile();

            return (0);
        }


        // Change the password of a user by the admin user
        public bool changePasswordByAdmin(string curUser, // User name of the admin.
                                            string name,
                                           string newPassword)
        {
            // Admin reset that creates a temporary password: no old password is required, and the
            // current/previous password checks of the int overload are not done.
            user u;

            bool lowerCase, upperCase, number, specialChar;
            int minLength;
            int modeControl = 1;
            uint passwordControlSettings;

            // The only authorisation is that the caller's name is exactly "root"; no level is
            // checked in this overload.
            if (!curUser.Equals("root"))
            {
                Log.Error(md, "Change password error : " + name + " can only be changed by the administrator.");
                Log.TextBox(md, Log.E, "Change password refused for user " + name + " can only be changed by the administrator.");
                return (false);
            }

            // Checks name ( the user to change).
            if (!users_list.ContainsKey(name))
            {
                Log.Error(md, "Change password error : unknown user " + name);
                Log.TextBox(md, Log.E, "Unknown user : " + name);
                return (false);
            }

            // Same defaults and PASSWORD_CONTROL decoding as changePassword; an empty variable is
            // logged as invalid.
            minLength = 14;
            lowerCase = true;
            upperCase = true;
            number = true;
            specialChar = true;

            if (passwordControlValue != null)
            {
                if (passwordControlValue.Length != 3)
                {
                    Log.Error(md, "changePasswordByAdmin : Invalid password control settings.");
                    Log.TextBox(md, "Invalid password control settings.");
                }
                else
                {
                    passwordControlSettings = 0;
                    try
                    {
                        minLength = Convert.ToInt32(passwordControlValue.Substring(0, 2));
                    }
                    catch (Exception)
                    {
                        Log.Error(md, "changePasswordByAdmin : Invalid password minimal length : " + passwordControlValue.Substring(0, 2));
                        Log.TextBox(md, "Invalid password minimal length : " + passwordControlValue.Substring(0, 2));
                    }

                    try
                    {
                        passwordControlSettings = (uint)int.Parse(passwordControlValue.Substring(2), System.Globalization.NumberStyles.HexNumber);
                    }
                    catch (Exception)
                    {
                        Log.Error(md, "changePasswordByAdmin : Invalid password control flags : " + passwordControlValue.Substring(2));
                        Log.TextBox(md, "Invalid password control flags : " + passwordControlValue.Substring(2));
                    }

                    lowerCase = (passwordControlSettings & 1) != 0;
                    upperCase = ((passwordControlSettings >> 1) & 1) != 0;
                    number = ((passwordControlSettings >> 2) & 1) != 0;
                    specialChar = ((passwordControlSettings >> 3) & 1) != 0;
                }
            }

            if (!Obnovik.Share.Password.PasswordAction.IsValidPassword(newPassword,
                                                                      minLength,
                                                                      modeControl,
                                                                      specialChar,
                                                                      number,
                                                                      upperCase,
                                                                      lowerCase))
            {
                Log.Error(md, "changePasswordByAdmin : new password is not valid.");
                Log.TextBox(md, "Change password error : new password is not valid ! Please fix password settings in help menu for user " + name);
                return (false);
            }

            if (newPassword.IndexOf(":::") != -1)
            {
                Log.Error(md, "changePasswordByAdmin : new password contains a forbidden character sequence.");
                Log.TextBox(md, Log.E, "New password of user " + name + " contains a forbidden character sequence.");
                return (false);
            }

            // Sets the max-validity date to now plus temporary_password_validity_period days; with
            // the one-day default, authenticate returns 2 for the next 24 hours and 3 after that,
            // until the user changes the password.
            u = (user)users_list[name];

            // Temporary password.
            u.setPasswordMaxValidityDate(System.DateTime.Now.AddDays(temporary_password_validity_period));
            // The replaced password becomes the previous one, so the user cannot simply change
            // back to it through the int changePassword.
            u.setPreviousPassword(u.getPassword());
            u.setPasswordModificationDate(System.DateTime.Now);
            // Passes false as the second argument regardless of the AD license, where the other
            // password setters pass ad.
            u.setPassword(newPassword, false);

            // The save result is ignored; true only means the in-memory change was made.
            saveUsersFile();
            return (true);
        }

        /**
         * Changes the password of a user by the admin user.
         * @return 0 password changed.
         * -1 error.
         * 1 new password not valid.
         * 3 new password is the current one.
         * 4 new password is the previous one.
         */
        public int changePasswordByAdmin(string curUser, // User name of the admin.
                                            string name,
                                           string newPassword,
                                           int authenticationLevel)
        {

            // Admin reset that returns codes: -1 for level, non-root caller, unknown user or
            // ":::", 3 for current password, 4 for previous, 1 for policy, 0 on success. Unlike
            // the bool overload the result is a normal, non-temporary password.
            user u;

            bool lowerCase, upperCase, number, specialChar;
            int minLength;
            int modeControl = 1;
            uint passwordControlSettings;

            // Level must be 1 or 2, checked before the caller's identity.
            if (authenticationLevel != 1 && authenticationLevel != 2)
            {
                Log.Error(md, "changePasswordByAdmin : invalid authentication level.");
                Log.TextBox(md, Log.E, "Invalid authentication level.");
                return (-1);
            }

            // The caller check is a plain name comparison with "root".
            if (!curUser.Equals("root"))
            {
                Log.Error(md, "changePasswordByAdmin error : " + name + " can only be changed by the administrator.");
                Log.TextBox(md, Log.E, "Change password refused for user " + name + " can only be changed by the administrator.");
                return (-1);
            }

            // Checks name.
            if (!users_list.ContainsKey(name))
            {
                Log.Error(md, "changePasswordByAdmin error : unknown user " + name);
                Log.TextBox(md, Log.E, "Unknown user : " + name);
                return (-1);
            }

            // The current/previous checks below need the user, so it is fetched before the policy
            // is evaluated.
            u = (user)users_list[name];

            // As in the self-service change, repeats are refused before the policy is checked.
            if (u.getPassword().Equals(newPassword))
            {
                Log.Error(md, "changePasswordByAdmin error : new password is the current one for user " + name);
                Log.TextBox(md, "New password can not be the current one for user " + name);
                return (3);
            }

            if (u.getPreviousPassword() != null && u.getPreviousPassword().Equals(newPassword))
            {
                Log.Error(md, "changePasswordByAdmin error : new password is the previous one for user " + name);
                Log.TextBox(md, "New password can not be the previous one for user " + name);
                return (4);
            }

            // Same defaults and bit layout as changePassword; an empty variable logs as invalid
            // and keeps the defaults.
            minLength = 14;
            lowerCase = true;
            upperCase = true;
            number = true;
            specialChar = true;

            if (passwordControlValue != null)
            {
                if (passwordControlValue.Length != 3)
                {
                    Log.Error(md, "changePasswordByAdmin : Invalid password control settings.");
                    Log.TextBox(md, "Invalid password control settings.");
                }
                else
                {
                    passwordControlSettings = 0;
                    try
                    {
                        minLength = Convert.ToInt32(passwordControlValue.Substring(0, 2));
                    }
                    catch (Exception)
                    {
                        Log.Error(md, "changePasswordByAdmin : Invalid password minimal length : " + passwordControlValue.Substring(0, 2));
                        Log.TextBox(md, "Invalid password minimal length : " + passwordControlValue.Substring(0, 2));
                    }

                    try
                    {
                        passwordControlSettings = (uint)int.Parse(passwordControlValue.Substring(2), System.Globalization.NumberStyles.HexNumber);
                    }
                    catch (Exception)
                    {
                        Log.Error(md, "changePasswordByAdmin : Invalid password control flags : " + passwordControlValue.Substring(2));
                        Log.TextBox(md, "Invalid password control flags : " + passwordControlValue.Substring(2));
                    }

                    lowerCase = (passwordControlSettings & 1) != 0;
                    upperCase = ((passwordControlSettings >> 1) & 1) != 0;
                    number = ((passwordControlSettings >> 2) & 1) != 0;
                    specialChar = ((passwordControlSettings >> 3) & 1) != 0;
                }
            }

            // Policy failure gives 1; the ":::" check after it gives -1.
            if (!Obnovik.Share.Password.PasswordAction.IsValidPassword(newPassword,
                                                                      minLength,
                                                                      modeControl,
                                                                      specialChar,
                                                                      number,
                                                                      upperCase,
                                                                      lowerCase))
            {
                Log.Error(md, "changePasswordByAdmin : new password is not valid.");
                Log.TextBox(md, "Change password error : new password is not valid ! Please fix password settings in help menu for user " + name);
                return (1);
            }

            if (newPassword.IndexOf(":::") != -1)
            {
                Log.Error(md, "changePasswordByAdmin : new password contains a forbidden character sequence.");
                Log.TextBox(md, "New password of user " + name + " contains a forbidden character sequence.");
                return (-1);
            }

            // The previous-password rotation and modification date make the expiry countdown in
            // authenticate start from now.
            u.setPreviousPassword(u.getPassword());
            u.setPasswordModificationDate(System.DateTime.Now);
            // The 1900 marker means the password is not temporary, unlike the bool overload, which
            // sets a future expiry.
            u.setPasswordMaxValidityDate(new System.DateTime(1900, 1, 1));
            u.setPassword(newPassword, ad);
            saveUsersFile();

            return (0);
        }



        /// <summary>
        /// Replaces the stored mail of curUser and saves. Any string, including null, is accepted;
        /// a null mail is left out of the file on save.
        /// </summary>
        public bool changeMail(string curUser, // User name.
                                           string newMail,
                                           int authenticationLevel)
        {
            bool result = false;
            // Level must be 1 or 2; otherwise false without touching the user.
            if (authenticationLevel != 1 && authenticationLevel != 2)
            {
                Log.Error(md, "changeMail : invalid authentication level.");
                Log.TextBox(md, Log.E, "Invalid authentication level.");
                result = false;
            }
            else
            {
                // Checks name.
                if (!users_list.ContainsKey(curUser))
                {
                    Log.Error(md, "Modification Mail error : unknown user " + curUser);
                    Log.TextBox(md, Log.E, "Modification Mail error : unknown user " + curUser);
                    result = false;
                }
                else
                {
                    user u = (user)users_list[curUser];

                    // Saved with read-back checking; true is returned whatever the save reports.
                    u.setMail(newMail);
                    saveUsersFile();
                    result = true;
                }
            }
            return (result);
        }

        /// <summary>
        /// Batch variant: checks only the old password, applies no policy and no ":::" check,
        /// updates no dates or previous password and does not save.
        /// </summary>
        public bool changePasswordWithoutSave(String name, String oldPassword, String newPassword)
        {
            user u;

            // With the AD license active this refuses every user, "root" included, unlike the
            // other password methods.
            if (ad)
            {
                Log.Error(md, "changePasswordWithoutSave error : " + name + " is managed by the Active Directory.");
                Log.TextBox(md, Log.E, "Change password refused for user " + name + " is managed by the Active Directory.");
                return (false);
            }

            // Checks name.
            if (!users_list.ContainsKey(name))
            {
                Log.Error(md, "changePasswordWithoutSave error : unknown user " + name);
                Log.TextBox(md, "Unknown user : " + name);
                return (false);
            }

            u = (user)users_list[name];

            // Check old password.
            if (!u.getPassword().Equals(oldPassword))
            {
                Log.Error(md, "Change password error : old password doesn't match for user : " + name);
                Log.TextBox(md, "Old password doesn't match for user " + name);
                return (false);
            }

            // Only the in-memory user changes; the caller must save.
            u.setPassword(newPassword, ad);
            return (true);
        }



        /// <summary>
        /// Stores the language as given and saves; any string, including null, is accepted.
        /// </summary>
        public bool setCurrentLanguage(string name, string cl)
        {
            if (!users_list.ContainsKey(name))
            {
                Log.Error(md, "SetCurLang error : unknown user " + name);
                Log.TextBox(md, "SetCurLang error : unknown user " + name);
                return (false);
            }

            user u = (user)users_list[name];

            u.setCurrentLanguage(cl);
            saveUsersFile();
            return (true);
        }

        /// <summary>
        /// Stores the model name as given and saves; it is not checked against model_acl_list.
        /// </summary>
        public bool setCurrentModel(string name, string cm)
        {

            bool result = false;

            if (users_list.ContainsKey(name))
            {
                user u = (user)users_list[name];
                u.setCurrentModel(cm);
                saveUsersFile();
                result = true;
            }
            else
            {
                Log.Error(md, "SetCurrent model error : unknown user " + name);
                Log.TextBox(md, "SetCurrent model error : unknown user " + name);
                result = false;
            }
            return (result);
        }

        /// <summary>
        /// Returns null both for an unknown user and for a user with no current model, so callers
        /// cannot tell the two apart from the result alone.
        /// </summary>
        public String getCurrentModel(String name)
        {
            String result;


            if (users_list.ContainsKey(name))
            {
                user u = (user)users_list[name];
                result = u.getCurrentModel();
            }
            else
            {
                Log.Error(md, "GetCurrent model error : unknown user " + name);
                Log.TextBox(md, "GetCurrent model error : unknown user " + name);
                result = null;
            }
            return (result);
        }

        /// <summary>
        /// Returns null for an unknown user, and also when the stored language is null; the static
        /// default is not substituted here.
        /// </summary>
        public string getCurrentLanguage(String name)
        {
            String result;


            if (users_list.ContainsKey(name))
            {
                user u = (user)users_list[name];
                result = u.getCurrentLanguage();
            }
            else
            {
                Log.Error(md, "GetCurLang error : unknown user " + name);
                Log.TextBox(md, "GetCurLang error : unknown user " + name);
                result = null;
            }
            return (result);
        }

        /**
         * Saves users file.
         * @return false if errors occured.
         */
        public bool saveUsersFile()
        {
            // Default form used by the mutators: write, then reload to verify, restoring the
            // backup if the reload fails.
            return (saveUsersFile(true));
        }


        /**
         * Saves users file.
         * @param checkSavedFile reads the saved file back and restores the previous one on failure.
         * @return false if errors occured.
         */
        public bool saveUsersFile(bool checkSavedFile)
        {
            // Serialises both tables to XML, encrypts the text and overwrites users_file. With
            // checkSavedFile true, the file is then reloaded by a new instance and the backup is
            // copied back if that fails. Returns false only in that restore case; I/O errors while
            // writing are not caught here and reach the caller.
            XmlDocument xd;
            XmlElement users_node, privilege_lists_node;
            ArrayList keys;
            // The backup sits beside the users file with its extension replaced, for example
            // "users.dat" becomes "users.bak".
            string backupFile = Path.ChangeExtension(users_file, ".bak");

            // Keeps a copy of the current file.
            if (File.Exists(users_file))
            {
                // Overwrites any earlier backup. The checking instance built below also calls
                // saveUsersFile(false) while loading, which copies the newly written file over
                // this backup; when loading fails, its constructor throws before reaching that
                // call, so the backup still holds the prior file.
                File.Copy(users_file, backupFile, true);
            }

            // The document is rebuilt from scratch each time, so nothing read from the file that
            // this class does not model is carried over.
            xd = new XmlDocument();
            users_node = xd.CreateElement("Users");
            xd.AppendChild(users_node);

            keys = new ArrayList(users_list.Keys);
            // Users are written in the order given by the default comparer, so repeated saves of
            // unchanged data give the same XML.
            keys.Sort();

            for (int i = 0; i < keys.Count; i++)
            {
                XmlElement user_node = xd.CreateElement("User");
                users_node.AppendChild(user_node);

                XmlElement name_node = xd.CreateElement("UserName");
                user_node.AppendChild(name_node);
                // The user name is taken from the table key rather than from the user object.
                name_node.InnerText = HTMLEncodeSpecialChars((string)keys[i]);

                user u = (user)users_list[keys[i]];

                XmlElement password_node = xd.CreateElement("Password");
                user_node.AppendChild(password_node);
                password_node.InnerText = HTMLEncodeSpecialChars(u.getPassword());

                XmlElement language_node = xd.CreateElement("CurrentLanguage");
                user_node.AppendChild(language_node);
                language_node.InnerText = HTMLEncodeSpecialChars(u.getCurrentLanguage());

                XmlElement model_node = xd.CreateElement("CurrentModel");
                user_node.AppendChild(model_node);
                model_node.InnerText = HTMLEncodeSpecialChars(u.getCurrentModel());

                // Category, Mail, PreviousPassword and OTPSecret are written only when not null,
                // and the constructor leaves a missing element as null, so null survives the round
                // trip.
                if (u.getCategory() != null)
                {
                    XmlElement category_node = xd.CreateElement("Category");
                    user_node.AppendChild(category_node);
                    category_node.InnerText = HTMLEncodeSpecialChars(u.getCategory());
                }

                if (u.getMail() != null)
                {
                    XmlElement email_node = xd.CreateElement("Mail");
                    user_node.AppendChild(email_node);
                    email_node.InnerText = HTMLEncodeSpecialChars(u.getMail());
                }

                if (u.getPreviousPassword() != null)
                {
                    XmlElement previousPassword_node = xd.CreateElement("PreviousPassword");
                    user_node.AppendChild(previousPassword_node);
                    previousPassword_node.InnerText = HTMLEncodeSpecialChars(u.getPreviousPassword());
                }

                XmlElement passwordModificationDate_node = xd.CreateElement("PasswordModificationDate");
                user_node.AppendChild(passwordModificationDate_node);
                // Written with the current culture's DateTime format; the constructor parses with
                // the same culture, so the file only reloads correctly under a compatible culture.
                passwordModificationDate_node.InnerText = HTMLEncodeSpecialChars(u.getPasswordModificationDate().ToString());

                XmlElement userCreationDate_node = xd.CreateElement("User_creation_date");
                user_node.AppendChild(userCreationDate_node);
                userCreationDate_node.InnerText = HTMLEncodeSpecialChars(u.getUserCreationDate().ToString());

                if (u.getOTPSecret() != null)
                {
                    XmlElement OTPSecret_node = xd.CreateElement("OTPSecret");
                    user_node.AppendChild(OTPSecret_node);
                    OTPSecret_node.InnerText = HTMLEncodeSpecialChars(u.getOTPSecret());
                }

                XmlElement passwordMaxValidityDate_node = xd.CreateElement("MaxValidPasswordExpireDate");
                user_node.AppendChild(passwordMaxValidityDate_node);
                passwordMaxValidityDate_node.InnerText = HTMLEncodeSpecialChars(u.getPasswordMaxValidityDate().ToString());

                XmlElement init_2FA_node = xd.CreateElement("Init2FA");
                user_node.AppendChild(init_2FA_node);
                // Written as "yes" or "no"; the reader only looks for "no".
                init_2FA_node.InnerText = u.getInit2FA() ? "yes" : "no";
            }

            // Models privileges.
            privilege_lists_node = xd.CreateElement("PrivilegeLists");
            users_node.AppendChild(privilege_lists_node);

            // Model names are sorted like user names; the privileges inside each model are written
            // in hash-table order.
            ArrayList models = new ArrayList(model_acl_list.Keys);
            models.Sort();

            for (int i = 0; i < models.Count; i++)
            {
                XmlElement list_node = xd.CreateElement("PrivilegeList");
                privilege_lists_node.AppendChild(list_node);

                XmlElement model_name_node = xd.CreateElement("ModelName");
                list_node.AppendChild(model_name_node);
                model_name_node.InnerText = HTMLEncodeSpecialChars((string)models[i]);

                Hashtable acl_list = (Hashtable)model_acl_list[models[i]];
                // The keys are copied so the loop is not disturbed by the table itself.
                ArrayList privilege_keys = new ArrayList(acl_list.Keys);

                for (int j = 0; j < privilege_keys.Count; j++)
                {
                    // Privileges of users that no longer exist are skipped and logged, so deleting
                    // a user drops its privileges from the file on the next save.
                    if (!users_list.ContainsKey(privilege_keys[j]))
                    {
                        Log.Warning(md, "saveUsersFile : user " + privilege_keys[j] + " of model " + models[i] + " doesn't exist, privilege not saved.");
                        continue;
                    }

                    userPrivilege p = (userPrivilege)acl_list[privilege_keys[j]];

                    XmlElement privilege_node = xd.CreateElement("Privilege");
                    list_node.AppendChild(privilege_node);

                    XmlElement privilege_user_node = xd.CreateElement("UserName");
                    privilege_node.AppendChild(privilege_user_node);
                    privilege_user_node.InnerText = HTMLEncodeSpecialChars((string)privilege_keys[j]);

                    XmlElement mode_node = xd.CreateElement("Mode");
                    privilege_node.AppendChild(mode_node);
                    // The mode is written as a decimal integer, the form that Convert.ToInt32 in
                    // the constructor reads back.
                    mode_node.InnerText = p.getMode().ToString();
                }
            }

            // Open the file for writing.
            FileStream fs = new FileStream(users_file, FileMode.Create, FileAccess.Write);

            // Same key and IV as the AES read path in the constructor; the two must stay
            // identical.
            Aes IAES = Aes.Create();
            IAES.Key = Encoding.ASCII.GetBytes("KEY_PLACEHOLDER1");
            IAES.IV = Encoding.ASCII.GetBytes("IV_PLACEHOLDER01");
            ICryptoTransform ICT = IAES.CreateEncryptor(IAES.Key, IAES.IV);
            CryptoStream CS = new CryptoStream(fs, ICT, CryptoStreamMode.Write);
            // The XML is written as text through the writer's default encoding and read back by a
            // StreamReader on the other side.
            StreamWriter writer = new StreamWriter(CS);
            writer.Write(xd.OuterXml);
            // Closing the writer closes the CryptoStream, which writes the final padded block;
            // without it the file would be cut short and fail to decrypt.
            writer.Close();
            fs.Close();

            // The constructor takes this branch, so the reload below never leads to another
            // reload.
            if (!checkSavedFile)
            {
                return (true);
            }

            // Reads the saved file back, restores the copy if it is not valid.
            try
            {
                // A full reload through the constructor, with the same path and instance name, so
                // the environment and license are read again as well.
                users check = new users(users_file, instanceName);

                // Status is false only if the file vanished between the write and the reload; then
                // the backup, if any, is copied back.
                if (!check.getStatus())
                {
                    Log.Error(md, "saveUsersFile : saved users file is not valid.");
                    Log.TextBox(md, "Users file saving failed, previous file restored.");
                    if (File.Exists(backupFile))
                    {
                        // Restores the file as it was before this save; the in-memory tables still
                        // hold the unsaved changes.
                        File.Copy(backupFile, users_file, true);
                    }
                    return (false);
                }
            }
            catch (Exception e)
            {
                // Any exception from the reload, including usersException for undecryptable or
                // malformed content, restores the backup and returns false.
                Log.Error(md, "saveUsersFile : " + e.ToString());
                Log.TextBox(md, "Users file saving failed, previous file restored.");
                if (File.Exists(backupFile))
                {
                    File.Copy(backupFile, users_file, true);
                }
                return (false);
            }

            // The check instance is discarded; this object keeps its own tables.
            return (true);
        }



        /**
         * Gets users list.
         * @return users list.
         */
        public Hashtable getUsersList()
        {

            // Returns the live table, not a copy: changes callers make to it affect this instance
            // but reach the file only when some later call saves.
            return (users_list);
        }


        /**
         * Gets models acl list.
         * @return models acl list.
         */
        public Hashtable getModelAclList()
        {

            // Live table of model name to user-privilege table; the same rule about persistence
            // applies.
            return (model_acl_list);
        }

        /**
         * For a given model, clones the privileges from a model to another one.
         * @param sourceModelName the model name containing the privileges.
         * @param targetModelName the model name where privileges are wirtten.
         */
        public void clonePrivileges(String sourceModelName, String targetModelName)
        {
            Hashtable old_acl_list;
            ArrayList keys;

            // Builds new privilege objects for the target so later changes to one model do not
            // affect the other. The target's old privileges are replaced, not merged. If the
            // source has no entry, nothing changes, though the file is still saved.
            if (model_acl_list.ContainsKey(sourceModelName))
            {
                old_acl_list = (Hashtable)model_acl_list[sourceModelName];
                keys = new ArrayList(old_acl_list.Keys);
                Hashtable new_acl_list = new Hashtable();

                for (int i = 0; i < keys.Count; i++)
                {
                    userPrivilege curUserPrivilege = (userPrivilege)old_acl_list[keys[i]];
                    // The key comes from getUserName rather than from the source table's key; the
                    // constructor and setUserPrivilege keep the two equal.
                    userPrivilege newUserPrivilege = new userPrivilege(curUserPrivilege.getUserName(), curUserPrivilege.getMode());
                    new_acl_list.Add(curUserPrivilege.getUserName(), newUserPrivilege);
                }

                // Assigning through the indexer drops the target's previous table completely.
                if (model_acl_list.ContainsKey(targetModelName))
                {
                    model_acl_list[targetModelName] = new_acl_list;
                }
                else
                {
                    model_acl_list.Add(targetModelName, new_acl_list);
                }
            }

            // Saved unconditionally, even when the source model was unknown.
            saveUsersFile();
        }


        /**
         * For a given model, rename privileges of a model.
         * @param sourceModelName the model name containing the privileges.
         * @param targetModelName the model name where privileges are wirtten.
         */
        public void renameModelInPrivileges(String sourceModelName, String targetModelName)
        {
            // Moves the source table object to the target name without copying, replacing any
            // table the target already had.
            if (model_acl_list.ContainsKey(sourceModelName))
            {
                Hashtable old_acl_list = (Hashtable)model_acl_list[sourceModelName];

                if (model_acl_list.ContainsKey(targetModelName))
                {
                    // The target now references the same table object that was stored under the
                    // source name.
                    model_acl_list[targetModelName] = old_acl_list;
                }
                else
                {
                    model_acl_list.Add(targetModelName, old_acl_list);
                }
                // Removed after the target is set, so the table is kept under its new name.
                model_acl_list.Remove(sourceModelName);
            }

            // Saved unconditionally, as in clonePrivileges.
            saveUsersFile();
        }



        /**
         * Gets specific model privileges.
         * @param modelName model name.
         * @return privileges list of a model.
         */
        public Hashtable getModelPrivileges(String modelName)
        {

            // A model with no entry reports no privileges.
            if (!model_acl_list.ContainsKey(modelName))
            {
                // The empty table is new and not stored, so anything a caller adds to it is lost;
                // use setUserPrivilege to create entries.
                return (new Hashtable());
            }

            // Live table: changes by the caller affect getUserPrivilege immediately but are saved
            // only by the next saving call.
            return ((Hashtable)model_acl_list[modelName]);
        }


        /**
         * Gets specific user privilege.
         * @param modelName model name.
         * @param userName user name.
         * @return user privilege.
         */
        public int getUserPrivilege(String modelName, String userName)
        {
            Hashtable acl_list;
            userPrivilege p;
            // 0 is returned whenever no privilege is found: unknown model or user without an
            // entry.
            int result = 0;

            // User root has all privileges.
            if (userName.Equals("root"))
            {
                // "root" gets 7 without any lookup, even for models that do not exist.
                result = 7;
            }
            else
            {
                // Model must exist.
                if (!model_acl_list.ContainsKey(modelName))
                {
                    // An unknown model yields 0 for every user other than "root".
                    result = 0;
                    return (result);
                }
                else
                {
                    // Privileges are looked up per model; a user's entry in one model says nothing
                    // about another.
                    acl_list = (Hashtable)model_acl_list[modelName];
                }

                // look for the user.
                if (acl_list.ContainsKey(userName))
                {
                    p = (userPrivilege)acl_list[userName];
                    // The stored mode is returned unchanged; no bounds are applied.
                    result = p.getMode();
                }
                else
                {
                    result = 0;
                }
            }
            return (result);
        }

        /**
         * Delete single user privilege.
         * @param modelName model name.
         * @param userName user name.
         * @return <code>false</code> if model or user not found.
         */
        public bool deleteUserPrivilege(System.String modelName, System.String userName)
        {
            bool result;
            Hashtable acl_list;


            // Model must exist.
            if (!model_acl_list.ContainsKey(modelName))
            {
                // Unknown model: nothing changes and nothing is saved.
                result = false;
                return (result);
            }
            else
            {
                acl_list = (Hashtable)model_acl_list[modelName];
            }

            // User must exist.
            if (!acl_list.ContainsKey(userName))
            {
                // A user without an entry gives false and no save.
                result = false;
                return (result);
            }

            else
                acl_list.Remove(userName);

            // Saved only after an actual removal; the save result is not reflected in the return
            // value.
            saveUsersFile();
            result = true;
            return (result);
        }


        /**
         * Set privilege.
         * @param modelName model name.
         * @param userName user name.
         * @param mode model privileges.
         * @return <code>true</code> always.
         */
        public bool setUserPrivilege(String modelName, String userName,
                                     int mode)
        {
            Hashtable acl_list;

            // An existing model keeps its table and only the one user's entry is added or changed.
            if (model_acl_list.ContainsKey(modelName))
            {
                acl_list = (Hashtable)model_acl_list[modelName];


                // If user already exists, overwrite it.
                if (acl_list.ContainsKey(userName))
                {
                    userPrivilege previousPrivil = (userPrivilege)acl_list[userName];
                    // The existing privilege object is changed in place, so any reference a caller
                    // holds to it sees the new mode.
                    previousPrivil.setMode(mode);
                }
                else
                {
                    userPrivilege newPrivil = new userPrivilege(userName, mode);
                    acl_list.Add(userName, newPrivil);
                }
            }
            else
            {
                // An unknown model name is created on the fly with this single privilege; neither
                // the model nor the user is checked against other data.
                acl_list = new Hashtable();
                userPrivilege newPrivil = new userPrivilege(userName, mode);
                acl_list.Add(userName, newPrivil);
                model_acl_list.Add(modelName, acl_list);
            }
            // The method returns true regardless of the save result.
            saveUsersFile();

            return (true);
        }


        /**
         * Checks if a user exists.
         * @param name user name.
         * @return <code>true</code> if user founded.
         */
        public bool checkUser(String name)
        {
            bool result;

            // An exact, case-sensitive key test; a null name makes ContainsKey throw.
            if (!users_list.ContainsKey(name))
            {
                result = false;
            }
            else
            {
                result = true;
            }

            return (result);
        }

        /**
        * Checks the existence of a user in a NON case sensitive way.
        * @param name the user name to test.
        * @return the exact string of user name.
        */
        public string checkUserCaseNonSensitive(String name)
        {
            String result = null;
            // Keys are copied so the loop can scan them by index.
            ArrayList keys = new ArrayList(users_list.Keys);

            for (int i = 0; i < keys.Count; i++)
            {
                // Comparison uses culture-sensitive ToUpper on both sides, so "bob" matches "BOB";
                // if several stored names differ only in case, the one returned depends on
                // hash-table order.
                if (name.ToUpper().Equals(((String)keys[i]).ToUpper()))
                {
                    result = (String)keys[i];
                    // Returns the stored spelling, which the exact-match methods then need; null
                    // means no match.
                    break;
                }
            }

            return (result);
        }

        /**
         * Authenticates users.
         * @param name user name.
         * @param password user password.
         * @param authenticationLevel 1 local, 2 with second factor.
         * @return -1 authentication failed.
         * 0 user authenticated.
         * 1 password expired.
         * 2 temporary password must be changed.
         * 3 temporary password expired.
         * 4 second factor must be initialized.
         * 5 second factor must be checked.
         */
        public int authenticate(String name, String password, int authenticationLevel)
        {
            user u;

            // Level 0 is refused before the user lookup and logged separately from other invalid
            // levels.
            if (authenticationLevel == 0)
            {
                Log.Error(md, "users authenticate error : no authentication level.");
                Log.TextBox(md, Log.E, "users authenticate error : Authentication failed.");
                return (-1);
            }

            // An unknown user and a wrong password both give -1, so callers cannot tell them
            // apart; only the unknown user is logged.
            if (!users_list.ContainsKey(name))
            {
                Log.Error(md, "users authenticate error : unknown user.");
                Log.TextBox(md, Log.E, "Authentication failed.");
                return (-1);
            }

            u = (user)users_list[name];

            // Any level other than 1 or 2 is refused after the user is found.
            if (authenticationLevel != 1 && authenticationLevel != 2)
            {
                Log.Error(md, "users authenticate error : invalid authentication level.");
                Log.TextBox(md, Log.E, "Authentication failed : invalid authentication level.");
                return (-1);
            }

            // Ordinal string comparison with the stored value; failure returns -1 without logging.
            if (!u.getPassword().Equals(password))
            {
                return (-1);
            }

            // Temporary password.
            if (u.getPasswordMaxValidityDate() != new System.DateTime(1900, 1, 1))
            {
                // A set max-validity date means a temporary password: past the date gives 3,
                // otherwise 2, and neither the expiry nor the second factor below is checked.
                if (System.DateTime.Now > u.getPasswordMaxValidityDate())
                {
                    return (3);
                }
                // A valid temporary password always returns 2, so the caller must force a change
                // before the user gets further.
                return (2);
            }

            // Check expired password.
            if (u.getPasswordModificationDate() != new System.DateTime(1900, 1, 1))
            {
                // Days since the last change; a modification date at the 1900 marker skips the
                // expiry check completely.
                System.TimeSpan span = System.DateTime.Now.Subtract(u.getPasswordModificationDate());
                // Strictly greater: with the default 30, a password changed 30.5 days ago gives
                // 30.5 > 30 and returns 1, while one changed exactly 30 days ago still passes.
                if (span.TotalDays > password_change_min_days_nb)
                {
                    return (1);
                }
            }

            // Second authentication factor.
            if (authenticationLevel == 2)
            {
                // At level 2, a user whose second factor is not initialised gets 4; once set2FA
                // has cleared the flag, the result is 5, meaning the caller must verify a code.
                if (u.getInit2FA())
                {
                    return (4);
                }
                return (5);
            }

            // 0 only at level 1 with a valid, unexpired, non-temporary password.
            return (0);
        }
    }
}
