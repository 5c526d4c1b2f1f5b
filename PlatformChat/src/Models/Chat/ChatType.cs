/*
 * Through StringEnumConverter, Json.NET reads and writes these values as the strings CONVERSATION
 * and ENTITY rather than as numbers.
 */
using System.Runtime.Serialization;
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace PlatformChat.Models.Chat
{
    [JsonConverter(typeof(StringEnumConverter))]
    public enum ChatType
    {
        [EnumMember(Value = "CONVERSATION")]
        Conversation,
        [EnumMember(Value = "ENTITY")]
        Entity
    }
}
