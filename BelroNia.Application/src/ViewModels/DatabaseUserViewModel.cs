/*
 * Describes a database login, its permissions and the outcome of an operation on it, and splits a
 * user written as DOMAIN\name into its two parts.
 */
using System.Collections.Generic;

namespace BelroNia.Application.ViewModels
{
    public class DatabaseUserViewModel
    {
        public DatabaseUserViewModel()
        {
            Permissions = new List<string>();
            Message = string.Empty;
            Password = string.Empty;
            User = string.Empty;
        }

        public string User { get; set; } = string.Empty;
        /// <summary>
        /// Returns the text after the first backslash, or "" when there is none; for "a\b\c" only
        /// "b" comes back. Domain works the same way but takes the part before the backslash. Both
        /// properties throw if User has been set to null.
        /// </summary>
        public string ParsedUser
        {
            get
            {
                if (User.IndexOf('\\') != -1)
                {
                    return User.Split('\\')[1];
                }
                return "";
            }
        }
        public bool IsWindowsAuthentication { get; set; }
        public string Password { get; set; } = string.Empty;
        public string Domain
        {
            get
            {
                if (User.IndexOf('\\') != -1)
                {
                    return User.Split('\\')[0];
                }

                return "";

            }
        }

        public List<string> Permissions { get; set; }
        public bool? Success { get; set; }
        public string Message { get; set; }
    }
}
