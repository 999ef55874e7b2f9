namespace programm {
    using MetroFramework.Controls;
    using System;
    using System.Windows.Forms;

    // One holding register of the device, or one bit of it, and the control that shows it.
    public class ModBusRegister {
        private int value;

        public ModBusRegister(string name, ushort modBusAddr, int bitPosition = 0) {
            Name = name;
            ModBusAddr = modBusAddr;
            BitPosition = bitPosition;
        }

        public string Name { get; }
        public ushort ModBusAddr { get; }
        public int BitPosition { get; }
        // Set once a value has been read from the device.
        public bool Updated { get; set; }
        // False while an edit waits for Save or Reset; the register is not read then.
        public bool AllowedUpdate { get; set; } = true;
        // Set by the form when the user edits the value.
        public bool ManualChanged { get; set; }
        public Control VisualObject { get; set; }

        // A new value is shown in VisualObject at once; it is set on the control's own thread.
        public int Value {
            get { return value; }
            set {
                this.value = value;
                var textBox = VisualObject as MetroTextBox;
                var comboBox = VisualObject as MetroComboBox;
                var progressBar = VisualObject as MetroProgressBar;
                // Text that already reads the value is left alone, so typing keeps its caret.
                if (textBox != null && textBox.Text != value.ToString())
                    textBox.Text = value.ToString();
                if (comboBox != null)
                    comboBox.SelectedIndex = (value >> BitPosition) & 1;
                if (progressBar != null)
                    progressBar.Value = Math.Min(value, progressBar.Maximum);
            }
        }
    }
}
