/*
 * A window that talks to a Modbus device over a serial port: it keeps a port list current, polls
 * the device's registers on a background worker, and shows them on tab pages picked by device
 * type, where the user can edit and write them back. Load reads the saved settings into
 * connectParam. The connect button starts bwDeviceFinder, and RunUpdateThread, the DoWork-style
 * method, connects, builds deviceInfo and loops over the registers. The UI and the worker share
 * the Task, deviceInfo and needChange fields: the Save and Reset buttons set Task, and the loop
 * carries it out on its next pass. When the worker stops, RunWorkerCompleted disconnects and
 * strips the device tabs again.
 */
namespace programm {
    using MetroFramework;
    using MetroFramework.Controls;
    using MetroFramework.Forms;
    using programm.Properties;
    using System;
    using System.Collections.Generic;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO.Ports;
    using System.Linq;
    using System.Threading;
    using System.Windows.Forms;

    public partial class Form1 : MetroForm {
        /// <summary>
        /// Created anew on each connect, so it is null until the first one; Form1_FormClosed checks
        /// for that before disconnecting.
        /// </summary>
        private ModBusHandler modBusHandler;

        /// <summary>
        /// Built in Form1_Load with an empty port; the combo and text box handlers below update its
        /// fields, and ConnectToDevice reads it when a session starts.
        /// </summary>
        ConnectParam connectParam;
        /// <summary>
        /// The command for the exchange loop's next pass. UI buttons write it; the worker reads it
        /// and sets it back to Update after a Save or Reset pass.
        /// </summary>
        EnumTask Task;
        /// <summary>
        /// Null whenever no device is connected, so handlers that touch registers check it first.
        /// </summary>
        DeviceInfo deviceInfo;
        /// <summary>
        /// Gates Register_ValueChanged and RegisterComboBox_SelectedIndexChanged so that values
        /// filled in by code are not treated as user edits.
        /// </summary>
        bool needChange;

