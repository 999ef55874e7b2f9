/*
 * Runs Form1 in a real window against device.exe, a separate process on the far end of a socat
 * pseudo-terminal pair, and reads the form's private fields by reflection. Line makes the pair,
 * Device starts the device and waits for its first line, Open shows the form, and Connect picks
 * the port and presses the button; Connected chains them for unit 1. The test thread owns the
 * window, so each wait pumps messages through Wait. Writes are checked as the lines the device
 * prints, and Dispose tears everything down for the next test.
 */
using MetroFramework.Controls;
using programm;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Drives Form1 as a user does, in a real window under Xvfb. The device stand-in sits behind a
// socat pty pair whose program end is /dev/ttyUSB9.
public class Form1Tests : IDisposable {
    /// <summary>
    /// Every test reuses these paths and the shared user settings, which is why the tests run one
    /// at a time.
    /// </summary>
    const string Port = "/dev/ttyUSB9", DeviceEnd = "/tmp/modbus-device";
    // Type code, serial 42 and version 3, then the type's registers from 3 on.
    const string DO = "0=1 1=42 2=3 3=100 4=200 5=7 6=8 7=1234 8=99 9=1 10=10 11=11 12=12 13=13 14=14 15=15";
    /// <summary>
    /// In DOPRO, register 11 is imp_weight and 17 holds the option bits: 17=5 is binary 101, so bit
    /// 1, shown in metroComboBox2, starts off. In DO, register 5 is the resettable forward counter.
    /// </summary>
    const string DOPRO = "0=3 1=42 2=3 3=100 4=200 5=7 6=8 7=1234 8=99 9=0 10=50 11=11 12=12 13=13 14=14 15=15 16=16 17=5";

    readonly List<Process> processes = new List<Process>();
    /// <summary>
    /// Filled from the processes' output reader threads, hence a concurrent queue; each device
    /// write arrives as register=value.
    /// </summary>
    readonly ConcurrentQueue<string> writes = new ConcurrentQueue<string>();
    Process device;
    Form1 form;

    public Form1Tests() {
        // Installed before the form exists, so code that captures SynchronizationContext.Current
        // on this thread, as ModBusHandler does, sends its work back here, where Wait's DoEvents
        // runs it.
        SynchronizationContext.SetSynchronizationContext(new WindowsFormsSynchronizationContext());
        // A control touched from the worker thread throws, as it does under a debugger.
        Control.CheckForIllegalCrossThreadCalls = true;
        // Each test starts from the default settings (Mono's Settings.Reset() keeps the saved ones).
        foreach (SettingsProperty setting in Settings.Properties)
            Settings[setting.Name] = TypeDescriptor.GetConverter(setting.PropertyType).ConvertFromInvariantString((string)setting.DefaultValue);
    }

    static ApplicationSettingsBase Settings {
        get { return (ApplicationSettingsBase)typeof(Form1).Assembly.GetType("programm.Properties.Settings").GetProperty("Default").GetValue(null); }
    }

    T Get<T>(string field) {
        return (T)typeof(Form1).GetField(field, BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.Instance).GetValue(form);
    }

    static void Raise(Control control, string method, EventArgs e) {
        control.GetType().GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(control, new object[] { e });
    }

    // A key press, and the character it puts in the box unless a handler refuses it.
    static void Type(TextBox box, string keys) {
        foreach (char key in keys) {
            var e = new KeyPressEventArgs(key);
            Raise(box, "OnKeyPress", e);
            // The character is added only when no handler refused it, as a real key would be.
            // Typing 4x2 into an empty box gives 42 when the filter refuses x, which the later
            // write of 11=42 bears out.
            if (!e.Handled)
                box.Text += key;
        }
    }

    static bool Wait(Func<bool> done) {
        for (var clock = Stopwatch.StartNew(); clock.ElapsedMilliseconds < 8000; Thread.Sleep(10)) {
            if (done())
                return true;
            // Pumping between polls runs timer ticks, worker completion and the worker's blocking
            // Send calls, which would otherwise wait forever. Returning false after 8 s lets
            // Assert.True fail instead of the test hanging.
            Application.DoEvents();
        }
        return false;
    }

