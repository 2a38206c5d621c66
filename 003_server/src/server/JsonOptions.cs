/*
 * Provides two shared serializer settings that read and write enums by their names and match
 * property names regardless of case.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DraneZa.Server
{
    public static class JsonOptions
    {
        public static readonly JsonSerializerOptions Default = new()
        {
            Converters = { new JsonStringEnumConverter() },
            PropertyNameCaseInsensitive = true
        };

        /// <summary>
        /// Identical to Default except that output is pretty-printed.
        /// </summary>
        public static readonly JsonSerializerOptions Indented = new()
        {
            Converters = { new JsonStringEnumConverter() },
            PropertyNameCaseInsensitive = true,
            WriteIndented = true
        };
    }
}
