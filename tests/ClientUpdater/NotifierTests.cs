/*
 * Checks the update toast notifier. LaunchParameters turns an argument array into header, message,
 * duration and response type; the first element is a key and the options may come in any order.
 * Notifier.LaunchNotifier shows a toast, which here appears as an XML file under
 * LocalApplicationData that the test parses.
 */
using System;
using System.IO;
using System.Xml;
using MIROVIA.BrareNor.ClientUpdater.Notifier;
using MIROVIA.BrareNor.ClientUpdater.Notifier.Enums;
using MIROVIA.BrareNor.ClientUpdater.Notifier.Models;
using Microsoft.Toolkit.Uwp.Notifications;
using Xunit;

namespace Suite.Tests.ClientUpdater
{
    public class NotifierTests
    {
        /// <summary>
        /// LaunchNotifier leaves its toast here as XML, and the test reads it back to check what
        /// was shown.
        /// </summary>
        private static readonly string ToastFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "ToastNotifications", "MIROVIA.BrareNor.ClientUpdater_UpdaterNotification.xml");

        [Fact]
        public void LaunchParameters_TakesTheOptionsInAnyOrder()
        {
            // "key" comes before the options, /res takes no value, and "/dur 1" gives a long
            // toast.
            var parameters = new LaunchParameters(new[] { "key", "/dur", "1", "/res", "/msg", "Body text", "/header", "Title" });
            parameters.ParseCommand();

            Assert.Equal("Title", parameters.Header);
            Assert.Equal("Body text", parameters.Message);
            Assert.Equal(ToastDuration.Long, parameters.Duration);
            Assert.Equal(ResponseType.Required, parameters.ResType);

            // Without /res, no response is required.
            parameters = new LaunchParameters(new[] { "key", "/header", "T", "/msg", "M", "/dur", "0" });
            parameters.ParseCommand();
            Assert.Equal(ResponseType.NotRequired, parameters.ResType);
        }

        [Fact]
        public void LaunchParameters_RejectsBadDurationMissingOptionAndWrongCount()
        {
            // A /dur value outside the accepted ones throws FormatException. An unknown option and
            // a missing /dur both throw ArgumentException.
            Assert.Throws<FormatException>(() => new LaunchParameters(new[] { "key", "/header", "T", "/msg", "M", "/dur", "9" }).ParseCommand());
            Assert.Throws<ArgumentException>(() => new LaunchParameters(new[] { "key", "/header", "T", "/msg", "M", "/xxx", "1" }).ParseCommand());
            Assert.Throws<ArgumentException>(() => new LaunchParameters(new[] { "key", "/header", "T", "/msg", "M" }).ParseCommand());
        }

        [Fact]
        public void LaunchNotifier_ShowsTheToastOnlyForAValidCommandLine()
        {
            // The file is deleted first so the existence check reflects only this call. "/dur abc"
            // is invalid, so no toast is written.
            File.Delete(ToastFile);
            new Notifier().LaunchNotifier(new[] { "key", "/header", "T", "/msg", "M", "/dur", "abc" });
            Assert.False(File.Exists(ToastFile));

            new Notifier().LaunchNotifier(new[] { "key", "/header", "Update available", "/msg", "Click to install", "/dur", "1", "/res" });

            var toast = new XmlDocument();
            toast.Load(ToastFile);
            // /res becomes "IsRequireResponse=1" in the launch attribute and "/dur 1" becomes
            // "long". The header is the first text node and the message the second.
            Assert.Equal("IsRequireResponse=1", toast.DocumentElement.GetAttribute("launch"));
            Assert.Equal("long", toast.DocumentElement.GetAttribute("duration"));
            Assert.Equal(new[] { "Update available", "Click to install" }, new[] { toast.SelectNodes("//text")[0].InnerText, toast.SelectNodes("//text")[1].InnerText });
            File.Delete(ToastFile);
        }
    }
}
