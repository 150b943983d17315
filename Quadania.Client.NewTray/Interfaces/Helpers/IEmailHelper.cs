namespace Quadania.Client.NewTray.Interfaces.Helpers
{
    public interface IEmailHelper
    {
        /// <summary>
        /// Returns true if email is a valid E-mail address.
        /// </summary>
        /// <param name="emailAddress">mail address</param>
        /// <returns>true if valid</returns>
        bool IsValidEmail(string emailAddress);
    }
}
