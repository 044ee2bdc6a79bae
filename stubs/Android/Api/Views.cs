// Stand-in for Mono.Android's views, widgets, resources and the other small Android APIs
// Pelnelio calls, kept as plain objects that the phone stand-in shows on its console screen.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;
using AndroidStandIn;

namespace Android.Views
{
    public enum WindowFeatures { ActionBar = 8, NoTitle = 1 }

    public class Window
    {
        public ViewGroup DecorView { get; } = new ViewGroup();
        /// <summary>
        /// Always returns true and ignores the feature, while Android's Window returns whether the
        /// feature is supported.
        /// </summary>
        public bool RequestFeature(WindowFeatures feature) => true;
    }

    public class View
    {
        public int Id { get; set; }
        /// <summary>
        /// Always null here, whereas on Android a view attached to a window gives that window's
        /// token.
        /// </summary>
        public OS.IBinder WindowToken => null;
        public void ClearFocus() { }

        public virtual T FindViewById<T>(int id) where T : View => Id == id ? this as T : null;

        /// <summary>
        /// Only SetText on an EditText has an effect, and true comes back for any action, while
        /// Android returns whether the action was performed.
        /// </summary>
        public bool PerformAccessibilityAction(Accessibility.Action action, OS.Bundle arguments)
        {
            if (action == Accessibility.Action.SetText && this is Widget.EditText editText)
                editText.Text = arguments.GetString(Accessibility.AccessibilityNodeInfo.ActionArgumentSetTextCharsequence);
            return true;
        }
    }

    public class ViewGroup : View
    {
        private readonly List<View> _children = new List<View>();

        public int ChildCount => _children.Count;
        public View GetChildAt(int index) => _children[index];
        public void AddView(View view) => _children.Add(view);

        public override T FindViewById<T>(int id) => base.FindViewById<T>(id) ?? _children.Select(x => x.FindViewById<T>(id)).FirstOrDefault(x => x != null);

        /// <summary>
        /// Builds the views of a layout resource: each element names its view class, android:id
        /// gives its id.
        /// </summary>
        internal void Inflate(Content.Context context, int layoutResId)
        {
            _children.Clear();
            var layout = XDocument.Load(Phone.Current.Resources.GetFilePath(layoutResId));
            // Unlike Android's layout inflation, every element becomes a direct child here, the
            // root and nested ones alike, so the layout's nesting is lost.
            foreach (var element in layout.Descendants())
            {
                // An element name must be a full .NET type name to be found, so a short tag such
                // as EditText gives a plain View.
                var type = Phone.Current.FindType(element.Name.LocalName) ?? typeof(View);
                if (!typeof(View).IsAssignableFrom(type)) type = typeof(View);
                var view = (View)(type.GetConstructor(new[] { typeof(Content.Context) }) != null ? Activator.CreateInstance(type, context) : Activator.CreateInstance(type));
                var id = (string)element.Attribute(XName.Get("id", "http://schemas.android.com/apk/res/android"));
                if (id != null) view.Id = Phone.Current.Resources.GetIdentifier(id.Substring(id.IndexOf('/') + 1), "id", context.PackageName);
                _children.Add(view);
            }
        }
    }
}

namespace Android.Views.InputMethods
{
    public enum HideSoftInputFlags { None = 0, ImplicitOnly = 1 }

    public class InputMethodManager
    {
        public bool HideSoftInputFromWindow(OS.IBinder windowToken, HideSoftInputFlags flags) => true;
    }
}

namespace Android.Views.Accessibility
{
    public enum Action { SetText = 2097152 }

    public static class AccessibilityNodeInfo
    {
        public const string ActionArgumentSetTextCharsequence = "ACTION_ARGUMENT_SET_TEXT_CHARSEQUENCE";
    }
}

namespace Android.Widget
{
    public enum ToastLength { Short = 0, Long = 1 }

    public class Toast
    {
        private string _text;

        /// <summary>
        /// The context and duration are ignored, and only the text reaches the screen.
        /// </summary>
        public static Toast MakeText(Content.Context context, string text, ToastLength duration) => new Toast { _text = text };

        public void Show() => Phone.Current.Screen.ShowToast(_text);
    }

    public class EditText : Views.View
    {
        public EditText()
        {
        }

        public EditText(Content.Context context)
        {
        }

        public string Text { get; set; }
        public string Hint { get; set; }
        public Text.InputTypes InputType { get; set; } = Android.Text.InputTypes.ClassText;
    }
}

namespace Android.Text
{
    [Flags]
    public enum InputTypes { ClassText = 1, TextVariationPassword = 128, TextFlagMultiLine = 131072 }
}

namespace Android.Content.Res
{
    public class DisplayMetrics
    {
        /// <summary>
        /// These are fixed values, whatever the display, where Android reports the device's own.
        /// </summary>
        public int HeightPixels => 2400;
        public int WidthPixels => 1080;
        public float Density => 2.75f;
        public float ScaledDensity => 2.75f;
        public Util.DisplayMetricsDensity DensityDpi => Util.DisplayMetricsDensity.D440;
    }

    public class TypedArray
    {
        private readonly float[] _values;
        internal TypedArray(float[] values) => _values = values;
        public float GetDimension(int index, float defaultValue) => index < _values.Length ? _values[index] : defaultValue;
        public void Recycle() { }
    }

    public class AssetManager
    {
        public Stream Open(string fileName) => File.OpenRead(Path.Combine(Phone.Current.AppFolder, "Assets", fileName));
    }

