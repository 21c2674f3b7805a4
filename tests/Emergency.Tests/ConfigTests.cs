/*
 * Tests XmlConfig and MemoryConfig against one in-memory app.config that holds three kinds of
 * section. Load parses a fresh copy for each test, so Set calls in one test never reach another.
 * Keys are group/section/name paths, and the tests fix how lookups, writes, typed parsing and
 * defaults behave on present, missing and wrongly typed keys.
 */
using System.Collections.Generic;
using System.IO;
using System.Text;
using Prisatro.Application.Config;
using Xunit;

namespace Emergency.Tests
{
    public class ConfigTests
    {
        /// <summary>
        /// Three section kinds: a ClientSettingsSection keeps values in setting/value elements, the
        /// custom Tour section keeps its data as attributes, and the NameValueSectionHandler
        /// section is a list of add key/value pairs. Single quotes keep the C# literal free of
        /// escapes.
        /// </summary>
        private const string AppConfig =
            "<configuration><configSections>" +
            "<sectionGroup name='applicationSettings'>" +
            "<section name='Client' type='System.Configuration.ClientSettingsSection, System' />" +
            "<section name='Tour' type='Tour.TourConfiguration, Tour' /></sectionGroup>" +
            "<sectionGroup name='appSettings2'><section name='Main' type='System.Configuration.NameValueSectionHandler' /></sectionGroup>" +
            "</configSections>" +
            "<applicationSettings><Client><setting name='Verbose' serializeAs='String'><value>ja</value></setting></Client>" +
            "<Tour Company='ACME' Name='North' Version='7' /></applicationSettings>" +
            "<appSettings2><Main><add key='Count' value='42' /><add key='Mode' value='write' /></Main></appSettings2>" +
            "</configuration>";

        private static XmlConfig Load()
        {
            XmlConfig config = new XmlConfig();
            config.Load(new MemoryStream(Encoding.ASCII.GetBytes(AppConfig)));
            return config;
        }

        [Fact]
        public void XmlConfigReadsAndWritesBothSectionTypes()
        {
            XmlConfig config = Load();

            Assert.Equal("ja", config.Get("applicationSettings/Client/Verbose"));
            Assert.Equal("42", config.Get("appSettings2/Main/Count"));
            // A name of "*" returns the whole section as XML text; it holds Company="ACME" in
            // double quotes although the source uses single ones, so the section comes back
            // reserialized.
            Assert.Contains("Company=\"ACME\"", config.Get("applicationSettings/Tour/*"));
            // GetXml is given the section's type name, which has to match the type registered in
            // configSections; with another type name it throws XmlException (see the second test).
            Assert.Equal("North", config.GetXml("Tour.TourConfiguration", "applicationSettings/Tour").Attributes["Name"].Value);

            config.Set("applicationSettings/Client/Verbose", "nein");
            // Setting a name that does not exist yet adds it, in the settings section here and in
            // the name/value section two lines down.
            config.Set("applicationSettings/Client/Added", "new");
            config.Set("appSettings2/Main/Count", "43");
            config.Set("appSettings2/Main/Other", "x");
            Assert.Equal("nein", config.Get("applicationSettings/Client/Verbose"));
            Assert.Equal("new", config.Get("applicationSettings/Client/Added"));
            Assert.Equal("43", config.Get("appSettings2/Main/Count"));
            Assert.Equal("x", config.Get("appSettings2/Main/Other"));
        }

        [Fact]
        public void XmlConfigRefusesUnknownKeysAndWrongTypes()
        {
            XmlConfig config = Load();

            Assert.Throws<KeyNotFoundException>(() => config.Get("applicationSettings/Client/Missing"));
            // The attributes of a custom section are not keys: Get on Tour/Company throws
            // KeyNotFoundException, and Set on it throws NotImplementedException.
            Assert.Throws<KeyNotFoundException>(() => config.Get("applicationSettings/Tour/Company"));
            Assert.Throws<KeyNotFoundException>(() => config.Get("nogroup/Client/Verbose"));
            // A path with only two parts throws ArgumentException, not KeyNotFoundException.
            Assert.Throws<System.ArgumentException>(() => config.Get("applicationSettings/Client"));
            Assert.Throws<System.Xml.XmlException>(() => config.GetXml("Other.Type", "applicationSettings/Tour"));
            Assert.Throws<System.NotImplementedException>(() => config.Set("applicationSettings/Tour/Company", "x"));
        }

        [Fact]
        public void MemoryConfigReadsThroughAndWritesToItsBase()
        {
            XmlConfig file = Load();
            // The MemoryConfig is built over the XmlConfig. Reads fall through to it, and Set
            // reaches it, which is why the file config then reads 7. A MemoryConfig without a base
            // throws on any unknown key.
            MemoryConfig config = new MemoryConfig(file);

            Assert.Equal("42", config.Get("appSettings2/Main/Count"));
            config.Set("appSettings2/Main/Count", "7");
            Assert.Equal("7", file.Get("appSettings2/Main/Count"));
            Assert.Throws<KeyNotFoundException>(() => new MemoryConfig().Get("a/b/c"));
        }

        [Fact]
        public void TypedLookupsParseAndFallBack()
        {
            XmlConfig config = Load();

            // "ja" reads as true. "42" is not a boolean and throws FormatException even though a
            // default is given, so the default only applies when the key is missing.
            Assert.True(config.IsTrue("applicationSettings/Client/Verbose"));
            Assert.False(config.IsTrue("applicationSettings/Client/Missing", false));
            Assert.Throws<System.FormatException>(() => config.IsTrue("appSettings2/Main/Count", true));
            Assert.Equal(42, config.GetInt("appSettings2/Main/Count"));
            Assert.Equal(5, config.GetInt("appSettings2/Main/Missing", 5));
            // The stored value is lower-case "write" and still parses to FileAccess.Write, so
            // GetEnum matches enum names ignoring case. A missing key gives the default.
            Assert.Equal(FileAccess.Write, config.GetEnum("appSettings2/Main/Mode", FileAccess.Read));
            Assert.Equal(FileAccess.Read, config.GetEnum("appSettings2/Main/Missing", FileAccess.Read));
            Assert.True(config.ContainsKey("appSettings2/Main/Mode"));
            Assert.False(config.ContainsKey("appSettings2/Main/Missing"));

            // SetDefault only writes when the key is missing: Count keeps 42 and Fresh gets 1.
            config.SetDefault("appSettings2/Main/Count", "1");
            config.SetDefault("appSettings2/Main/Fresh", "1");
            Assert.Equal("42", config.Get("appSettings2/Main/Count"));
            Assert.Equal("1", config.Get("appSettings2/Main/Fresh"));
        }
    }
}
