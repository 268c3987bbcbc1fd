// Stand-in for the 19-bit delay-line board: answers the board's serial command set on standard
// input and output, one line per command. While the file named by its argument exists, the
// board's TTL select owns the outputs: it reports ,EXT and applies nothing.
using System;
using System.Globalization;
using System.IO;

static class DelayBoard
{
    static void Main(string[] args)
    {
        int mask = 0, value;
        string line;
        while ((line = Console.In.ReadLine()) != null)
        {
            bool ttl = args.Length > 0 && File.Exists(args[0]);
            string reply;
            if (line == "$DELAY,ID") reply = "$DELAY,OK";
            else if (line == "$DELAY,GET") reply = null;
            else if (line.StartsWith("$DELAY,SET,", StringComparison.Ordinal)
                     && int.TryParse(line.Substring(11), NumberStyles.None, CultureInfo.InvariantCulture, out value)
                     && value <= 0x7ffff)
            {
                if (!ttl) mask = value;
                reply = null;
            }
            else reply = "$DELAY,ERROR";
            Console.Out.Write((reply ?? "$DELAY,STATE," + mask + (ttl ? ",EXT" : "")) + "\r\n");
            Console.Out.Flush();
        }
    }
}
