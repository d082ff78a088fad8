// STAND-IN for the toast notification toolkit and Windows' notification center. Only the members
// that the client updater's notifier calls. A shown toast is written as an XML file into the
// notification folder (<LocalApplicationData>/ToastNotifications, one file per group and tag,
// replacing the earlier one); History.Remove deletes it. A process started with
// "-ToastActivated [toast file]" counts as started by a click on that toast (default: the newest
// file in the folder) and raises OnActivated with its arguments on a background thread, as Windows
// calls the toolkit's activator.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml;
using Windows.UI.Notifications;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public enum ToastDuration
    {
        Short = 0,
        Long = 1
    }

    public class ToastContentBuilder
    {
        private readonly List<string> _texts = new List<string>();
        private readonly ToastArguments _arguments = new ToastArguments();
        private ToastDuration _duration = ToastDuration.Short;

        public ToastContentBuilder AddText(string text)
        {
            _texts.Add(text);
            return this;
        }

        public ToastContentBuilder AddArgument(string key, Enum value)
        {
            _arguments.Set(key, Convert.ToInt32(value).ToString());
            return this;
        }

        public ToastContentBuilder SetToastDuration(ToastDuration duration)
        {
            _duration = duration;
            return this;
        }

        public ToastContent GetToastContent() => new ToastContent(_texts, _arguments.ToString(), _duration);
    }

    public class ToastContent
    {
        private readonly List<string> _texts;
        private readonly string _launch;
        private readonly ToastDuration _duration;

        internal ToastContent(List<string> texts, string launch, ToastDuration duration)
        {
            _texts = texts;
            _launch = launch;
            _duration = duration;
        }

        /// <summary>The toast XML: &lt;toast launch duration&gt;&lt;visual&gt;&lt;binding&gt;&lt;text/&gt;...</summary>
        public XmlDocument GetXml()
        {
            var doc = new XmlDocument();
            var toast = doc.AppendChild(doc.CreateElement("toast")) as XmlElement;
            toast.SetAttribute("launch", _launch);
            toast.SetAttribute("duration", _duration.ToString().ToLowerInvariant());
            var binding = toast.AppendChild(doc.CreateElement("visual")).AppendChild(doc.CreateElement("binding")) as XmlElement;
            binding.SetAttribute("template", "ToastGeneric");
            foreach (var text in _texts)
            {
                binding.AppendChild(doc.CreateElement("text")).InnerText = text ?? string.Empty;
            }
            return doc;
        }
    }

    /// <summary>Toast arguments, written as "key=value;key=value".</summary>
    public class ToastArguments
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>();

        public static ToastArguments Parse(string text)
        {
            var arguments = new ToastArguments();
            foreach (var pair in (text ?? string.Empty).Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var separator = pair.IndexOf('=');
                if (separator < 0) { arguments.Set(pair, null); }
                else { arguments.Set(pair.Substring(0, separator), pair.Substring(separator + 1)); }
            }
            return arguments;
        }

        internal void Set(string key, string value) => _values[key] = value;

        public bool TryGetValue<T>(string key, out T value) where T : struct, Enum
        {
            value = default(T);
            return _values.TryGetValue(key, out var text) && text != null && Enum.TryParse(text, out value);
        }

        /// <summary>
        /// Keys and values are joined as they stand, unlike the toolkit's ToastArguments, which
        /// percent-encodes '%', ';' and '=' so they come back intact from Parse; here a value
        /// holding ';' or '=' is split differently by Parse.
        /// </summary>
        public override string ToString() => string.Join(";", _values.Select(v => v.Value == null ? v.Key : v.Key + "=" + v.Value));
    }

    public class ToastNotificationActivatedEventArgsCompat
    {
        internal ToastNotificationActivatedEventArgsCompat(string argument) { Argument = argument; }

        public string Argument { get; }
    }

    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    public static class ToastNotificationManagerCompat
    {
        private const string ACTIVATED_SWITCH = "-ToastActivated";
        private static OnActivated _onActivated;
        private static bool _deliveryPending;

        internal static string Folder =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ToastNotifications");

        public static ToastNotificationHistoryCompat History { get; } = new ToastNotificationHistoryCompat();

        /// <summary>Raised, on a background thread, with the arguments of the toast whose click started this process.</summary>
        public static event OnActivated OnActivated
        {
            add
            {
                _onActivated += value;
                if (WasCurrentProcessToastActivated() && !_deliveryPending)
                {
                    _deliveryPending = true;
                    System.Threading.ThreadPool.QueueUserWorkItem(_ => DeliverActivation());
                }
            }
            remove { _onActivated -= value; }
        }

        public static bool WasCurrentProcessToastActivated() =>
            Environment.GetCommandLineArgs().Skip(1).FirstOrDefault() == ACTIVATED_SWITCH;

        public static ToastNotifierCompat CreateToastNotifier() => new ToastNotifierCompat();

        private static void DeliverActivation()
        {
            _onActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat(ReadClickedToastArguments()));
        }

        private static string ReadClickedToastArguments()
        {
            var file = Environment.GetCommandLineArgs().Skip(2).FirstOrDefault()
                ?? (Directory.Exists(Folder) ? new DirectoryInfo(Folder).GetFiles("*.xml").OrderByDescending(f => f.LastWriteTimeUtc).FirstOrDefault()?.FullName : null);
            if (file == null || !File.Exists(file)) { return string.Empty; }
            var doc = new XmlDocument();
            doc.Load(file);
            return doc.DocumentElement.GetAttribute("launch");
        }

        internal static string FileOf(string tag, string group) => Path.Combine(Folder, $"{group}_{tag}.xml");
    }

    public class ToastNotifierCompat
    {
        internal ToastNotifierCompat() { }

        /// <summary>Shows the toast: writes it into the notification folder, replacing one with the same group and tag.</summary>
        public void Show(ToastNotification toast)
        {
            Directory.CreateDirectory(ToastNotificationManagerCompat.Folder);
            toast.Content.Save(ToastNotificationManagerCompat.FileOf(toast.Tag, toast.Group));
        }
    }

    public class ToastNotificationHistoryCompat
    {
        internal ToastNotificationHistoryCompat() { }

        public void Remove(string tag, string group) => File.Delete(ToastNotificationManagerCompat.FileOf(tag, group));
    }
}

namespace Windows.UI.Notifications
{
    public class ToastNotification
    {
        public ToastNotification(XmlDocument content) { Content = content; }

        public XmlDocument Content { get; }
        public string Tag { get; set; }
        public string Group { get; set; }
    }
}