        private IContainer components = null;
        private TableLayoutPanel tableLayoutPanel1;
        private TableLayoutPanel tableLayoutPanel2;
        private MetroButton btnConnect;
        private MetroTabPage tpCurrentDataDO;
        private MetroTabPage tpSettingsDeviceDO;
        public MetroTabPage tpSettingsPC;
        private MetroProgressSpinner metroProgressSpinner1;
        private MetroFramework.Components.MetroStyleManager metroStyleManager1;
        private TableLayoutPanel tlpCurrentData;
        private MetroLabel metroLabel3;
        private MetroLabel metroLabel2;
        private MetroLabel metroLabel4;
        private MetroLabel metroLabel6;
        private MetroLabel metroLabel7;
        private MetroLabel metroLabel5;
        private MetroLabel metroLabel8;
        private TableLayoutPanel tableLayoutPanel4;
        private MetroButton btnResetCounterF;
        private TableLayoutPanel tableLayoutPanel5;
        private MetroButton btnResetCounterB;
        private MetroTextBox tbForwardCounterNZ;
        private MetroTextBox tbBackwardCounterNZ;
        private MetroTextBox tbCurrentTime;
        private MetroTextBox tbOnCounter;
        private MetroTextBox tbBackwardCounterZ;
        private MetroTextBox tbForwardCounterZ;
        private MetroButton btnReset;
        private MetroProgressBar pbAlarmFlag;
        private TableLayoutPanel tlpDeviceSettings;
        private MetroLabel metroLabel9;
        private MetroLabel metroLabel10;
        private MetroLabel metroLabel11;
        private MetroTextBox metroTextBox11;
        private MetroTextBox metroTextBox12;
        private MetroLabel metroLabel12;
        private MetroLabel metroLabel14;
        private MetroTextBox metroTextBox1;
        private MetroTextBox metroTextBox9;
        private MetroTextBox metroTextBox8;
        private TableLayoutPanel tableLayoutPanel7;
        private MetroLabel metroLabel13;
        private MetroLabel metroLabel15;
        private MetroLabel metroLabel16;
        private MetroLabel metroLabel18;
        private MetroComboBox cbPort;
        private MetroComboBox cbBaudrate;
        private MetroComboBox cbParity;
        private MetroComboBox cbStopBits;
        private MetroComboBox cbStyleSelect;
        private MetroTextBox tbUnitIdentifier;
        private MetroLabel metroLabel19;
        private MetroLabel metroLabel20;
        private System.Windows.Forms.Timer visualUpdateTimer;
        private MetroLabel metroLabel17;
        private MetroTextBox metroTextBox10;
        private BackgroundWorker bwDeviceFinder;
        private MetroPanel metroPanel1;
        private MetroLabel lbCaption;
        private MetroButton btnSave;
        public MetroTabPage tpCurrentDataSMR;
        private TableLayoutPanel tableLayoutPanel3;
        private MetroLabel metroLabel1;
        private MetroTextBox tbNumber;
        private MetroButton btnAddToList;
        private MetroButton btnDeleteFromList;
        private MetroCheckBox metroCheckBox1;
        private MetroListView mListView;
        private MetroLabel metroLabel21;
        private ColumnHeader columnHeader1;
        private MetroButton btnSaveToFile;
        private MetroButton btnLoadFromFile;
        private MetroLabel metroLabel22;
        private SaveFileDialog saveFileDialog1;
        private OpenFileDialog openFileDialog1;
        private MetroTabControl metroTabControl1;
        private MetroTabPage tpSettingsDeviceDOPRO;
        private TableLayoutPanel tableLayoutPanel6;
        private MetroLabel metroLabel23;
        private MetroLabel metroLabel24;
        private MetroLabel metroLabel25;
        private MetroTextBox metroTextBox3;
        private MetroTextBox metroTextBox4;
        private MetroTextBox metroTextBox5;
        private MetroTextBox metroTextBox6;
        private MetroLabel metroLabel26;
        private MetroLabel metroLabel27;
        private MetroTextBox metroTextBox7;
        private MetroLabel metroLabel28;
        private MetroLabel metroLabel29;
        private MetroLabel metroLabel31;
        private MetroLabel metroLabel32;
        private MetroLabel metroLabel30;
        private MetroTextBox metroTextBox13;
        private MetroComboBox metroComboBox1;
        private MetroComboBox metroComboBox2;
        private MetroComboBox metroComboBox3;
        private MetroComboBox metroComboBox4;
        private MetroTabPage tpCurrentDataDOPRO;
        private TableLayoutPanel tableLayoutPanel8;
        private MetroLabel metroLabel33;
        private MetroLabel metroLabel34;
        private MetroLabel metroLabel35;
        private MetroLabel metroLabel36;
        private MetroLabel metroLabel37;
        private TableLayoutPanel tableLayoutPanel9;
        private MetroButton btnResetCounterCkw;
        private TableLayoutPanel tableLayoutPanel10;
        private MetroButton btnResetCounterCcwk;
        private MetroTextBox metroTextBox14;
        private MetroTextBox metroTextBox15;
        private MetroTextBox metroTextBox16;
        private MetroTextBox metroTextBox17;
        private MetroTextBox metroTextBox18;
        private MetroTextBox metroTextBox19;
        private MetroLabel metroLabel38;
        private MetroLabel metroLabel39;
        private MetroProgressBar metroProgressBar1;
        private MetroLabel metroLabel40;
        private MetroTextBox metroTextBox20;

        /// <summary>
        /// Hooking the style manager to the form lets cbStyleSelect_SelectedIndexChanged restyle
        /// the whole window through metroStyleManager1.Theme.
        /// </summary>
        public Form1() {
            InitializeComponent();
            StyleManager = metroStyleManager1;
            metroStyleManager1.Theme = MetroThemeStyle.Default;
        }

        /// <summary>
        /// The worker calls WriteRegister for each register on its next pass and then returns to
        /// Update. Hiding both buttons prevents a second request until another edit shows them
        /// again.
        /// </summary>
        private void btnSave_Click(object sender, EventArgs e) {
            Task = EnumTask.Save;
            btnReset.Visible = false;
            btnSave.Visible = false;
        }

        /// <summary>
        /// No device I/O is done for Reset: the loop sets AllowedUpdate on every register and goes
        /// back to Update within the same pass.
        /// </summary>
        private void btnReset_Click(object sender, EventArgs e) {
            Task = EnumTask.Reset;
            btnReset.Visible = false;
            btnSave.Visible = false;
        }

