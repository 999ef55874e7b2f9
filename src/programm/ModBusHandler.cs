namespace programm {
    using MetroFramework.Controls;
    using System;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;

    // Speaks Modbus RTU to one device over a serial port: function 03 reads and function 06
    // writes one holding register.
    public class ModBusHandler {
        private SerialPort port;
        private byte devAddr;
        // The form's thread: a control with no handle yet would run Invoke on the caller's thread.
        private readonly SynchronizationContext context = SynchronizationContext.Current;

        public EnumDeviceType ConnectedDeviceID { get; private set; }

        // Opens the port and reads the type code in register 0 of unit DevAddr. No answer or a
        // code of no known type closes the port again.
        public bool ConnectToDevice(ConnectParam connectParam, int timeout) {
            int code;
            try {
                port = new SerialPort(connectParam.Port, connectParam.Baudrate, connectParam.Parity, 8, connectParam.StopBits) {
                    ReadTimeout = timeout, WriteTimeout = timeout };
                port.Open();
                devAddr = connectParam.DevAddr;
                if (Read(0, out code) && code != 0 && Enum.IsDefined(typeof(EnumDeviceType), code)) {
                    ConnectedDeviceID = (EnumDeviceType)code;
                    return true;
                }
            }
            catch (Exception) {
            }
            Disconnect();
            return false;
        }

        public void Disconnect() {
            if (port != null)
                port.Close();
        }

        // An edited register is not read until Save writes it or Reset allows it again.
        public bool UpdateRegister(ModBusRegister register) {
            if (register.ManualChanged) {
                register.ManualChanged = false;
                register.AllowedUpdate = false;
            }
            int value;
            if (!register.AllowedUpdate)
                return true;
            if (!Read(register.ModBusAddr, out value))
                return false;
            var control = register.VisualObject;
            Action update = () => {
                // An edit made while the answer was on its way is kept.
                if (register.ManualChanged)
                    return;
                register.Value = value;
                // A combo box that shows the new value reports it as an edit; it came from the device.
                register.ManualChanged = false;
                register.Updated = true;
                if (control is MetroTextBox)
                    ((MetroTextBox)control).UseCustomForeColor = false;
                if (control is MetroComboBox)
                    ((MetroComboBox)control).UseCustomForeColor = false;
                if (control != null)
                    control.Refresh();
            };
            // Run on the thread that made the handler, where the edits are made.
            context.Send(x => update(), null);
            return true;
        }

        // Writes a register that the user edited; the others are left as they are.
        public bool WriteRegister(ModBusRegister register) {
            if (register.AllowedUpdate && !register.ManualChanged)
                return true;
            var request = Frame(6, register.ModBusAddr, (ushort)register.Value);
            var answer = Exchange(request, 8);
            if (answer == null || !answer.SequenceEqual(request))
                return false;
            register.ManualChanged = false;
            register.AllowedUpdate = true;
            return true;
        }

        private bool Read(ushort addr, out int value) {
            var answer = Exchange(Frame(3, addr, 1), 7);
            value = answer == null ? 0 : answer[3] << 8 | answer[4];
            return answer != null && answer[1] == 3 && answer[2] == 2;
        }

        private byte[] Frame(byte function, ushort addr, ushort data) {
            var frame = new byte[] { devAddr, function, (byte)(addr >> 8), (byte)addr, (byte)(data >> 8), (byte)data, 0, 0 };
            ushort crc = Crc(frame, 6);
            frame[6] = (byte)crc;
            frame[7] = (byte)(crc >> 8);
            return frame;
        }

        // Sends a request and returns the answer of the given length, or null when it does not
        // come in time, is not from this unit or fails its CRC.
        private byte[] Exchange(byte[] request, int length) {
            var answer = new byte[length];
            try {
                port.DiscardInBuffer();
                port.Write(request, 0, request.Length);
                for (int count = 0; count < length; )
                    count += port.Read(answer, count, length - count);
            }
            catch (Exception) {
                return null;
            }
            bool valid = answer[0] == devAddr && Crc(answer, length - 2) == (answer[length - 2] | answer[length - 1] << 8);
            return valid ? answer : null;
        }

        private static ushort Crc(byte[] data, int length) {
            ushort crc = 0xFFFF;
            for (int i = 0; i < length; i++) {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (ushort)((crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1);
            }
            return crc;
        }
    }
}
