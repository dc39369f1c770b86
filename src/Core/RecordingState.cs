namespace Tordedex.Core;

public enum RecordingState { Idle, Recording, Processing }
