/*
 * Keeps five user-scoped values, each stored under its property name through the base indexer and
 * defaulting to its attribute's text when nothing is saved yet.
 */
namespace programm.Properties {
    using MetroFramework;
    using System.Configuration;
    using System.IO.Ports;

    // The connection settings and theme that are kept from one start to the next.
    internal sealed class Settings : ApplicationSettingsBase {
        /// <summary>
        /// Synchronized wraps the one shared instance so that reads and writes from several threads
        /// are serialized.
        /// </summary>
        public static Settings Default { get; } = (Settings)Synchronized(new Settings());

        [UserScopedSetting, DefaultSettingValue("9600")]
        public int BaudRate {
            get { return (int)this["BaudRate"]; }
            set { this["BaudRate"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("None")]
        public Parity Parity {
            get { return (Parity)this["Parity"]; }
            set { this["Parity"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("One")]
        public StopBits StopBits {
            get { return (StopBits)this["StopBits"]; }
            set { this["StopBits"] = value; }
        }

        [UserScopedSetting, DefaultSettingValue("Default")]
        public MetroThemeStyle Theme {
            get { return (MetroThemeStyle)this["Theme"]; }
            set { this["Theme"] = value; }
        }

        /// <summary>
        /// A byte, so a saved unit address stays within 0 to 255; the first start asks unit 1.
        /// </summary>
        [UserScopedSetting, DefaultSettingValue("1")]
        public byte UnitIdentifier {
            get { return (byte)this["UnitIdentifier"]; }
            set { this["UnitIdentifier"] = value; }
        }
    }
}
