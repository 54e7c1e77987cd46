/*
 * Checks DeviceProfileManager against real INI files in a fresh temporary directory: settings
 * survive SaveAsIniFile and GetFromIniFile, a load-and-save pass filters device sections and their
 * keys, and failures show as a null manager, false or negative save codes. Each test builds its
 * own finder.ini path, so tests share no files.
 */
using System;
using System.IO;
using SolvoNo;
using Xunit;

namespace SolvoNo.Tests
{
    // Runs DeviceProfileManager's INI code only: DeviceInfo needs WPF, which Mono does not have.
    public class DeviceProfileManagerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance per test, so each test gets its own random directory, created
        /// in the constructor and deleted with its contents in Dispose.
        /// </summary>
        private string m_Dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

        public DeviceProfileManagerTests()
        {
            Directory.CreateDirectory(m_Dir);
        }

        public void Dispose()
        {
            Directory.Delete(m_Dir, true);
        }

        [Fact]
        public void SettingsComeBackFromTheIniFile()
        {
            string ini = Path.Combine(m_Dir, "finder.ini");
            DeviceProfileManager mgr = new DeviceProfileManager();
            mgr.SetSettings(DeviceProfileManager.SettingKey_Language, "fra");
            // The second value replaces the first, so the reloaded file must hold deu.
            mgr.SetSettings(DeviceProfileManager.SettingKey_Language, "deu");
            mgr.SetSettings(DeviceProfileManager.SettingKey_AutoStart, "0");
            mgr.SetSettings(DeviceProfileManager.SettingKey_LogFile, @"C:\finder.log");
            Assert.Equal(0, mgr.SaveAsIniFile(ini));

            DeviceProfileManager loaded = DeviceProfileManager.GetFromIniFile(ini);
            Assert.Equal("deu", loaded.GetSettings("FinderDisplayLanguage"));
            // The default 1 would come back if AutoStartFinder were lost; the saved 0 must win.
            Assert.Equal("0", loaded.GetSettings("AutoStartFinder", "1"));
            Assert.Equal(@"C:\finder.log", loaded.GetSettings("LogFile"));
            Assert.True(loaded.RemoveSettings("FinderDisplayLanguage"));
            Assert.Null(loaded.GetSettings("FinderDisplayLanguage"));
        }

        [Fact]
        public void DeviceSectionsKeepPreferencesAndInterestPropertiesOnly()
        {
            string ini = Path.Combine(m_Dir, "finder.ini");
            File.WriteAllLines(ini, new string[]
            {
                "; a comment",
                "[Settings]",
                "LogFile=",
                "[00:1b:2c:3d:4e:5f]",
                "PROP_Name=Office scanner",
                "PROP_NetType=Ethernet",
                "PROP_Serial=X1",
                "PREF_Resolution=300",
                "CheckSum=42",
                "[192.168.5.20]",
                "PROP_Model=S-100",
                "[00:1B:2C:3D:4E:5F]",
                "PROP_Name=upper-case MAC",
                "[Printer]",
                "PROP_Name=not a device",
            });
            // Loading and saving the same path runs the filter under test; 0 means the save
            // succeeded.
            Assert.Equal(0, DeviceProfileManager.GetFromIniFile(ini).SaveAsIniFile(ini));

            string saved = File.ReadAllText(ini);
            Assert.Contains("[00:1b:2c:3d:4e:5f]", saved);
            Assert.Contains("PROP_Name=Office scanner", saved);
            Assert.Contains("PROP_NetType=Ethernet", saved);
            Assert.Contains("PREF_Resolution=300", saved);
            Assert.Contains("[192.168.5.20]", saved);
            Assert.Contains("PROP_Model=S-100", saved);
            Assert.DoesNotContain("PROP_Serial", saved);
            Assert.DoesNotContain("CheckSum", saved);
            // Sections named by an upper-case MAC or by no address are dropped, as are keys such
            // as PROP_Serial and CheckSum.
            Assert.DoesNotContain("upper-case MAC", saved);
            Assert.DoesNotContain("not a device", saved);
        }

        [Fact]
        public void RefusesWhatItCannotDo()
        {
            string ini = Path.Combine(m_Dir, "finder.ini");
            // No file exists at this path yet, so loading gives null rather than an empty manager.
            Assert.Null(DeviceProfileManager.GetFromIniFile(ini));

            DeviceProfileManager empty = new DeviceProfileManager();
            Assert.False(empty.RemoveSettings("LogFile"));
            // A manager with nothing to write returns -2.
            Assert.Equal(-2, empty.SaveAsIniFile(ini));

            empty.SetSettings("LogFile", "finder.log");
            Assert.False(empty.RemoveSettings("AutoStartFinder"));
            empty.ReadOnly = true;
            // ReadOnly makes the save return -1 and create no file, even with a setting present.
            Assert.Equal(-1, empty.SaveAsIniFile(ini));
            Assert.False(File.Exists(ini));
        }
    }
}
