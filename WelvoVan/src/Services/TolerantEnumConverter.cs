/*
 * Reads enum values from JSON strings or numbers, returning the enum's default instead of failing,
 * and writes them back as member names.
 */
using System;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace WelvoVan.Services
{
    /// <summary>
    /// JSON converter that tolerates unknown enum names.
    /// Instead of throwing on an unrecognised string, it returns
    /// the default value of the enum.
    /// </summary>
    public sealed class TolerantEnumConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
    {
        public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            switch (reader.TokenType)
            {
                case JsonTokenType.String:
                    var str = reader.GetString();
                    // Matching ignores case, so "red" reads a member named Red.
                    if (!string.IsNullOrWhiteSpace(str) && Enum.TryParse<TEnum>(str, ignoreCase: true, out var parsed))
                        return parsed;
                    return default;

                case JsonTokenType.Number:
                    // A number is used as an index into Enum.GetValues, not as the underlying
                    // value: with A=5 and B=10, JSON 1 reads B and 5 reads default.
                    var numVal = reader.GetInt32();
                    var values = Enum.GetValues(typeof(TEnum));
                    if (numVal >= 0 && numVal < values.Length)
                        return (TEnum)values.GetValue(numVal)!;
                    return default;

                default:
                    // Skipping keeps the reader positioned past the unexpected token.
                    reader.Skip();
                    return default;
            }
        }

        public override void Write(Utf8JsonWriter writer, TEnum value, JsonSerializerOptions options)
        {
            // Names are written, so output reads back through the string branch.
            writer.WriteStringValue(value.ToString());
        }
    }
}
