/*
 * Unit tests for DeviceClient's line protocol that run against a scripted transport instead of a
 * port. Each write queues one reply line. The tests compare the exact commands written and the
 * state parsed from each reply.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xunit;

namespace Telnolio.DelayLine.Desktop.Tests
{
    public class DeviceClientTests
    {
        /// <summary>
        /// Answers each written command with the next queued reply line.
        /// </summary>
        sealed class ScriptedTransport : ITransport
        {
            readonly Queue<string> replies;
            byte[] pending = new byte[0];
            int position;
            public readonly StringBuilder Written = new StringBuilder();

            public ScriptedTransport(params string[] replies) { this.replies = new Queue<string>(replies); }
            public int ReadTimeout { get; set; } = 1000;
            public int Read(byte[] bytes, int offset, int count)
            {
                // Once the reply is used up, reads throw TimeoutException, as a serial read with
                // no data does.
                if (position == pending.Length) throw new TimeoutException("The operation has timed out.");
                // Only one byte comes back per call, whatever the count, so each reply line is
                // read in pieces.
                bytes[offset] = pending[position++];
                return 1;
            }
            public void Write(byte[] bytes, int offset, int count)
            {
                Written.Append(Encoding.ASCII.GetString(bytes, offset, count));
                // Each write replaces any unread reply with the next one plus CRLF, and writing
                // when the queue is empty throws InvalidOperationException.
                pending = Encoding.ASCII.GetBytes(replies.Dequeue() + "\r\n");
                position = 0;
            }
            public void DiscardInput() { position = pending.Length; }
            public void Dispose() { }
        }

        [Theory]
        [InlineData("$DELAY,STATE,5", false)]
        [InlineData("$DELAY,STATE,5,EXT", true)]
        public void IdentifyReadsTheBoardState(string stateFrame, bool ttlMode)
        {
            var transport = new ScriptedTransport("$DELAY,OK", stateFrame);
            var state = new DeviceClient(transport).Identify();
            // Identify sends ID, then GET, and takes the mask and TTL flag from the STATE reply,
            // where a trailing EXT field means TTL mode.
            Assert.Equal("$DELAY,ID\r\n$DELAY,GET\r\n", transport.Written.ToString());
            Assert.Equal(5, state.Mask);
            Assert.Equal(ttlMode, state.TtlMode);
        }

        [Fact]
        public void ABareOkFrameReadsAsAnIdentifiedBoardWithEveryBitBypassed()
        {
            var state = new DeviceClient(new ScriptedTransport("$DELAY,OK")).ReadState();
            Assert.Equal("OK", state.Identity);
            Assert.Equal(0, state.Mask);
            Assert.False(state.TtlMode);
        }

        [Fact]
        public void SetMaskSendsTheMaskAndReturnsTheReadback()
        {
            var transport = new ScriptedTransport("$DELAY,STATE,0,EXT");
            var client = new DeviceClient(transport);
            // 0x40001 sets bits 1 and 19 and is sent as decimal 262145; the mask and EXT flag in
            // the reply are what is returned.
            var state = client.SetMask(0x40001);
            Assert.Equal("$DELAY,SET,262145\r\n", transport.Written.ToString());
            Assert.True(state.TtlMode);
            Assert.Equal(0, state.Mask);
            // 0x80000 is the first value above 19 bits, and the unchanged log shows it is refused
            // before anything is written.
            Assert.Throws<ArgumentOutOfRangeException>(() => client.SetMask(0x80000));
            Assert.Equal("$DELAY,SET,262145\r\n", transport.Written.ToString());
        }

        [Fact]
        public void BadRepliesAreRejected()
        {
            Assert.Throws<ArgumentException>(() => new DeviceClient(new ScriptedTransport("$DELAY,STATE,x5")).ReadState());
            var error = Assert.Throws<InvalidOperationException>(() => new DeviceClient(new ScriptedTransport("$MODEM,READY")).Identify());
            Assert.Contains("$MODEM,READY", error.Message);
        }
    }
}
