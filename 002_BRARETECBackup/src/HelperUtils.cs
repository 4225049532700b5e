/*
 * Path joining for the backup folder and e-mail address checks for the notification list.
 */
using System;
using System.IO;
using System.Net.Mail;

namespace BRARETEC.Backup
{
    internal static class HelperUtils
    {
        /// <summary>
        /// Joins the two parts; a missing part or illegal characters give an empty string.
        /// </summary>
        public static string CombinePaths(string path1, string path2)
        {
            if (string.IsNullOrEmpty(path1) || string.IsNullOrEmpty(path2))
                return string.Empty;
            try
            {
                return Path.Combine(path1, path2);
            }
            catch (ArgumentException)
            {
                return string.Empty;
            }
        }

        /// <summary>
        /// True when the whole text is one plain address (no display name).
        /// </summary>
        public static bool IsValidEmail(string email)
        {
            if (string.IsNullOrWhiteSpace(email))
                return false;
            try
            {
                return new MailAddress(email).Address == email;
            }
            catch (FormatException)
            {
                return false;
            }
        }
    }
}
