using System;

namespace Quadania.Client.Data
{
    /// <summary>
    /// A logged-on user, identified by Sid alongside the name.
    /// </summary>
    public class UserInformation
    {
        public string UserName { get; set; }
        public DateTime LogonTime { get; set; }
        public string Sid { get; set; }
    }
}
