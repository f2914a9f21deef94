// Stand-in for the Android platform (Mono.Android): the Java.* and Javax.* types used by the app.
using System;
using System.IO;

namespace Java.Lang
{
    public class Object : IDisposable
    {
        public Class Class => new Class(GetType());

        public void Dispose()
        {
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        /// <summary>
        /// Disposing releases nothing in this stub, unlike Mono.Android, where it frees the Java
        /// peer's handle.
        /// </summary>
        protected virtual void Dispose(bool disposing)
        {
        }
    }

    // A Java string, as a web view's script hands back its value.
    public sealed class String : Object
    {
        readonly string value;

        internal String(string value)
        {
            this.value = value;
        }

        public override string ToString() => value;
    }

    public sealed class Class : Object
    {
        internal Class(Type type)
        {
            Type = type;
        }

        internal Type Type { get; }

        // Java reflection on a framework internal: the stand-in type's field of that name, as Java throws
        // NoSuchFieldException when there is none.
        public Reflect.Field GetDeclaredField(string name)
        {
            var field = Type.GetField(name, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.DeclaredOnly);
            return field == null ? throw new NoSuchFieldException(name) : new Reflect.Field(field);
        }
    }

    public class NoSuchFieldException : Exception
    {
        public NoSuchFieldException(string name)
            : base(name)
        {
        }
    }

    public interface ICharSequence
    {
    }

    public class Runtime : Object
    {
        static readonly Runtime current = new Runtime();

        Runtime()
        {
        }

        public static Runtime GetRuntime() => current;

        // The stand-in phone runs no shell commands: each runs and prints nothing (as "mount" on a
        // device that hides its mount table).
        public Process Exec(string command) => new DeviceProcess();
    }

    public abstract class Process : Object
    {
        public abstract Stream InputStream { get; }
    }

    sealed class DeviceProcess : Process
    {
        public override Stream InputStream { get; } = new MemoryStream(new byte[0], false);
    }
}

namespace Java.Lang.Reflect
{
    public sealed class Field : Java.Lang.Object
    {
        readonly System.Reflection.FieldInfo field;

        internal Field(System.Reflection.FieldInfo field)
        {
            this.field = field;
        }

        public bool Accessible { get; set; }

        // As Java, a private field needs Accessible set first.
        public void SetBoolean(Java.Lang.Object obj, bool value)
        {
            if (!field.IsPublic && !Accessible)
            {
                throw new InvalidOperationException("IllegalAccessException: " + field.Name);
            }
            field.SetValue(field.IsStatic ? null : obj, value);
        }
    }
}

namespace Java.Interop
{
    public static class JavaObjectExtensions
    {
    }
}

namespace Java.IO
{
    public class File : Java.Lang.Object
    {
        public File(string path)
        {
            // Path keeps the string as given, where Java's File drops duplicate and trailing
            // separators; hence Name trims a trailing slash itself.
            Path = path ?? throw new ArgumentNullException(nameof(path));
        }

        public string Path { get; }

        /// <summary>
        /// GetFullPath also resolves ".." segments, which Java's getAbsolutePath keeps.
        /// </summary>
        public string AbsolutePath => System.IO.Path.GetFullPath(Path);

        public string Name => System.IO.Path.GetFileName(Path.TrimEnd('/'));

        internal bool Exists() => System.IO.File.Exists(Path) || Directory.Exists(Path);

        public bool SetReadable(bool readable, bool ownerOnly)
        {
            if (!Exists() || OperatingSystem.IsWindows())
            {
                return false;
            }
            var mode = System.IO.File.GetUnixFileMode(Path);
            var bits = ownerOnly ? UnixFileMode.UserRead : UnixFileMode.UserRead | UnixFileMode.GroupRead | UnixFileMode.OtherRead;
            System.IO.File.SetUnixFileMode(Path, readable ? mode | bits : mode & ~bits);
            return true;
        }

        public override string ToString() => Path;
    }

    public class RandomAccessFile : Java.Lang.Object
    {
        readonly StreamReader reader;

