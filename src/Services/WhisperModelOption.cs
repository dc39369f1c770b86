using Whisper.net;
using Whisper.net.Ggml;

namespace Tordedex.Services;

/// <summary>
/// Record gives value equality, so identical options compare equal by Id, name and size.
/// </summary>
public record WhisperModelOption(string Id, string DisplayName, long SizeBytes);
