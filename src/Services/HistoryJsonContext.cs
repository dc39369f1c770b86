using System.Collections.Generic;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Tordedex.Services;

/// <summary>
/// Source-generated <see cref="JsonSerializerContext"/> for the list of
/// <see cref="HistoryEntry"/> items that make up the persisted history.
/// </summary>
[JsonSerializable(typeof(List<HistoryEntry>))]
internal partial class HistoryJsonContext : JsonSerializerContext;
