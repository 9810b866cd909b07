/*
 * Builds and shows Windows toast notifications for duplicates, sync results, settings problems,
 * upgrades and licensing, each one expiring ExpirationTime seconds after it is shown. Some toasts
 * carry an "action" argument, and the duplicate button also carries a "url". When a toast is
 * activated, HandleToastAction parses these arguments back and picks what to do, so the argument
 * names and NotificationActions values must match on both sides.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using Microsoft.Toolkit.Uwp.Notifications;
using Strings = IxreDex.Resources.IxreDex;

namespace IxreDex.Helpers
{
    [ExcludeFromCodeCoverage]
    public static class ToastNotificationHelper
    {
        private const string UrlArgumentName = "url";
        private const string ActionArgumentName = "action";

        private const int ExpirationTime = 60; // seconds after which notification disappears

        public static void NotifyOfDuplicate(string subject, string url)
        {
            // The arguments sit on the button, so only pressing the button, not clicking the toast
            // body, brings the url to HandleToastAction for opening.
            new ToastContentBuilder()
                .AddText(Strings.Notification_DuplicateTitle)
                .AddText(subject)
                .AddButton(new ToastButton()
                    .SetContent(Strings.Notification_DuplicateButton)
                    .AddArgument(ActionArgumentName, NotificationActions.OpenInMFiles)
                    .AddArgument(UrlArgumentName, url))
                .SetToastDuration(ToastDuration.Short)
                .Show(toast => { toast.ExpirationTime = DateTime.Now.AddSeconds(ExpirationTime); });
        }

        /// <summary>
        /// The same toast as NotifyOfDuplicate but without the button, for a duplicate that has no
        /// url to open.
        /// </summary>
        public static void NotifyOfDuplicateNoPath(string subject)
        {
            new ToastContentBuilder()
                .AddText(Strings.Notification_DuplicateTitle)
                .AddText(subject)
                .SetToastDuration(ToastDuration.Short)
                .Show(toast => { toast.ExpirationTime = DateTime.Now.AddSeconds(ExpirationTime); });
        }

        public static void NotifyOfErrorSyncing()
        {
            new ToastContentBuilder()
                .AddText(Strings.Notification_SyncError)
                .Show(toast => { toast.ExpirationTime = DateTime.Now.AddSeconds(ExpirationTime); });
        }

        public static void NotifyOfSynchronizationStatistics(string text)
        {
            new ToastContentBuilder()
                .AddText(Strings.Notification_SyncStats)
                .AddText(text)
                .Show(toast => { toast.ExpirationTime = DateTime.Now.AddSeconds(ExpirationTime); });
        }

        public static void NotifyOfSettingsReset()
        {
            new ToastContentBuilder()
                .AddText(Strings.InvalidConfigMessage_ConfigReset)
                .Show(toast => { toast.ExpirationTime = DateTime.Now.AddSeconds(ExpirationTime); });
        }

        public static void NotifyOfSettingsError()
        {
            new ToastContentBuilder()
                .AddText(Strings.InvalidConfigMessage_Failure)
                .AddArgument(ActionArgumentName, NotificationActions.HandleCorruptConfig)
                .Show(toast => { toast.ExpirationTime = DateTime.Now.AddSeconds(ExpirationTime); });
        }

        public static void NotifyOfUpgradeRequired()
        {
            new ToastContentBuilder()
                .AddText(Strings.UpgradeRequired)
                .AddArgument(ActionArgumentName, NotificationActions.HandleUpgradeRequired)
                .Show(toast => { toast.ExpirationTime = DateTime.Now.AddSeconds(ExpirationTime); });
        }

        public static void HandleToastAction(ToastNotificationActivatedEventArgsCompat toastArgs)
        {
            // Argument is the activation string the toolkit built from the key/value pairs given
            // to AddArgument.
            var args = ToastArguments.Parse(toastArgs.Argument);

            // Toasts with no action argument, and action values not listed below, are ignored.
            if (args.TryGetValue(ActionArgumentName, out var action))
            {
                switch (action)
                {
                    case NotificationActions.OpenInMFiles:
                        // The url is the one NotifyOfDuplicate put on the button alongside this
                        // action.
                        WindowsFunctions.OpenUrl(args[UrlArgumentName]);
                        break;
                    case NotificationActions.HandleCorruptConfig:
                        Globals.ThisAddIn.ThisAddIn_Quit();
                        break;
                    case NotificationActions.HandleUpgradeRequired:
                        Globals.ThisAddIn.RollBackSettingsAndQuit();
                        break;
                }
            }
        }

        public static void NotifyOfLicenseRequired()
        {
            new ToastContentBuilder()
                .AddText(Strings.LicenseRequired)
                .Show(toast => { toast.ExpirationTime = DateTime.Now.AddSeconds(ExpirationTime); });
        }
    }
}
