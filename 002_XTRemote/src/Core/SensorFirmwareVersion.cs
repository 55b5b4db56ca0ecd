using System;

namespace XTRemote.Core
{
    /// <summary>
    /// A sensor firmware version: any text, compared by that text.
    /// </summary>
    [Serializable]
    public sealed class SensorFirmwareVersion : ISoftwareVersion<SensorFirmwareVersion>
    {
        private readonly string text;

        private SensorFirmwareVersion(string text) => this.text = text;

        public static explicit operator SensorFirmwareVersion(string text) => text == null ? null : new SensorFirmwareVersion(text);

        public static explicit operator string(SensorFirmwareVersion version) => version?.text;

        public bool Equals(SensorFirmwareVersion other) => !(other is null) && text == other.text;

        public override bool Equals(object obj) => Equals(obj as SensorFirmwareVersion);

        public override int GetHashCode() => text.GetHashCode();

        public override string ToString() => text;

        public static bool operator ==(SensorFirmwareVersion a, SensorFirmwareVersion b) => a is null ? b is null : a.Equals(b);

        public static bool operator !=(SensorFirmwareVersion a, SensorFirmwareVersion b) => !(a == b);
    }
}
