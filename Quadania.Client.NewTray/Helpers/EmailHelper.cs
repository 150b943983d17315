using System.Text.RegularExpressions;
using Quadania.Client.NewTray.Interfaces.Helpers;

namespace Quadania.Client.NewTray.Helpers
{
    public class EmailHelper : IEmailHelper
    {
        /// <summary>
        /// The pattern is anchored and ignores case, so it succeeds only when the whole input is
        /// an address; a null input throws.
        /// </summary>
        public bool IsValidEmail(string emailAddress)
        {
            return Regex.Match(emailAddress,
                @"^[a-z0-9!#$%&'*+/=?^_`{|}~-]+(?:\.[a-z0-9!#$%&'*+/=?^_`{|}~-]+)*@(?:[a-z0-9](?:[a-z0-9-]*[a-z0-9])?\.)+[a-z0-9](?:[a-z0-9-]*[a-z0-9])?$", RegexOptions.IgnoreCase).Success;
        }
    }
}
