using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace XTRemote.Core
{
    /// <summary>
    /// A device's hardware address of six bytes. The default value is <see cref="Empty"/>.
    /// </summary>
    [Serializable]
    public readonly struct MAC : IEquatable<MAC>, IEqualityComparer<MAC>, IComparable<MAC>, IComparable
    {
        private const int Length = 6;

        /// <summary>
        /// The six bytes in their network order, held in the low 48 bits.
        /// </summary>
        private readonly long value;

        public static MAC Empty => default;

        private MAC(long value) => this.value = value;

        public static bool IsEmpty(MAC mac) => mac.value == 0;

        /// <summary>
        /// Accepts six pairs of hex digits split by colons or by dashes, or 12 hex digits with
        /// no separator, in either case.
        /// </summary>
        public static bool TryParse(string text, out MAC mac)
        {
            mac = Empty;
            if (text == null)
                return false;
            string digits;
            if (text.Length == Length * 2)
                digits = text;
            else if (text.Length == Length * 3 - 1 && (text.Contains(':') ^ text.Contains('-')))
            {
                string[] parts = text.Split(':', '-');
                if (parts.Length != Length || parts.Any(p => p.Length != 2))
                    return false;
                digits = string.Concat(parts);
            }
            else
                return false;
            if (!digits.All(Uri.IsHexDigit))
                return false;
            mac = new MAC(long.Parse(digits, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture));
            return true;
        }

        /// <summary>
        /// Each byte inverted, for example 00:11:22:33:44:55 gives FF:EE:DD:CC:BB:AA.
        /// </summary>
        public MAC ToComplement() => new MAC(~value & 0xFFFFFFFFFFFFL);

        /// <summary>
        /// Upper-case hex pairs split by colons, for example 0A:1B:2C:3D:4E:5F.
        /// </summary>
        public override string ToString()
        {
            string digits = value.ToString("X12", CultureInfo.InvariantCulture);
            return string.Join(":", Enumerable.Range(0, Length).Select(i => digits.Substring(i * 2, 2)));
        }

        public bool Equals(MAC other) => value == other.value;

        public override bool Equals(object obj) => obj is MAC other && Equals(other);

        public override int GetHashCode() => value.GetHashCode();

        /// <summary>
        /// Comparer form of equality, so that a MAC can serve as its own comparer.
        /// </summary>
        public bool Equals(MAC x, MAC y) => x.Equals(y);

        public int GetHashCode(MAC obj) => obj.GetHashCode();

        public int CompareTo(MAC other) => value.CompareTo(other.value);

        /// <summary>
        /// Any MAC is greater than null; another type throws ArgumentException.
        /// </summary>
        public int CompareTo(object obj) => obj is null ? 1 : obj is MAC other ? CompareTo(other) : throw new ArgumentException("Object is not a MAC.", nameof(obj));

        public static bool operator ==(MAC a, MAC b) => a.Equals(b);

        public static bool operator !=(MAC a, MAC b) => !a.Equals(b);
    }
}
