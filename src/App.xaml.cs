using System.Windows;
using System.Windows.Media.Animation;

namespace HID_App
{
    /// <summary>
    /// Class to hold Boot Configurations
    /// </summary>
    public class BootConfig {
        /// <summary>
        /// Fields left unassigned stay null.
        /// </summary>
        public string ConfigName;
        /// <summary>
        /// Kept as text; nothing here parses or validates the address.
        /// </summary>
        public string CodeAddress;
        public string IOInfo;
        public string MemoryInfo;
    }; // BootConfigs
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
    }
}
