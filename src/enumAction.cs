/*
 * Message kinds, which Json.NET serializes as their names rather than numbers.
 */
using Newtonsoft.Json.Converters;

namespace CMSWinService
{
    [Newtonsoft.Json.JsonConverter(typeof(StringEnumConverter))]
    public enum enumAction
    {
        Online,
        Command,
        Status,
        KeepAlive
    }
}
