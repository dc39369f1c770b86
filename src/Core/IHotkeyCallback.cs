namespace Tordedex.Core;

/// <summary>Receives the global toggle hotkey from <see cref="TordedexHotkeyManager"/>.</summary>
public interface IHotkeyCallback
{
    void OnHotkeyPressed();
}
