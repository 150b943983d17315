using System;

namespace Quadania.Client.Data
{
    /// <summary>
    /// Password dates are nullable because they may be unset for an account.
    /// </summary>
    public class UserDetail
    {
        public string UserName { get; set; }
        public string DisplayName { get; set; }
        public DateTime? LastPasswordSet { get; set; }
        public bool UserCannotChangePassword { get; set; }
        public bool PasswordNeverExpires { get; set; }
        public DateTime? AccountExpirationDate { get; set; }
        public long MaxPasswordAge { get; set; }
    }
}
