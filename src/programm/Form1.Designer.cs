namespace programm {
    using MetroFramework;
    using MetroFramework.Components;
    using MetroFramework.Controls;
    using System;
    using System.ComponentModel;
    using System.Drawing;
    using System.IO.Ports;
    using System.Windows.Forms;

    partial class Form1 {
        private void InitializeComponent() {
            components = new Container();
            metroStyleManager1 = new MetroStyleManager();
            visualUpdateTimer = new System.Windows.Forms.Timer(components) { Interval = 1000, Enabled = true };
            visualUpdateTimer.Tick += visualUpdateTimer_Tick;
            bwDeviceFinder = new BackgroundWorker { WorkerSupportsCancellation = true };
            bwDeviceFinder.DoWork += RunUpdateThread;
            bwDeviceFinder.RunWorkerCompleted += bwDeviceFinder_RunWorkerCompleted;
            saveFileDialog1 = new SaveFileDialog { Filter = "Текстовые файлы|*.txt|Все файлы|*.*" };
            openFileDialog1 = new OpenFileDialog { Filter = saveFileDialog1.Filter };

            lbCaption = new MetroLabel { Text = "Нет соединения", ForeColor = Color.Red, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft };
            metroPanel1 = new MetroPanel { Dock = DockStyle.Fill, Height = 30 };
            metroPanel1.Controls.Add(lbCaption);
            metroProgressSpinner1 = new MetroProgressSpinner { Visible = false, Anchor = AnchorStyles.Left };
            tableLayoutPanel2 = Grid(5, btnConnect = Button("Подключиться", BtnConnect_Click), metroPanel1, metroProgressSpinner1,
                btnSave = Button("Записать", btnSave_Click), btnReset = Button("Отменить", btnReset_Click));
            btnSave.Visible = btnReset.Visible = false;

            tbUnitIdentifier = new MetroTextBox { Dock = DockStyle.Fill };
            tbUnitIdentifier.KeyPress += tbUnitIdentifier_KeyPress;
            tbUnitIdentifier.TextChanged += tbUnitIdentifier_TextChanged;
            tbUnitIdentifier.Leave += tbUnitIdentifier_Leave;
            tableLayoutPanel7 = Grid(2,
                metroLabel13 = Label("COM порт"), cbPort = Combo(cbPort_SelectedIndexChanged),
                metroLabel15 = Label("Скорость, бит/с"), cbBaudrate = Combo(cbBaudrate_SelectedIndexChanged, "1200", "2400", "4800", "9600", "19200", "38400", "57600", "115200"),
                metroLabel16 = Label("Чётность"), cbParity = Combo(cbParity_SelectedIndexChanged, Enum.GetNames(typeof(Parity))),
                metroLabel18 = Label("Стоповые биты"), cbStopBits = Combo(cbStopBits_SelectedIndexChanged, "One", "Two"),
                metroLabel19 = Label("Адрес устройства"), tbUnitIdentifier,
                metroLabel20 = Label("Тема"), cbStyleSelect = Combo(cbStyleSelect_SelectedIndexChanged, Enum.GetNames(typeof(MetroThemeStyle))));
            tpSettingsPC = Page("Настройки подключения", null, tableLayoutPanel7);

            tlpCurrentData = Grid(2,
                metroLabel2 = Label("Счётчик импульсов вперёд (необнуляемый)"), tbForwardCounterNZ = Box("counter_imp_f"),
                metroLabel3 = Label("Счётчик импульсов назад (необнуляемый)"), tbBackwardCounterNZ = Box("counter_imp_b"),
                tableLayoutPanel4 = Grid(2, metroLabel4 = Label("Счётчик импульсов вперёд"), btnResetCounterF = Button("Сбросить", btnResetCounterF_Click)),
                tbForwardCounterZ = Box("summ_counter_imp_f"),
                tableLayoutPanel5 = Grid(2, metroLabel5 = Label("Счётчик импульсов назад"), btnResetCounterB = Button("Сбросить", btnResetCounterB_Click)),
                tbBackwardCounterZ = Box("summ_counter_imp_b"),
                metroLabel6 = Label("Текущее время"), tbCurrentTime = Box("current_time"),
                metroLabel7 = Label("Время наработки"), tbOnCounter = Box("on_counter"),
                metroLabel8 = Label("Авария"), pbAlarmFlag = new MetroProgressBar { Tag = "alarm_flag", Maximum = 1, Dock = DockStyle.Fill });
            tpCurrentDataDO = Page("Текущие данные", "DO", tlpCurrentData);

            tlpDeviceSettings = Grid(2,
                metroLabel9 = Label("Вес импульса"), metroTextBox11 = Box("imp_weight", true),
                metroLabel10 = Label("Фильтр импульсов, мс"), metroTextBox12 = Box("imp_filter", true),
                metroLabel11 = Label("Порог аварии"), metroTextBox1 = Box("alarm_limit", true),
                metroLabel12 = Label("Коррекция времени, с"), metroTextBox9 = Box("time_correction", true),
                metroLabel14 = Label("Режим индикации"), metroTextBox8 = Box("display_mode", true),
                metroLabel17 = Label("Сетевой адрес"), metroTextBox10 = Box("net_addr", true));
            tpSettingsDeviceDO = Page("Настройки устройства", "DO", tlpDeviceSettings);

            tbNumber = new MetroTextBox { Dock = DockStyle.Fill };
            tbNumber.KeyPress += tbNumber_KeyPress;
            mListView = new MetroListView { View = View.Details, Dock = DockStyle.Fill, Height = 200 };
            mListView.Columns.Add(columnHeader1 = new ColumnHeader { Text = "Номер", Width = 200 });
            tableLayoutPanel3 = Grid(3,
                metroLabel1 = Label("Номер"), tbNumber, btnAddToList = Button("Добавить", btnAddToList_Click),
                metroLabel21 = Label("Список номеров"), mListView, btnDeleteFromList = Button("Удалить", btnDeleteFromList_Click),
                metroLabel22 = Label("Файл списка"), btnSaveToFile = Button("Сохранить в файл", btnSaveToFile_Click), btnLoadFromFile = Button("Загрузить из файла", btnLoadFromFile_Click),
                metroCheckBox1 = new MetroCheckBox { Text = "Использовать список", AutoSize = true });
            tpCurrentDataSMR = Page("Список номеров", "SMR", tableLayoutPanel3);

            tableLayoutPanel8 = Grid(2,
                metroLabel33 = Label("Счётчик импульсов по часовой (необнуляемый)"), metroTextBox14 = Box("counter_imp_ckw"),
                metroLabel34 = Label("Счётчик импульсов против часовой (необнуляемый)"), metroTextBox15 = Box("counter_imp_ccwk"),
                tableLayoutPanel9 = Grid(2, metroLabel35 = Label("Счётчик импульсов по часовой"), btnResetCounterCkw = Button("Сбросить", btnResetCounterCkw_Click)),
                metroTextBox16 = Box("summ_counter_imp_ckw"),
                tableLayoutPanel10 = Grid(2, metroLabel36 = Label("Счётчик импульсов против часовой"), btnResetCounterCcwk = Button("Сбросить", btnResetCounterCcwk_Click)),
                metroTextBox17 = Box("summ_counter_imp_ccwk"),
                metroLabel37 = Label("Текущее время"), metroTextBox18 = Box("current_time"),
                metroLabel38 = Label("Время наработки"), metroTextBox19 = Box("on_counter"),
                metroLabel39 = Label("Авария"), metroProgressBar1 = new MetroProgressBar { Tag = "alarm_flag", Maximum = 1, Dock = DockStyle.Fill },
                metroLabel40 = Label("Частота импульсов, Гц"), metroTextBox20 = Box("frequency"));
            tpCurrentDataDOPRO = Page("Текущие данные", "DOPRO", tableLayoutPanel8);

            tableLayoutPanel6 = Grid(2,
                metroLabel23 = Label("Вес импульса"), metroTextBox3 = Box("imp_weight", true),
                metroLabel24 = Label("Фильтр импульсов, мс"), metroTextBox4 = Box("imp_filter", true),
                metroLabel25 = Label("Порог аварии"), metroTextBox5 = Box("alarm_limit", true),
                metroLabel26 = Label("Коррекция времени, с"), metroTextBox6 = Box("time_correction", true),
                metroLabel27 = Label("Режим индикации"), metroTextBox7 = Box("display_mode", true),
                metroLabel28 = Label("Сетевой адрес"), metroTextBox13 = Box("net_addr", true),
                metroLabel29 = Label("Инверсия направления"), metroComboBox1 = Bit("option_bit0"),
                metroLabel30 = Label("Звуковая сигнализация"), metroComboBox2 = Bit("option_bit1"),
                metroLabel31 = Label("Подсветка индикатора"), metroComboBox3 = Bit("option_bit2"),
                metroLabel32 = Label("Блокировка кнопок"), metroComboBox4 = Bit("option_bit3"));
            tpSettingsDeviceDOPRO = Page("Настройки устройства", "DOPRO", tableLayoutPanel6);

            metroTabControl1 = new MetroTabControl { Dock = DockStyle.Fill };
            metroTabControl1.TabPages.Add(tpSettingsPC);
            tableLayoutPanel1 = Grid(1, tableLayoutPanel2, metroTabControl1);
            tableLayoutPanel1.Dock = DockStyle.Fill;
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            tableLayoutPanel1.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            Controls.Add(tableLayoutPanel1);
            ClientSize = new Size(720, 460);
            Text = "Конфигуратор Modbus RTU";
            Load += Form1_Load;
            FormClosed += Form1_FormClosed;
        }

        // Column 1 (or the only column) takes the spare width.
        private static TableLayoutPanel Grid(int columns, params Control[] controls) {
            var grid = new TableLayoutPanel { ColumnCount = columns, Dock = DockStyle.Top, AutoSize = true };
            for (int i = 0; i < columns; i++)
                grid.ColumnStyles.Add(i == Math.Min(1, columns - 1) ? new ColumnStyle(SizeType.Percent, 100) : new ColumnStyle());
            grid.Controls.AddRange(controls);
            return grid;
        }

        private static MetroTabPage Page(string text, string tag, Control grid) {
            var page = new MetroTabPage { Text = text, Tag = tag };
            page.Controls.Add(grid);
            return page;
        }

        private static MetroLabel Label(string text) {
            return new MetroLabel { Text = text, AutoSize = true, Anchor = AnchorStyles.Left };
        }

        private static MetroButton Button(string text, EventHandler click) {
            var button = new MetroButton { Text = text, AutoSize = true };
            button.Click += click;
            return button;
        }

        private static MetroComboBox Combo(EventHandler selectedIndexChanged, params string[] items) {
            var comboBox = new MetroComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Dock = DockStyle.Fill, ForeColor = Color.OrangeRed };
            comboBox.Items.AddRange(items);
            comboBox.SelectedIndexChanged += selectedIndexChanged;
            return comboBox;
        }

        // A register's box: read-only for current data, editable for a setting. Edited values show
        // in the edit colour.
        private MetroTextBox Box(string register, bool setting = false) {
            var textBox = new MetroTextBox { Tag = register, ReadOnly = !setting, Dock = DockStyle.Fill, ForeColor = Color.OrangeRed };
            if (setting) {
                textBox.KeyPress += KeyPressFiltr;
                textBox.TextChanged += Register_ValueChanged;
            }
            return textBox;
        }

        // One bit of a register, off or on.
        private MetroComboBox Bit(string register) {
            var comboBox = Combo(RegisterComboBox_SelectedIndexChanged, "Выкл", "Вкл");
            comboBox.Tag = register;
            comboBox.Enter += RegisterComboBox_Enter;
            return comboBox;
        }
    }
}
