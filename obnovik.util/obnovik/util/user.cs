/*
 * Keeps one account's profile in memory: name, password, language, model and the extra account
 * data that the users code reads and writes through plain getters and setters. The checkADLicense
 * flag decides whether a password is stored at all. Language changes made on the generic account
 * also update the shared default language.
 */
using System;

namespace obnovik.util
{
    public class user
    {
        private string name;
        private string password;
        public static string version() { return (users.CURVERSION); }

		private string currentLanguage;
		private string currentModel;
		private string category;
		private string email;
		private string previous_password;
		private string otpSecret;
		private DateTime passwordModificationDate;
		private DateTime userCreationDate;
		private DateTime passwordMaxValidityDate;
		private bool init2FA;

        public user(string _name, string _password,bool checkADLicense)
		{
			name = _name;

			// With checkADLicense true, only the account named users.genericUserName keeps its
			// password and every other account gets null. The "" prefix turns a null name into an
			// empty string, so Equals cannot throw.
			if(!checkADLicense || ("" + name).Equals(users.genericUserName))
			password = _password;
			else password=null;

			// Taken from the shared default, which setCurrentLanguage changes when called on the
			// generic account.
			currentLanguage = users.getDefaultLanguage();

			currentModel = "";
        }
        public string getName() { return name; }
        public string getPassword() { 
			return password;}

        public string getCurrentLanguage() { return currentLanguage; }
        public string getCurrentModel() { return currentModel; }

		public void setPassword(string newPassword, bool checkADLicense)
            {
				// Unlike the constructor, this has no generic-account exception: a true flag
				// clears the password of any account, the generic one included.
				if(checkADLicense)
				password = null;
				else password=newPassword;
			}

		public void setCurrentLanguage(string cl)
		{
			this.currentLanguage = cl;

			// Here a null name would throw. When this is the generic account, the new language
			// becomes the default for users constructed later.
			if (name.Equals(users.genericUserName))
				users.setDefaultLanguage(cl);
		}
		public void setCurrentModel(string cm) { currentModel = cm; }

        public string getCategory() { return category; }

		public void setCategory(string c) { category = c; }


		public string getMail(){ return email; }

		public void setMail(string m) { email = m; }

		public string getPreviousPassword(){ return previous_password; }

		public void setPreviousPassword(string pp){ previous_password = pp; }

		public string getOTPSecret(){ 	return otpSecret; }

		public void setOTPSecret(string os){ otpSecret = os; }

		
		public DateTime getPasswordModificationDate(){ 	return passwordModificationDate; }

		public void setPasswordModificationDate(DateTime pmd){ 	passwordModificationDate =pmd; }



		public DateTime getUserCreationDate(){
			return userCreationDate;
		}

		public void setUserCreationDate(DateTime ucd)
		{
			userCreationDate = ucd;
		}

		public DateTime getPasswordMaxValidityDate(){ 	return passwordMaxValidityDate; }
		
		public void setPasswordMaxValidityDate(DateTime pmvd){ 	passwordMaxValidityDate =pmvd; }
		
		public bool getInit2FA(){ 	return init2FA; }

		public void setInit2FA(bool i2){ 	init2FA =i2; }

	}
}
