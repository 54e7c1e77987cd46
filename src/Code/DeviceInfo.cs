/*
 * Holds one device's state for WPF binding. UpdateFrom reads a profile dictionary and stores the
 * name, model and in-use user. It records the interface under its MAC through SetDeviceNet, and
 * entries accumulate, so a device seen through several MACs keeps them all. UpdateDescription
 * turns the model, the interfaces and the user into a multi-line tooltip. FontColor turns black
 * while any interface is alive.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SolvoNo
{
    public class DeviceInfo : INotifyPropertyChanged
    {
        public static readonly Brush       Brush_OnlineFontColor  = Brushes.Black;
        public static readonly Brush       Brush_OfflineFontColor = Brushes.Gray;
        public static readonly ImageSource Image_CheckBitmap      = new BitmapImage(new Uri("pack://application:,,,/Resources/check_16.png"));
        public event PropertyChangedEventHandler PropertyChanged;
        public string      Device_ID;
        public ImageSource Device_IsActive;
        // the user of the device, as its announcement says in "InUse="; null when it is not in use
        public string      Device_InUse;
        /// <summary>
        /// Keyed by MAC. SetDeviceNet adds entries and this class never removes them.
        /// </summary>
        public Dictionary<string, DeviceNetInfo> DeviceNetworkInterface = new Dictionary<string, DeviceNetInfo>();
        private string m_Model;
        private string _Device_Name;
        public  string Device_Name
        {
            get { return _Device_Name; }
            set { _Device_Name = value; OnPropertyChanged("Device_Name"); }
        }
        private string _Device_Description;
        public  string Device_Description
        {
            get { return _Device_Description; }
            set { _Device_Description = value; OnPropertyChanged("Device_Description"); }
        }
        /// <summary>
        /// Starts gray, so the device shows as offline until UpdateFrom sees an alive interface.
        /// </summary>
        private Brush _FontColor = Brush_OfflineFontColor;
        public  Brush FontColor
        {
            get { return _FontColor; }
            set { _FontColor = value; OnPropertyChanged("FontColor"); }
        }
        // return true if the interface is new, or its IP, type or liveness changed
        public bool SetDeviceNet(string mac, string ip, bool isEthernet, bool isAlive)
        {
            DeviceNetInfo netinfo;
            // A MAC not seen before always counts as a change, even when its values equal those of
            // a fresh DeviceNetInfo.
            if (!DeviceNetworkInterface.TryGetValue(mac, out netinfo))
            {
                netinfo = new DeviceNetInfo();
                DeviceNetworkInterface.Add(mac, netinfo);
            }
            else if (netinfo._IP == ip && netinfo._IsEthernet == isEthernet && netinfo._IsAlive == isAlive)
                return false;
            netinfo._IP = ip;
            netinfo._IsEthernet = isEthernet;
            netinfo._IsAlive = isAlive;
            UpdateDescription();
            return true;
        }
        public void UpdateFrom(string mac, Dictionary<string, object> profile)
        {
            object wporp;
            // Liveness comes from the presence of the last-alive key, not from its value.
            bool isAlive = profile.ContainsKey(DeviceProfileManager.DeviceKey_LastAlive);
            Device_Name = profile.TryGetValue("PROP_Name", out wporp) ? (string)wporp : mac;
            m_Model = profile.TryGetValue("PROP_Model", out wporp) ? (string)wporp : null;
            // The user is refreshed only while the device is alive, so an offline profile keeps
            // the last known value. A present key with a null value becomes an empty string, so
            // the device still counts as in use.
            if (isAlive)
                Device_InUse = profile.TryGetValue("PROP_InUse", out wporp) ? ((string)wporp ?? String.Empty) : null;
            if (!SetDeviceNet(mac,
                              profile.TryGetValue("PROP_IP", out wporp) ? (string)wporp : String.Empty,
                              profile.TryGetValue("PROP_NetType", out wporp) && ((string)wporp) == "Ethernet",
                              isAlive))
                UpdateDescription();
            FontColor = IsAnyAlive() ? Brush_OnlineFontColor : Brush_OfflineFontColor;
        }
        // rebuild the tooltip in the current display language
        public void UpdateDescription()
        {
            StringBuilder desc = new StringBuilder();
            if (m_Model != null)
                desc.AppendFormat("{0}: {1}", FindText("model"), m_Model).AppendLine();
            foreach (KeyValuePair<string, DeviceNetInfo> netkv in DeviceNetworkInterface)
            {
                desc.AppendFormat("{0}: {1} ({2})", FindText(netkv.Value._IsEthernet ? "ethernet" : "wireless"), netkv.Value._IP, netkv.Key);
                if (!netkv.Value._IsAlive)
                    desc.Append(" - " + FindText("offline"));
                desc.AppendLine();
            }
            // The user is shown only while some interface is alive, so a value kept from an
            // earlier profile stays hidden while offline.
            if (Device_InUse != null && IsAnyAlive())
                desc.AppendFormat("{0}: {1}", FindText("in_use"), Device_InUse);
            // TrimEnd drops the newline left by the last AppendLine. With no model, interfaces or
            // user, the result is an empty string.
            Device_Description = desc.ToString().TrimEnd();
        }
        private bool IsAnyAlive()
        {
            foreach (DeviceNetInfo dni in DeviceNetworkInterface.Values)
            {
                if (dni._IsAlive)
                    return true;
            }
            return false;
        }
        private static string FindText(string key)
        {
            // Looks the key up in the application resources, which is how the text follows the
            // display language. The resource must be a string for the cast.
            return (string)Application.Current.FindResource(key);
        }
        private void OnPropertyChanged(string name)
        {
            if (PropertyChanged != null)
                PropertyChanged(this, new PropertyChangedEventArgs(name));
        }
    }
}
