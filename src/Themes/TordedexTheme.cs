namespace Tordedex.Themes;

public enum Appearance { Dark, Light, System }

public enum AccentColor { Copper, Amber, Teal, Sage, Indigo, Blue, Mauve, Rose }

public static class TordedexTheme
{
    public static Appearance ParseAppearance(string name) => throw new NotImplementedException();
    public static AccentColor ParseAccent(string name) => throw new NotImplementedException();
    public static void SetTheme(Appearance appearance) => throw new NotImplementedException();
    public static void SetAccent(AccentColor accent) => throw new NotImplementedException();
}
