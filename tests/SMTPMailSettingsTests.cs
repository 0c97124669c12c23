/*
 * Tests SMTPMailSettings: its range check on Port, its address-list check on To, and its implicit
 * conversions to and from an XML string.
 */
using System;
using DrareRia.V8AccountManagement;
using Xunit;

namespace DrareRia.V8AccountManagement.Tests
{
    public class SMTPMailSettingsTests
    {
        [Fact]
        public void PortMustLieBetween1And8080()
        {
            SMTPMailSettings s = new SMTPMailSettings();
            // Both bounds, 1 and 8080, are accepted. A rejected value leaves the last good one,
            // 8080, in place.
            s.Port = 1;
            s.Port = 8080;
            Assert.Throws<ArgumentOutOfRangeException>(() => s.Port = 8081);
            Assert.Throws<ArgumentOutOfRangeException>(() => s.Port = 0);
            Assert.Equal(8080, s.Port);
        }

        [Fact]
        public void ToTakesOnlyAListOfAddresses()
        {
            SMTPMailSettings s = new SMTPMailSettings();
            // Case is not checked, and several addresses may be given separated by "; ". A
            // rejected value keeps the previous list.
            s.To = "Admin@Corp.Example.com";
            s.To = "admin@corp.example.com; help.desk@example.org";
            Assert.Throws<ArgumentException>(() => s.To = "admin at corp");
            Assert.Equal("admin@corp.example.com; help.desk@example.org", s.To);
        }

        [Fact]
        public void StringConversionKeepsEverySetting()
        {
            SMTPMailSettings s = new SMTPMailSettings
            {
                Enabled = true, Server = "mail.corp.example.com", Port = 587, User = "mailer",
                Password = "secret", UseSSL = true, To = "admin@corp.example.com"
            };
            // Implicit conversions turn the settings into a string and back, and all seven values,
            // password included, must survive the round trip.
            string xml = s;
            SMTPMailSettings back = xml;
            Assert.Equal(new object[] { true, "mail.corp.example.com", 587, "mailer", "secret", true, "admin@corp.example.com" },
                new object[] { back.Enabled, back.Server, back.Port, back.User, back.Password, back.UseSSL, back.To });
        }

        [Fact]
        public void StringConversionRefusesNothing()
        {
            // A null in either direction and an empty string all throw ArgumentNullException.
            Assert.Throws<ArgumentNullException>(() => { string xml = (SMTPMailSettings)null; });
            Assert.Throws<ArgumentNullException>(() => { SMTPMailSettings s = (string)null; });
            Assert.Throws<ArgumentNullException>(() => { SMTPMailSettings s = ""; });
        }
    }
}
