// Stand-in for the vendor's management server, for local runs and tests: it answers the
// REST calls of the client repositories from a JSON data file, logs every request and
// serves a folder as the HTTP/WebDAV distribution point.
using System;
using System.Threading;

namespace QuadaniaServer
{
    public static class Program
    {
        private const string Usage =
            "usage: mono QuadaniaServer.exe <port> <answers.json> <requestlog.jsonl> [<distribution-point folder>]";

        public static int Main(string[] args)
        {
            int port;
            if (args.Length < 3 || args.Length > 4 || !int.TryParse(args[0], out port))
            {
                Console.Error.WriteLine(Usage);
                return 2;
            }

            var server = new Server(port, args[1], args[2], args.Length == 4 ? args[3] : null);
            server.Start();
            Console.WriteLine("Listening on http://127.0.0.1:{0}/", port);

            // Runs in the background with stdin at EOF, so it waits until it is killed.
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
