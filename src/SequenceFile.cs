/*
 * Converts step lists to and from a versioned JSON document with a Version field and a Steps array
 * of Mask and HoldMs pairs. Read accepts only version 1 with 1 to 10,000 steps whose masks and
 * hold times are in range, and reports any failure as InvalidDataException. Write validates every
 * step before touching disk. It then writes a temporary file beside the target and swaps it in, so
 * the target changes only through the final replace or move.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace Telnolio.DelayLine.Desktop
{
    /// <summary>
    /// Saves and loads small portable packages of time-sequence steps.
    /// </summary>
    public static partial class SequenceFile
    {
        /// <summary>
        /// Private shapes whose property names define the JSON keys that are read and written.
        /// </summary>
        sealed class Document { public int Version { get; set; } public List<Step> Steps { get; set; } }
        sealed class Step { public int Mask { get; set; } public int HoldMs { get; set; } }

        /// <summary>
        /// Reads and validates a sequence file.
        /// </summary>
        /// <param name="path">JSON sequence path.</param>
        /// <returns>Complete ordered step set.</returns>
        /// <exception cref="FileNotFoundException">The file does not exist.</exception>
        /// <exception cref="InvalidDataException">The file is not a valid sequence.</exception>
        public static List<SequenceStep> Read(string path)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Sequence path is required.", nameof(path));
            if (!File.Exists(path)) throw new FileNotFoundException("Sequence file not found.", path);
            try
            {
                // Limits input to 4,194,304 characters of JSON and a nesting depth of 8.
                var serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024, RecursionLimit = 8 };
                var document = serializer.Deserialize<Document>(File.ReadAllText(path));
                if (document == null || document.Version != 1 || document.Steps == null || document.Steps.Count < 1 || document.Steps.Count > 10000)
                    throw new InvalidDataException("The sequence package does not match this tool's supported format.");
                // ToList forces each step's check inside this try, so a bad step is reported here
                // and not during some later enumeration.
                return document.Steps.Select(s =>
                {
                    // 524287 is 0x7ffff, the same mask limit ValidateMask uses. Checking here
                    // first reports range errors as InvalidDataException.
                    if (s == null || s.Mask < 0 || s.Mask > 524287 || s.HoldMs < 250 || s.HoldMs > 3600000)
                        throw new InvalidDataException("The sequence contains an invalid delay state or hold time.");
                    return DelayLineProtocol.ValidateStep(new SequenceStep { Mask = s.Mask, HoldMs = s.HoldMs });
                }).ToList();
            }
            catch (InvalidDataException) { throw; }
            catch (Exception error)
            {
                // Parse and I/O failures are wrapped so callers see a single exception type, with
                // the cause kept as the inner exception.
                throw new InvalidDataException("The file is not a valid DelayLine sequence.", error);
            }
        }

        /// <summary>
        /// Writes a validated sequence through a same-folder temporary file.
        /// </summary>
        /// <param name="path">Destination path; parent folder must exist.</param>
        /// <param name="steps">One to 10,000 sequence steps.</param>
        /// <exception cref="ArgumentException">The path is missing.</exception>
        /// <exception cref="ArgumentOutOfRangeException">The sequence size is unsupported.</exception>
        /// <exception cref="InvalidDataException">A step is invalid.</exception>
        public static void Write(string path, IEnumerable<SequenceStep> steps)
        {
            if (string.IsNullOrWhiteSpace(path))
                throw new ArgumentException("Sequence path is required.", nameof(path));
            if (steps == null) throw new ArgumentNullException(nameof(steps));
            // An existing collection is reused; any other sequence is enumerated once into a list,
            // so Count and Select do not enumerate it twice.
            var source = steps as IReadOnlyCollection<SequenceStep> ?? steps.ToList();
            if (source.Count < 1 || source.Count > 10000)
                throw new ArgumentOutOfRangeException(nameof(steps), "A sequence must contain from 1 through 10,000 steps.");
            // Every step is validated and copied before any file is created, so an invalid step
            // leaves the disk untouched.
            var document = new Document { Version = 1, Steps = source.Select(s =>
            {
                DelayLineProtocol.ValidateStep(s);
                return new Step { Mask = s.Mask, HoldMs = s.HoldMs };
            }).ToList() };
            var encoded = new JavaScriptSerializer { RecursionLimit = 8 }.Serialize(document);
            // The temporary name adds a random 32-hex-digit suffix and a .tmp extension in the
            // target's folder. The current directory is used only when no folder can be taken from
            // the path.
            var temporary = Path.Combine(
                Path.GetDirectoryName(Path.GetFullPath(path)) ?? Environment.CurrentDirectory,
                Path.GetFileName(path) + "." + Guid.NewGuid().ToString("N") + ".tmp");
            try
            {
                // Written as UTF-8 without a byte-order mark.
                File.WriteAllText(temporary, encoded, new UTF8Encoding(false));
                // Replace swaps an existing file in place and, given null, keeps no backup; a new
                // target is created by moving the temporary file.
                if (File.Exists(path)) File.Replace(temporary, path, null);
                else File.Move(temporary, path);
            }
            catch
            {
                // Cleanup errors are ignored, so the original write exception is the one that
                // propagates.
                try { File.Delete(temporary); } catch { }
                throw;
            }
        }
    }
}
