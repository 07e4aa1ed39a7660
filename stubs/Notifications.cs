// Stand-in for the Windows Runtime's Windows.UI.Notifications and Windows.Data.Xml.Dom where there is no
// Windows Runtime. The notifier keeps each toast it shows in History; a run or a test clicks a shown
// toast's button with Activate, or dismisses it with Dismiss.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Windows.Foundation;

namespace Windows.Data.Xml.Dom
{
    public sealed class XmlDocument
    {
        private XDocument document = new XDocument();

        public void LoadXml(string xml) => document = XDocument.Parse(xml);

        public string GetXml() => document.ToString(SaveOptions.DisableFormatting);
    }
}

namespace Windows.UI.Notifications
{
    public enum ToastDismissalReason
    {
        UserCanceled = 0,
        ApplicationHidden = 1,
        TimedOut = 2
    }

    public sealed class ToastActivatedEventArgs
    {
        internal ToastActivatedEventArgs(string arguments)
        {
            Arguments = arguments;
        }

        public string Arguments { get; }
    }

    public sealed class ToastDismissedEventArgs
    {
        internal ToastDismissedEventArgs(ToastDismissalReason reason)
        {
            Reason = reason;
        }

        public ToastDismissalReason Reason { get; }
    }

    public sealed class ToastFailedEventArgs
    {
        public Exception ErrorCode { get; internal set; }
    }

    public sealed class ToastNotification
    {
        public ToastNotification(Data.Xml.Dom.XmlDocument content)
        {
            Content = content;
        }

        public Data.Xml.Dom.XmlDocument Content { get; }
        public string Group { get; set; }
        public string Tag { get; set; }

        public event TypedEventHandler<ToastNotification, object> Activated;
        public event TypedEventHandler<ToastNotification, ToastDismissedEventArgs> Dismissed;
        public event TypedEventHandler<ToastNotification, ToastFailedEventArgs> Failed;

        /// <summary>
        /// Clicks the button whose arguments these are, as the user would.
        /// </summary>
        public void Activate(string arguments)
        {
            if (!XDocument.Parse(Content.GetXml()).Descendants("action").Any(x => (string)x.Attribute("arguments") == arguments))
            {
                throw new ArgumentException("No button of this toast carries " + arguments);
            }
            Activated?.Invoke(this, new ToastActivatedEventArgs(arguments));
        }

        public void Dismiss()
        {
            ToastNotificationManager.History.Remove(x => x == this);
            Dismissed?.Invoke(this, new ToastDismissedEventArgs(ToastDismissalReason.UserCanceled));
        }
    }

    public sealed class ToastNotifier
    {
        internal ToastNotifier()
        {
        }

        /// <summary>
        /// Show only records the toast: nothing is displayed and Failed is never raised. A toast
        /// with the same Tag and Group as one already shown is added beside it, where Windows
        /// replaces the earlier toast.
        /// </summary>
        public void Show(ToastNotification notification) => ToastNotificationManager.History.Add(notification);
    }

    public sealed class ToastNotificationHistory
    {
        private readonly List<ToastNotification> shown = new List<ToastNotification>();

        internal ToastNotificationHistory()
        {
        }

        internal void Add(ToastNotification notification)
        {
            lock (shown)
            {
                shown.Add(notification);
            }
        }

        internal void Remove(Predicate<ToastNotification> match)
        {
            lock (shown)
            {
                shown.RemoveAll(match);
            }
        }

        public IReadOnlyList<ToastNotification> GetHistory()
        {
            lock (shown)
            {
                return shown.ToList();
            }
        }

        public void RemoveGroup(string group) => Remove(x => x.Group == group);
    }

    public static class ToastNotificationManager
    {
        public static ToastNotificationHistory History { get; } = new ToastNotificationHistory();

        public static ToastNotifier CreateToastNotifier() => new ToastNotifier();

        public static ToastNotifier CreateToastNotifier(string applicationId) => new ToastNotifier();
    }
}
