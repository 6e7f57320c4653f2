// Stand-in for the conferencing service's XML API: starts the server on 127.0.0.1 and serves
// until the process is stopped. Arguments: [data file] [port], by default meetings.xml beside
// the program and 8765.
using System;
using System.IO;
using System.Threading;

namespace XmlApiService
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            var dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "meetings.xml");
            var port = args.Length > 1 ? int.Parse(args[1]) : 8765;
            using (var server = new XmlApiServer(dataFile, port))
            {
                server.Start();
                Console.WriteLine("Conferencing service stand-in listening on " + server.Url);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
