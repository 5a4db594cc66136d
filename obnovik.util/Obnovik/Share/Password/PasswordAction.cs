/*
 * Validates a password by its length and by the character classes whose flags are set; with every
 * flag false, only the length counts.
 */
using System;

namespace Obnovik.Share.Password
{
    public class PasswordAction
    {
        /** true when the password has minLength characters and one of each class whose flag is set (mode 1). */
        public static bool IsValidPassword(String password, int minLength, int modeControl,
                                           bool specialChar, bool number, bool upperCase, bool lowerCase)
        {
            bool hasSpecial = false, hasNumber = false, hasUpper = false, hasLower = false;

            if (password.Length < minLength)
                return (false);

            foreach (char c in password)
            {
                // Each character counts toward one class, tested in this order: "Abc1!" sets all
                // four, while a letter that has no case, such as a CJK ideograph, counts toward
                // none.
                if (Char.IsDigit(c))
                    hasNumber = true;
                else if (Char.IsUpper(c))
                    hasUpper = true;
                else if (Char.IsLower(c))
                    hasLower = true;
                else if (!Char.IsLetter(c))
                    hasSpecial = true;
            }

            return ((!specialChar || hasSpecial) && (!number || hasNumber)
                    && (!upperCase || hasUpper) && (!lowerCase || hasLower));
        }
    }
}
