/*
 * Tests that CSetting saves and reloads its values through real files in the user profile folder.
 * Each test instance gets its own file name, which Open and Save resolve into that folder, and
 * Dispose deletes the file. The cases are a missing file that Open fills with defaults, a save
 * then a reopen, and a malformed file that Open replaces.
 */
using System;
using System.IO;
using MeldeRel.Define;
using MeldeRel.Setting;
using Xunit;

namespace MeldeRel.Tests
{
    /// <summary>
    /// Each test has a settings file of its own in the profile, named as the program names it.
    /// </summary>
    public class SettingTests : IDisposable
    {
        /// <summary>
        /// The folder the tests expect CSetting to keep its files in; FilePath joins it to the name
        /// with a backslash.
        /// </summary>
        private static readonly string Profile = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        /// <summary>
        /// A new GUID for each test instance keeps one test from reading another test's file.
        /// </summary>
        private readonly string m_Name = "setting-test-" + Guid.NewGuid().ToString("N") + ".txt";

        private string FilePath
        {
            get { return Profile + "\\" + m_Name; }
        }

        public void Dispose()
        {
            // Removes the file the test left behind; File.Delete does not throw when the file is
            // already gone.
            File.Delete(FilePath);
        }

        [Fact]
        public void OpenWithoutAFileWritesTheDefaults()
        {
            var setting = CSetting.Open(m_Name);

            Assert.True(File.Exists(FilePath));
            Assert.True(setting.IsEnableGPS);
            Assert.True(setting.IsStampGPS);
            Assert.Equal(WhiteBalances.Auto, setting.WhiteBalance);
            Assert.Equal(Profile + "\\DCIM\\", setting.SavePath);
            Assert.Equal(new[] { 3264, 2592, 2048, 1920, 1600, 1280 }, setting.RearSizes_Photo.ConvertAll(x => x.Width));
            Assert.Equal(5, setting.RearSizes_Photo_5M.Count);
            Assert.Equal(3, setting.FrontSizes_Photo.Count);
            Assert.Equal(2, setting.FrontSizes_Record.Count);
            Assert.Equal(2, setting.RearSizes_Record.Count);
        }

        [Fact]
        public void SaveThenOpenGivesBackWhatWasSavedWithoutDoublingTheLists()
        {
            var setting = CSetting.Open(m_Name);
            setting.IsEnableGPS = false;
            setting.IsStampGPS = false;
            setting.RearSizes_Photo_Index = 3;
            setting.FrontSizes_Record_Index = 1;
            setting.WhiteBalance = WhiteBalances.Cloudy;
            setting.Last_CameraName = "Front Camera";
            setting.SavePath = "D:\\Photos\\";

            Assert.True(setting.Save(m_Name));
            var again = CSetting.Open(m_Name);

            Assert.False(again.IsEnableGPS);
            Assert.False(again.IsStampGPS);
            Assert.Equal(3, again.RearSizes_Photo_Index);
            Assert.Equal(1, again.FrontSizes_Record_Index);
            Assert.Equal(WhiteBalances.Cloudy, again.WhiteBalance);
            Assert.Equal("Front Camera", again.Last_CameraName);
            Assert.Equal("D:\\Photos\\", again.SavePath);
            // Six entries, the same count as the defaults, show that loading a saved list does not
            // append it to the default list.
            Assert.Equal(6, again.RearSizes_Photo.Count);
            Assert.Equal("1920x1080 2MP(16:9)", again.RearSizes_Photo[3].Describe);
            Assert.Equal(1080, again.RearSizes_Photo[3].Height);
        }

        [Fact]
        public void AnUnreadableFileGivesTheDefaultsAndIsReplaced()
        {
            // Cut-off XML with a value that is not a boolean, so the file cannot be parsed.
            File.WriteAllText(FilePath, "<CSetting><IsEnableGPS>maybe");

            var setting = CSetting.Open(m_Name);

            Assert.True(setting.IsEnableGPS);
            Assert.Equal(6, setting.RearSizes_Photo.Count);
            // A second Open reads the file that the first Open rewrote, which shows that the
            // defaults were saved.
            Assert.True(CSetting.Open(m_Name).IsStampGPS);
        }
    }
}
