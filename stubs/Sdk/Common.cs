// Stand-in for the host's connector SDK: helpers both sides use.
using System;
using System.Globalization;
using System.IO;
using PriraTor.Connectors.Sdk.Core;

namespace PriraTor.Connectors.Sdk.Common
{
    public static class StringConverter
    {
        /// <summary>"true", "yes", "y" and "1" (any case) are true; anything else is false.</summary>
        public static bool ConvertToBoolean(string value)
        {
            switch (value?.Trim().ToLowerInvariant())
            {
                case "true":
                case "yes":
                case "y":
                case "1":
                    return true;
                default:
                    return false;
            }
        }

        /// <summary>Throws FormatException on text that is not a whole number.</summary>
        public static int ConvertToInteger(string value)
        {
            return int.Parse(value.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        /// <summary>Reads ISO dates and the current culture's; throws FormatException otherwise.</summary>
        public static DateTime ConvertToDate(string value)
        {
            if (DateTime.TryParse(value, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
            {
                return date;
            }

            return DateTime.Parse(value, CultureInfo.CurrentCulture);
        }
    }

    public static class FileSystemUtil
    {
        /// <summary>
        /// Empties the stream's file and removes its name, so nothing is left once the stream
        /// closes (an open file can be unlinked on the Unix systems that Mono runs on).
        /// </summary>
        public static void SetStreamToBeDeletedOnClose(IContextBase context, FileStream stream)
        {
            context.LogDebugMessage(LogLevel.Debug, "Deleting partial file '" + stream.Name + "'");
            stream.SetLength(0);
            File.Delete(stream.Name);
        }
    }
}
