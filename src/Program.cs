/*
 * Takes the server IP and port from the first two command-line arguments and prompts on the
 * console for any that are missing. It then starts a Torroza under the name "Torroza".
 */
using System;
using GhostlyAi;
using Newtonsoft.Json;

namespace GhostlyAi {
    //Main class
    class Program {
        static void Main(string[] args) {
            var torroza = new Torroza();
            string connectionip;
            if (args.Length > 0) {
                connectionip = args[0];
            } else {
                Console.WriteLine("Enter Ip");
                connectionip = Console.ReadLine();
            }
            string connectionport;
            if (args.Length > 1) {
                connectionport = args[1];
            } else {
                Console.WriteLine("Enter port");
                connectionport = Console.ReadLine();
            }
            int port;
            // If the port is not an integer, Start is skipped and Main simply returns.
            if (int.TryParse(connectionport, out port))
                torroza.Start(connectionip, port, "Torroza");
        }
    }
}
