using System.IO;
using System.Windows.Forms;
using Microsoft.Win32;
using Xunit;

[Collection("Programmer")]
public class FormTests
{
    private readonly Programmer p;
    private static readonly string[] BankButtons = { "btnEraseBank", "btnReadBank", "btnWriteBank", "btnVerifyBank" };

    public FormTests(Programmer programmer)
    {
        p = programmer;
        p.Close();
    }

    [Fact]
    public void Start_ShowsVersionAllDisabledBankButtonsAndTheProgrammersPort()
    {
        Assert.Matches(@"^V\d+\.\d+\.\d+$", p.Text("programVersionLbl"));
        Assert.Equal("ALL", p.Text("cbBankSelection"));
        Assert.Equal(new[] { "Erase All", "Read All", "Write All", "Verify All" }, System.Array.ConvertAll(BankButtons, p.Text));
        Assert.All(BankButtons, b => Assert.False(p.Enabled(b)));
        Assert.Contains(Programmer.Port, p.Ports);
    }

    [Fact]
    public void PortList_HoldsOnlyPortsBothRegisteredAndPresent()
    {
        // registered, but no such port; a port, but not registered
        using (RegistryKey key = Registry.LocalMachine.CreateSubKey(@"SYSTEM\CurrentControlSet\Enum\USB\VID_303A&PID_1001\gone\Device Parameters"))
        {
            key.SetValue("PortName", "/dev/ttyACM4");
        }
        File.Delete("/dev/ttyACM6");
        Process("ln", "-s /dev/null /dev/ttyACM6");
        try
        {
            // Mono's WinForms can run the USB event's refresh inside this one: let that pass first
            System.Threading.Thread.Sleep(2500);
            p.Handle("cbCOMport_DropDown");
            Assert.Equal(new[] { Programmer.Port }, p.Ports);
        }
        finally
        {
            File.Delete("/dev/ttyACM6");
        }
    }

    [Fact]
    public void BankSelection_RelabelsTheButtons()
    {
        p.Ui(() => ((ComboBox)p.Control("cbBankSelection")).SelectedIndex = 3);
        p.Handle("cbBankSelection_SelectionChangeCommitted");
        Assert.Equal(new[] { "Erase Bank", "Read Bank", "Write Bank", "Verify Bank" }, System.Array.ConvertAll(BankButtons, p.Text));
        p.Ui(() => ((ComboBox)p.Control("cbBankSelection")).SelectedIndex = 0);
        p.Handle("cbBankSelection_SelectionChangeCommitted");
        Assert.Equal("Erase All", p.Text("btnEraseBank"));
    }

    [Fact]
    public void Clear_EmptiesLogSizeAndProgress()
    {
        p.Ui(() =>
        {
            p.Control("tbStatusWindow").Text = "a line";
            p.Control("tbSizeStatus").Text = "1024 Bytes";
            ((ProgressBar)p.Control("percentageProgressBar")).Value = 10;
        });
        p.Handle("btnClear_Click");
        Assert.Equal("", p.Text("tbStatusWindow"));
        Assert.Equal("", p.Text("tbSizeStatus"));
        Assert.Equal(0, p.Ui(() => ((ProgressBar)p.Control("percentageProgressBar")).Value));
    }

    [Fact]
    public void OpenPort_ShowsVersionsAndEnablesBanks_ClosePortUndoesIt()
    {
        p.Open();
        Assert.NotEqual("", p.Text("fwVersionTxt"));
        Assert.Equal("J3HW-1", p.Text("hwVersionTxt"));
        Assert.All(BankButtons, b => Assert.True(p.Enabled(b)));
        Assert.True(p.Ui(() => p.Control("btnUpdateFirmware").Visible));

        p.Handle("btnOpenPort_Click");
        Assert.Equal("Open Port", p.Text("btnOpenPort"));
        Assert.Equal("Port Closed", p.Text("tbStatus"));
        Assert.Equal("", p.Text("fwVersionTxt"));
        Assert.All(BankButtons, b => Assert.False(p.Enabled(b)));
        Assert.False(p.Ui(() => p.Control("btnUpdateFirmware").Visible));
    }

    [Fact]
    public void OpenPort_WhereNoProgrammerAnswers_LeavesTheBanksDisabled()
    {
        p.Ui(() => ((ComboBox)p.Control("cbCOMport")).Items.Add("/dev/null"));
        p.Open("/dev/null");
        Assert.All(BankButtons, b => Assert.False(p.Enabled(b)));
    }

    [Fact]
    public void UsbEvents_ListAPluggedProgrammer_AndCloseItsPortWhenUnplugged()
    {
        System.Diagnostics.Process device = p.PlugIn("/dev/ttyACM8", "second");
        try
        {
            Programmer.WaitFor(() => System.Array.IndexOf(p.Ports, "/dev/ttyACM8") >= 0);
            p.Open("/dev/ttyACM8");
        }
        finally
        {
            Programmer.Unplug(device);
        }
        Programmer.WaitFor(() => p.Text("btnOpenPort") == "Open Port");
        Assert.Equal("Port Closed", p.Text("tbStatus"));
    }

    private static void Process(string file, string arguments) => System.Diagnostics.Process.Start(file, arguments).WaitForExit();
}
