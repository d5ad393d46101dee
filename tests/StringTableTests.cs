using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using LumenWorks.Framework.IO.Csv;
using Xunit;

namespace Tests
{
    public class StringTableTests
    {
        /// <summary>
        /// The string table the program ships, read from Zu3D.exe's embedded resource with the
        /// CsvReader call LocalizeTools.LoadStrings makes (LocalizeTools itself holds WPF images
        /// and can't load on mono): every row has a key and a text, no key stands twice (LoadStrings
        /// would keep only the first), and a menu key gives its text.
        /// </summary>
        [Fact]
        public void ShippedTableLoadsWholeAndGivesTheMenuTexts()
        {
            Assembly program = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Zu3D.exe"));
            var strings = new Dictionary<string, string>();
            using (TextReader reader = new StreamReader(program.GetManifestResourceStream("Zu3D.Resources.Localise.strings.csv")))
            using (CsvReader dump = new CsvReader(reader, true))
            {
                Assert.Equal(new[] { "key", "en" }, dump.GetFieldHeaders());
                while (dump.ReadNextRecord())
                {
                    Assert.False(string.IsNullOrWhiteSpace(dump[0]) || string.IsNullOrWhiteSpace(dump[1]), "row " + strings.Count);
                    strings.Add(dump[0], dump[1]);
                }
            }

            Assert.Equal("Export / Make Movie", strings["_Export_/_Make_Movie"]);
            Assert.Equal("Frame rate: ", strings["sckFramerate"]);
        }
    }
}
