using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace TalreRia.Core
{
    [JsonSourceGenerationOptions(WriteIndented = true, PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull)]
    [JsonSerializable(typeof(SignerProfile))]
    [JsonSerializable(typeof(List<SignTemplate>))]
    [JsonSerializable(typeof(HistoryEntry))]
    internal sealed partial class StoreJsonContext : JsonSerializerContext
    {
    }
}