    Process Start(string file, string arguments) {
        var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true });
        process.OutputDataReceived += (sender, e) => { if (e.Data != null) writes.Enqueue(e.Data); };
        process.BeginOutputReadLine();
        processes.Add(process);
        return process;
    }

    void Line() {
        // Raw mode with echo off passes bytes unchanged and echoes no request back as an answer.
        Start("socat", "pty,raw,echo=0,link=" + Port + " pty,raw,echo=0,link=" + DeviceEnd);
        Assert.True(Wait(() => File.Exists(DeviceEnd)));
    }

    void Device(int unit, string registers) {
        device = Start("mono", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "device.exe") + " " + DeviceEnd + " " + unit + " " + registers);
        string listening;
        // The first line says the device listens, so the form cannot ask before it answers; taking
        // that line off the queue leaves writes holding only register writes.
        Assert.True(Wait(() => writes.TryDequeue(out listening)));
    }

    void Open() {
        form = new Form1();
        form.Show();
        Application.DoEvents();
    }

    // Picks the port once the list shows it and presses Connect.
    void Connect() {
        var cbPort = Get<MetroComboBox>("cbPort");
        Assert.True(Wait(() => cbPort.Items.Contains(Port)));
        cbPort.SelectedItem = Port;
        Assert.Equal(Port, Get<ConnectParam>("connectParam").Port);
        Get<MetroButton>("btnConnect").PerformClick();
    }

    // Starts a device of that type at unit 1 and connects to it.
    void Connected(string name, string registers) {
        Line();
        Device(1, registers);
        Open();
        Connect();
        // The caption puts the type code in two digits before the four-digit serial: DO gives DO
        // серийный номер 010042 версия ПО 3, and DOPRO gives 030042. On failure the message shows
        // the caption.
        Assert.True(Wait(() => Get<MetroLabel>("lbCaption").Text == string.Format("{0} серийный номер {1:D2}0042 версия ПО 3", name, (int)Enum.Parse(typeof(EnumDeviceType), name))), Get<MetroLabel>("lbCaption").Text);
    }

    void AssertTabs(params string[] pages) {
        Assert.Equal(pages.Select(Get<TabPage>), Get<MetroTabControl>("metroTabControl1").TabPages.Cast<TabPage>());
    }

    [Fact]
    public void StartShowsTheSavedSettings() {
        Settings["BaudRate"] = 19200;
        Settings["Parity"] = System.IO.Ports.Parity.Even;
        Settings["StopBits"] = System.IO.Ports.StopBits.Two;
        Settings["Theme"] = MetroFramework.MetroThemeStyle.Dark;
        Open();
        AssertTabs("tpSettingsPC");
        Assert.Equal(new[] { "19200", "Even", "Two", "Dark" }, new[] { "cbBaudrate", "cbParity", "cbStopBits", "cbStyleSelect" }.Select(x => Get<MetroComboBox>(x).Text));
    }

    [Fact]
    public void CloseSavesTheSettingsAndTheUnitAddress() {
        Open();
        Get<MetroComboBox>("cbBaudrate").SelectedItem = "38400";
        Get<MetroComboBox>("cbParity").SelectedItem = "Odd";
        Get<MetroComboBox>("cbStopBits").SelectedItem = "One";
        Get<MetroComboBox>("cbStyleSelect").SelectedItem = "Light";
        var unit = Get<MetroTextBox>("tbUnitIdentifier");
        unit.Text = "";
        Type(unit, "17");
        Raise(unit, "OnLeave", EventArgs.Empty);
        form.Close();
        Settings.Reload();
        Open();
        Assert.Equal(new[] { "38400", "Odd", "One", "Light", "17" }, new[] { "cbBaudrate", "cbParity", "cbStopBits", "cbStyleSelect", "tbUnitIdentifier" }.Select(x => Get<Control>(x).Text));
    }

    [Fact]
    public void ThemeRestylesTheWindow() {
        Open();
        Get<MetroComboBox>("cbStyleSelect").SelectedItem = "Dark";
        // Colours are compared as ARGB because Color equality also compares names, and Color.White
        // does not equal an unnamed white.
        Assert.Equal(Color.FromArgb(17, 17, 17).ToArgb(), Get<TableLayoutPanel>("tableLayoutPanel7").BackColor.ToArgb());
        Get<MetroComboBox>("cbStyleSelect").SelectedItem = "Light";
        Assert.Equal(Color.White.ToArgb(), Get<TableLayoutPanel>("tableLayoutPanel7").BackColor.ToArgb());
    }

    [Fact]
    public void PortListFollowsTheAdapterAndConnectUsesTheChosenPort() {
        Open();
        Assert.True(Wait(() => Get<MetroComboBox>("cbPort").DataSource != null));
        // The list has loaded before socat runs, so the pty is absent; finding it later in Connect
        // shows that the list is refreshed.
        Assert.DoesNotContain(Port, Get<MetroComboBox>("cbPort").Items.Cast<string>());
        Line();
        Device(1, DO);
        Connect();
        Assert.True(Wait(() => Get<MetroLabel>("lbCaption").Text.StartsWith("DO ")));
    }

    [Fact]
    public void ConnectShowsTheDeviceTypeTabsAndCaption() {
        Connected("DOPRO", DOPRO);
        AssertTabs("tpSettingsPC", "tpCurrentDataDOPRO", "tpSettingsDeviceDOPRO");
        Assert.Equal(1, Get<MetroTabControl>("metroTabControl1").SelectedIndex);
    }

    [Fact]
    public void UnitAddressTypedBeforeConnectIsTheOneAsked() {
        Line();
        // A device at unit 5 stays silent for any other unit, so asking unit 6 times out.
        Device(5, DO);
        Open();
        var unit = Get<MetroTextBox>("tbUnitIdentifier");
        unit.Text = "";
        Type(unit, "6");
        Connect();
        Assert.True(Wait(() => !Get<BackgroundWorker>("bwDeviceFinder").IsBusy));
        Assert.Equal("Нет соединения", Get<MetroLabel>("lbCaption").Text);
        // Set without typing or Leave: the address used is the text in the box at the moment
        // Connect is pressed.
        unit.Text = "5";
        Connect();
        Assert.True(Wait(() => Get<MetroLabel>("lbCaption").Text.StartsWith("DO ")));
    }

    [Fact]
    public void LiveDataFollowsTheDevice() {
        Connected("DO", DO);
        var box = Get<MetroTextBox>("tbForwardCounterNZ");
        Assert.True(Wait(() => box.Text == "100"));
        Assert.Equal(1, Get<MetroProgressBar>("pbAlarmFlag").Value);
        device.StandardInput.WriteLine("3=101");
        Assert.True(Wait(() => box.Text == "101"));
    }

    [Fact]
    public void SaveWritesJustTheEditedRegisters() {
        Connected("DOPRO", DOPRO);
        var box = Get<MetroTextBox>("metroTextBox3");
        Assert.True(Wait(() => box.Text == "11"));
        box.Text = "";
        Type(box, "4x2");
        Assert.True(box.UseCustomForeColor && Get<MetroButton>("btnSave").Visible && Get<MetroButton>("btnReset").Visible);
        var combo = Get<MetroComboBox>("metroComboBox2");
        // Enter is raised first, as a click would, since the bit combo has a handler for Enter as
        // well as for the selection.
        Raise(combo, "OnEnter", EventArgs.Empty);
        combo.SelectedIndex = 1;
        Assert.True(combo.UseCustomForeColor);
        Get<MetroButton>("btnSave").PerformClick();
        Assert.True(Wait(() => writes.Count == 2));
        // Only the two edits are written, as register=value. imp_weight at 11 becomes 42, and 17
        // becomes 5 with bit 1 set, which is 7.
        Assert.Equal(new[] { "11=42", "17=7" }, writes);
        Assert.True(Wait(() => !box.UseCustomForeColor && !combo.UseCustomForeColor));
    }

    [Fact]
    public void ResetDropsTheEdits() {
        Connected("DOPRO", DOPRO);
        var box = Get<MetroTextBox>("metroTextBox3");
        var combo = Get<MetroComboBox>("metroComboBox2");
        Assert.True(Wait(() => box.Text == "11" && combo.SelectedIndex == 0));
        Type(box, "5");
        Assert.Equal("115", box.Text);
        Raise(combo, "OnEnter", EventArgs.Empty);
        combo.SelectedIndex = 1;
        Get<MetroButton>("btnReset").PerformClick();
        Assert.True(Wait(() => box.Text == "11" && combo.SelectedIndex == 0 && !box.UseCustomForeColor && !combo.UseCustomForeColor));
        // Polling goes on for both, and nothing was written.
        device.StandardInput.WriteLine("11=12");
        device.StandardInput.WriteLine("17=7");
        // 17=7 sets bit 1, so the combo shows on; both registers are read again.
        Assert.True(Wait(() => box.Text == "12" && combo.SelectedIndex == 1));
        Assert.Empty(writes);
    }

    [Fact]
    public void CounterResetWritesZeroOnSave() {
        Connected("DO", DO);
        var box = Get<MetroTextBox>("tbForwardCounterZ");
        Assert.True(Wait(() => box.Text == "7"));
        Get<MetroButton>("btnResetCounterF").PerformClick();
        // The reset button only edits the box: 0 shows at once in the edit colour, and nothing is
        // written before Save.
        Assert.True(box.Text == "0" && box.UseCustomForeColor);
        Get<MetroButton>("btnSave").PerformClick();
        Assert.True(Wait(() => writes.Count == 1));
        // Only register 5, the forward counter read as 7, is written, and its new value is 0.
        Assert.Equal("5=0", writes.Single());
    }

    [Fact]
    public void DisconnectRemovesTheDeviceTabs() {
        Connected("DO", DO);
        AssertTabs("tpSettingsPC", "tpCurrentDataDO", "tpSettingsDeviceDO");
        Get<MetroButton>("btnConnect").PerformClick();
        Assert.True(Wait(() => !Get<BackgroundWorker>("bwDeviceFinder").IsBusy));
        AssertTabs("tpSettingsPC");
        Assert.Equal("Нет соединения", Get<MetroLabel>("lbCaption").Text);
        Assert.Equal("Подключиться", Get<MetroButton>("btnConnect").Text);
    }

    [Fact]
    public void NumberListAddsAndDeletes() {
        Connected("SMR", "0=2 1=42 2=3");
        AssertTabs("tpSettingsPC", "tpCurrentDataSMR");
        var number = Get<MetroTextBox>("tbNumber");
        var list = Get<MetroListView>("mListView");
        var add = Get<MetroButton>("btnAddToList");
        // Pressed while the box is empty. Had a blank item been added, it would be item 0, and
        // deleting it would leave both typed numbers.
        add.PerformClick();
        Type(number, "12a*");
        add.PerformClick();
        number.Text = "";
        Type(number, "3?4");
        add.PerformClick();
        list.Items[0].Selected = true;
        Get<MetroButton>("btnDeleteFromList").PerformClick();
        Assert.Equal(new[] { "3?4" }, list.Items.Cast<ListViewItem>().Select(x => x.Text));
    }

    [Fact]
    public void NumberListSavesAndLoads() {
        Open();
        var list = Get<MetroListView>("mListView");
        list.Items.Add("12*");
        list.Items.Add("3?4");
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".txt");
        Get<SaveFileDialog>("saveFileDialog1").FileName = Get<OpenFileDialog>("openFileDialog1").FileName = path;
        // Each dialog is answered with its file name once it shows.
        using (var timer = new System.Windows.Forms.Timer { Interval = 300, Enabled = true }) {
            // Each dialog runs its own modal loop on this thread, in which this timer still ticks
            // and presses the dialog's accept button for it.
            timer.Tick += (sender, e) => Application.OpenForms.Cast<Form>().Where(x => x != form).ToList().ForEach(x => x.AcceptButton.PerformClick());
            Get<MetroButton>("btnSaveToFile").PerformClick();
            list.Items[0].Remove();
            Get<MetroButton>("btnLoadFromFile").PerformClick();
        }
        Assert.Equal(new[] { "12*", "3?4" }, File.ReadAllLines(path));
        // Loading replaces the list with the file's lines rather than adding them to the remaining
        // item.
        Assert.Equal(File.ReadAllLines(path), list.Items.Cast<ListViewItem>().Select(x => x.Text));
    }

    [Fact]
    public void UnknownTypeCodeIsNotConnected() {
        Line();
        // Type code 9 is not an EnumDeviceType value, so ConnectToDevice closes the port and
        // reports failure.
        Device(1, "0=9 1=42 2=3");
        Open();
        Connect();
        Assert.True(Wait(() => !Get<BackgroundWorker>("bwDeviceFinder").IsBusy));
        Assert.Equal("Нет соединения", Get<MetroLabel>("lbCaption").Text);
        AssertTabs("tpSettingsPC");
    }

    public void Dispose() {
        if (form != null) {
            if (Get<BackgroundWorker>("bwDeviceFinder").IsBusy)
                Get<MetroButton>("btnConnect").PerformClick();
            // The form closes only after the worker ends, so no exchange is under way at that
            // point.
            Wait(() => !Get<BackgroundWorker>("bwDeviceFinder").IsBusy);
            form.Close();
        }
        foreach (var process in processes) {
            // socat may end by itself once the port closes, and the device once socat has gone.
            try {
                process.Kill();
            }
            catch (Exception) {
            }
            process.WaitForExit();
        }
        // socat leaves its links behind when it is killed.
        File.Delete(Port);
        // A stale DeviceEnd link would let the next Line's wait pass before socat has started.
        File.Delete(DeviceEnd);
    }
}
