using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

/// <summary>
/// The bank and firmware jobs through the wrapper as MainForm calls it, with the form's callbacks,
/// against the stand-in.
/// </summary>
[Collection("Programmer")]
public class BankTests : IDisposable
{
    const int BANK = 57344;
    static readonly int[] Banks = { 0, 1, 8, 9 };
    // FileFormatType 1..6: banks in file order, bytes before each bank, the short bank of 216K
    static readonly (int[] order, int pad, int shortBank)[] Layouts =
    {
        (null, 0, -1),
        (new[] { 0, 1, 8, 9 }, 0x2000, -1), (new[] { 0, 1, 9, 8 }, 0x2000, -1), (new[] { 0, 1, 9, 8 }, 0, -1),
        (new[] { 0, 1, 9, 8 }, 0, 1), (new[] { 1, 8, 0, 9 }, 0, -1), (new[] { 8, 1, 0, 9 }, 0, -1),
    };

    private readonly Programmer p;

    public BankTests(Programmer programmer)
    {
        p = programmer;
        p.Close();
        p.Open();
    }

    public void Dispose() => p.Close();

    [Fact]
    public void Erase_All_ErasesEveryBankWithProgress()
    {
        Write(3, Content(9));
        p.Run(lib => lib.eraseBankFunc(0), "Done");
        Assert.Contains("Erasing Bank 9", p.Text("tbStatusWindow"));
        Assert.Equal("229376 Bytes", p.Text("tbSizeStatus"));
        Assert.Equal(229376, p.Ui(() => ((ProgressBar)p.Control("percentageProgressBar")).Value));
        Assert.All(Read(4), b => Assert.Equal(0xFF, b));
    }

    [Fact]
    public void WriteThenRead_Bank_GivesBackTheFile()
    {
        Write(3, Content(8));
        Assert.Equal(Content(8), Read(3));
        Assert.Equal("57344 Bytes", p.Text("tbSizeStatus"));
        Assert.Contains("Read Done", p.Text("tbStatusWindow"));
    }

    [Fact]
    public void Verify_Bank_ReportsAMatchAndAMismatchWithCountAndFirstPlace()
    {
        byte[] content = Content(0);
        Write(1, content);
        string file = Temp(content);
        p.Run(lib => lib.readBankFunc(Marshal.StringToBSTR(file), 1, 1, true), "Verify OK");

        content[0x10] ^= 1;
        content[0x20] ^= 1;
        File.WriteAllBytes(file, content);
        p.Run(lib => lib.readBankFunc(Marshal.StringToBSTR(file), 1, 1, true), "Verify Failed");
        Assert.Contains("2 bytes differ, the first at bank 0 offset 0x0010", p.Text("tbStatusWindow"));
        Assert.Equal(Color.Red.ToArgb(), p.Ui(() => p.Control("percentageProgressBar").BackColor.ToArgb()));
    }

    [Fact]
    public void ReadAll_SavesEachFormatsLayout()
    {
        for (int i = 0; i < 4; i++) Write(i + 1, Content(Banks[i]));
        for (int format = 1; format <= 6; format++)
        {
            string file = Temp(new byte[0]);
            p.Run(lib => lib.readBankFunc(Marshal.StringToBSTR(file), 0, format, false), "Done");
            Assert.Equal(Layout(format), File.ReadAllBytes(file));
        }
    }

    [Fact]
    public void WriteAll_TakesTheLayoutFromTheFile()
    {
        // the signatures of banks 1 and 8 tell PCMFLASH_1809_224K from the other 224K layouts
        p.Run(lib => lib.writeBankFunc(Marshal.StringToBSTR(Temp(Layout(5))), 0), "Done");
        for (int i = 0; i < 4; i++) Assert.Equal(Content(Banks[i]), Read(i + 1));

        // 216K: bank 1's last 0x2000 bytes are not in the file and stay erased
        p.Run(lib => lib.writeBankFunc(Marshal.StringToBSTR(Temp(Layout(4))), 0), "Done");
        byte[] bank1 = Read(2);
        Assert.Equal(Content(1).Take(0xC000), bank1.Take(0xC000));
        Assert.All(bank1.Skip(0xC000), b => Assert.Equal(0xFF, b));

        // with neither signature, the first layout of that size
        byte[] plain = Layout(3);
        plain[BANK] = 0;
        plain[3 * BANK] = 0;
        p.Run(lib => lib.writeBankFunc(Marshal.StringToBSTR(Temp(plain)), 0), "Done");
        Assert.Equal(plain.Skip(2 * BANK).Take(BANK), Read(4));
    }

    [Fact]
    public void Write_RefusesAFileWhoseSizeFitsNoLayout()
    {
        string file = Temp(new byte[1000]);
        foreach (int selection in new[] { 0, 1 })
        {
            p.Run(lib => lib.writeBankFunc(Marshal.StringToBSTR(file), selection), "Failed");
            Assert.Contains("a size of 1000 bytes fits no layout", p.Text("tbStatusWindow"));
        }
    }

    [Fact]
    public void FirmwareUpdate_ClosesThePort_AndTheReopenedPortShowsTheNewVersion()
    {
        p.Run(lib => lib.updateFirmwareFunc(Marshal.StringToBSTR(Temp(new byte[100]))), "Failed");
        Assert.Contains("Firmware refused", p.Text("tbStatusWindow"));

        byte[] image = new byte[4096];
        image[0] = 0xE9;
        BitConverter.GetBytes(0xABCD5432).CopyTo(image, 32);
        System.Text.Encoding.ASCII.GetBytes("2.3.4").CopyTo(image, 48);
        p.Run(lib => lib.updateFirmwareFunc(Marshal.StringToBSTR(Temp(image))), "Port Closed", "btnOpenPort");
        Assert.Contains("version 2.3.4", p.Text("tbStatusWindow"));
        p.Open();
        Assert.Equal("2.3.4", p.Text("fwVersionTxt"));
    }

    /// <summary>A bank's content, distinct for each bank, beginning with its signature for banks 1 and 8.</summary>
    private static byte[] Content(int bank)
    {
        byte[] data = Enumerable.Range(0, BANK).Select(i => (byte)(i * 7 + bank * 31 + i / 251)).ToArray();
        (bank == 1 ? new byte[] { 0x27, 0xFE } : bank == 8 ? new byte[] { 0xFF, 0xFA, 0xE7 } : new byte[0]).CopyTo(data, 0);
        return data;
    }

    /// <summary>The chip of Content(bank) for each bank, laid out as an ALL file of the format.</summary>
    private static byte[] Layout(int format)
    {
        var (order, pad, shortBank) = Layouts[format];
        byte[] file = Enumerable.Repeat((byte)0xFF, order.Sum(b => pad + (b == shortBank ? 0xC000 : BANK))).ToArray();
        int offset = 0;
        foreach (int bank in order)
        {
            int length = bank == shortBank ? 0xC000 : BANK;
            Array.Copy(Content(bank), 0, file, offset + pad, length);
            offset += pad + length;
        }
        return file;
    }

    private void Write(int selection, byte[] content) => p.Run(lib => lib.writeBankFunc(Marshal.StringToBSTR(Temp(content)), selection), "Done");

    private byte[] Read(int selection)
    {
        string file = Temp(new byte[0]);
        p.Run(lib => lib.readBankFunc(Marshal.StringToBSTR(file), selection, 1, false), "Done");
        return File.ReadAllBytes(file);
    }

    private string Temp(byte[] content)
    {
        string file = Path.Combine(p.Folder, Guid.NewGuid().ToString("N") + ".bin");
        File.WriteAllBytes(file, content);
        return file;
    }
}
