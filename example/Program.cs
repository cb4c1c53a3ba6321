// The example host: it plays the loader's, the game's and the network's part for the two Torrinor
// plug-ins, driven by commands on standard input (see README.md).
using System;

namespace Torrinor.Example
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string profile = null;
            bool withSuperViking = true;
            for (int index = 0; index < args.Length; index++)
            {
                if (args[index] == "--profile" && index + 1 < args.Length) profile = args[++index];
                else if (args[index] == "--without-superviking") withSuperViking = false;
                else
                {
                    Console.Error.WriteLine("Unknown argument: " + args[index]);
                    return 2;
                }
            }
            if (profile == null)
            {
                Console.Error.WriteLine("Usage: example --profile DIR [--without-superviking] < commands");
                return 2;
            }
            using (Host host = new Host(profile, withSuperViking))
            {
                host.Run(Console.In);
            }
            return 0;
        }
    }
}
