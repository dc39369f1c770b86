using System.Text.Json.Serialization;

namespace Tordedex.Services
{
    [JsonSerializable(typeof(SettingsData))]
    internal partial class SettingsJsonContext : JsonSerializerContext
    {
    }
}
