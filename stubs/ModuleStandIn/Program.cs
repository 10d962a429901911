// Stand-in for the networked test module, which is a device and is not rebuilt here. It answers the
// library's handshake and commands on this machine with a small loopback state, and prints one line
// for each request it gets.
// Usage: dotnet run --project stubs/ModuleStandIn -- [--address 127.0.0.1] [--level 0]
using System.Net;

namespace ModuleStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            string address = "127.0.0.1";
            int level = 0;
            for (int i = 0; i + 1 < args.Length; i += 2)
            {
                if (args[i] == "--address")
                {
                    address = args[i + 1];
                }
                else if (args[i] == "--level")
                {
                    level = int.Parse(args[i + 1]);
                }
            }
            Module.Start(IPAddress.Parse(address), level);
            Console.WriteLine("Module stand-in on {0}, system port {1}, level {2}; Ctrl+C stops it.", address, Module.SystemPort, level);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
