/*
 * Exception whose Message is always the fixed text below, whatever message a constructor receives;
 * an inner exception is still passed to the base.
 */
using System;

namespace Quadania.Client.NewTray.Exceptions
{
    public class ComputerIdException : Exception
    {
        public ComputerIdException()
        {
        }

        public ComputerIdException(string message) : base(message)
        {
        }

        public ComputerIdException(string message, Exception innerException) : base(message, innerException)
        {
        }

        public override string Message => "Cannot read computerId";
    }
}
