/*
 * Message published to report whether a computer ID could be read; Missing and Present each build
 * a new instance, so receivers should compare HasId rather than references.
 */
using Quadania.Client.NewTray.ViewModel;

namespace Quadania.Client.NewTray.Messages
{
    public sealed class ComputerIdStatus
    {
        private ComputerIdStatus(bool hasId)
        {
            HasId = hasId;
        }


        public bool HasId { get; private set; }

        public static ComputerIdStatus Missing
        {
            get { return new ComputerIdStatus(false); }
        }

        public static ComputerIdStatus Present
        {
            get { return new ComputerIdStatus(true); }
        }
    }
}
