using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using J3Programmer;
using J3ProgrammerGUI;
using Xunit;

/// <summary>
/// The program as Program.Main starts it, under Xvfb, with the programmer stand-in plugged in at
/// /dev/ttyACM7 and a Firmware folder beside the exe. Tests reach the form's private parts by name.
/// </summary>
public sealed class Programmer : IDisposable
{
    public const string Port = "/dev/ttyACM7";
    public readonly string Folder = Path.Combine(Path.GetTempPath(), "j3-tests-" + Guid.NewGuid().ToString("N"));
    public readonly MainForm Form;
    private readonly Process m_device;

    public Programmer()
    {
        Directory.CreateDirectory(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmware"));
        m_device = PlugIn(Port, "chip");
        Thread ui = new Thread(() => typeof(MainForm).Assembly.EntryPoint.Invoke(null, null)) { IsBackground = true };
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        WaitFor(() => Application.OpenForms.Count > 0);
        Form = (MainForm)Application.OpenForms[0];
        WaitFor(() => Form.IsHandleCreated && Field<object>("m_j3ProgrammerNativeLib") != null);
    }

    public J3ProgrammerNativeLib Lib => Field<J3ProgrammerNativeLib>("m_j3ProgrammerNativeLib");

    public Process PlugIn(string port, string state)
    {
        Process device = Process.Start(new ProcessStartInfo("mono", $"J3Device.exe --port {port} --state {Path.Combine(Folder, state)}")
        {
            UseShellExecute = false,
            WorkingDirectory = AppDomain.CurrentDomain.BaseDirectory,
        });
        WaitFor(() => File.Exists(port));
        return device;
    }

    public static void Unplug(Process device)
    {
        Process.Start("kill", "-INT " + device.Id).WaitForExit();
        device.WaitForExit(10000);
    }

    public T Field<T>(string name) => (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Form);

    public T Ui<T>(Func<T> read) => (T)Form.Invoke(read);

    public void Ui(Action action) => Form.Invoke(action);

    public Control Control(string name) => Field<Control>(name);

    public string Text(string name) => Ui(() => Control(name).Text);

    public bool Enabled(string name) => Ui(() => Control(name).Enabled);

    public string[] Ports => Ui(() => Field<ComboBox>("cbCOMport").Items.Cast<string>().ToArray());

    /// <summary>Calls one of the form's private handlers, as the control's event does.</summary>
    public void Handle(string handler) => Ui(() => typeof(MainForm).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(Form, new object[] { Form, EventArgs.Empty }));

    public void Open(string port = Port)
    {
        Ui(() => Field<ComboBox>("cbCOMport").SelectedItem = port);
        Ui(() => ((Button)Control("btnOpenPort")).PerformClick());
        Assert.Equal("Close Port", Text("btnOpenPort"));
    }

    public void Close()
    {
        if (Text("btnOpenPort") == "Close Port") Handle("btnOpenPort_Click");
    }

    /// <summary>Starts a native operation and waits for its end: the status it ends with and the controls back.</summary>
    public void Run(Action<J3ProgrammerNativeLib> operation, string endStatus, string control = "btnEraseBank")
    {
        Ui(() => Control("tbStatus").Text = "");
        operation(Lib);
        WaitFor(() => Text("tbStatus") == endStatus && Enabled(control));
    }

    public static void WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 300 && !condition(); i++) Thread.Sleep(100);
        Assert.True(condition());
    }

    public void Dispose()
    {
        Unplug(m_device);
    }
}

[CollectionDefinition("Programmer")]
public class ProgrammerCollection : ICollectionFixture<Programmer> { }