        public RandomAccessFile(string name, string mode)
        {
            // Only read mode is supported, where Java also takes "rw", "rws" and "rwd".
            if (mode != "r")
            {
                throw new NotImplementedException();
            }
            reader = new StreamReader(new FileStream(name, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        }

        /// <summary>
        /// StreamReader decodes the bytes (UTF-8 by default), where Java's readLine turns each byte
        /// into one character.
        /// </summary>
        public string ReadLine() => reader.ReadLine();

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                reader.Dispose();
            }
        }
    }
}

namespace Java.Text
{
    public class DecimalFormat : Java.Lang.Object
    {
        public DecimalFormat(string pattern)
        {
            Pattern = pattern;
        }

        internal string Pattern { get; }

        // As Java, rounded half to even in the device locale; only the "#" and "0" patterns .NET reads
        // alike. Java writes "0" where the pattern leaves no digit.
        public string Format(double number)
        {
            var dot = Pattern.IndexOf('.');
            var decimals = dot < 0 ? 0 : Pattern.Length - dot - 1;
            var text = Math.Round(number, decimals, MidpointRounding.ToEven).ToString(Pattern, System.Globalization.CultureInfo.CurrentCulture);
            return text.Length == 0 || text == "-" ? "0" : text;
        }
    }
}

namespace Java.Util
{
    public class Locale : Java.Lang.Object
    {
        internal Locale(string language, string country)
        {
            Language = language ?? "";
            Country = country ?? "";
        }

        // The device locale is the machine's culture; English for the invariant one, as Java on a "C" locale.
        public static Locale Default
        {
            get
            {
                var culture = System.Globalization.CultureInfo.CurrentCulture;
                if (culture.Name.Length == 0)
                {
                    return new Locale("en", "");
                }
                var dash = culture.Name.IndexOf('-');
                return new Locale(culture.TwoLetterISOLanguageName, dash < 0 ? "" : culture.Name.Substring(dash + 1));
            }
        }

        public string Language { get; }

        public string Country { get; }
    }

    public abstract class TimeZone : Java.Lang.Object
    {
        // The device time zone is the machine's.
        public static TimeZone Default => new DeviceTimeZone(TimeZoneInfo.Local.Id);

        public abstract string ID { get; }
    }

    sealed class DeviceTimeZone : TimeZone
    {
        internal DeviceTimeZone(string id)
        {
            ID = id;
        }

        public override string ID { get; }
    }
}

namespace Java.Util.Concurrent
{
    public class Semaphore : Java.Lang.Object
    {
        /// <summary>
        /// Both arguments are ignored and no permits are kept, unlike Java's Semaphore.
        /// </summary>
        public Semaphore(int permits, bool fair)
        {
        }
    }
}

namespace Java.Util.Regex
{
    public sealed class Pattern : Java.Lang.Object
    {
        Pattern(string regex)
        {
            // The regex is read with .NET syntax, which differs from Java's: a possessive
            // quantifier such as a*+ is rejected.
            Regex = new System.Text.RegularExpressions.Regex(regex);
        }

        internal System.Text.RegularExpressions.Regex Regex { get; }

        public static Pattern Compile(string regex) => new Pattern(regex);

        public Matcher Matcher(string input) => new Matcher(this, input);
    }

    public sealed class Matcher : Java.Lang.Object
    {
        readonly Pattern pattern;
        readonly string input;
        System.Text.RegularExpressions.Match match;

        internal Matcher(Pattern pattern, string input)
        {
            this.pattern = pattern;
            this.input = input;
        }

        public bool Find()
        {
            match = match == null ? pattern.Regex.Match(input) : match.NextMatch();
            return match.Success;
        }

        public string Group(int group)
        {
            if (match == null || !match.Success)
            {
                throw new InvalidOperationException("No match found");
            }
            // A group number the pattern lacks gives an unsuccessful group and so null, where Java
            // throws IndexOutOfBoundsException.
            var g = match.Groups[group];
            return g.Success ? g.Value : null;
        }
    }
}

namespace Javax.Microedition.Khronos.Egl
{
    public interface EGLConfig
    {
    }
}

namespace Javax.Microedition.Khronos.Opengles
{
    public interface IGL10
    {
        const int GlVendor = 7936;
        const int GlRenderer = 7937;

        void GlClear(int mask);
        string GlGetString(int name);
    }

    public static class GL10
    {
        public const int GlColorBufferBit = 16384;
    }
}
