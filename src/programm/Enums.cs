namespace programm {
    // What the exchange loop does on its next pass.
    public enum EnumTask { Update, Reset, Save }

    // The device types; the number is the type code that the device holds in register 0.
    public enum EnumDeviceType { None = 0, DO = 1, SMR = 2, DOPRO = 3 }
}
