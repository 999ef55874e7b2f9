namespace programm {
    using System.IO.Ports;

    // What a connection is opened with: the COM port, its line settings and the unit address.
    public class ConnectParam {
        public ConnectParam(string port, int baudrate, Parity parity, StopBits stopBits, byte devAddr) {
            Port = port;
            Baudrate = baudrate;
            Parity = parity;
            StopBits = stopBits;
            DevAddr = devAddr;
        }

        public string Port { get; set; }
        public int Baudrate { get; set; }
        public Parity Parity { get; set; }
        public StopBits StopBits { get; set; }
        public byte DevAddr { get; set; }
    }
}
