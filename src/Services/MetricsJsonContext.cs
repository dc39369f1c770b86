using System.Collections.Generic;
using System.Text.Json.Serialization;
using Tordedex.Models;

namespace Tordedex.Services;

[JsonSerializable(typeof(List<MetricEntry>))]
internal partial class MetricsJsonContext : JsonSerializerContext
{
}
