/*
 * Turns a 19-bit delay mask into readable text and checks a list of sequence steps, throwing
 * InvalidDataException at the first bad step.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Web.Script.Serialization;

namespace Telnolio.DelayLine.Desktop
{
    public static partial class SequenceFile
    {
        /// <summary>
        /// Bit n is listed 1-based, so mask 5 gives "Bits 1, 3"; set bits above bit 19 are not
        /// listed.
        /// </summary>
        public static string Describe(int mask)
        {
            if (mask == 0) return "Optical bypass";
            if (mask == 0x7FFFF) return "All 19 bits";
            return "Bits " + string.Join(", ", Enumerable.Range(1, 19)
                .Where(n => (mask & (1 << (n - 1))) != 0));
        }

        public static void Validate(List<SequenceStep> steps)
        {
            // A null list fails with the same message as an oversized one.
            if (steps == null || steps.Count > 10000)
                throw new InvalidDataException("A sequence may contain at most 10,000 steps.");

            foreach (SequenceStep step in steps)
            {
                if (step == null)
                    throw new InvalidDataException("Sequence contains an empty step.");

                DeviceClient.ValidateMask(step.Mask);
                // Inclusive limits: 250 ms up to one hour.
                if (step.HoldMs < 250 || step.HoldMs > 3600000)
                    throw new InvalidDataException(
                        "Hold time must be between 250 and 3,600,000 ms.");
            }
        }
    }
}
