// A plain stand-in for the image editor's API (namespace PaintDotNet), which is not here.
// It holds only the members that the plug-in and the host example call.
using System;

namespace PaintDotNet
{
    public interface IPluginSupportInfo
    {
        string Author { get; }
        string Copyright { get; }
        string DisplayName { get; }
        Version Version { get; }
        Uri WebsiteUri { get; }
    }

    /// <summary>
    /// Names the IPluginSupportInfo class that the host creates to show an effect's support info.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class PluginSupportInfoAttribute : Attribute
    {
        public PluginSupportInfoAttribute(Type type)
        {
            Type = type;
        }

        public Type Type { get; private set; }
        public string DisplayName { get; set; }
    }

    public struct ColorBgra
    {
        public byte B;
        public byte G;
        public byte R;
        public byte A;

        public static ColorBgra FromBgr(byte b, byte g, byte r)
        {
            return new ColorBgra { B = b, G = g, R = r, A = 255 };
        }
    }

    public static class Int32Util
    {
        public static byte ClampToByte(this int x)
        {
            return (byte)Math.Max(0, Math.Min(255, x));
        }
    }

    public class Surface
    {
        private readonly ColorBgra[] pixels;

        public Surface(int width, int height)
        {
            Width = width;
            Height = height;
            pixels = new ColorBgra[width * height];
        }

        public int Width { get; private set; }
        public int Height { get; private set; }

        public ColorBgra this[int x, int y]
        {
            get { return pixels[y * Width + x]; }
            set { pixels[y * Width + x] = value; }
        }
    }

    public class RenderArgs
    {
        public RenderArgs(Surface surface)
        {
            Surface = surface;
        }

        public Surface Surface { get; private set; }
    }
}
