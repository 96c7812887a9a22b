// Stand-ins for small parts of the CAD host's API: colours (Gssoft.Gscad.Colors), the image type
// of the graphics interface, the palette window (Gssoft.Gscad.Windows), and the namespaces the
// plug-ins import without using anything from them.
using System.Globalization;

namespace Gssoft.Gscad.Colors
{
    public enum ColorMethod { ByBlock = 0xC0, ByLayer = 0xC1, ByColor = 0xC2, ByAci = 0xC3, None = 0xC8 }

    /// <summary>A colour given by an index of the 256-colour palette or by red, green and blue.</summary>
    public sealed class Color : IEquatable<Color>
    {
        Color(ColorMethod method, short nIndex, byte r, byte g, byte b) { ColorMethod = method; ColorIndex = nIndex; Red = r; Green = g; Blue = b; }

        public ColorMethod ColorMethod { get; }
        public short ColorIndex { get; }
        public byte Red { get; }
        public byte Green { get; }
        public byte Blue { get; }
        public bool IsByLayer => ColorMethod == ColorMethod.ByLayer || ColorIndex == 256 && ColorMethod == ColorMethod.ByAci;

        public static Color FromRgb(byte red, byte green, byte blue) => new Color(ColorMethod.ByColor, -1, red, green, blue);
        public static Color FromColorIndex(ColorMethod method, short index) => new Color(method, index, 0, 0, 0);

        public bool Equals(Color other) => other is not null && ToString() == other.ToString();
        public override bool Equals(object obj) => Equals(obj as Color);
        public override int GetHashCode() => ToString().GetHashCode();

        /// <summary>"7" for a palette index, "255,0,0" for red, green and blue.</summary>
        public override string ToString() => ColorMethod == ColorMethod.ByColor ? Red + "," + Green + "," + Blue : ColorIndex.ToString(CultureInfo.InvariantCulture);

        internal static Color Parse(string s)
        {
            string[] parts = s.Split(',');
            return parts.Length == 3 ? FromRgb(byte.Parse(parts[0]), byte.Parse(parts[1]), byte.Parse(parts[2])) : FromColorIndex(ColorMethod.ByAci, short.Parse(s, CultureInfo.InvariantCulture));
        }
    }
}

namespace Gssoft.Gscad.GraphicsInterface
{
    /// <summary>An image of 32-bit blue-green-red-alpha pixels in memory the caller owns.</summary>
    public class ImageBGRA32
    {
        public ImageBGRA32(uint width, uint height, IntPtr data) { Width = width; Height = height; Data = data; }
        public uint Width { get; }
        public uint Height { get; }
        public IntPtr Data { get; }
    }
}

namespace Gssoft.Gscad.BoundaryRepresentation
{
    /// <summary>The namespace of the host's solid-geometry browser; the plug-ins use nothing of it.</summary>
    internal static class NamespaceMarker { }
}

namespace Gssoft.Gscad.Windows
{
    [Flags]
    public enum PaletteSetStyles
    {
        ShowPropertiesMenu = 0x2,
        ShowAutoHideButton = 0x4,
        ShowCloseButton = 0x8,
        NameEditable = 0x10,
        ShowTabForSingle = 0x40,
        UsePaletteNameAsTitleForSingle = 0x80,
        Snappable = 0x200,
    }

    /// <summary>A host window; the stand-in has no screen, so the handle is zero.</summary>
    public class Window
    {
        public IntPtr Handle => IntPtr.Zero;
    }

    public class Palette
    {
        internal Palette(string name, System.Windows.Forms.Control control) { Name = name; Control = control; }
        public string Name { get; }
        public System.Windows.Forms.Control Control { get; }
    }

    /// <summary>A dockable palette window holding tabs of WinForms controls; the stand-in keeps
    /// the tabs and the state the plug-ins set, and shows nothing.</summary>
    public class PaletteSet
    {
        readonly List<Palette> m_lstPalettes = new List<Palette>();

        public PaletteSet(string name, Guid toolId) { Name = name; Id = toolId; }

        public string Name { get; set; }
        public Guid Id { get; }
        public PaletteSetStyles Style { get; set; }
        public System.Drawing.Size MinimumSize { get; set; }
        public System.Drawing.Size Size { get; set; }
        public bool Visible { get; set; }
        public int ActivePaletteIndex { get; private set; }
        public int Count => m_lstPalettes.Count;
        public Palette this[int index] => m_lstPalettes[index];

        public Palette Add(string name, System.Windows.Forms.Control control)
        {
            Palette palette = new Palette(name, control);
            m_lstPalettes.Add(palette);
            return palette;
        }

        public void Activate(int index) => ActivePaletteIndex = index;
    }
}
