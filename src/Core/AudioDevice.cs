namespace Tordedex.Core;

/// <summary>A capture endpoint: Id is the WASAPI endpoint id, "" stands for the system default.</summary>
public record AudioDevice(string Id, string Name);
