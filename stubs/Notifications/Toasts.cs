// Plain stand-in of Windows toasts (Microsoft.Toolkit.Uwp.Notifications): ToastContentBuilder.Show
// writes the toast to standard output instead of showing it:
//   toast: <text> | <text> (<toast arguments>) [button: <content> (<button arguments>)]
// A click on a toast or one of its buttons is made by the host with
// ToastNotificationManagerCompat.Activate(arguments), which raises OnActivated as Windows would.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Microsoft.Toolkit.Uwp.Notifications
{
    public enum ToastDuration
    {
        Short,
        Long,
    }

    /// <summary>Lets the caller set what Windows keeps of a toast (here only its expiry) before it is shown.</summary>
    public delegate void CustomizeToast(ToastNotification toast);

    /// <summary>
    /// Stands in for Windows.UI.Notifications.ToastNotification, which the real library hands to
    /// CustomizeToast; the stand-in keeps the expiry and shows it nowhere.
    /// </summary>
    public class ToastNotification
    {
        internal ToastNotification()
        {
        }

        public DateTimeOffset? ExpirationTime { get; set; }
    }

    public interface IToastButton
    {
    }

    public class ToastButton : IToastButton
    {
        private readonly ToastArguments arguments = new ToastArguments();

        public string Content { get; private set; }

        internal string Arguments => this.arguments.ToString();

        public ToastButton SetContent(string content)
        {
            this.Content = content;
            return this;
        }

        public ToastButton AddArgument(string key, string value)
        {
            this.arguments.Add(key, value);
            return this;
        }
    }

    public class ToastContentBuilder
    {
        private readonly List<string> texts = new List<string>();
        private readonly List<IToastButton> buttons = new List<IToastButton>();
        private readonly ToastArguments arguments = new ToastArguments();

        public ToastDuration Duration { get; private set; } = ToastDuration.Short;

        public ToastContentBuilder AddText(string text)
        {
            this.texts.Add(text);
            return this;
        }

        public ToastContentBuilder AddButton(IToastButton button)
        {
            this.buttons.Add(button);
            return this;
        }

        public ToastContentBuilder SetToastDuration(ToastDuration duration)
        {
            this.Duration = duration;
            return this;
        }

        /// <summary>An argument of the toast itself, given to OnActivated when the toast's body is clicked.</summary>
        public ToastContentBuilder AddArgument(string key, string value)
        {
            this.arguments.Add(key, value);
            return this;
        }

        public void Show()
        {
            this.Show(null);
        }

        /// <summary>Lets customize set the toast's expiry, then writes the toast to standard output.</summary>
        public void Show(CustomizeToast customize)
        {
            customize?.Invoke(new ToastNotification());

            var line = new StringBuilder("toast: ").Append(string.Join(" | ", this.texts));
            if (this.arguments.Count > 0)
            {
                line.Append(" (").Append(this.arguments).Append(')');
            }

            foreach (var button in this.buttons.OfType<ToastButton>())
            {
                line.Append(" [button: ").Append(button.Content).Append(" (").Append(button.Arguments).Append(")]");
            }

            Console.WriteLine(line.ToString());
        }
    }

    /// <summary>
    /// A toast's arguments: "key=value;key2=value2" (a key alone has no "="). In keys and values
    /// '%', ';' and '=' are written %25, %3B and %3D; Parse reads the same format back.
    /// </summary>
    public class ToastArguments : IEnumerable<KeyValuePair<string, string>>
    {
        private readonly List<KeyValuePair<string, string>> pairs = new List<KeyValuePair<string, string>>();

        public int Count => this.pairs.Count;

        /// <summary>The value of a key; a missing key throws KeyNotFoundException.</summary>
        public string this[string key]
        {
            get
            {
                if (this.TryGetValue(key, out var value))
                {
                    return value;
                }

                throw new KeyNotFoundException("The toast arguments have no \"" + key + "\".");
            }

            set
            {
                this.Add(key, value);
            }
        }

        public static ToastArguments Parse(string toastArgumentsStr)
        {
            var result = new ToastArguments();
            if (string.IsNullOrWhiteSpace(toastArgumentsStr))
            {
                return result;
            }

            foreach (var pair in toastArgumentsStr.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
            {
                var equals = pair.IndexOf('=');
                if (equals < 0)
                {
                    result.Add(Decode(pair), null);
                }
                else
                {
                    result.Add(Decode(pair.Substring(0, equals)), Decode(pair.Substring(equals + 1)));
                }
            }

            return result;
        }

        /// <summary>Adds a key, or replaces its value.</summary>
        public ToastArguments Add(string key, string value)
        {
            if (key == null)
            {
                throw new ArgumentNullException(nameof(key));
            }

            this.pairs.RemoveAll(p => p.Key == key);
            this.pairs.Add(new KeyValuePair<string, string>(key, value));
            return this;
        }

        public bool TryGetValue(string key, out string value)
        {
            foreach (var pair in this.pairs)
            {
                if (pair.Key == key)
                {
                    value = pair.Value;
                    return true;
                }
            }

            value = null;
            return false;
        }

        public bool Contains(string key)
        {
            return this.TryGetValue(key, out _);
        }

        public override string ToString()
        {
            return string.Join(";", this.pairs.Select(p => p.Value == null ? Encode(p.Key) : Encode(p.Key) + "=" + Encode(p.Value)));
        }

        public IEnumerator<KeyValuePair<string, string>> GetEnumerator()
        {
            return this.pairs.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return this.GetEnumerator();
        }

        private static string Encode(string text)
        {
            return text.Replace("%", "%25").Replace(";", "%3B").Replace("=", "%3D");
        }

        private static string Decode(string text)
        {
            return text.Replace("%3D", "=").Replace("%3d", "=").Replace("%3B", ";").Replace("%3b", ";").Replace("%25", "%");
        }
    }

    public class ToastNotificationActivatedEventArgsCompat
    {
        internal ToastNotificationActivatedEventArgsCompat(string argument)
        {
            this.Argument = argument;
        }

        /// <summary>The arguments of the clicked toast or button, in ToastArguments' format.</summary>
        public string Argument { get; }
    }

    public delegate void OnActivated(ToastNotificationActivatedEventArgsCompat e);

    public static class ToastNotificationManagerCompat
    {
        /// <summary>Raised when the user clicks a toast or one of its buttons.</summary>
        public static event OnActivated OnActivated;

        /// <summary>
        /// Host only (Windows raises OnActivated on a click): clicks a shown toast or button whose
        /// arguments are given (as printed by Show), raising OnActivated on the calling thread.
        /// </summary>
        public static void Activate(string arguments)
        {
            OnActivated?.Invoke(new ToastNotificationActivatedEventArgsCompat(arguments));
        }
    }
}
