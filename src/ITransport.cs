/*
 * Defines a disposable byte channel with offset-based read and write, discarding of pending input,
 * and a settable read timeout.
 */
using System;
using System.IO.Ports;
using System.Net.Sockets;

namespace Telnolio.DelayLine.Desktop
{
    public interface ITransport : IDisposable
    {
        int ReadTimeout { get; set; }
        int Read(byte[] bytes, int offset, int count);
        void Write(byte[] bytes, int offset, int count);
        void DiscardInput();
    }
}
