// Stand-in for the Android platform (Mono.Android): Android.Graphics, Android.Graphics.Drawables and .Drawables.Shapes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;

namespace Android.Graphics
{
    public struct Color
    {
        readonly int argb;

        public Color(int argb)
        {
            this.argb = argb;
        }

        public Color(int r, int g, int b, int a)
        {
            argb = (a & 0xff) << 24 | (r & 0xff) << 16 | (g & 0xff) << 8 | (b & 0xff);
        }

        internal byte A => (byte)(argb >> 24);
        public byte R => (byte)(argb >> 16);
        public byte G => (byte)(argb >> 8);
        public byte B => (byte)argb;

        internal int ToArgb() => argb;

        public static implicit operator int(Color color) => color.argb;

        public static Color Argb(int alpha, int red, int green, int blue) => new Color(red, green, blue, alpha);

        internal static Color Black => new Color(unchecked((int)0xFF000000));
        public static Color Red => new Color(unchecked((int)0xFFFF0000));
        public static Color Green => new Color(unchecked((int)0xFF008000));
        public static Color Blue => new Color(unchecked((int)0xFF0000FF));
        public static Color Orange => new Color(unchecked((int)0xFFFFA500));
        public static Color Transparent => new Color(0);

        static readonly Dictionary<string, int> names = new Dictionary<string, int>
        {
            ["black"] = unchecked((int)0xFF000000),
            ["darkgray"] = unchecked((int)0xFF444444),
            ["gray"] = unchecked((int)0xFF888888),
            ["lightgray"] = unchecked((int)0xFFCCCCCC),
            ["white"] = unchecked((int)0xFFFFFFFF),
            ["red"] = unchecked((int)0xFFFF0000),
            ["green"] = unchecked((int)0xFF00FF00),
            ["blue"] = unchecked((int)0xFF0000FF),
            ["yellow"] = unchecked((int)0xFFFFFF00),
            ["cyan"] = unchecked((int)0xFF00FFFF),
            ["magenta"] = unchecked((int)0xFFFF00FF),
            ["aqua"] = unchecked((int)0xFF00FFFF),
            ["fuchsia"] = unchecked((int)0xFFFF00FF),
            ["darkgrey"] = unchecked((int)0xFF444444),
            ["grey"] = unchecked((int)0xFF888888),
            ["lightgrey"] = unchecked((int)0xFFCCCCCC),
            ["lime"] = unchecked((int)0xFF00FF00),
            ["maroon"] = unchecked((int)0xFF800000),
            ["navy"] = unchecked((int)0xFF000080),
            ["olive"] = unchecked((int)0xFF808000),
            ["purple"] = unchecked((int)0xFF800080),
            ["silver"] = unchecked((int)0xFFC0C0C0),
            ["teal"] = unchecked((int)0xFF008080),
        };

        // Android's android.graphics.Color.parseColor: #RRGGBB, #AARRGGBB or one of its colour names.
        public static Color ParseColor(string colorString)
        {
            if (colorString.Length > 0 && colorString[0] == '#')
            {
                var hex = colorString.Substring(1);
                if ((hex.Length == 6 || hex.Length == 8)
                    && long.TryParse(hex, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out var value))
                {
                    if (hex.Length == 6)
                    {
                        value |= 0xFF000000;
                    }
                    return new Color(unchecked((int)value));
                }
                throw new ArgumentException("Unknown color");
            }
            if (names.TryGetValue(colorString.ToLowerInvariant(), out var named))
            {
                return new Color(named);
            }
            throw new ArgumentException("Unknown color");
        }
    }

    public class Point : Java.Lang.Object
    {
        public Point(int x, int y)
        {
            X = x;
            Y = y;
        }

        public int X { get; set; }
        public int Y { get; set; }
    }

    public class PointF : Java.Lang.Object
    {
        public PointF(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; set; }
        public float Y { get; set; }
    }

    public sealed class Rect : Java.Lang.Object
    {
        public Rect(int left, int top, int right, int bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public int Left { get; set; }
        public int Top { get; set; }
        public int Right { get; set; }
        public int Bottom { get; set; }

        public float ExactCenterX() => (Left + Right) * 0.5f;
        public float ExactCenterY() => (Top + Bottom) * 0.5f;
    }

    public class RectF : Java.Lang.Object
    {
        public RectF()
        {
        }

        public RectF(float left, float top, float right, float bottom)
        {
            Left = left;
            Top = top;
            Right = right;
            Bottom = bottom;
        }

