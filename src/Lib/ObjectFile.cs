using System;
using System.Globalization;

namespace PriraTor.Connectors.MFiles.Lib
{
    /// <summary>
    /// A file of an object version. Version is the object version in which its content last changed.
    /// </summary>
    public class ObjectFile
    {
        public int ID { get; set; }

        public string Name { get; set; }

        public string Extension { get; set; }

        public int Version { get; set; }

        /// <summary>
        /// The change time as the server sends it (ISO 8601, UTC).
        /// </summary>
        public string ChangeTimeUtc { get; set; }

        /// <summary>
        /// ChangeTimeUtc as a UTC date, or null when it is missing or not a date.
        /// </summary>
        public DateTime? ChangeTimeUtcDate =>
            DateTime.TryParse(ChangeTimeUtc, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var date)
                ? date
                : (DateTime?)null;
    }
}
