using System;
using System.Globalization;
using System.Linq;

namespace XTRemote.Core
{
    /// <summary>
    /// A device firmware version: major.minor.build, optionally followed by a fourth part of
    /// letters, digits and underscores, as in 1.2.1 or 0.12.3.beta.
    /// </summary>
    [Serializable]
    public sealed class DeviceFirmwareVersion : ISoftwareVersion<DeviceFirmwareVersion>, ICloneable
    {
        private readonly int minor;
        private readonly int build;
        private readonly string postfix;

        public int Major { get; }

        public static DeviceFirmwareVersion Empty => Parse("0.0.0.0");

        public bool IsEmpty => Major == 0 && minor == 0 && build == 0 && (postfix == null || postfix.All(c => c == '0'));

        private DeviceFirmwareVersion(int major, int minor, int build, string postfix)
        {
            Major = major;
            this.minor = minor;
            this.build = build;
            this.postfix = postfix;
        }

        public static DeviceFirmwareVersion Parse(string text) =>
            TryParse(text, out DeviceFirmwareVersion version) ? version : throw new FormatException("Invalid firmware version: " + text);

        public static bool TryParse(string text, out DeviceFirmwareVersion version)
        {
            version = null;
            string[] parts = text?.Split('.');
            if (parts == null || parts.Length < 3 || parts.Length > 4)
                return false;
            int[] numbers = new int[3];
            for (int i = 0; i < 3; i++)
                if (parts[i].Length == 0 || !parts[i].All(c => c >= '0' && c <= '9') ||
                    !int.TryParse(parts[i], NumberStyles.None, CultureInfo.InvariantCulture, out numbers[i]))
                    return false;
            string postfix = parts.Length == 4 ? parts[3] : null;
            if (postfix != null && (postfix.Length == 0 || !postfix.All(c => char.IsLetterOrDigit(c) && c < 128 || c == '_')))
                return false;
            version = new DeviceFirmwareVersion(numbers[0], numbers[1], numbers[2], postfix);
            return true;
        }

        public object Clone() => new DeviceFirmwareVersion(Major, minor, build, postfix);

        public bool Equals(DeviceFirmwareVersion other) =>
            !(other is null) && Major == other.Major && minor == other.minor && build == other.build && postfix == other.postfix;

        public override bool Equals(object obj) => Equals(obj as DeviceFirmwareVersion);

        public override int GetHashCode() => ToString().GetHashCode();

        public override string ToString() =>
            string.Format(CultureInfo.InvariantCulture, "{0}.{1}.{2}", Major, minor, build) + (postfix == null ? string.Empty : "." + postfix);

        public static bool operator ==(DeviceFirmwareVersion a, DeviceFirmwareVersion b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(DeviceFirmwareVersion a, DeviceFirmwareVersion b) => !(a == b);
    }
}