        public float Left { get; set; }
        public float Top { get; set; }
        public float Right { get; set; }
        public float Bottom { get; set; }


        public bool Contains(float x, float y) => Left < Right && Top < Bottom && x >= Left && x < Right && y >= Top && y < Bottom;

        public static bool Intersects(RectF a, RectF b) => a.Left < b.Right && b.Left < a.Right && a.Top < b.Bottom && b.Top < a.Bottom;
    }

    public enum TypefaceStyle
    {
        Normal = 0,
        Bold = 1,
        Italic = 2,
        BoldItalic = 3,
    }

    public sealed class Typeface : Java.Lang.Object
    {
        Typeface(TypefaceStyle style)
        {
            Style = style;
        }

        internal TypefaceStyle Style { get; }

        public static Typeface Default { get; } = new Typeface(TypefaceStyle.Normal);
        public static Typeface DefaultBold { get; } = new Typeface(TypefaceStyle.Bold);
    }

    public class ColorFilter : Java.Lang.Object
    {
    }

    public class PorterDuff : Java.Lang.Object
    {
        public sealed class Mode : Java.Lang.Object
        {
            Mode(string name)
            {
                Name = name;
            }

            internal string Name { get; }

            public static Mode SrcIn { get; } = new Mode("SRC_IN");

        }
    }

    public class PorterDuffColorFilter : ColorFilter
    {
        public PorterDuffColorFilter(Color color, PorterDuff.Mode mode)
        {
            Color = color;
            Mode = mode;
        }

        internal Color Color { get; }
        internal PorterDuff.Mode Mode { get; }
    }

    public class Paint : Java.Lang.Object
    {
        public Paint()
        {
        }

        public bool AntiAlias { get; set; }
        public bool Dither { get; set; }
        public bool FilterBitmap { get; set; }
        public Color Color { get; set; } = Color.Black;
        public float StrokeWidth { get; set; }
        public float TextSize { get; set; } = 12;
        public Cap StrokeCap { get; set; } = Cap.Butt;
        public Join StrokeJoin { get; set; } = Join.Miter;
        internal ColorFilter ColorFilter { get; private set; }
        internal Style CurrentStyle { get; private set; } = Style.Fill;

        public void SetStyle(Style style) => CurrentStyle = style;

        public ColorFilter SetColorFilter(ColorFilter filter)
        {
            ColorFilter = filter;
            return filter;
        }

        public sealed class Cap : Java.Lang.Object
        {
            Cap(string name)
            {
                Name = name;
            }

            internal string Name { get; }

            internal static Cap Butt { get; } = new Cap("BUTT");
            public static Cap Round { get; } = new Cap("ROUND");

        }

        public sealed class Join : Java.Lang.Object
        {
            Join(string name)
            {
                Name = name;
            }

            internal string Name { get; }

            internal static Join Miter { get; } = new Join("MITER");
            public static Join Round { get; } = new Join("ROUND");

        }

        public sealed class Style : Java.Lang.Object
        {
            Style(string name)
            {
                Name = name;
            }

            internal string Name { get; }

            internal static Style Fill { get; } = new Style("FILL");
            public static Style Stroke { get; } = new Style("STROKE");
            public static Style FillAndStroke { get; } = new Style("FILL_AND_STROKE");

        }
    }

    public class Path : Java.Lang.Object
    {
        internal enum Verb
        {
            Move,
            Line,
            Circle,
            Close,
        }

        internal readonly List<(Verb Verb, float X, float Y, float Radius, Direction Dir)> Ops = new List<(Verb, float, float, float, Direction)>();

        public Path()
        {
        }

        public bool IsEmpty => Ops.Count == 0;
        internal FillType CurrentFillType { get; private set; } = FillType.Winding;

        public void MoveTo(float x, float y) => Ops.Add((Verb.Move, x, y, 0, null));
        public void LineTo(float x, float y) => Ops.Add((Verb.Line, x, y, 0, null));
        public void AddCircle(float x, float y, float radius, Direction dir) => Ops.Add((Verb.Circle, x, y, radius, dir));
        public void Close() => Ops.Add((Verb.Close, 0, 0, 0, null));
        public void SetFillType(FillType ft) => CurrentFillType = ft;

        public sealed class Direction : Java.Lang.Object
        {
            Direction(string name)
            {
                Name = name;
            }

            internal string Name { get; }

            public static Direction Cw { get; } = new Direction("CW");

        }

