/*
 * Checks that SetRUS(true) writes the Language key to the updater's ini and that SetENG(false)
 * switches the messages back without changing the file. The file is deleted before and after,
 * because UILanguage's static constructor reads it. The shared collection keeps this test from
 * running alongside DownloadTests.
 */
using System.IO;
using GameUpdater;
using Xunit;

namespace GameUpdater.Tests {
    [Collection("Globals")]
    public class UILanguageTests {
        [Fact]
        public void SetRUSSavesTheChoiceAndSetENGFalseSavesNothing() {
            var config = IniFiles.GetUpdaterConfigName();
            File.Delete(config);

            UILanguage.SetENG(false);
            Assert.False(File.Exists(config));
            var english = UILanguage.GetVariable(9);

            UILanguage.SetRUS(true);
            Assert.True(UILanguage.isRUS());
            Assert.Equal("Russian", IniFiles.GetValue("L2Updater", "Language", "", config));
            Assert.NotEqual(english, UILanguage.GetVariable(9));

            UILanguage.SetENG(false);
            Assert.Equal(english, UILanguage.GetVariable(9));
            Assert.Equal("Russian", IniFiles.GetValue("L2Updater", "Language", "", config));
            File.Delete(config);
        }
    }
}
