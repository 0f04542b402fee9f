/*
 * Checks IniFiles against a temporary file named by a new GUID for each test and deleted in
 * Dispose. The tests cover values that read back through the string and bool overloads, defaults
 * when the file, key or section is missing, and edits that keep unrelated lines.
 */
using System;
using System.IO;
using GameUpdater;
using Xunit;

namespace GameUpdater.Tests {
    public class IniFilesTests : IDisposable {
        private readonly string _file = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");

        public void Dispose() {
            File.Delete(_file);
        }

        [Fact]
        public void ValuesReadBackAsWritten() {
            IniFiles.SetValue("L2Updater", "Language", "Russian", _file);
            IniFiles.SetValue("L2Updater", "FirstRun", false, _file);

            // Section and key are given in a different case than written, so the match must ignore
            // case.
            Assert.Equal("Russian", IniFiles.GetValue("l2updater", "LANGUAGE", "null", _file));
            Assert.False(IniFiles.GetValue("L2Updater", "FirstRun", true, _file));
        }

        [Fact]
        public void MissingKeyOrFileGivesTheDefault() {
            Assert.Equal("null", IniFiles.GetValue("L2Updater", "Language", "null", _file));
            Assert.True(IniFiles.GetValue("L2Updater", "FirstRun", true, _file));

            File.WriteAllLines(_file, new[] { "[Other]", "Language=English" });
            Assert.Equal("null", IniFiles.GetValue("L2Updater", "Language", "null", _file));
        }

        [Fact]
        public void SettingOneKeyKeepsTheOtherLines() {
            File.WriteAllLines(_file, new[] { "; comment", "[LanguageSet]", "Language=eng", "Font=1", "", "[Video]", "Width=800" });

            IniFiles.SetValue("languageset", "language", "rus", _file);
            IniFiles.SetValue("Video", "Height", "600", _file);

            // The existing key is rewritten in place with the caller's spelling, language=rus;
            // Height goes after Width, the last non-blank line of [Video], and the comment and
            // blank line stay.
            Assert.Equal(new[] { "; comment", "[LanguageSet]", "language=rus", "Font=1", "", "[Video]", "Width=800", "Height=600" },
                File.ReadAllLines(_file));
        }
    }
}