        /// <summary>
        /// Cancelling only raises the worker's flag; the session ends at the loop's next check. If
        /// any combo text fails to parse, the exception skips Settings.Default.Save, so nothing is
        /// persisted, including the UnitIdentifier stored by tbUnitIdentifier_Leave.
        /// </summary>
        private void Form1_FormClosed(object sender, FormClosedEventArgs e) {
            bwDeviceFinder.CancelAsync();
            if (modBusHandler != null)
                modBusHandler.Disconnect();

            try {
                Settings.Default.BaudRate = int.Parse(cbBaudrate.Text);
                Settings.Default.Parity = (Parity)Enum.Parse(typeof(Parity), cbParity.Text, true);
                Settings.Default.StopBits = (StopBits)Enum.Parse(typeof(StopBits), cbStopBits.Text, true);
                Settings.Default.Theme = (MetroThemeStyle)Enum.Parse(typeof(MetroThemeStyle), cbStyleSelect.Text, true);

                Settings.Default.Save();
            }
            catch (Exception error) {
                MessageBox.Show(error.Message);
            }
        }

        /// <summary>
        /// Removes every tab that has a Tag, then re-adds the pages from Pages whose Tag is null or
        /// names deviceType. When deviceInfo exists, it binds each tagged control to the register
        /// of that name. The worker thread calls this too, so each tab change goes through Invoke
        /// when needed.
        /// </summary>
        private void SetInterface(EnumDeviceType deviceType) {
            // The order of this list sets the order in which the pages are appended to the tab
            // control.
            List<MetroTabPage> Pages = new List<MetroTabPage> { tpCurrentDataDO, tpCurrentDataSMR, tpSettingsDeviceDO, tpCurrentDataDOPRO, tpSettingsDeviceDOPRO };
            // A copied list is iterated because removing pages from the live TabPages collection
            // while enumerating it would throw.
            foreach (TabPage tabPage in metroTabControl1.TabPages.Cast<TabPage>().ToList()) {
                if (tabPage.Tag != null)
                    if (metroTabControl1.InvokeRequired) {
                        metroTabControl1.Invoke(new Action(() => {
                            metroTabControl1.TabPages.Remove(tabPage);
                        }));
                    } else {
                        metroTabControl1.TabPages.Remove(tabPage);
                    }
            }
            // Очистка метрики регистров и добавление вкладок
            foreach (TabPage tabPage in Pages) {
                // The Tag text must be an EnumDeviceType name; anything else makes Enum.Parse
                // throw.
                if (tabPage.Tag == null || deviceType == (EnumDeviceType)Enum.Parse(typeof(EnumDeviceType), tabPage.Tag.ToString())) {
                    // Registers are bound only while deviceInfo exists, that is, on connect. Calls
                    // with None come at load and after disconnect, when deviceInfo is null.
                    if (deviceInfo != null) {
                        foreach (Control control in tabPage.Controls) {
                            if (control != null)
                                if (control.GetType().Equals(typeof(TableLayoutPanel)))
                                    foreach (Control subControl in control.Controls) {
                                        if (subControl != null && subControl.Tag != null) {
                                            // The Tag is taken as a register name; a name with no
                                            // matching register is skipped.
                                            var register = deviceInfo.GetModBusRegisterByName(subControl.Tag.ToString());
                                            if (register != null)
                                                register.VisualObject = subControl;
                                        }
                                    }
                        }
                    }
                    if (metroTabControl1.InvokeRequired) {
                        metroTabControl1.Invoke(new Action(() => {
                            metroTabControl1.TabPages.Add(tabPage);
                        }));
                    } else {
                        metroTabControl1.TabPages.Add(tabPage);
                    }
                }
            }
            // Условия отображения вкладок
            if (metroTabControl1.InvokeRequired) {
                metroTabControl1.Invoke(new Action(() => {
                    metroTabControl1.SelectedIndex = metroTabControl1.TabPages.Count > 1 ? 1 : 0;
                }));
                // Returns after the invoked assignment so the direct one below never runs on the
                // worker thread.
                return;
            }
            metroTabControl1.SelectedIndex = metroTabControl1.TabPages.Count > 1 ? 1 : 0;
        }

