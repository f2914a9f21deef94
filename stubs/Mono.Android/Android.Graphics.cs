// Stand-in for the Android platform (Mono.Android): Android.Graphics, Android.Graphics.Drawables and .Drawables.Shapes.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using SkiaSharp;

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
            // An empty string throws ArgumentException here, whereas Android's parseColor reads
            // the first character first and so fails with an index-out-of-bounds exception.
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

    // The stand-in device's graphics run through SkiaSharp: paints, paths and bitmaps turn into their Skia counterparts.
    static class Skia
    {
        internal static SKPath ToSKPath(Path path)
        {
            var sk = new SKPath { FillType = SKPathFillType.Winding };
            foreach (var op in path.Ops)
            {
                switch (op.Verb)
                {
                    case Path.Verb.Move:
                        sk.MoveTo(op.X, op.Y);
                        break;
                    case Path.Verb.Line:
                        sk.LineTo(op.X, op.Y);
                        break;
                    case Path.Verb.Circle:
                        sk.AddCircle(op.X, op.Y, op.Radius, SKPathDirection.Clockwise);
                        break;
                    case Path.Verb.Close:
                        sk.Close();
                        break;
                }
            }
            return sk;
        }

        internal static SKPaint ToSKPaint(Paint paint)
        {
            var sk = new SKPaint();
            // A null paint gives Skia's default paint here. DrawCircle and DrawPath therefore draw
            // with it, where Android throws for a null paint in those calls.
            if (paint == null)
            {
                return sk;
            }
            sk.IsAntialias = paint.AntiAlias;
            sk.Color = new SKColor(unchecked((uint)paint.Color.ToArgb()));
            sk.StrokeWidth = paint.StrokeWidth;
            sk.Style = paint.CurrentStyle == Paint.Style.Stroke ? SKPaintStyle.Stroke
                : paint.CurrentStyle == Paint.Style.FillAndStroke ? SKPaintStyle.StrokeAndFill : SKPaintStyle.Fill;
            sk.StrokeCap = paint.StrokeCap == Paint.Cap.Round ? SKStrokeCap.Round : SKStrokeCap.Butt;
            sk.StrokeJoin = paint.StrokeJoin == Paint.Join.Round ? SKStrokeJoin.Round : SKStrokeJoin.Miter;
            if (paint.ColorFilter is PorterDuffColorFilter filter && filter.Mode == PorterDuff.Mode.SrcIn)
            {
                sk.ColorFilter = SKColorFilter.CreateBlendMode(new SKColor(unchecked((uint)filter.Color.ToArgb())), SKBlendMode.SrcIn);
            }
            return sk;
        }

        internal static SKSamplingOptions Sampling(bool filter) =>
            filter ? new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None) : new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None);

        // Android decodes an opaque picture into RGB_565 when asked to; anything with alpha stays ARGB_8888.
        internal static SKImageInfo DecodeInfo(SKCodec codec, int width, int height, Bitmap.Config preferred)
        {
            return preferred == Bitmap.Config.Rgb565 && codec.Info.AlphaType == SKAlphaType.Opaque
                ? new SKImageInfo(width, height, SKColorType.Rgb565, SKAlphaType.Opaque)
                : new SKImageInfo(width, height, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
        }

        // One side after sampling, as Android's codecs give it: 1 when the sample size exceeds the side.
        internal static int Sampled(int side, int sampleSize) => sampleSize > side ? 1 : side / sampleSize;

        internal static SKBitmap Scale(SKBitmap source, int width, int height, bool filter)
        {
            var scaled = new SKBitmap(new SKImageInfo(width, height, source.ColorType, source.AlphaType));
            scaled.Erase(SKColors.Transparent);
            using (var canvas = new SKCanvas(scaled))
            using (var image = SKImage.FromBitmap(source))
            {
                canvas.DrawImage(image, new SKRect(0, 0, width, height), Sampling(filter));
            }
            return scaled;
        }

        // JPEG scales natively by 8, 4 or 2 (each side rounded up); the rest of the sample size then takes every
        // n-th pixel, as Android's sampled codec does.
        static int NativeSample(SKCodec codec, int sampleSize)
        {
            if (codec.EncodedFormat != SKEncodedImageFormat.Jpeg)
            {
                return 1;
            }
            return sampleSize % 8 == 0 ? 8 : sampleSize % 4 == 0 ? 4 : sampleSize % 2 == 0 ? 2 : 1;
        }

        internal static SKSizeI SampledSize(SKCodec codec, int sampleSize, out SKSizeI nativeSize)
        {
            var native = NativeSample(codec, sampleSize);
            nativeSize = native == 1 ? codec.Info.Size : codec.GetScaledDimensions(1f / native);
            return new SKSizeI(Sampled(nativeSize.Width, sampleSize / native), Sampled(nativeSize.Height, sampleSize / native));
        }

        // Decodes the whole picture at a sample size; null when the codec fails.
        internal static SKBitmap Decode(SKCodec codec, int sampleSize, Bitmap.Config preferred, out SKSizeI size)
        {
            size = SampledSize(codec, sampleSize, out var nativeSize);
            if (size.Width <= 0 || size.Height <= 0)
            {
                return null;
            }
            var decoded = new SKBitmap(DecodeInfo(codec, nativeSize.Width, nativeSize.Height, preferred));
            var result = codec.GetPixels(decoded.Info, decoded.GetPixels());
            if (result != SKCodecResult.Success && result != SKCodecResult.IncompleteInput)
            {
                decoded.Dispose();
                return null;
            }
            if (size == nativeSize)
            {
                return decoded;
            }
            using (decoded)
            {
                return Scale(decoded, size.Width, size.Height, false);
            }
        }

        internal static byte[] ReadAll(Stream stream)
        {
            using (var copy = new MemoryStream())
            {
                stream.CopyTo(copy);
                return copy.ToArray();
            }
        }
    }

    // Length and positions along a path's first contour, through Skia's path measure.
    public class PathMeasure : Java.Lang.Object
    {
        SKPathMeasure measure;

        public PathMeasure()
        {
        }

        public float Length => measure?.Length ?? 0;

        public void SetPath(Path path, bool forceClosed)
        {
            measure?.Dispose();
            measure = null;
            if (path != null)
            {
                using (var sk = Skia.ToSKPath(path))
                {
                    measure = new SKPathMeasure(sk, forceClosed);
                }
            }
        }

        public bool GetPosTan(float distance, float[] pos, float[] tan)
        {
            if (measure == null || !measure.GetPositionAndTangent(distance, out var position, out var tangent))
            {
                return false;
            }
            if (pos != null)
            {
                pos[0] = position.X;
                pos[1] = position.Y;
            }
            if (tan != null)
            {
                tan[0] = tangent.X;
                tan[1] = tangent.Y;
            }
            return true;
        }
    }

    // Pixels held in a Skia bitmap; Recycle frees them.
    public sealed class Bitmap : Java.Lang.Object
    {
        Bitmap(SKBitmap pixels)
        {
            Pixels = pixels;
            Width = pixels.Width;
            Height = pixels.Height;
        }

        internal static Bitmap Wrap(SKBitmap pixels) => pixels == null ? null : new Bitmap(pixels);

        internal SKBitmap Pixels { get; private set; }
        internal bool IsRecycled => Pixels == null;

        // Where the picture came from: the file it was decoded from (a scaled copy keeps it); null for one drawn.
        internal string Source { get; private set; }

        internal static Bitmap Wrap(SKBitmap pixels, string source) => pixels == null ? null : new Bitmap(pixels) { Source = source };

        internal SKBitmap Live => Pixels ?? throw new InvalidOperationException("Canvas: trying to use a recycled bitmap " + this);

        public int Width { get; }
        public int Height { get; }

        public static Bitmap CreateBitmap(int width, int height, Config config)
        {
            if (width <= 0 || height <= 0)
            {
                throw new ArgumentException("width and height must be > 0");
            }
            var info = config == Config.Rgb565
                ? new SKImageInfo(width, height, SKColorType.Rgb565, SKAlphaType.Opaque)
                : new SKImageInfo(width, height, SKImageInfo.PlatformColorType, SKAlphaType.Premul);
            var pixels = new SKBitmap(info);
            pixels.Erase(SKColors.Transparent);
            return new Bitmap(pixels);
        }

        // As on Android, the same size returns the source itself.
        public static Bitmap CreateScaledBitmap(Bitmap src, int dstWidth, int dstHeight, bool filter)
        {
            if (dstWidth <= 0 || dstHeight <= 0)
            {
                throw new ArgumentException("width and height must be > 0");
            }
            if (src.Width == dstWidth && src.Height == dstHeight)
            {
                return src;
            }
            return new Bitmap(Skia.Scale(src.Live, dstWidth, dstHeight, filter)) { Source = src.Source };
        }

        public bool Compress(CompressFormat format, int quality, Stream stream)
        {
            if (quality < 0 || quality > 100)
            {
                throw new ArgumentException("quality must be 0..100");
            }
            if (stream == null)
            {
                throw new ArgumentNullException(nameof(stream));
            }
            if (Pixels == null)
            {
                throw new InvalidOperationException("Can't compress a recycled bitmap");
            }
            using (var data = Pixels.Encode(SKEncodedImageFormat.Jpeg, quality))
            {
                if (data == null)
                {
                    return false;
                }
                data.SaveTo(stream);
                return true;
            }
        }

        public void Recycle()
        {
            Pixels?.Dispose();
            Pixels = null;
        }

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

    // Decodes through Skia's codecs. Like Android: an unreadable picture gives null, OutWidth/OutHeight
    // give the sampled size (-1 on failure), and InScaled with InDensity/InTargetDensity scales the result.
    public static class BitmapFactory
    {
        public static Bitmap DecodeFile(string pathName)
        {
            try
            {
                using (var stream = File.OpenRead(pathName))
                {
                    return DecodeStream(stream, null, null);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }

        public static Bitmap DecodeStream(Stream stream) => DecodeStream(stream, null, null);

        public static Bitmap DecodeStream(Stream stream, Rect outPadding, Options opts)
        {
            if (opts != null)
            {
                opts.OutWidth = -1;
                opts.OutHeight = -1;
            }
            if (stream == null)
            {
                return null;
            }
            using (var data = SKData.CreateCopy(Skia.ReadAll(stream)))
            using (var codec = SKCodec.Create(data))
            {
                if (codec == null)
                {
                    return null;
                }
                var sampleSize = opts == null || opts.InSampleSize < 1 ? 1 : opts.InSampleSize;
                if (opts != null && opts.InJustDecodeBounds)
                {
                    var bounds = Skia.SampledSize(codec, sampleSize, out _);
                    opts.OutWidth = bounds.Width;
                    opts.OutHeight = bounds.Height;
                    return null;
                }
                var pixels = Skia.Decode(codec, sampleSize, opts?.InPreferredConfig, out var size);
                if (pixels == null)
                {
                    return null;
                }
                if (opts != null)
                {
                    opts.OutWidth = size.Width;
                    opts.OutHeight = size.Height;
                    if (opts.InScaled && opts.InDensity != 0 && opts.InTargetDensity != 0 && opts.InDensity != opts.InTargetDensity)
                    {
                        var scale = (float)opts.InTargetDensity / opts.InDensity;
                        var width = (int)(size.Width * scale + 0.5f);
                        var height = (int)(size.Height * scale + 0.5f);
                        var unscaled = pixels;
                        pixels = width > 0 && height > 0 ? Skia.Scale(unscaled, width, height, true) : null;
                        unscaled.Dispose();
                    }
                }
                return Bitmap.Wrap(pixels, (stream as FileStream)?.Name);
            }
        }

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

    // Reads the picture's size up front and decodes the whole picture once, on the first region asked for;
    // each region is then cut from it and sampled down.
    public sealed class BitmapRegionDecoder : Java.Lang.Object
    {
        SKCodec codec;
        SKBitmap full;

        BitmapRegionDecoder(byte[] bytes)
        {
            using (var data = SKData.CreateCopy(bytes))
            {
                codec = SKCodec.Create(data) ?? throw new IOException("Image format not supported");
            }
            Width = codec.Info.Width;
            Height = codec.Info.Height;
        }

        public static BitmapRegionDecoder NewInstance(string pathName, bool isShareable) => new BitmapRegionDecoder(File.ReadAllBytes(pathName));
        public static BitmapRegionDecoder NewInstance(Stream @is, bool isShareable) => new BitmapRegionDecoder(Skia.ReadAll(@is));

        public int Width { get; }
        public int Height { get; }
        public bool IsRecycled => codec == null;

        public Bitmap DecodeRegion(Rect rect, BitmapFactory.Options options)
        {
            if (codec == null)
            {
                throw new InvalidOperationException("decodeRegion called on recycled region decoder");
            }
            if (rect.Right <= 0 || rect.Bottom <= 0 || rect.Left >= Width || rect.Top >= Height)
            {
                throw new ArgumentException("rectangle is outside the image");
            }
            if (full == null)
            {
                full = Skia.Decode(codec, 1, null, out _) ?? throw new IOException("Failed to decode the image");
            }
            var sampleSize = options == null || options.InSampleSize < 1 ? 1 : options.InSampleSize;
            var width = Skia.Sampled(rect.Right - rect.Left, sampleSize);
            var height = Skia.Sampled(rect.Bottom - rect.Top, sampleSize);
            var region = new SKBitmap(Skia.DecodeInfo(codec, width, height, options?.InPreferredConfig));
            region.Erase(SKColors.Transparent);
            // The part of the rect inside the picture, and where it lands in the region.
            var inside = SKRectI.Intersect(new SKRectI(rect.Left, rect.Top, rect.Right, rect.Bottom), new SKRectI(0, 0, Width, Height));
            float scaleX = (float)width / (rect.Right - rect.Left);
            float scaleY = (float)height / (rect.Bottom - rect.Top);
            var dst = new SKRect((inside.Left - rect.Left) * scaleX, (inside.Top - rect.Top) * scaleY,
                (inside.Right - rect.Left) * scaleX, (inside.Bottom - rect.Top) * scaleY);
            using (var canvas = new SKCanvas(region))
            using (var image = SKImage.FromBitmap(full))
            {
                canvas.DrawImage(image, SKRect.Create(inside.Left, inside.Top, inside.Width, inside.Height), dst, Skia.Sampling(true));
            }
            return Bitmap.Wrap(region);
        }

        public void Recycle()
        {
            full?.Dispose();
            full = null;
            codec?.Dispose();
            codec = null;
        }
    }

    // Draws into the bitmap set by SetBitmap; without one it is 0 x 0 and drawing does nothing.
    public class Canvas : Java.Lang.Object
    {
        SKCanvas surface;

        public Canvas()
        {
        }

        internal Bitmap Bitmap { get; private set; }

        public int Width => Bitmap?.Width ?? 0;
        public int Height => Bitmap?.Height ?? 0;

        public void SetBitmap(Bitmap bitmap)
        {
            surface?.Dispose();
            // Unlike Android's setBitmap, which throws IllegalStateException for an immutable
            // bitmap, this accepts any bitmap, including ones decoded by BitmapFactory.
            surface = bitmap == null ? null : new SKCanvas(bitmap.Live);
            Bitmap = bitmap;
        }

        SKCanvas Surface
        {
            get
            {
                if (surface != null && Bitmap.IsRecycled)
                {
                    throw new InvalidOperationException("Canvas: trying to use a recycled bitmap " + Bitmap);
                }
                return surface;
            }
        }

        public void DrawBitmap(Bitmap bitmap, Rect src, Rect dst, Paint paint)
        {
            var pixels = bitmap.Live;
            if (Surface == null)
            {
                return;
            }
            var source = src == null ? SKRect.Create(0, 0, pixels.Width, pixels.Height) : new SKRect(src.Left, src.Top, src.Right, src.Bottom);
            using (var image = SKImage.FromBitmap(pixels))
            using (var sk = Skia.ToSKPaint(paint))
            {
                Surface.DrawImage(image, source, new SKRect(dst.Left, dst.Top, dst.Right, dst.Bottom), Skia.Sampling(paint != null && paint.FilterBitmap), sk);
            }
        }

        public void DrawCircle(float cx, float cy, float radius, Paint paint)
        {
            if (Surface == null)
            {
                return;
            }
            using (var sk = Skia.ToSKPaint(paint))
            {
                Surface.DrawCircle(cx, cy, radius, sk);
            }
        }

        public void DrawPath(Path path, Paint paint)
        {
            if (Surface == null)
            {
                return;
            }
            using (var sk = Skia.ToSKPath(path))
            using (var skPaint = Skia.ToSKPaint(paint))
            {
                Surface.DrawPath(sk, skPaint);
            }
        }

        public void DrawText(string text, float x, float y, Paint paint)
        {
            if (Surface == null)
            {
                return;
            }
            using (var font = new SKFont(SKTypeface.Default, paint.TextSize))
            using (var sk = Skia.ToSKPaint(paint))
            {
                Surface.DrawText(text, x, y, SKTextAlign.Left, font, sk);
            }
        }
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
            // The resources argument is ignored, whereas Android's BitmapDrawable takes its target
            // density from it.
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
