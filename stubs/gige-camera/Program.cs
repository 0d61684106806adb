// Stand-in for a GigE Vision thermal camera on this machine (see GigeCameraStandIn.cs): starts one
// camera on the address given (default 127.0.0.2) and runs until Ctrl-C.
using System;
using System.Net;
using System.Threading;

namespace Selmetra.Thermography.Stubs
{
    internal static class Program
    {
        private static void Main(string[] args)
        {
            IPAddress address = IPAddress.Parse(args.Length > 0 ? args[0] : "127.0.0.2");
            using (GigeCameraStandIn camera = new GigeCameraStandIn(address))
            {
                Console.WriteLine("GigE camera stand-in " + GigeCameraStandIn.Model + " " + camera.Serial + " on " + address + ":3956.");
                Console.WriteLine("Set GenICam_DiscoveryAgent.DiscoveryAddress to " + address + " to discover it. Ctrl-C stops.");
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
