/*
 * Keeps per-MAC device profiles and a settings table, loads and saves them as INI text, merges
 * incoming device reports and tracks which device is active and which devices are online.
 * GetFromIniFile builds a manager and restores the active device from the saved MAC list.
 * AddDeviceInfo merges each report and refreshes its LastAlive time, while UpdateDeviceStatus
 * drops stale times and updates display state. Profiles that share a PROP_DevID form one device:
 * ActiveDevice holds that ID, UpdateActiveDevice turns it into an ordered MAC list stored in the
 * settings, and it sets check marks on the cached DeviceInfo objects that ToDeviceInfo creates.
 * Changes that touch the active device are reported through ActiveDeviceChanged.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.IO;
using System.Windows.Controls;

namespace SolvoNo
{
    internal class DeviceProfileManager
    {
        public const string SettingSection_Name           = "Settings";
        public const string SettingKey_ActiveDevice       = "ActiveDevice";
        public const string SettingKey_AutoStart          = "AutoStartFinder";
        public const string SettingKey_Language           = "FinderDisplayLanguage";
        public const string SettingKey_LogFile            = "LogFile";
        /// <summary>
        /// LastAlive, CheckSum and DeviceInfoReflection live only in memory, because SaveAsIniFile
        /// writes just PREF_ keys and InterestProperties; a reloaded profile therefore starts with
        /// no timestamp, no checksum and no cached DeviceInfo.
        /// </summary>
        public const string DeviceKey_LastAlive           = "LastAlive";
        public const string DeviceKey_InfoCheckSum        = "CheckSum";
        public const string DeviceKey_DeviceInfo          = "DeviceInfoReflection";
        /// <summary>
        /// A reported line with this key supplies the profile key in AddDeviceInfo and is not
        /// itself stored as a property.
        /// </summary>
        public const string Device_ID_KeyName             = "MAC";
        public const int    Const_KeepAliveTimeOut        = 15000;
        /// <summary>
        /// Milliseconds since the last report after which UpdateDeviceStatus treats a profile as
        /// offline, that is 15 seconds.
        /// </summary>
        public const double Const_OfflineTimeout          = 15000.0D;
        /// <summary>
        /// Keyed by MAC, or by an IPv4 string when loaded from INI; several profiles can share one
        /// PROP_DevID, and that shared ID is what ActiveDevice holds.
        /// </summary>
        private Dictionary<string, Dictionary<string, object>> m_DeviceProfiles;
        /// <summary>
        /// Stays null until a Settings section is loaded or a setting is first written; the
        /// settings methods handle null by creating the table or returning a default.
        /// </summary>
        private Dictionary<string, object>                     m_Settings;
        public  static readonly List<string>                   InterestProperties;
        /// <summary>
        /// devinfo is null when the change comes from the ActiveDevice setter or from a newly added
        /// profile; dirty tells whether the stored ActiveDevice setting string changed.
        /// </summary>
        public delegate void ActiveDeviceChangedEventHandler(string device, DeviceInfo devinfo, bool dirty);
        public event ActiveDeviceChangedEventHandler           ActiveDeviceChanged;
        private string   _ActiveDevice;
        /// <summary>
        /// Holds a device ID (PROP_DevID, or the MAC when that is absent), which is not necessarily
        /// a profile key.
        /// </summary>
        public  string   ActiveDevice
        {
            get { return _ActiveDevice; }
            set
            {
                if (_ActiveDevice != value)
                {
                    // Runs before the field is assigned; UpdateActiveDevice works from its
                    // argument, so the setting string and check marks are already updated when the
                    // event fires.
                    bool dirty = UpdateActiveDevice(value);
                    _ActiveDevice = value;
                    if (ActiveDeviceChanged != null)
                        ActiveDeviceChanged(_ActiveDevice, null, dirty);
                }
            }
        }
        /// <summary>
        /// Only SaveAsIniFile consults this flag; in-memory changes are still allowed.
        /// </summary>
        private bool     _ReadOnly;
        public  bool     ReadOnly
        {
            get { return _ReadOnly; }
            set { _ReadOnly = value; }
        }
        // return true if the active device is change (Dirty)
        private bool UpdateActiveDevice(string actdev)
        {
            // update the active indicator of every device, and
            // create the active device string for the settings, like "00:00:00:00:00:00,11:11:11:11:11:11";
            string actdevstr = null;
            // A null device clears every check mark and, further down, removes the ActiveDevice
            // setting.
            if (actdev == null)
        	{
                // remove all device active indicators.
                foreach (KeyValuePair<string, Dictionary<string, object>> dvpkvp in m_DeviceProfiles)
        		{
                    object wpobj;
                    if (dvpkvp.Value.TryGetValue(DeviceKey_DeviceInfo, out wpobj))
                        ((DeviceInfo)wpobj).Device_IsActive = null;
        		}
            }
            else
        	{
                // MACs of the active device, split by network type; each value records whether
                // that profile currently has a LastAlive timestamp.
                Dictionary<string, bool> ethmacs, othermacs;
                ethmacs = new Dictionary<string, bool>();
                othermacs = new Dictionary<string, bool>();
                foreach (KeyValuePair<string, Dictionary<string, object>> dvpkvp in m_DeviceProfiles)
                {
                    object wporp;
                    // A profile's device ID falls back to its key when no PROP_DevID was reported.
                    string dstr = dvpkvp.Value.TryGetValue("PROP_DevID", out wporp) ? (string)wporp : dvpkvp.Key;
                    if (actdev == dstr)
                    {
                        Dictionary<string, bool> macs;
                        macs = (dvpkvp.Value.TryGetValue("PROP_NetType", out wporp) && ((string)wporp) == "Ethernet") ? ethmacs : othermacs;
                        macs.Add(dvpkvp.Key, dvpkvp.Value.ContainsKey(DeviceKey_LastAlive));
                        if (dvpkvp.Value.TryGetValue(DeviceKey_DeviceInfo, out wporp))
                            ((DeviceInfo)wporp).Device_IsActive = DeviceInfo.Image_CheckBitmap;
                    }
                    else 
                    {
                        if (dvpkvp.Value.TryGetValue(DeviceKey_DeviceInfo, out wporp))
                            ((DeviceInfo)wporp).Device_IsActive = null;
                    }
                }
                // Builds the comma list: the first MAC seeds it, alive MACs are prepended and
                // others appended. Ethernet MACs are processed last, so an alive Ethernet MAC ends
                // up first. Example: other A (offline), other B (alive), Ethernet C (alive) gives
                // "A", then "B,A", then "C,B,A".
                foreach (KeyValuePair<string, bool> mkv in othermacs)
                {
                    if (actdevstr == null)
                    {
                        actdevstr = mkv.Key;
                    }
                    else if (mkv.Value)
                    {
                        actdevstr = mkv.Key + "," + actdevstr;
                    }
                    else
                    {
                        actdevstr = actdevstr + "," + mkv.Key;
                    }
                }
                foreach (KeyValuePair<string, bool> mkv in ethmacs)
                {
                    if (actdevstr == null)
                    {
                        actdevstr = mkv.Key;
                    }
                    else if (mkv.Value)
                    {
                        actdevstr = mkv.Key + "," + actdevstr;
                    }
                    else
                    {
                        actdevstr = actdevstr + "," + mkv.Key;
                    }
                }
            }
            // When no profile matches, or the device is null, the setting is removed; the result
            // is dirty only if something was actually removed.
            if (actdevstr == null)
            {
                if (m_Settings != null && m_Settings.ContainsKey(SettingKey_ActiveDevice))
                {
                    m_Settings.Remove(SettingKey_ActiveDevice);
                    return true;
                }
                else
                    return false;
            }
            else if (m_Settings == null)
            {
                m_Settings = new Dictionary<string, object>();
                m_Settings.Add(SettingKey_ActiveDevice, actdevstr);
                return true;
            }
            else
            {
                object prevactdev;
                // An unchanged string means no write and a false (not dirty) result.
                if (m_Settings.TryGetValue(SettingKey_ActiveDevice, out prevactdev))
                {
                    if ((string)prevactdev == actdevstr)
                        return false;
                    m_Settings[SettingKey_ActiveDevice] = actdevstr;
                    return true;
                }
                else
                {
                    m_Settings.Add(SettingKey_ActiveDevice, actdevstr);
                    return true;
                }
            }
        }
        public bool IsDeviceActive(string devmac)
        {
            return IsDeviceActive(devmac, null);
        }
        /// <summary>
        /// Compares the profile's device ID, not its MAC, so every interface of the active device
        /// counts as active; an unknown MAC yields false.
        /// </summary>
        private bool IsDeviceActive(string devmac, Dictionary<string, object> devprop)
        {
            if (devprop == null)
            {
                if (!m_DeviceProfiles.TryGetValue(devmac, out devprop))
                    return false;
            }
            object wporp;
            string devid = devprop.TryGetValue("PROP_DevID", out wporp) ? (string)wporp : devmac;
            return devid == ActiveDevice;
        }
        public bool SetActiveDevice(string devmac)
        {
            return SetActiveDevice(devmac, null);
        }
        /// <summary>
        /// Resolves a MAC to its device ID and goes through the ActiveDevice setter, so the event
        /// fires only if the ID differs; an unknown MAC returns false with no change.
        /// </summary>
        private bool SetActiveDevice(string devmac, Dictionary<string, object> devprop)
        {
            if (devprop == null)
            {
                if (!m_DeviceProfiles.TryGetValue(devmac, out devprop))
                    return false;
            }
            object wporp;
            string devid = devprop.TryGetValue("PROP_DevID", out wporp) ? (string)wporp : devmac;
            ActiveDevice = devid;
            return true;
        }
        /// <summary>
        /// Adds the setting or overwrites it, and always returns true.
        /// </summary>
        public bool SetSettings(string setname, object setval)
        {
            if (m_Settings == null)
    		{
                m_Settings = new Dictionary<string,object>();
                m_Settings.Add(setname, setval);
                return true;
		    }
            else if (m_Settings.ContainsKey(setname))
    		{
                m_Settings[setname] = setval;
		    }
            else
    		{
                m_Settings.Add(setname, setval);
            }
            return true;
        }
        public bool RemoveSettings(string setname)
        {
            return (m_Settings == null) ? false : m_Settings.Remove(setname);
        }
        /// <summary>
        /// defval is returned both when no settings exist and when the key is absent; values read
        /// from INI come back as strings.
        /// </summary>
        public object GetSettings(string setname, object defval = null)
        {
            if (m_Settings == null)
                return defval;
            object retval;
            return m_Settings.TryGetValue(setname, out retval) ? retval : defval;
        }
        public static DeviceProfileManager GetFromIniFile(string inifile)
        {
            // Returns null for a missing, unreadable or empty file, so in that case the caller
            // must create a manager itself.
            if (!File.Exists(inifile))
                return null;
            string[] inilines = null;
            try
            {
                inilines = File.ReadAllLines(inifile);
            }
            catch
            {
                return null;
            }
            if (inilines == null || inilines.Length == 0)
                return null;
            Dictionary<string, Dictionary<string, object>> dproflist = new Dictionary<string, Dictionary<string, object>>();
            string dpname = null;
            Dictionary<string, object> dprof = null;
            DeviceProfileManager retMgr = new DeviceProfileManager();
            // Sections are collected line by line; a section's dictionary is stored only when the
            // next header, or the end of the file, closes it.
            foreach (string iniline in inilines)
            {
                // Only leading spaces are trimmed; a line starting with ';' is a comment.
                string iniline2 = iniline.TrimStart(' ');
                if (iniline2 == String.Empty || iniline2.StartsWith(";"))
                    continue;
                else if (iniline2[0] == '[')
                {
                    if (dpname != null)
                    {
                        // The Settings section becomes m_Settings; any other section survives only
                        // if its name looks like a lowercase MAC or an IPv4 address, and otherwise
                        // it is dropped with its keys.
                        if (dpname == SettingSection_Name)
                            retMgr.m_Settings = dprof;
                        else if (IsIDFormat(dpname) || IsIPFormat(dpname))
                            dproflist.Add(dpname, dprof);
                    }
                    // new device profile
                    int ei = iniline2.IndexOf(']');
                    // A header with no ']' takes the rest of the line as its name.
                    dpname = (ei < 0) ? iniline2.Substring(1) : iniline2.Substring(1, ei - 1);
                    dprof = new Dictionary<string, object>();
                    continue;
                }
                else
                {
                    // Lines without '=' become keys with a null value, matching how SaveAsIniFile
                    // writes null values; the value is everything after the first '=', so values
                    // may themselves contain '='.
                    int ei = iniline2.IndexOf('=');
                    if (ei < 0)
                        dprof.Add(iniline2, null);
                    else
                        dprof.Add(iniline2.Substring(0, ei), iniline2.Substring(ei + 1));
                }
            }
            // Closes the last section, which no following header closed.
            if (dpname != null)
            {
                if (dpname == SettingSection_Name)
                    retMgr.m_Settings = dprof;
                else if (IsIDFormat(dpname) || IsIPFormat(dpname))
                    dproflist.Add(dpname, dprof);
            }
            retMgr.m_DeviceProfiles = dproflist;
            object actdvobj;
            if (retMgr.m_Settings != null && retMgr.m_Settings.TryGetValue(SettingKey_ActiveDevice, out actdvobj))
            {
                // set active device
                string actdvstr = (string)actdvobj;
                // The saved list holds MACs in UpdateActiveDevice's order. The first MAC that
                // matches a loaded profile sets ActiveDevice to that profile's device ID, and MACs
                // with no profile are skipped. Setting it rewrites the ActiveDevice setting from
                // the loaded profiles, none of which carry LastAlive yet.
                foreach (string actdv in actdvstr.Split(','))
                {
                    retMgr.SetActiveDevice(actdv);
                    if (retMgr.ActiveDevice != null)
                        break;
                }
            }
            return retMgr;
        }
        /// <summary>
        /// Returns 0 on success, -1 when ReadOnly, -2 when there is nothing to save and -3 when the
        /// file cannot be opened.
        /// </summary>
        public int SaveAsIniFile(string inifile)
        {
            if (ReadOnly)
                return -1;
            if (m_DeviceProfiles == null && m_Settings == null)
                return -2;
            StreamWriter swr;
            try
            {
                // FileMode.Create truncates an existing file; Encoding.Unicode writes UTF-16
                // little-endian with a byte order mark, which File.ReadAllLines detects on load.
                swr = new StreamWriter(new FileStream(inifile, FileMode.Create, FileAccess.Write, FileShare.None), Encoding.Unicode);
            }
            catch
            {
                return -3;
            }
            if (m_Settings != null)
            {
                swr.WriteLine("[{0}]", SettingSection_Name);
                foreach (KeyValuePair<string, object> setting in m_Settings)
                {
                    if (setting.Value == null)
                        swr.WriteLine(setting.Key);
                    else
                        swr.WriteLine("{0}={1}", setting.Key, setting.Value);
                }
                swr.WriteLine();
            }
            if (m_DeviceProfiles != null)
            {
                foreach (KeyValuePair<string, Dictionary<string, object>> dprof in m_DeviceProfiles)
                {
                    swr.WriteLine("[{0}]", dprof.Key);
                    foreach (KeyValuePair<string, object> dpropkv in dprof.Value)
                    {
                        // Only PREF_ keys and InterestProperties are written, so timestamps,
                        // checksums, cached DeviceInfo objects and all other PROP_ values are lost
                        // on reload.
                        if (dpropkv.Key.StartsWith("PREF_") || InterestProperties.Contains(dpropkv.Key))
                        {
                            if (dpropkv.Value == null)
                                swr.WriteLine(dpropkv.Key);
                            else
                                swr.WriteLine("{0}={1}", dpropkv.Key, dpropkv.Value);
                        }
                    }
                    swr.WriteLine();
                }
            }
            swr.Close();
            return 0;
        }
        /// <summary>
        /// Merges one device report of "key=value" lines into the profiles. It returns the MAC when
        /// the caller should treat the device as new or changed, and null otherwise. When checksum
        /// is given it must be a boxed uint. When poionlyret is true, an existing device yields a
        /// non-null result only if an interest property changed.
        /// </summary>
        public string AddDeviceInfo(IList<string> proplist, object checksum, bool poionlyret)
        {
            string devid = null;
            Dictionary<string, object> devprop = new Dictionary<string, object>();
            {
                int ei;
                foreach (string devline in proplist)
                {
                    // Every reported key except MAC gets the PROP_ prefix, which keeps reported
                    // data apart from PREF_ and internal keys.
                    if ((ei = devline.IndexOf('=')) < 0)
                    {
                        devprop.Add("PROP_" + devline, null);
                    }
                    else
                    {
                        string dkey = devline.Substring(0, ei);
                        string dval = devline.Substring(ei + 1);
                        if (dkey == Device_ID_KeyName)
                            devid = dval;
                        else
                            devprop.Add("PROP_" + dkey, dval);
                    }
                }
            }
            // A report without a MAC line is ignored.
            if (devid == null)
                return null;
            DateTime dnow = DateTime.Now;
            if (m_DeviceProfiles == null)
                m_DeviceProfiles = new Dictionary<string, Dictionary<string, object>>();
            {
                Dictionary<string, object> existdev;
                if (m_DeviceProfiles.TryGetValue(devid, out existdev))
                {
                    // the device is already exist, so update 
                    object wporp;
                    // True when the profile had no LastAlive, meaning it was offline or has not
                    // been seen since loading.
                    bool isNewAlive = false;
                    DeviceInfo oldDevInfo = existdev.TryGetValue(DeviceKey_DeviceInfo, out wporp) ? ((DeviceInfo)wporp) : null;
                    // for KeepAlive time
                    if (existdev.ContainsKey(DeviceKey_LastAlive))
                        existdev[DeviceKey_LastAlive] = dnow;
                    else
                    {
                        existdev.Add(DeviceKey_LastAlive, dnow);
                        isNewAlive = true;
                    }
                    // for checksum
                    if (checksum != null)
                    {
                        if (existdev.TryGetValue(DeviceKey_InfoCheckSum, out wporp))
                        {
                            // Equal checksums mean the report matches what is stored, so only
                            // liveness is refreshed. A device coming back online gets the online
                            // color, and if it is active the ActiveDevice string is rebuilt,
                            // because alive MACs sort first.
                            if (wporp != null && (uint)checksum == (uint)wporp)
                            {
                                // not changed
                                if (isNewAlive)
                                {
                                    if (oldDevInfo != null) 
                                        oldDevInfo.FontColor = DeviceInfo.Brush_OnlineFontColor;
                                    if (IsDeviceActive(devid, existdev))
                                    {
                                        string actdev = ActiveDevice;
                                        bool dirty = UpdateActiveDevice(actdev);
                                        if (ActiveDeviceChanged != null)
                                            ActiveDeviceChanged(actdev, oldDevInfo, dirty);
                                    }
                                }
                                return null;
                            }
                            else
                                existdev[DeviceKey_InfoCheckSum] = checksum;
                        }
                        else
                            existdev.Add(DeviceKey_InfoCheckSum, checksum);
                    }
                    // Taken before the PROP_ keys are replaced, since a changed PROP_DevID would
                    // otherwise hide that this profile was the active one.
                    bool isPrevActiveDevice = IsDeviceActive(devid, existdev);
                    // proplist is primary source of this device profile
                    if (poionlyret)
                    {
                        // Compares InterestProperties between the report and the stored profile;
                        // any added, missing or differing value clears poionlyret so the MAC is
                        // returned. Example: identical Model, IP, Name, NetType and DevID with
                        // only some other PROP_ value changed keeps poionlyret true, and the
                        // result is null.
                        Dictionary<string, string> newinterest = new Dictionary<string, string>(InterestProperties.Count);
                        Dictionary<string, string> previnterest = new Dictionary<string, string>(InterestProperties.Count);
                        // collect interested properties
                        foreach (KeyValuePair<string, object> prop in devprop)
                        {
                            if (InterestProperties.Contains(prop.Key))
                                newinterest.Add(prop.Key, (string)prop.Value);
                        }
                        foreach (KeyValuePair<string, object> prop in existdev)
                        {
                            if (InterestProperties.Contains(prop.Key))
                                previnterest.Add(prop.Key, (string)prop.Value);
                        }
                        if (newinterest.Count == previnterest.Count)
                        {
                            foreach (KeyValuePair<string, string> nprop in newinterest)
                            {
                                string pval;
                                if (!previnterest.TryGetValue(nprop.Key, out pval) || nprop.Value != pval)
                                {
                                    poionlyret = false;
                                    break;
                                }
                            }
                        }
                        else
                            poionlyret = false;
                    }
                    // prpare to update
                    List<string> remkeys = new List<string>(existdev.Keys);
                    // Replaces every reported PROP_ key while keeping PREF_ keys, LastAlive,
                    // CheckSum and the cached DeviceInfo; the key list is copied because the
                    // dictionary cannot be changed while it is being enumerated.
                    foreach (string ek in remkeys)
                    {
                        if (ek.StartsWith("PROP_"))
                            existdev.Remove(ek);
                    }
                    foreach (KeyValuePair<string, object> prop in devprop)
                    {
                        existdev.Add(prop.Key, prop.Value);
                    }
                    // The report may have changed the device ID, so the cached DeviceInfo and
                    // ActiveDevice follow the new one.
                    string newDeviceID = existdev.TryGetValue("PROP_DevID", out wporp) ? (string)wporp : devid;
                    if (oldDevInfo != null)
                        UpdateDeviceInfo(oldDevInfo, newDeviceID, devid, existdev);
                    if (isPrevActiveDevice)
                    {
                        bool dirty = UpdateActiveDevice(newDeviceID);
                        if (newDeviceID != _ActiveDevice)
                        {
                            // Assigned directly, not through the ActiveDevice setter, which would
                            // rebuild the string a second time and raise a second event after the
                            // one below.
                            _ActiveDevice = newDeviceID;
                        }
                        if (ActiveDeviceChanged != null)
                            ActiveDeviceChanged(newDeviceID, oldDevInfo, dirty);
                    }
                }
                else
                {
                    // the device is new
                    devprop.Add(DeviceKey_LastAlive, dnow);
                    // A new profile stores checksum even when it is null; a stored null never
                    // compares equal, so a later report's checksum replaces it.
                    devprop.Add(DeviceKey_InfoCheckSum, checksum);
                    m_DeviceProfiles.Add(devid, devprop);
                    // A new MAC can belong to the device ID that is already active, for example a
                    // second interface, so the string is rebuilt to include it.
                    if (IsDeviceActive(devid, devprop))
                    {
                        bool dirty = UpdateActiveDevice(ActiveDevice);
                        if (ActiveDeviceChanged != null)
                            ActiveDeviceChanged(ActiveDevice, null, dirty);
                    }
                    // A new profile always returns its MAC, whatever poionlyret was.
                    poionlyret = false;
                }
                return poionlyret ? null : devid;
            }
        }
        /// <summary>
        /// Ages out profiles by LastAlive and refreshes each cached DeviceInfo's network state;
        /// returns true if any profile reported within Const_OfflineTimeout. Stale timestamps are
        /// removed only here, so liveness is only as current as the last call.
        /// </summary>
        public bool UpdateDeviceStatus()
        {
            if (m_DeviceProfiles == null)
                return false;
            bool isAnyAlive = false;
            DateTime dnow = DateTime.Now;
            object wpolv;
            foreach (KeyValuePair<string, Dictionary<string, object>> dpropkv in m_DeviceProfiles)
            {
                DeviceInfo oldinfo = (dpropkv.Value.TryGetValue(DeviceKey_DeviceInfo, out wpolv)) ? ((DeviceInfo)wpolv) : null;
                bool testAlive = false;
                bool updateActive = false;
                if (dpropkv.Value.TryGetValue(DeviceKey_LastAlive, out wpolv))
                {
                    // Example: a report 10 s ago gives 10000 < 15000, so the profile is alive; a
                    // report 20 s ago removes LastAlive, so the next report counts as newly alive
                    // in AddDeviceInfo.
                    if ((dnow - (DateTime)wpolv).TotalMilliseconds < Const_OfflineTimeout)
                        testAlive = isAnyAlive = true;
                    else
                    {
                        dpropkv.Value.Remove(DeviceKey_LastAlive);
                        updateActive = true;
                    }
                }
                if (oldinfo != null)
                {
                    // The DeviceInfo receives this MAC's IP, Ethernet type and liveness. Only when
                    // that call returns true is the font color recomputed: online if any of its
                    // interfaces is alive.
                    if (oldinfo.SetDeviceNet(dpropkv.Key,
                                             dpropkv.Value.TryGetValue("PROP_IP", out wpolv) ? ((string)wpolv) : String.Empty,
                                             dpropkv.Value.TryGetValue("PROP_NetType", out wpolv) ? (((string)wpolv) == "Ethernet") : false,
                                             testAlive))
                    {
                        bool isAlive = false;
                        foreach (var dni in oldinfo.DeviceNetworkInterface.Values) 
                        {
                            isAlive |= dni._IsAlive;
                        }
                        oldinfo.FontColor = isAlive ? DeviceInfo.Brush_OnlineFontColor : DeviceInfo.Brush_OfflineFontColor;
                    }
                }
                // When a profile of the active device has just gone offline, the MAC order in the
                // ActiveDevice string changes, so the string is rebuilt and the change announced.
                if (updateActive && IsDeviceActive(dpropkv.Key, dpropkv.Value))
                {
                    bool dirty = UpdateActiveDevice(ActiveDevice);
                    if (ActiveDeviceChanged != null)
                        ActiveDeviceChanged(ActiveDevice, oldinfo, dirty);
                }
            }
            return isAnyAlive;
        }
        /// <summary>
        /// Builds one DeviceInfo per device ID, shares it among all MAC profiles with that ID and
        /// caches it in each profile; returns null when no profiles exist. The first profile met
        /// for an ID supplies the shared object.
        /// </summary>
        public List<DeviceInfo> ToDeviceInfo()
        {
            if (m_DeviceProfiles == null)
                return null;
            Dictionary<string, DeviceInfo> devinfos = new Dictionary<string,DeviceInfo>();
            DeviceInfo olddevinfo;
            object wpolv;
            foreach (KeyValuePair<string, Dictionary<string, object>> dpropkv in m_DeviceProfiles)
            {
                if (dpropkv.Value.TryGetValue(DeviceKey_DeviceInfo, out wpolv))
                {
                    DeviceInfo idevinfo = (DeviceInfo)wpolv;
                    // When a cached object's ID has already been collected, this profile's cache
                    // is replaced by the collected object, which then takes in this MAC's
                    // properties.
                    if (devinfos.TryGetValue(idevinfo.Device_ID, out olddevinfo))
                    {
                        dpropkv.Value[DeviceKey_DeviceInfo] = olddevinfo;
                        olddevinfo.Device_IsActive = (idevinfo.Device_ID == ActiveDevice) ? DeviceInfo.Image_CheckBitmap : null;
                        olddevinfo.UpdateFrom(dpropkv.Key, dpropkv.Value);
                    }
                    else
                        devinfos.Add(idevinfo.Device_ID, idevinfo);
                }
                else
                {
                    string devid = dpropkv.Value.TryGetValue("PROP_DevID", out wpolv) ? ((string)wpolv) : dpropkv.Key;
                    if (!devinfos.TryGetValue(devid, out olddevinfo))
                    {
                        olddevinfo = new DeviceInfo();
                        devinfos.Add(devid, olddevinfo);
                    }
                    UpdateDeviceInfo(olddevinfo, devid, dpropkv.Key, dpropkv.Value);
                    // Add cannot collide here, because this branch runs only when the profile has
                    // no cached entry.
                    dpropkv.Value.Add(DeviceKey_DeviceInfo, olddevinfo);
                }
            }
            return new List<DeviceInfo>(devinfos.Values);
        }
        /// <summary>
        /// Returns the cached DeviceInfo for one MAC, creating and caching it on first use; returns
        /// null for an unknown MAC or when there are no profiles. Unlike the list version, it does
        /// not merge objects across MACs that share an ID.
        /// </summary>
        public DeviceInfo ToDeviceInfo(string devmac)
        {
            if (m_DeviceProfiles == null)
                return null;
            Dictionary<string, object> prop;
            if (m_DeviceProfiles.TryGetValue(devmac, out prop))
            {
                object wpolv;
                if (prop.TryGetValue(DeviceKey_DeviceInfo, out wpolv))
                {
                    return (DeviceInfo)wpolv;
                }
                else
                {
                    string devid = prop.TryGetValue("PROP_DevID", out wpolv) ? ((string)wpolv) : devmac;
                    DeviceInfo retinfo = new DeviceInfo();
                    UpdateDeviceInfo(retinfo, devid, devmac, prop);
                    prop.Add(DeviceKey_DeviceInfo, retinfo);
                    return retinfo;
                }
            }
            return null;
        }
        /// <summary>
        /// Builds the full list, which also fills every profile's cache, and searches it linearly
        /// by device ID; returns null when nothing matches.
        /// </summary>
        public DeviceInfo ToDeviceInfoFromID(string devid)
        {
            if (m_DeviceProfiles == null)
                return null;
            foreach (DeviceInfo devinfo in ToDeviceInfo())
        	{
                if (devid == devinfo.Device_ID)
                    return devinfo;
            }
            return null;
        }
        /// <summary>
        /// Sets the ID, marks the object active when its ID equals ActiveDevice, then lets
        /// DeviceInfo copy the profile's properties for this MAC.
        /// </summary>
        private void UpdateDeviceInfo(DeviceInfo devinfo, string devid, string devmac, Dictionary<string, object> dic)
        {
            devinfo.Device_ID = devid;
            devinfo.Device_IsActive = (devid == ActiveDevice) ? DeviceInfo.Image_CheckBitmap : null;
            devinfo.UpdateFrom(devmac, dic);
        }
        /// <summary>
        /// Accepts only colon-separated lowercase hex MACs: "00:1a:2b:3c:4d:5e" passes, while
        /// "00:1A:2B:3C:4D:5E" or dash-separated forms fail, and INI sections with such names are
        /// dropped on load.
        /// </summary>
        private static bool IsIDFormat(string id)
        {
            if (id == null || id.Length != 17)
                return false;
            string[] segs = id.Split(':');
            if (segs.Length != 6)
                return false;
            for (int i = 0; i < 6; i++)
            {
                if (segs[i].Length != 2)
                    return false;
                char wc = segs[i][0];
                if (wc < '0' || wc > 'f' || (wc > '9' && wc < 'a'))
                    return false;
                wc = segs[i][1];
                if (wc < '0' || wc > 'f' || (wc > '9' && wc < 'a'))
                    return false;
            }
            return true;
        }
        private static bool IsIPFormat(string id)
        {
            if (id == null)
                return false;
            string[] segs = id.Split('.');
            if (segs.Length != 4)
                return false;
            byte wb;
            for (int i = 0; i < 4; i++)
            {
                if (!byte.TryParse(segs[i], out wb))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// InterestProperties decides both which reported keys count as a meaningful change in
        /// AddDeviceInfo and which PROP_ keys SaveAsIniFile persists.
        /// </summary>
        static DeviceProfileManager()
        {
            InterestProperties = new List<string>(new string[]
            {
                "PROP_Model",
                "PROP_IP",
                "PROP_Name",
                "PROP_NetType",
                "PROP_DevID"
            });
        }
    }
}
