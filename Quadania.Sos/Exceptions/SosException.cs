using System;

namespace Quadania.Sos.Exceptions
{
    /// <summary>
    /// A step of the SOS run failed; its message is shown on screen and logged by Finish.
    /// </summary>
    public class SosException : Exception
    {
        public SosException(string message) : base(message)
        {
        }
    }
}
