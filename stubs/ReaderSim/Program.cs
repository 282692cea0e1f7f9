// Reader device stand-in (not a real reader): starts one simulated reader from the command line.
using System;
using System.Collections.Generic;
using System.Threading;

namespace ReaderSim
{
    public static class Program
    {
        /// <summary>
        /// ReaderSim &lt;ReaderType&gt; &lt;ip&gt; &lt;port&gt; [tag ...]; a tag is UID or UID:AFI, for the M1
        /// models Type:UID or Type:UID:AFI (Type as in ZensaLix.TagType).
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 3)
            {
                Console.Error.WriteLine("usage: ReaderSim <ReaderType> <ip> <port> [tag ...]");
                return 2;
            }
            List<SimTag> tags = new List<SimTag>();
            for (int i = 3; i < args.Length; i++)
            {
                tags.Add(SimTag.Parse(args[i]));
            }
            Simulator sim = new Simulator(args[0], args[1], int.Parse(args[2]), tags.Count > 0 ? tags : null);
            Console.WriteLine("ReaderSim " + sim.Model + " listening on " + sim.Address + ":" + sim.Port + " with " + sim.Tags.Count + " tags");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
