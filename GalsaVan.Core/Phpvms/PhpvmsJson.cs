using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GalsaVan.Core.Phpvms
{
    /// <summary>
    /// Serializer settings for phpVMS 7.
    ///
    /// Explicitly writing in UTC is important since everything in phpVMS is stored as UTC and the
    /// client must not apply any timezone conversion either.
    /// </summary>
    public static class PhpvmsJson
    {
        /// <summary>
        /// One shared instance, because System.Text.Json caches metadata per options object and
        /// becomes read-only after first use.
        /// </summary>
        public static readonly JsonSerializerOptions Options = Create();

        private static JsonSerializerOptions Create()
        {
            var o = new JsonSerializerOptions
            {
                PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
                DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
                NumberHandling = JsonNumberHandling.AllowReadingFromString,
            };
            // Dedicated converter that reads and writes DateTime values as UTC.
            o.Converters.Add(new UtcDateTimeConverter());
            return o;
        }
    }

    public sealed class UtcDateTimeConverter : JsonConverter<DateTime>
    {
        public override DateTime Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            // A JSON null gives a null string here and Parse throws.
            var s = reader.GetString();
            // AssumeUniversal treats strings without an offset as UTC, and AdjustToUniversal
            // converts offset strings to UTC, so the result always has Kind Utc.
            return DateTime.Parse(s!, null,
                System.Globalization.DateTimeStyles.AdjustToUniversal | System.Globalization.DateTimeStyles.AssumeUniversal);
        }

        public override void Write(Utf8JsonWriter writer, DateTime value, JsonSerializerOptions options)
        {
            // Unspecified values are relabelled as UTC without shifting the clock time; only Local
            // values are converted.
            var utc = value.Kind == DateTimeKind.Local ? value.ToUniversalTime() : DateTime.SpecifyKind(value, DateTimeKind.Utc);
            // Seconds precision: fractions of a second are dropped when writing.
            writer.WriteStringValue(utc.ToString("yyyy-MM-dd'T'HH:mm:ss'Z'", System.Globalization.CultureInfo.InvariantCulture));
        }
    }
}
