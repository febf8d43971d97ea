// Stand-in for Android.Graphics and Android.Graphics.Drawables: colours, bitmaps (a PNG is really
// read for its size, and its Title text chunk kept so the screen can name the picture; other bytes
// decode to null, as on Android) and the drawables the renderers set.
using System;
using System.Collections.Generic;

namespace Android.Graphics
{
    public struct Color
    {
        static readonly Dictionary<string, int> sNames = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase)
        {
            ["black"] = 0x000000, ["darkgray"] = 0x444444, ["gray"] = 0x888888, ["lightgray"] = 0xCCCCCC,
            ["white"] = 0xFFFFFF, ["red"] = 0xFF0000, ["green"] = 0x00FF00, ["blue"] = 0x0000FF,
            ["yellow"] = 0xFFFF00, ["cyan"] = 0x00FFFF, ["magenta"] = 0xFF00FF, ["aqua"] = 0x00FFFF,
            ["fuchsia"] = 0xFF00FF, ["darkgrey"] = 0x444444, ["grey"] = 0x888888, ["lightgrey"] = 0xCCCCCC,
            ["lime"] = 0x00FF00, ["maroon"] = 0x800000, ["navy"] = 0x000080, ["olive"] = 0x808000,
            ["purple"] = 0x800080, ["silver"] = 0xC0C0C0, ["teal"] = 0x008080
        };

        public Color(int r, int g, int b) : this(r, g, b, 255)
        {
        }

        public Color(int r, int g, int b, int a)
        {
            R = (byte)r;
            G = (byte)g;
            B = (byte)b;
            A = (byte)a;
        }

        public byte A { get; }
        public byte R { get; }
        public byte G { get; }
        public byte B { get; }

        public int ToArgb()
        {
            return A << 24 | R << 16 | G << 8 | B;
        }

        public static Color Argb(int a, int r, int g, int b)
        {
            return new Color(r, g, b, a);
        }

        // "#RRGGBB", "#AARRGGBB" or a colour name; anything else throws, as on Android.
        public static Color ParseColor(string colorString)
        {
            uint argb;
            if (colorString != null && colorString.StartsWith("#") && (colorString.Length == 7 || colorString.Length == 9)
                && uint.TryParse(colorString.Substring(1), System.Globalization.NumberStyles.HexNumber, null, out argb))
            {
                if (colorString.Length == 7)
                    argb |= 0xFF000000;
            }
            else if (colorString != null && sNames.TryGetValue(colorString, out int rgb))
            {
                argb = 0xFF000000 | (uint)rgb;
            }
            else
            {
                throw new ArgumentException("Unknown color: " + colorString);
            }
            return new Color((int)(argb >> 16 & 0xFF), (int)(argb >> 8 & 0xFF), (int)(argb & 0xFF), (int)(argb >> 24));
        }

        public static implicit operator int(Color color)
        {
            return color.ToArgb();
        }

        public override string ToString()
        {
            return "#" + ToArgb().ToString("X8");
        }
    }

    public class Bitmap : Java.Lang.Object
    {
        public Bitmap(int width, int height, string title = null)
        {
            Width = width;
            Height = height;
            Title = title;
        }

        public int Width { get; }
        public int Height { get; }
        public string Title { get; }
        public bool IsRecycled { get; private set; }

        public void Recycle()
        {
            IsRecycled = true;
        }

        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            if (src.IsRecycled)
                throw new InvalidOperationException("Cannot use a recycled bitmap");
            // No pixels are scaled here and the filter argument is ignored: the new bitmap only
            // carries the asked size and the source's title, where Android resamples the source's
            // pixels.
            return new Bitmap(dstWidth, dstHeight, src.Title);
        }
    }

    public static class BitmapFactory
    {
        // Reads the PNG signature and IHDR chunk; returns null when the bytes are no PNG.
        public static Bitmap DecodeByteArray(byte[] data, int offset, int length)
        {
            if (data == null)
                throw new NullReferenceException("data is null");
            byte[] signature = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A };
            // An offset or length outside the array gives null here, unlike Android, which throws
            // an out-of-bounds exception. Because only a PNG header is read, JPEG, GIF or WebP
            // bytes also give null, though Android would decode them.
            if (offset < 0 || length < 33 || offset + length > data.Length)
                return null;
            for (int i = 0; i < 8; i++)
                if (data[offset + i] != signature[i])
                    return null;
            if (data[offset + 12] != 'I' || data[offset + 13] != 'H' || data[offset + 14] != 'D' || data[offset + 15] != 'R')
                return null;
            int width = ReadInt(data, offset + 16);
            int height = ReadInt(data, offset + 20);
            return width > 0 && height > 0 ? new Bitmap(width, height, Title(data, offset + 8, offset + length)) : null;
        }

        static string Title(byte[] data, int at, int end)
        {
            while (at + 8 <= end)
            {
                int size = ReadInt(data, at);
                string type = System.Text.Encoding.ASCII.GetString(data, at + 4, 4);
                if (size < 0 || at + 12 + size > end)
                    return null;
                string text = System.Text.Encoding.Latin1.GetString(data, at + 8, size);
                if (type == "tEXt" && text.StartsWith("Title\0"))
                    return text.Substring(6);
                at += 12 + size;
            }
            return null;
        }

        static int ReadInt(byte[] data, int at)
        {
            return data[at] << 24 | data[at + 1] << 16 | data[at + 2] << 8 | data[at + 3];
        }
    }
}

namespace Android.Graphics.Drawables
{
    public class Drawable : Java.Lang.Object
    {
    }

    // Nothing is drawn on this phone, so a shape's colours and corners are not kept.
    public class GradientDrawable : Drawable
    {
        public void SetColor(int argb)
        {
        }

        public void SetCornerRadius(float radius)
        {
        }

        public void SetStroke(int width, Graphics.Color color)
        {
        }
    }
}
