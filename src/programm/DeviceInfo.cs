namespace programm {
    using System.Collections.Generic;

    // The register map of one device type. Register 0 holds the type code, 1 the serial number and
    // 2 the software version on every type; the type's own registers follow from 3 on.
    public class DeviceInfo {
        private static readonly Dictionary<EnumDeviceType, string[]> registerNames = new Dictionary<EnumDeviceType, string[]> {
            { EnumDeviceType.DO, new[] { "counter_imp_f", "counter_imp_b", "summ_counter_imp_f", "summ_counter_imp_b", "current_time", "on_counter", "alarm_flag",
                "imp_weight", "imp_filter", "alarm_limit", "time_correction", "display_mode", "net_addr" } },
            { EnumDeviceType.DOPRO, new[] { "counter_imp_ckw", "counter_imp_ccwk", "summ_counter_imp_ckw", "summ_counter_imp_ccwk", "current_time", "on_counter", "alarm_flag",
                "frequency", "imp_weight", "imp_filter", "alarm_limit", "time_correction", "display_mode", "net_addr" } },
        };

        private readonly EnumDeviceType deviceType;
        private readonly List<ModBusRegister> registers = new List<ModBusRegister> {
            new ModBusRegister("serial", 1), new ModBusRegister("softWare_version", 2) };

        public DeviceInfo(EnumDeviceType deviceType) {
            this.deviceType = deviceType;
            if (!registerNames.ContainsKey(deviceType))
                return;
            ushort addr = 3;
            foreach (string name in registerNames[deviceType])
                registers.Add(new ModBusRegister(name, addr++));
            // The next DOPRO register holds one option in each of its bits 0..3.
            for (int bit = 0; deviceType == EnumDeviceType.DOPRO && bit < 4; bit++)
                registers.Add(new ModBusRegister("option_bit" + bit, addr, bit));
        }

        public List<ModBusRegister> GetListModBusRegisters() {
            return registers;
        }

        public ModBusRegister GetModBusRegisterByName(string name) {
            return registers.Find(x => x.Name == name);
        }

        public string GetNameDevice() {
            return deviceType.ToString();
        }
    }
}
