using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Automation;
using Serilog;

namespace Tordedex.Helpers;

/// <summary>
/// Snapshot of the active text field: owning app, placeholder/help text and
/// field type.
/// </summary>
public record InputContext(
    string? AppName,
    string? Placeholder,
    string? FieldType);

/// <summary>
/// Captures the focused UI element via the .NET UIAutomation API.
///
/// UIAutomation calls can block on cross-process COM marshaling, so all
/// UIAutomation work runs on a background task with a hard 250ms wall-clock
/// cap. Any timeout or exception silently degrades to an empty
/// <see cref="InputContext"/>.
/// </summary>
public static class InputContextHelper
{
    public static InputContext Capture()
    {
        // The token only stops the task from starting; it cannot interrupt a UIAutomation call
        // already blocked.
        var cts = new CancellationTokenSource(TimeSpan.FromMilliseconds(250));
        try
        {
            var task = System.Threading.Tasks.Task.Run(() => CaptureCore(), cts.Token);
            // On timeout the task keeps running in the background and its eventual result is
            // discarded.
            if (task.Wait(250))
            {
                // Result is safe to read here without blocking because Wait has returned true.
                return task.Result;
            }

            Log.Debug("[CONTEXT] UIAutomation capture timed out after 250ms");
            return new InputContext(null, null, null);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "[CONTEXT] UIAutomation capture failed");
            return new InputContext(null, null, null);
        }
    }

    /// <summary>
    ///   1. <c>AutomationElement.FocusedElement</c>.
    ///   2. Resolve the owning process name.
    ///   3. Read <c>HelpText</c> → Placeholder; <c>LocalizedControlType</c> → FieldType.
    /// </summary>
    private static InputContext CaptureCore()
    {
        var element = AutomationElement.FocusedElement;
        if (element is null)
        {
            return new InputContext(null, null, null);
        }

        string? appName = null;
        try
        {
            // Reading Current can throw for a stale element; the catch also covers that and leaves
            // appName null.
            var pid = element.Current.ProcessId;
            appName = Process.GetProcessById(pid).ProcessName;
        }
        catch
        {
            // Process may have exited between focus change and read; not an error.
        }

        var placeholder = TryGetProperty(element, AutomationElement.HelpTextProperty);
        var fieldType = TryGetProperty(element, AutomationElement.LocalizedControlTypeProperty);

        return new InputContext(appName, placeholder, fieldType);
    }

    /// <summary>
    /// Read a string-typed automation property; return null on any error or empty value.
    /// </summary>
    private static string? TryGetProperty(
        AutomationElement element,
        AutomationProperty prop)
    {
        try
        {
            // The `as` cast turns a non-string value into null instead of throwing.
            var value = element.GetCurrentPropertyValue(prop) as string;
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        catch
        {
            return null;
        }
    }
}