        /// <summary>
        /// Strips tagged tabs before the settings are read. The 1 passed to ConnectParam is the
        /// starting device address; tbUnitIdentifier_TextChanged replaces it whenever the box holds
        /// a number up to 247.
        /// </summary>
        private void Form1_Load(object sender, EventArgs e) {
            SetInterface(EnumDeviceType.None);
            connectParam = new ConnectParam(string.Empty, Settings.Default.BaudRate, Settings.Default.Parity, Settings.Default.StopBits, 1);

            // Each combo is selected by the text form of the saved value.
            cbStyleSelect.SelectedItem = Settings.Default.Theme.ToString();
            cbBaudrate.SelectedItem = connectParam.Baudrate.ToString();
            cbParity.SelectedItem = connectParam.Parity.ToString();
            cbStopBits.SelectedItem = connectParam.StopBits.ToString();
            tbUnitIdentifier.Text = Settings.Default.UnitIdentifier.ToString();

            // With needChange false, the register handlers ignore value changes until the user
            // types in a field or enters a combo box.
            needChange = false;
        }

        /// <summary>
        /// Called on each timer tick. It rebinds the port list only when the number of ports
        /// changes, so a change that keeps the count the same leaves the list as it is.
        /// </summary>
        private void visualUpdateTimer_Tick(object sender, EventArgs e) {
            #region Обновление списка COM портов
            string[] ports = SerialPort.GetPortNames();
            // The first tick binds the list, because DataSource starts out null.
            if (cbPort.DataSource != null) {
                if (cbPort.Items.Count != ports.Count()) {
                    cbPort.DataSource = ports;
                    if (cbPort.Text == string.Empty) {
                        // A rebuilt list that shows no port leaves none to connect to.
                        connectParam.Port = string.Empty;
                    }
                }
            } else
                cbPort.DataSource = ports;
            #endregion
        }

