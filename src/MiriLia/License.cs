/*
 * Holds the fields of one license record, together with a regex-based codec for the flat key/value
 * text that carries them. Each PayloadCodec lookup builds its pattern by wrapping the key in fixed
 * fragments and reads capture group 1 as the value. A missing key yields null or the caller's
 * default. BuildPayload goes the other way for outgoing requests, escaping each value before
 * wrapping it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace App.Dialogs
{
    class License
    {
        public string LicenseKey { get; set; }

        public string MachineId { get; set; }

        public string ProductName { get; set; }

        public string CustomerName { get; set; }

        public string IssuedAt { get; set; }

        public string RequestId { get; set; }

        public string ExpiresAt { get; set; }

        public bool IsTrial { get; set; }

        /// <summary>
        /// These defaults match the fallbacks ParseLicense passes when a payload omits MaxDevices,
        /// IsPersistent, IsSuspended or the edition.
        /// </summary>
        public int MaxDevices { get; set; } = 999999;

        public bool IsPersistent { get; set; } = true;

        public bool IsSuspended { get; set; } = false;

        public string Edition { get; set; } = Strings.ae();
    }

    static class PayloadCodec
    {
        /// <summary>
        /// Returns the raw captured text, or null when nothing matches. Callers undo the escaping
        /// themselves.
        /// </summary>
        public static string ExtractValue(string text, string key)
        {
            Match match = Regex.Match(text, Strings.W() + key + Strings.av());

            if (!match.Success)
            {
                return null;
            }

            return match.Groups[1].Value;
        }

        /// <summary>
        /// Same check as ExtractBool but with a fixed default: a missing key counts as false.
        /// </summary>
        public static bool HasFlag(string text, string key)
        {
            Match match = Regex.Match(text, Strings.W() + key + Strings.aW());

            return match.Success && match.Groups[1].Value == Strings.aw();
        }

        public static bool ExtractBool(string text, string key, bool defaultValue)
        {
            Match match = Regex.Match(text, Strings.W() + key + Strings.aW());

            if (!match.Success)
            {
                return defaultValue;
            }

            return match.Groups[1].Value == Strings.aw();
        }

        /// <summary>
        /// int.Parse throws on text that is not a number or that overflows Int32; ParseLicense
        /// catches this and rejects the whole license.
        /// </summary>
        public static int ExtractInt(string text, string key, int defaultValue)
        {
            Match match = Regex.Match(text, Strings.W() + key + Strings.aX());

            if (!match.Success)
            {
                return defaultValue;
            }

            return int.Parse(match.Groups[1].Value);
        }

        /// <summary>
        /// Tries one pattern and, if that fails, a second, returning group 1 of the first match or
        /// null.
        /// </summary>
        public static string ExtractPayload(string text)
        {
            Match match = Regex.Match(text, Strings.ax());

            if (!match.Success)
            {
                match = Regex.Match(text, Strings.aY());
            }

            if (!match.Success)
            {
                return null;
            }

            return match.Groups[1].Value;
        }

        /// <summary>
        /// Entries follow the dictionary's enumeration order, and each value goes through Escape
        /// before it is wrapped.
        /// </summary>
        public static string BuildPayload(Dictionary<string, string> values)
        {
            IEnumerable<string> entries = values.Select(entry => Strings.W() + entry.Key + Strings.bc() + Escape(entry.Value) + Strings.W());
            return Strings.ay() + string.Join(Strings.aZ(), entries) + Strings.az();
        }

        /// <summary>
        /// A null value becomes Strings.T(). ParseLicense undoes this escaping by applying the
        /// reverse replacements in the reverse order.
        /// </summary>
        private static string Escape(string value)
        {
            return value?.Replace(Strings.X(), Strings.w()).Replace(Strings.W(), Strings.v()) ?? Strings.T();
        }
    }
}
