using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Tordedex.Services;

[JsonSerializable(typeof(List<MetricEntry>))]
internal partial class MetricsJsonContext : JsonSerializerContext
{
}
