/*
 * WriteSettingsFile writes data.cfg in the user isolated store, or deletes it when given null, and
 * GameTests uses it too. The tests save and load a Config through SaveLoadManager, and check that
 * an overwrite by shorter content loads cleanly and that a missing or damaged file gives the
 * defaults.
 */
using System.IO;
using System.IO.IsolatedStorage;
using Xunit;

namespace MegaTetris.Tests
{
    public class SaveLoadManagerTests
    {
        internal static void WriteSettingsFile(string text)
        {
            using var store = IsolatedStorageFile.GetUserStoreForDomain();
            if(text == null)
            {
                if(store.FileExists("data.cfg"))
                    store.DeleteFile("data.cfg");
                return;
            }
            using var writer = new StreamWriter(store.CreateFile("data.cfg"));
            writer.Write(text);
        }

        /// <summary>
        /// Packs the four saved values into a tuple so whole configs compare by value in one
        /// assertion.
        /// </summary>
        static object Values(Config config) => (config.X, config.Y, config.IsFullScreen, config.Record);

        [Fact]
        public void SavedConfigLoadsBackOverALongerOne()
        {
            SaveLoadManager.SaveData(new Config { X = 123456, Y = 654321, IsFullScreen = true, Record = 999999999 });
            var shorter = new Config { X = 7, Y = 8, IsFullScreen = false, Record = 45 };
            // The large values come first so the second save is shorter; loading must return only
            // the shorter values, with nothing left over from the first.
            SaveLoadManager.SaveData(shorter);
            Assert.Equal(Values(shorter), Values(SaveLoadManager.LoadData()));
            WriteSettingsFile(null);
        }

        [Theory]
        [InlineData(null)]
        [InlineData("<Config><X>70</X><Y>")]
        [InlineData("<!DOCTYPE Config [<!ENTITY x \"5\">]><Config><X>&x;</X></Config>")]
        public void MissingOrDamagedFileGivesTheDefaults(string fileText)
        {
            WriteSettingsFile(fileText);
            Assert.Equal(Values(new Config()), Values(SaveLoadManager.LoadData()));
            WriteSettingsFile(null);
        }
    }
}
