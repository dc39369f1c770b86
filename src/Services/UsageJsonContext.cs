namespace Tordedex.Services
{
    using global::System.Text.Json.Serialization;

    [JsonSerializable(typeof(global::Tordedex.Services.UsageData))]
    internal partial class UsageJsonContext : JsonSerializerContext
    {
    }
}
