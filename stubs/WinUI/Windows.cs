// Stands in for the Windows SDK types (Windows.System.VirtualKey, Windows.UI.Core.CoreVirtualKeyStates,
// Windows.UI.Color) that the WinUI key and colour calls take and give. The values are Windows' own.

namespace Windows.System
{
    /// <summary>Windows' virtual-key codes, the ones the code names.</summary>
    public enum VirtualKey
    {
        None = 0,
        Tab = 9,
        Enter = 13,
        Shift = 16,
        Control = 17,
        Menu = 18,
        CapitalLock = 20,
        Escape = 27,
        Space = 32,
        Left = 37,
        Up = 38,
        Right = 39,
        Down = 40,
        F = 70,
        K = 75,
        R = 82,
        S = 83,
        F2 = 113,
    }
}

namespace Windows.UI.Core
{
    /// <summary>The state of a key: pressed now, and toggled on (Caps Lock).</summary>
    [global::System.Flags]
    public enum CoreVirtualKeyStates
    {
        None = 0,
        Down = 1,
        Locked = 2,
    }
}

namespace Windows.UI
{
    /// <summary>A colour as WinUI takes it: alpha, red, green, blue.</summary>
    public readonly record struct Color(byte A, byte R, byte G, byte B)
    {
        public static Color FromArgb(byte a, byte r, byte g, byte b) => new(a, r, g, b);
    }
}
