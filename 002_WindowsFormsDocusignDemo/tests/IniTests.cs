/*
 * Checks Ini against a temporary file. A key given twice keeps its later value, and a section
 * repeated in other case ([MAIN]) merges into the first one. Lookups ignore case, and a missing
 * key gives the passed default. A value written to a new section survives Save and reload, with
 * the file's leading comment kept.
 */
using System;
using System.IO;
using Xunit;

namespace WindowsFormsDocusignDemo.Tests
{
    public class IniTests
    {
        [Fact]
        public void ReadsWritesAndSavesIgnoringCase()
        {
            string file = Path.GetTempFileName();
            File.WriteAllText(file, "; settings\r\n[Main]\r\nName=first\r\nName=second\r\n[Other]\r\nKey=1\r\n[MAIN]\r\nPath=/tmp\r\n");
            Ini ini = new Ini(file);

            // GetValue takes the key first, then the section.
            Assert.Equal("second", ini.GetValue("NAME", "main"));
            Assert.Equal("/tmp", ini.GetValue("path", "Main"));
            Assert.Equal("none", ini.GetValue("Missing", "Main", "none"));

            ini.WriteValue("Log", "New", "yes");
            ini.WriteValue("LOG", "new", "no");
            Assert.Equal("no", ini.GetValue("log", "NEW"));
            ini.Save();

            Ini saved = new Ini(file);
            Assert.Equal(new[] { "Main", "Other", "New" }, saved.GetSections());
            Assert.Equal(new[] { "Name", "Path" }, saved.GetKeys("Main"));
            Assert.Equal("no", saved.GetValue("Log", "New"));
            Assert.StartsWith("; settings", File.ReadAllText(file));
            File.Delete(file);
        }
    }
}
