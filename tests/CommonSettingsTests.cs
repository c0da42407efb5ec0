/*
 * Three xUnit facts check Common's settings I/O: a missing file reads as null, a JObject holding a
 * double, an integer and a string survives WriteSettings then ReadSettings, and truncated JSON
 * makes ReadSettings throw. xUnit builds a new instance for each fact, so each fact gets a fresh
 * directory from the constructor, and Dispose removes it.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace _01B_DemoWindows.Tests
{
    /// <summary>
    /// Common.ReadSettings and Common.WriteSettings work relative to the working directory, so each
    /// test runs in a temporary directory of its own that holds a setting/ folder.
    /// </summary>
    public class CommonSettingsTests : IDisposable
    {
        /// <summary>
        /// Read at construction, before the constructor body switches the working directory, so
        /// Dispose can go back to it.
        /// </summary>
        private readonly string previousDirectory = Directory.GetCurrentDirectory();
        private readonly string directory = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public CommonSettingsTests()
        {
            Directory.CreateDirectory(Path.Combine(directory, Common.SETTING_FOLDER));
            Directory.SetCurrentDirectory(directory);
        }

        public void Dispose()
        {
            Directory.SetCurrentDirectory(previousDirectory);
            // The restore has to come first, because Windows refuses to delete a directory that is
            // still the process's working directory.
            Directory.Delete(directory, true);
        }

        [Fact]
        public void ReadSettingsOfMissingFileGivesNull()
        {
            Assert.Null(Common.ReadSettings(Common.SETTING_AREA_CAM_FILENAME));
        }

        [Fact]
        public void WrittenSettingsAreReadBack()
        {
            JObject settings = new JObject();
            settings["gain"] = new JValue(200.5);
            settings["roiWidth"] = new JValue(2048);
            settings["triggerSource"] = new JValue("1");

            Common.WriteSettings(Common.SETTING_FILENAME, settings);

            Assert.True(File.Exists(Common.SETTING_FOLDER + Common.SETTING_FILENAME));
            // DeepEquals also compares token types, so 200.5, 2048 and "1" must come back as a
            // float, an integer and a string.
            Assert.True(JToken.DeepEquals(settings, Common.ReadSettings(Common.SETTING_FILENAME)));
        }

        [Fact]
        public void ReadSettingsOfMalformedJsonThrows()
        {
            // The text stops after the colon, so the reader runs out of input while it expects a
            // value.
            File.WriteAllText(Common.SETTING_FOLDER + Common.SETTING_LASER_CAM_FILENAME, "{ \"gain\": ");

            Assert.ThrowsAny<JsonReaderException>(() => Common.ReadSettings(Common.SETTING_LASER_CAM_FILENAME));
        }
    }
}