        /// <summary>
        /// One button both starts and stops a session, depending on whether bwDeviceFinder is busy.
        /// Stopping only requests cancellation; the rest of the UI reset happens in
        /// bwDeviceFinder_RunWorkerCompleted.
        /// </summary>
        private void BtnConnect_Click(object sender, EventArgs e) {
            #region Обработка кнопки "Подключиться"/"Отключиться"
            // A running session can be stopped even when the port list has lost its port.
            if (connectParam.Port != string.Empty || bwDeviceFinder.IsBusy) {
                if (bwDeviceFinder.IsBusy) {
                    // Cancelling clears needChange below so that no edits are taken while the
                    // session winds down.
                    bwDeviceFinder.CancelAsync();
                    metroProgressSpinner1.Visible = false;
                    btnConnect.Text = "Подключиться";
                    needChange = false;
                } else {
                    // A fresh handler for each session; the previous one was disconnected when its
                    // worker completed.
                    modBusHandler = new ModBusHandler();
                    metroProgressSpinner1.Visible = true;
                    btnConnect.Text = "Отключиться";
                    Task = EnumTask.Update;
                    bwDeviceFinder.RunWorkerAsync();

                }
            } else {
                MessageBox.Show("СОМ порт не выбран, проверьте подключение адаптера к компьютеру", "Ошибка", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            #endregion
        }

        /// <summary>
        /// Runs on the worker thread. A failed connect returns at once, which still ends in
        /// RunWorkerCompleted and resets the UI. On success it builds deviceInfo from the connected
        /// device's ID, rebuilds the tabs for that type and loops until cancelled or until a read
        /// or write fails.
        /// </summary>
        private void RunUpdateThread(object sender, DoWorkEventArgs e) {
            if (!modBusHandler.ConnectToDevice(connectParam, 500)) {
                return;
            }
            // The spinner is a UI control, so it is hidden through Invoke from this thread.
            metroProgressSpinner1.Invoke(new Action(() => {
                metroProgressSpinner1.Visible = false;
            }));
            // deviceInfo must be assigned before SetInterface, which binds controls to registers
            // only when deviceInfo is not null.
            deviceInfo = new DeviceInfo(modBusHandler.ConnectedDeviceID);
            SetInterface(modBusHandler.ConnectedDeviceID);
            #region Цикл обмена регистрами
            // Besides cancellation, any failed UpdateRegister or WriteRegister returns from the
            // method and ends the whole session.
            while (!bwDeviceFinder.CancellationPending) {
                switch (Task) {
                    case EnumTask.Update:
                        // Each pass walks a copied list, so the loop does not run over the live
                        // register list.
                        foreach (var register in deviceInfo.GetListModBusRegisters().ToList()) {
                            if (!modBusHandler.UpdateRegister(register)) {
                                return;
                            }
                        }
                        break;
                    case EnumTask.Reset:
                        foreach (var register in deviceInfo.GetListModBusRegisters().ToList()) {
                            register.AllowedUpdate = true;
                        }
                        Task = EnumTask.Update;
                        break;
                    case EnumTask.Save:
                        foreach (var register in deviceInfo.GetListModBusRegisters().ToList()) {
                            // Every register in the list is passed to WriteRegister, not only
                            // those marked ManualChanged; the first failure ends the session.
                            if (!modBusHandler.WriteRegister(register)) {
                                return;
                            }
                        }
                        Task = EnumTask.Update;
                        break;
                }
                // Для любого устройства должен быть обязательным регистр серийного номера
                // который указывает что это то устройство с которым установлено соедининие,
                // то есть этот регистр обязательно должен обновиться
                if (deviceInfo.GetListModBusRegisters().Find(x => x.Name.Contains("serial")).Updated ||
                    deviceInfo.GetListModBusRegisters().Find(x => x.Name.Contains("softWare_version")).Updated) {
                    // The caption is rebuilt only on passes where the serial or version register
                    // reports Updated. Find matches by substring, while GetModBusRegisterByName
                    // uses the exact name. The format pads the device ID to two digits and the
                    // serial to four: ID 5 and serial 123 give "050123".
                    string DeviceInfoString = string.Format("{0} серийный номер {1:D2}{2:D4} версия ПО {3}", deviceInfo.GetNameDevice(), (int)modBusHandler.ConnectedDeviceID, deviceInfo.GetModBusRegisterByName("serial").Value, deviceInfo.GetModBusRegisterByName("softWare_version").Value);
                    lbCaption.Invoke(new Action(() => {
                        lbCaption.ForeColor = Color.DeepSkyBlue;
                        lbCaption.Text = DeviceInfoString;
                    }));
                }
                // A 10 ms pause between passes.
                Thread.Sleep(10);
            }
            #endregion
        }

        /// <summary>
        /// BackgroundWorker raises this on the UI thread, so controls are set directly. It runs
        /// after a failed connect as well, so Disconnect is called in both cases.
        /// </summary>
        private void bwDeviceFinder_RunWorkerCompleted(object sender, RunWorkerCompletedEventArgs e) {
            modBusHandler.Disconnect();
            // The worker has stopped, so it no longer reads deviceInfo.
            deviceInfo = null;
            lbCaption.ForeColor = Color.Red;
            lbCaption.Text = "Нет соединения";
            SetInterface(EnumDeviceType.None);
            metroProgressSpinner1.Visible = false;
            btnConnect.Text = "Подключиться";
            btnReset.Visible = false;
            btnSave.Visible = false;
        }

        /// <summary>
        /// Replaces the list with the file's lines, one item per line; a blank line becomes an
        /// empty item.
        /// </summary>
        private void btnLoadFromFile_Click(object sender, EventArgs e) {
            if (openFileDialog1.ShowDialog() == DialogResult.OK) {
                mListView.Items.Clear();
                foreach (string number in System.IO.File.ReadAllLines(openFileDialog1.FileName))
                    mListView.Items.Add(number);
            }
        }

        /// <summary>
        /// Writes one item text per line, the same layout btnLoadFromFile_Click reads back.
        /// </summary>
        private void btnSaveToFile_Click(object sender, EventArgs e) {
            if (saveFileDialog1.ShowDialog() == DialogResult.OK)
                System.IO.File.WriteAllLines(saveFileDialog1.FileName, mListView.Items.Cast<ListViewItem>().Select(x => x.Text));
        }

        /// <summary>
        /// Removal works from a copied list of the selection, because SelectedItems changes as
        /// items are removed.
        /// </summary>
        private void btnDeleteFromList_Click(object sender, EventArgs e) {
            foreach (ListViewItem item in mListView.SelectedItems.Cast<ListViewItem>().ToList())
                mListView.Items.Remove(item);
        }

        /// <summary>
        /// The text is added as typed; duplicates are not checked.
        /// </summary>
        private void btnAddToList_Click(object sender, EventArgs e) {
            if (tbNumber.Text != string.Empty)
                mListView.Items.Add(tbNumber.Text);
        }

        /// <summary>
        /// tbNumber accepts only digits, Backspace, '*' and '?'; marking any other key Handled
        /// discards it.
        /// </summary>
        private void tbNumber_KeyPress(object sender, KeyPressEventArgs e) {
            char keyChar = e.KeyChar;

            if (char.IsDigit(keyChar) || keyChar == (char)Keys.Back || keyChar == '*' || keyChar == '?')
                return;

            e.Handled = true;
        }

        /// <summary>
        /// Applies the theme as soon as a name is chosen; text that is not a MetroThemeStyle name
        /// makes Enum.Parse throw.
        /// </summary>
        private void cbStyleSelect_SelectedIndexChanged(object sender, EventArgs e) {
            metroStyleManager1.Theme = (MetroThemeStyle)Enum.Parse(typeof(MetroThemeStyle), cbStyleSelect.Text, true);
        }

        /// <summary>
        /// A register box that accepts a key marks its register ManualChanged, shows its custom
        /// colour, reveals Save and Reset, and sets needChange so that Register_ValueChanged starts
        /// copying text into the register. Backspace counts as an edit too.
        /// </summary>
        private void KeyPressFiltr(object sender, KeyPressEventArgs e) {
            #region Разрешить ввод в регистры только целочисленных значений (0-9) и BackSpace
            char keyChar = e.KeyChar;

            if (!char.IsDigit(keyChar) && keyChar != (char)Keys.Back)
                e.Handled = true;
            else {
                if (deviceInfo != null) {
                    // The box's Tag must name a register in deviceInfo.
                    var register = sender as MetroTextBox;
                    register.UseCustomForeColor = true;
                    register.Refresh();
                    deviceInfo.GetModBusRegisterByName(register.Tag.ToString()).ManualChanged = true;

                    btnReset.Visible = true;
                    btnSave.Visible = true;
                    needChange = true;
                }
            }
            #endregion
        }

        /// <summary>
        /// Holds whatever the combo shows, which is empty when no ports exist; BtnConnect_Click
        /// refuses to start with an empty port.
        /// </summary>
        private void cbPort_SelectedIndexChanged(object sender, EventArgs e) {
            connectParam.Port = cbPort.Text;
        }

        /// <summary>
        /// int.Parse throws if the combo text is not a number.
        /// </summary>
        private void cbBaudrate_SelectedIndexChanged(object sender, EventArgs e) {
            connectParam.Baudrate = int.Parse(cbBaudrate.Text);
        }

        private void cbParity_SelectedIndexChanged(object sender, EventArgs e) {
            connectParam.Parity = (Parity)Enum.Parse(typeof(Parity), cbParity.Text, true);
        }

        private void cbStopBits_SelectedIndexChanged(object sender, EventArgs e) {
            connectParam.StopBits = (StopBits)Enum.Parse(typeof(StopBits), cbStopBits.Text, true);
        }

        /// <summary>
        /// Stores the address only in memory; Form1_FormClosed persists it with the other settings.
        /// </summary>
        private void tbUnitIdentifier_Leave(object sender, EventArgs e) {
            Settings.Default.UnitIdentifier = connectParam.DevAddr;
        }

        // Событие ValueChanged должно вызываться при любом изменении уже введённого значения
        private void Register_ValueChanged(object sender, EventArgs e) {
            // Обновляем значение локального регистра только тогда
            // когда регистровые объекты инициализированы
            // и значение не пустое или значение не введено второй раз
            if (deviceInfo != null && needChange) {
                // The box's Tag names the register that receives the parsed value.
                var register = sender as MetroTextBox;
                // An empty box keeps the last value, so clearing a field before typing does not
                // write zero; so does a number too long for an int.
                if (int.TryParse(register.Text, out int value))
                    deviceInfo.GetModBusRegisterByName(register.Tag.ToString()).Value = value;
            }
        }

        /// <summary>
        /// Sets the counter to zero locally only; the device receives it on the next Save pass.
        /// </summary>
        private void btnResetCounterF_Click(object sender, EventArgs e) {
            ResetRegisterValue(deviceInfo.GetModBusRegisterByName("summ_counter_imp_f"));
        }

        private void btnResetCounterB_Click(object sender, EventArgs e) {
            ResetRegisterValue(deviceInfo.GetModBusRegisterByName("summ_counter_imp_b"));
        }

        /// <summary>
        /// Only digits and Backspace can be typed, so the address can never be negative.
        /// </summary>
        private void tbUnitIdentifier_KeyPress(object sender, KeyPressEventArgs e) {
            char keyChar = e.KeyChar;

            if (!char.IsDigit(keyChar) && keyChar != (char)Keys.Back)
                e.Handled = true;
        }

        /// <summary>
        /// For example, typing "300" shows the message and resets the box, while "200" stores 200
        /// in connectParam.DevAddr.
        /// </summary>
        private void tbUnitIdentifier_TextChanged(object sender, EventArgs e) {
            if (tbUnitIdentifier.Text != string.Empty) {
                // Modbus serial addresses run from 0 (broadcast) to 247. Setting the text to "0"
                // fires this handler again and stores 0 as the address.
                if (int.Parse(tbUnitIdentifier.Text) > 247) {
                    MessageBox.Show("Допустимое значение от 0 до 247", "Неверное значение");
                    tbUnitIdentifier.Text = "0";
                }
                else
                    connectParam.DevAddr = Convert.ToByte(tbUnitIdentifier.Text);
            }
        }

        /// <summary>
        /// Marks the register as a manual edit, sets it to 0 and shows Save and Reset, as a typed
        /// edit would, but leaves needChange as it is. A null register is ignored. VisualObject
        /// must be the MetroTextBox bound by SetInterface.
        /// </summary>
        private void ResetRegisterValue(ModBusRegister modBusRegister) {
            if (modBusRegister == null)
                return;
            modBusRegister.ManualChanged = true;
            modBusRegister.Value = 0;
            var textBox = modBusRegister.VisualObject as MetroTextBox;
            textBox.UseCustomForeColor = true;
            textBox.Refresh();
            btnReset.Visible = true;
            btnSave.Visible = true;
        }

        /// <summary>
        /// Zeroes a counter by register name through ResetRegisterValue, as the other counter
        /// buttons do.
        /// </summary>
        private void btnResetCounterCkw_Click(object sender, EventArgs e) {
            ResetRegisterValue(deviceInfo.GetModBusRegisterByName("summ_counter_imp_ckw"));
        }

        private void btnResetCounterCcwk_Click(object sender, EventArgs e) {
            ResetRegisterValue(deviceInfo.GetModBusRegisterByName("summ_counter_imp_ccwk"));
        }

        // Этот тригер при каждом изменении любого значения в регистре пересчитывает искомый бит
        private void RegisterComboBox_SelectedIndexChanged(object sender, EventArgs e) {
            // Each combo edits one bit of a register word: index 0 clears the bit at BitPosition
            // and any other index sets it. With Value 5 (0101) and BitPosition 1, choosing index 1
            // gives 7 (0111); with BitPosition 2, index 0 gives 1 (0001).
            if (deviceInfo != null && needChange) {
                var comboBox = sender as MetroComboBox;
                var register = deviceInfo.GetModBusRegisterByName(comboBox.Tag.ToString());
                register.ManualChanged = true;
                if (comboBox.SelectedIndex == 0)        // Выключить бит
                    register.Value &= ~(1 << register.BitPosition);
                else                                        // Включить бит
                    register.Value |= (1 << register.BitPosition);
                // Присваивается значение регистра всем регистрам, у которых совпадает регистровый адрес (для битовых регистров)
                foreach (ModBusRegister register2 in deviceInfo.GetListModBusRegisters().ToList()) {
                    // The loop also matches the edited register itself. Copying the word keeps
                    // every bit view of the same Modbus address holding the same value, so a later
                    // write does not restore bits edited through another combo.
                    if (register2.ModBusAddr == register.ModBusAddr)
                        register2.Value = register.Value;
                }
                comboBox.UseCustomForeColor = true;
                comboBox.Refresh();
                btnReset.Visible = true;
                btnSave.Visible = true;
            }
        }

        /// <summary>
        /// Entering a combo turns needChange on, so only selections made after the user reaches a
        /// combo are applied; selections set by code before that are ignored.
        /// </summary>
        private void RegisterComboBox_Enter(object sender, EventArgs e) {
            needChange = true;
        }

        /// <summary>
        /// Disposes the designer component container along with the form.
        /// </summary>
        protected override void Dispose(bool disposing) {
            if (disposing && components != null) {
                components.Dispose();
            }
            base.Dispose(disposing);
        }
    }
}
