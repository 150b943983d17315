using Mono.Options;
using System;

namespace Quadania.Client.Logger
{
    public class ArgumentParser
    {
        /// <summary>
        /// Parse the command line for arguments
        /// </summary>
        public (int logLevel, string message, Guid applicationId) ParseArguments(string[] args)
        {
            // Default level is 2 (Info) when -l is not given.
            int logLevel = 2;
            string message = null;
            bool shouldShowHelp = false;
            string applicationId = "";

            OptionSet p = new OptionSet()
                  .Add<int>("l|logLevel=", "Specify the loglevel (default \"2 = Info\").  Debug = 1, Info = 2, Warn = 3, Error = 4, Fatal = 5", n => logLevel = n)
                  .Add("m|message=", "Message to add to log. *Required argument*", m => message = m)
                  .Add("a|applicationId=", "Application id (guid) to add to log", a => applicationId = a ?? "")
                  .Add("h|help", "show this message and exit", h => shouldShowHelp = h != null);

            try
            {
                p.Parse(args);

                if (shouldShowHelp)
                {
                    Console.WriteLine("Options:");
                    p.WriteOptionDescriptions(Console.Out);
                    // Help exits before the message check, so -h works without -m.
                    Environment.Exit(0);
                }

                // Make sure we have the required arguments
                if (string.IsNullOrEmpty(message))
                {
                    throw new OptionException("Missing required option -m=Message", "message");
                }

                // An application id, when given, must be GUID text
                if (!string.IsNullOrEmpty(applicationId) && !Guid.TryParse(applicationId, out _))
                {
                    throw new OptionException("Invalid option -a=" + applicationId, "applicationId");
                }
            }
            catch (OptionException oe)
            {
                Console.WriteLine(oe.Message);
                p.WriteOptionDescriptions(Console.Out);
                // Bad input exits with code 1, so callers can tell it apart from success by exit
                // code.
                Environment.Exit(1);
            }

            // An empty or missing id maps to Guid.Empty; any other text was checked above.
            return (logLevel, message, string.IsNullOrEmpty(applicationId) ? Guid.Empty : new Guid(applicationId));
        }
    }
}
