/*
 * Opens the named serial port as soon as it is constructed and passes each ITransport call
 * straight to it, so a read or write waits at most one second before throwing TimeoutException.
 */
using System;
using System.IO.Ports;

namespace Telnolio.DelayLine.Desktop
{
    /// <summary>
    /// The board's serial line: 115200 baud, 8 data bits, no parity, one stop bit, no handshake.
    /// </summary>
    sealed class SerialTransport : ITransport
    {
        readonly SerialPort port;

        public SerialTransport(string portName)
        {
            port = new SerialPort(portName, 115200, Parity.None, 8, StopBits.One)
            {
                Handshake = Handshake.None,
                ReadTimeout = 1000,
                WriteTimeout = 1000
            };
            // Opening here makes a missing or busy port fail the constructor instead of a later
            // read.
            port.Open();
        }

        public int ReadTimeout { get { return port.ReadTimeout; } set { port.ReadTimeout = value; } }
        public int Read(byte[] bytes, int offset, int count) { return port.Read(bytes, offset, count); }
        public void Write(byte[] bytes, int offset, int count) { port.Write(bytes, offset, count); }
        public void DiscardInput() { port.DiscardInBuffer(); }
        public void Dispose() { port.Dispose(); }
    }
}