        public sealed class FillType : Java.Lang.Object
        {
            FillType(string name)
            {
                Name = name;
            }

            internal string Name { get; }

            public static FillType Winding { get; } = new FillType("WINDING");

        }
    }

    // Path geometry (length, position along the path) comes with the stand-in device's graphics.
    public class PathMeasure : Java.Lang.Object
    {
        public PathMeasure()
        {
        }

        public float Length => throw new NotImplementedException();
        public void SetPath(Path path, bool forceClosed) => throw new NotImplementedException();
        public bool GetPosTan(float distance, float[] pos, float[] tan) => throw new NotImplementedException();
    }

    // Pixels (decode, scale, draw, encode) come with the stand-in device's graphics.
    public sealed class Bitmap : Java.Lang.Object
    {
        Bitmap()
        {
        }

        public int Width => throw new NotImplementedException();
        public int Height => throw new NotImplementedException();

        public static Bitmap CreateBitmap(int width, int height, Config config) => throw new NotImplementedException();
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter) => throw new NotImplementedException();
        public bool Compress(CompressFormat format, int quality, Stream stream) => throw new NotImplementedException();
        public void Recycle() => throw new NotImplementedException();

        public sealed class CompressFormat : Java.Lang.Object
        {
            CompressFormat(string name)
            {
                Name = name;
            }

            internal string Name { get; }

            public static CompressFormat Jpeg { get; } = new CompressFormat("JPEG");

        }

        public sealed class Config : Java.Lang.Object
        {
            Config(string name)
            {
                Name = name;
            }

            internal string Name { get; }

            internal static Config Argb8888 { get; } = new Config("ARGB_8888");
            public static Config Rgb565 { get; } = new Config("RGB_565");

        }
    }

    public static class BitmapFactory
    {
        public static Bitmap DecodeFile(string pathName) => throw new NotImplementedException();
        public static Bitmap DecodeStream(Stream stream) => throw new NotImplementedException();
        public static Bitmap DecodeStream(Stream stream, Rect outPadding, Options opts) => throw new NotImplementedException();

        public class Options : Java.Lang.Object
        {
            public bool InJustDecodeBounds { get; set; }
            public bool InScaled { get; set; } = true;
            public int InDensity { get; set; }
            public int InTargetDensity { get; set; }
            public int InSampleSize { get; set; }
            public Bitmap.Config InPreferredConfig { get; set; } = Bitmap.Config.Argb8888;
            public int OutWidth { get; set; }
            public int OutHeight { get; set; }
        }
    }

    public sealed class BitmapRegionDecoder : Java.Lang.Object
    {
        BitmapRegionDecoder()
        {
        }

        public static BitmapRegionDecoder NewInstance(string pathName, bool isShareable) => throw new NotImplementedException();
        public static BitmapRegionDecoder NewInstance(Stream @is, bool isShareable) => throw new NotImplementedException();

        public int Width => throw new NotImplementedException();
        public int Height => throw new NotImplementedException();
        public bool IsRecycled => throw new NotImplementedException();
        public Bitmap DecodeRegion(Rect rect, BitmapFactory.Options options) => throw new NotImplementedException();
        public void Recycle() => throw new NotImplementedException();
    }

    public class Canvas : Java.Lang.Object
    {
        public Canvas()
        {
        }

        internal Bitmap Bitmap { get; private set; }

        public int Width => throw new NotImplementedException();
        public int Height => throw new NotImplementedException();

        public void SetBitmap(Bitmap bitmap) => Bitmap = bitmap;

        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint) => throw new NotImplementedException();
        public void DrawCircle(float cx, float cy, float radius, Paint paint) => throw new NotImplementedException();
        public void DrawPath(Path path, Paint paint) => throw new NotImplementedException();
        public void DrawText(string text, float x, float y, Paint paint) => throw new NotImplementedException();
    }
}

namespace Android.Graphics.Drawables
{
    public abstract class Drawable : Java.Lang.Object
    {
    }

    public class ColorDrawable : Drawable
    {
        public ColorDrawable(Color color)
        {
            Color = color;
        }

        internal Color Color { get; }
    }

    public class BitmapDrawable : Drawable
    {
        public BitmapDrawable(Android.Content.Res.Resources res, Bitmap bitmap)
        {
            Bitmap = bitmap;
        }

        public Bitmap Bitmap { get; }
    }
}

namespace Android.Graphics.Drawables.Shapes
{
    public abstract class Shape : Java.Lang.Object
    {
    }
}
