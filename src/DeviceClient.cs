using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Text;

namespace Telnolio.DelayLine.Desktop
{
    /// <summary>
    /// Talks to a delay-line board: one ASCII command line, one reply line, each ending in CR LF.
    /// </summary>
    public sealed class DeviceClient : IDisposable
    {
        readonly ITransport transport;

        public DeviceClient(ITransport transport)
        {
            this.transport = transport;
        }

        /// <summary>
        /// Opens a serial port; the caller identifies the board before using it.
        /// </summary>
        public static DeviceClient Open(string portName)
        {
            return new DeviceClient(new SerialTransport(portName));
        }

        /// <summary>
        /// Checks that the port answers as a delay-line board, then reads its state.
        /// </summary>
        /// <exception cref="InvalidOperationException">The identification reply is not $DELAY,OK.</exception>
        public DeviceSnapshot Identify()
        {
            string reply = Exchange("$DELAY,ID");
            if (reply != "$DELAY,OK")
                throw new InvalidOperationException("The port did not identify as a delay-line board: " + reply);
            return ReadState();
        }

        public DeviceSnapshot ReadState()
        {
            return new DeviceSnapshot(Exchange("$DELAY,GET"));
        }

        /// <summary>
        /// Sends a mask and returns the board's readback, which in TTL mode is not the mask sent.
        /// </summary>
        public DeviceSnapshot SetMask(int mask)
        {
            ValidateMask(mask);
            return new DeviceSnapshot(Exchange("$DELAY,SET," + mask.ToString(CultureInfo.InvariantCulture)));
        }

        public static void ValidateMask(int mask)
        {
            DelayLineProtocol.ValidateMask(mask);
        }

        public void Dispose()
        {
            transport.Dispose();
        }

        /// <summary>
        /// Writes one command and reads its reply line within the transport's read timeout.
        /// </summary>
        string Exchange(string command)
        {
            transport.DiscardInput();
            byte[] bytes = Encoding.ASCII.GetBytes(command + "\r\n");
            transport.Write(bytes, 0, bytes.Length);
            var reply = new List<byte>();
            var one = new byte[1];
            var clock = Stopwatch.StartNew();
            while (true)
            {
                if (clock.ElapsedMilliseconds > transport.ReadTimeout)
                    throw new TimeoutException("The board did not answer " + command + ".");
                if (transport.Read(one, 0, 1) == 0) continue;
                if (one[0] == '\n') break;
                reply.Add(one[0]);
            }
            return Encoding.ASCII.GetString(reply.ToArray()).TrimEnd('\r');
        }
    }
}
