/*
 * Prepares configuration for the tests. TestConfig writes the shipped common settings, with
 * optional overrides, into a temporary file whose appSettings section is marked as protected. When
 * the .NET configuration system reads that section, TestConfigProvider turns the Base64 text back
 * into XML. TestSystemDb uses the same settings to locate and reset the system database and to
 * open it with the configured password. Parallel runs are off for the assembly because these
 * helpers set a static config path that every test shares.
 */
using System;
using System.Collections.Specialized;
using System.Configuration;
using System.IO;
using System.Linq;
using System.Text;
using System.Xml;
using System.Xml.Linq;
using MIROVIA.BrareNor.SystemInformation.Common.Configuration;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Suite.Tests.Helpers
{
    /// <summary>
    /// Writes the shipped App.Common.config as an already protected section (provider TestConfigProvider,
    /// declared in the test App.config) and points AppCommonConfig at it.
    /// </summary>
    public static class TestConfig
    {
        /// <summary>
        /// Each override removes any add element with that key and appends a new one, so a key
        /// missing from the shipped file gets added: Use(("K", "v")) leaves exactly one add for K
        /// with value v. Every call writes a new file and points AppCommonConfig at it.
        /// </summary>
        public static string Use(params (string Key, string Value)[] overrides)
        {
            var shipped = XDocument.Load(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "App.Common.config"));
            var settings = shipped.Root.Element("appSettings");
            foreach (var (key, value) in overrides)
            {
                settings.Elements("add").Where(e => (string)e.Attribute("key") == key).Remove();
                settings.Add(new XElement("add", new XAttribute("key", key), new XAttribute("value", value)));
            }

            // Base64 of the appSettings XML is the only transformation, and
            // TestConfigProvider.Decrypt reverses it.
            var cipher = Convert.ToBase64String(Encoding.UTF8.GetBytes(settings.ToString()));
            var path = Path.Combine(Path.GetTempPath(), "suite-tests-" + Guid.NewGuid().ToString("N") + ".config");
            new XDocument(new XElement("configuration",
                new XElement("appSettings", new XAttribute("configProtectionProvider", "TestConfigProvider"),
                    new XElement("EncryptedData", new XElement("CipherValue", cipher))))).Save(path);
            AppCommonConfig.ConfigPath = path;
            return path;
        }
    }

    public static class TestSystemDb
    {
        /// <summary>Uses the test config and starts from an empty system database.</summary>
        public static void UseFresh()
        {
            TestConfig.Use();
            var file = MIROVIA.BrareNor.SystemInformation.Common.SystemEnvironment.GetSystemDbFileFullName();
            File.Delete(file);
            // Also removes the sibling log file: ChangeExtension with null strips the extension,
            // so a name such as data.db gives data-log.db.
            File.Delete(Path.ChangeExtension(file, null) + "-log.db");
        }

        /// <summary>
        /// Returns a new manager on each call for the caller to dispose, opened with the configured
        /// DB_PASSWORD so it reads what the models write.
        /// </summary>
        public static MIROVIA.BrareNor.SystemInformation.DbAccess.LiteDbManager Open() =>
            new MIROVIA.BrareNor.SystemInformation.DbAccess.LiteDbManager(
                MIROVIA.BrareNor.SystemInformation.Common.SystemEnvironment.GetSystemDbFileFullName(), AppCommonConfig.GetValue("DB_PASSWORD"));
    }

    public class TestConfigProvider : ProtectedConfigurationProvider
    {
        public override XmlNode Decrypt(XmlNode encryptedNode)
        {
            var doc = new XmlDocument();
            // The EncryptedData node's inner text is the Base64 written by TestConfig.Use;
            // trimming drops the whitespace the XML layout may add around it.
            doc.LoadXml(Encoding.UTF8.GetString(Convert.FromBase64String(encryptedNode.InnerText.Trim())));
            return doc.DocumentElement;
        }

        /// <summary>
        /// Only reading is needed, because the tests write the protected section themselves.
        /// </summary>
        public override XmlNode Encrypt(XmlNode node) => throw new NotSupportedException();

        /// <summary>
        /// The base provider receives only the name; settings declared with the provider are not
        /// passed on.
        /// </summary>
        public override void Initialize(string name, NameValueCollection config) => base.Initialize(name, new NameValueCollection());
    }
}
