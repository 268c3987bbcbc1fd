using System;
using System.Globalization;
using System.IO.Ports;
using System.Linq;
using System.Text.RegularExpressions;

namespace Telnolio.DelayLine.Desktop
{
    /// <summary>
    /// One time-sequence step: output state plus its hold interval.
    /// </summary>
    [Serializable]
    public sealed class SequenceStep
    {
        /// <summary>19-bit one-based delay-line mask.</summary>
        public int Mask { get; set; }
        /// <summary>Hold time after successful output readback.</summary>
        public int HoldMs { get; set; }

        /// <summary>
        /// Returns a compact user-facing step label.
        /// </summary>
        public override string ToString() => (Mask == 0 ? "Bypass" : Mask + " active") + "   ·   hold " + HoldMs + " ms";
    }

    /// <summary>
    /// Immutable state read from a connected delay-line board.
    /// </summary>
    public sealed class DeviceSnapshot
    {
        /// <summary>Identification string, normally OK.</summary>
        public string Identity { get; }
        /// <summary>True when hardware owns the output via TTL select.</summary>
        public bool TtlMode { get; }
        /// <summary>Board-reported delay-enable bitmask.</summary>
        public int Mask { get; }
        /// <summary>Complete frozen controller frame.</summary>
        public string Raw { get; }

        /// <summary>
        /// Creates a snapshot after validating its frame and every field.
        /// </summary>
        /// <param name="raw">Exact device response beginning with $DELAY.</param>
        /// <exception cref="ArgumentException">The response is empty or malformed.</exception>
        /// <exception cref="ArgumentOutOfRangeException">A mask is outside 0..0x7ffff.</exception>
        public DeviceSnapshot(string raw)
            : this(raw, DelayLineProtocol.ParseDelayFrame(raw))
        {
        }

        /// <summary>
        /// Constructor chaining cannot hold a local, so this overload carries the parsed fields
        /// from the raw-only constructor.
        /// </summary>
        DeviceSnapshot(string raw, Tuple<bool, int> fields)
            : this(raw, fields.Item1, fields.Item2)
        {
        }

        /// <summary>
        /// Creates a snapshot from already validated protocol fields.
        /// </summary>
        public DeviceSnapshot(string raw, bool ttlMode, int mask)
        {
            // The frame is parsed again so fields from any caller must agree with the raw text.
            // The chained path always agrees by construction.
            var fields = DelayLineProtocol.ParseDelayFrame(raw);
            if (ttlMode != fields.Item1 || mask != fields.Item2)
                throw new ArgumentException("Snapshot fields do not match the raw device frame.");
            Identity = string.Equals(raw, "$DELAY,OK", StringComparison.Ordinal) ? "OK" : "Unknown";
            TtlMode = fields.Item1;
            Mask = fields.Item2;
            Raw = raw;
        }
    }

    internal static class DelayLineProtocol
    {
        /// <summary>
        /// Accepts "$DELAY,OK" or "$DELAY,STATE,&lt;decimal&gt;" with an optional ",EXT" suffix for
        /// TTL mode. Leading zeros are rejected, and six digits at most (999,999) keep int.Parse
        /// from overflowing.
        /// </summary>
        static readonly Regex DelayFrame = new Regex(@"^\$DELAY,(OK|STATE,(0|[1-9][0-9]{0,5})(,EXT)?)$", RegexOptions.Compiled);

        /// <summary>
        /// Returns its argument so it can be used inline inside a projection.
        /// </summary>
        public static SequenceStep ValidateStep(SequenceStep value)
        {
            if (value == null) throw new ArgumentNullException("value");
            ValidateMask(value.Mask);
            // 3,600,000 ms is one hour. The same bounds are used by the file reader and the
            // hold-time input.
            if (value.HoldMs < 250 || value.HoldMs > 3600000)
                throw new ArgumentOutOfRangeException("value", "Hold time must be from 250 ms through 3,600,000 ms.");
            return value;
        }

        public static void ValidateMask(int mask)
        {
            // 0x7ffff = 524,287, which is all 19 bits set.
            if (mask < 0 || mask > 0x7ffff)
                throw new ArgumentOutOfRangeException("mask", "Delay mask must be from 0 through 0x7ffff.");
        }

        /// <summary>
        /// Validates an exact frame and returns its TTL and enable fields.
        /// </summary>
        public static Tuple<bool, int> ParseDelayFrame(string response)
        {
            var match = DelayFrame.Match(response ?? string.Empty);
            if (!match.Success) throw new ArgumentException("Unexpected delay-line response: " + response);
            // A bare OK frame is read as computer mode with every bit bypassed.
            if (match.Groups[1].Value == "OK") return Tuple.Create(false, 0);
            // The regex admits values up to 999,999, so the 19-bit range is still enforced
            // separately.
            int mask = int.Parse(match.Groups[2].Value, NumberStyles.None, CultureInfo.InvariantCulture);
            ValidateMask(mask);
            return Tuple.Create(match.Groups.Count > 3 && match.Groups[3].Success, mask);
        }
    }
}
