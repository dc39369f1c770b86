/*
 * Immutable timing record for one processing run: durations, provider, success flag and optional
 * translation languages and engine.
 */
using System;

namespace Tordedex.Models;

public record MetricEntry(
    DateTime TimestampUtc,
    double RecordingDurationSec,
    int TranscribeMs,
    int FormatMs,
    int TotalMs,
    string Provider,
    bool Success,
    bool Translated = false,
    string? SourceLanguage = null,
    string? TargetLanguage = null,
    string? TranslateEngine = null
);
