namespace Tordedex.Services
{
    using global::System.Text.Json.Serialization;

    [JsonSerializable(typeof(global::Tordedex.Services.SettingsData))]
    internal partial class SettingsJsonContext : global::System.Text.Json.Serialization.JsonSerializerContext
    {
    }
}