    /// <summary>
    /// The app's resources as aapt numbered them: the Resource class gives each id its name,
    /// the files under res/ give the values.
    /// </summary>
    public class Resources
    {
        public class Theme
        {
            /// <summary>Only the action bar size is themed here: 56dp.</summary>
            public TypedArray ObtainStyledAttributes(int[] attrs) =>
                new TypedArray(attrs.Select(x => x == Android.Resource.Attribute.ActionBarSize ? 56 * 2.75f : 0f).ToArray());
        }

        public DisplayMetrics DisplayMetrics { get; } = new DisplayMetrics();

        public string GetString(int id)
        {
            if (Android.Resource.String.Names.TryGetValue(id, out var frameworkText)) return frameworkText;
            // An id with no Resource field makes First throw, and a name missing from strings.xml
            // gives null, where Android throws Resources.NotFoundException in both cases.
            var name = Phone.Current.ResourceName(id, "String");
            return XDocument.Load(Path.Combine(Phone.Current.AppFolder, "Resources", "values", "strings.xml"))
                .Root.Elements("string").FirstOrDefault(x => (string)x.Attribute("name") == name)?.Value;
        }

        /// <summary>
        /// The framework package always gives 0 here, though Android finds its own resources by
        /// name.
        /// </summary>
        public int GetIdentifier(string name, string defType, string defPackage) =>
            defPackage == "android" ? 0 : Phone.Current.ResourceId(name, defType);

        /// <summary>
        /// Always 0, whatever the id, where Android returns the resource's dimension in pixels.
        /// </summary>
        public int GetDimensionPixelSize(int id) => 0;

        public Stream OpenRawResource(int id) => File.OpenRead(GetFilePath(id));

        internal string GetFilePath(int id)
        {
            var (folder, name) = Phone.Current.ResourceFile(id);
            return Directory.GetFiles(Path.Combine(Phone.Current.AppFolder, "Resources", folder)).First(x => Path.GetFileNameWithoutExtension(x).Equals(name, StringComparison.OrdinalIgnoreCase));
        }
    }
}

namespace Android.Util
{
    public enum DisplayMetricsDensity { D440 = 440 }
}

namespace Android.Media
{
    public enum Stream { VoiceCall = 0, Notification = 5 }
    public enum AudioUsageKind { VoiceCommunicationSignalling = 3 }
    public enum RingtoneType { Notification = 2 }

    public class AudioAttributes
    {
        public AudioUsageKind Usage { get; private set; }

        public class Builder : IDisposable
        {
            private readonly AudioAttributes _attributes = new AudioAttributes();
            public Builder SetUsage(AudioUsageKind usage) { _attributes.Usage = usage; return this; }
            public AudioAttributes Build() => _attributes;
            public void Dispose() { }
        }
    }

    public static class RingtoneManager
    {
        /// <summary>
        /// The same notification sound address comes back for any ringtone type.
        /// </summary>
        public static Net.Uri GetDefaultUri(RingtoneType type) => Net.Uri.Parse("content://settings/system/notification_sound");
    }
}

namespace Android.Net
{
    public class Uri
    {
        private readonly string _value;
        private Uri(string value) => _value = value;
        public static Uri Parse(string value) => new Uri(value);
        public static Uri FromFile(Java.IO.File file) => new Uri("file://" + file.AbsolutePath);
        public string Path => _value.StartsWith("file://") ? _value.Substring(7) : new System.Uri(_value).AbsolutePath;
        public string LastPathSegment => System.IO.Path.GetFileName(Path);
        public override string ToString() => _value;
    }
}

namespace Android.Graphics
{
    public struct Color
    {
        public byte R, G, B, A;
        public static Color Rgb(int red, int green, int blue) => new Color { R = (byte)red, G = (byte)green, B = (byte)blue, A = 255 };
    }
}

namespace Android
{
    public static class Manifest
    {
        public static class Permission
        {
            public const string Camera = "android.permission.CAMERA";
            public const string ReadExternalStorage = "android.permission.READ_EXTERNAL_STORAGE";
            public const string WriteExternalStorage = "android.permission.WRITE_EXTERNAL_STORAGE";
        }
    }

    /// <summary>The framework's own resources, with their Android ids.</summary>
    public static class Resource
    {
        public static class String
        {
            public const int Cancel = 17039360;
            public const int Ok = 17039370;

            internal static readonly Dictionary<int, string> Names = new Dictionary<int, string> { { Cancel, "Cancel" }, { Ok, "OK" } };
        }

        public static class Attribute
        {
            public const int ActionBarSize = 16843499;
        }
    }
}

namespace Java.IO
{
    public class File
    {
        public File(string path) => AbsolutePath = System.IO.Path.GetFullPath(path);
        public string AbsolutePath { get; }
    }
}

namespace Java.Util
{
    /// <summary>The phone's language setting: PHONE_LOCALE, else English (United States).</summary>
    public class Locale
    {
        private readonly string _tag;
        private Locale(string tag) => _tag = tag;
        public static Locale Default { get; } = new Locale(System.Environment.GetEnvironmentVariable("PHONE_LOCALE") ?? "en-US");
        public string ToLanguageTag() => _tag;
    }
}

namespace Java.Lang
{
    public class Throwable : System.Exception
    {
        public Throwable(string message, System.Exception inner) : base(message, inner)
        {
        }

        public static Throwable FromException(System.Exception exception) => new Throwable(exception.Message, exception);
    }
}
