using System.Text.Json.Serialization;

namespace Trail.Licensing
{
    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase, DefaultIgnoreCondition = JsonIgnoreCondition.Never, WriteIndented = false)]
    [JsonSerializable(typeof(global::Trail.Licensing.License))]
    internal sealed partial class LicenseJson : JsonSerializerContext
    {
    }
}
