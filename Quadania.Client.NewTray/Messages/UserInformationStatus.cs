/*
 * Message reporting whether account details were found; Empty and Loaded each build a new
 * instance, so receivers should compare IsLoaded.
 */
namespace Quadania.Client.NewTray.Messages
{
    public class UserInformationStatus
    {
        public bool IsLoaded { get; }


        private UserInformationStatus(bool isLoaded)
        {
            IsLoaded = isLoaded;
        }


        public static UserInformationStatus Empty
        {
            get { return new UserInformationStatus(false); }
        }

        public static UserInformationStatus Loaded
        {
            get { return new UserInformationStatus(true); }
        }
    }
}
