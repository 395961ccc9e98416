/*
 * Runs the window of a serial-port chip programmer. It lists COM ports whose registry entries
 * match a fixed VID/PID and opens one through the native library. Button clicks then become erase,
 * read, write, verify and firmware-update calls on that library. MainForm_Load registers ten
 * callbacks, through which the library updates the log window, status and size boxes, progress bar
 * and control enables. Helpers reachable from those callbacks or from USB events wrap their
 * control updates in Invoke so the work happens on the UI thread. The Open/Close button's text
 * doubles as the port state, and m_bPortOpen mirrors it for the USB handlers.
 */
using J3ProgrammerGUI;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.IO;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.IO.Ports;
using Microsoft.Win32;

namespace J3Programmer
{
    /// <summary>
    /// The form owns the native library instance and every callback delegate, so all of them live
    /// exactly as long as the window.
    /// </summary>
    public class MainForm : Form
    {
        // Delegates for native dll callback functions - retain their lifetimes!
        J3ProgrammerNativeLib.EnableControlsCallbackDelegate m_EnableControlsCallbackDelegate;
        /// <summary>
        /// Each field keeps its delegate reachable by the garbage collector for the life of the
        /// form. The native library holds only a function pointer, so a delegate kept in a local
        /// could be collected, and a later callback would then call into freed memory.
        /// </summary>
        J3ProgrammerNativeLib.ClosePortCallbackDelegate m_ClosePortCallbackDelegate;
        J3ProgrammerNativeLib.UpdateStatusCallbackDelegate m_UpdateStatusCallbackDelegate;
        J3ProgrammerNativeLib.AddLogMessageCallbackDelegate m_AddLogMessageCallbackDelegate;
        J3ProgrammerNativeLib.InitProgressBarCallbackDelegate m_InitProgressBarCallbackDelegate;
        J3ProgrammerNativeLib.UpdateProgressBarCallbackDelegate m_UpdateProgressBarCallbackDelegate;
        J3ProgrammerNativeLib.IncrementProgressBarCallbackDelegate m_IncrementProgressBarCallbackDelegate;
        J3ProgrammerNativeLib.IncrementSizeCallbackDelegate m_IncrementSizeCallbackDelegate;
        J3ProgrammerNativeLib.UpdateSizeCallbackDelegate m_UpdateSizeCallbackDelegate;
        J3ProgrammerNativeLib.UpdateProgressBarColorCallbackDelegate m_UpdateProgressBarColorCallbackDelegate;

        /// <summary>
        /// It is static and is reset only by the button handlers and by UpdateSize(0). Between
        /// resets, IncrementSize keeps adding to it across calls.
        /// </summary>
        static int m_totalSize = 0;  // Keep track of total size so status window 'size' count is accurate during reading/writing/verifying of CHIP memory

        /// <summary>
        /// Name taken from the COM combo box when a port is opened or closed successfully.
        /// </summary>
        private static string m_sCurrentPort = "";

        /// <summary>
        /// Tracks the Open/Close button text: true once openPortFunc succeeds, false once
        /// closePortFunc succeeds. The USB handlers use it to choose between refreshing the port
        /// list and checking the open port.
        /// </summary>
        static private bool m_bPortOpen = false;

        /// <summary>
        /// VID and PID are hex text formatted into the registry pattern in ComPortNames. They must
        /// match the key name as written, e.g. "303A" with no 0x prefix.
        /// </summary>
        const string VID = "303A";
        const string PID = "1001";
        /// <summary>
        /// Exact byte length btnWriteBank_Click requires for a single-bank file: 56 × 1024 = 57344,
        /// the "56K" in the dialog titles. Writes with ALL selected skip this check.
        /// </summary>
        const int BANK_SIZE = 57344;
        /// <summary>
        /// Copied from ReadBank's argument; it decides between the open dialog (verify) and the
        /// save dialog (read).
        /// </summary>
        bool m_bVerify;

        /// <summary>
        /// Created in MainForm_Load rather than in the constructor. The removal handler reaches it
        /// only after a port has been opened, which requires Load to have run.
        /// </summary>
        J3ProgrammerNativeLib m_j3ProgrammerNativeLib;

        // Add a class-level field to hold the USBEvents instance
        private USBEvents usbEvents;

        // Constructor
        public MainForm()
        {
            // Builds the controls first, because every line below touches a control created here.
            InitializeComponent();

            //init the combo boxes
            cbBankSelection.SelectedIndex = 0;

            // Initialize the USBEvents instance
            usbEvents = new USBEvents();

            // Hook up event handlers
            usbEvents.USBAddedEvent += USBDeviceAddedEvent;
            // Subscribing in the constructor handles device changes from form creation on. Both
            // handlers use m_bPortOpen to choose between rebuilding the list and checking the open
            // port.
            usbEvents.USBRemovedEvent += USBDeviceRemovedEvent;

            // Get the product version and display it in the label
            string sVersionNumber = System.Windows.Forms.Application.ProductVersion;
            // ProductVersion comes from the assembly's version attributes, so version 1.2.0 is
            // shown as "V1.2.0".
            programVersionLbl.Text = "V" + sVersionNumber;
        }

        // Event handler for device insertion
        private void USBDeviceAddedEvent(object sender, EventArgs e)
        {
            // Update UI accordingly
            if (!m_bPortOpen)
            {
                // Only while no port is open, because RefreshPortsComboBox clears and refills the
                // combo box and would drop the selection of a port in use.
                RefreshPortsComboBox();
            }
        }

        // Event handler for device removal
        private void USBDeviceRemovedEvent(object sender, EventArgs e)
        {
            // Update UI accordingly
            if (m_bPortOpen)
            {
                // The handler receives plain EventArgs with no device identity, so it asks the
                // library whether the open port still answers. The port is closed only if it does
                // not, which keeps the session when some other device was unplugged.
                if (!m_j3ProgrammerNativeLib.isPortReadyFunc())
                {
                    // CloseSerialPort resets the buttons, version labels and enables just as a
                    // user click on Close Port would.
                    CloseSerialPort();
                }
            }else
            {
                // With no port open, the list is rebuilt so the removed port drops out of it.
                RefreshPortsComboBox();
            } 
        }

        /// <summary>
        /// Runs once when the form first loads: native setup happens here, and the closed-port UI
        /// state is applied at the end.
        /// </summary>
        private void MainForm_Load(object sender, EventArgs e)
        {
            // Load our dynamically linked library, which contains communication functions talking to the process board
            m_j3ProgrammerNativeLib = new J3ProgrammerNativeLib("J3ProgrammerGUI.Embedded_Lib.J3ProgrammerNativeLib.dll");

            // Create delegate handles for callback functions
            m_ClosePortCallbackDelegate = new J3ProgrammerNativeLib.ClosePortCallbackDelegate(CloseSerialPort);
            // Each delegate wraps an instance method of this form and is stored in a field rather
            // than passed inline, so it stays alive while registered.
            m_EnableControlsCallbackDelegate = new J3ProgrammerNativeLib.EnableControlsCallbackDelegate(EnableControls);
            m_UpdateStatusCallbackDelegate = new J3ProgrammerNativeLib.UpdateStatusCallbackDelegate(UpdateStatusCallback);
            m_AddLogMessageCallbackDelegate = new J3ProgrammerNativeLib.AddLogMessageCallbackDelegate(AddLogMessageCallback);
            m_InitProgressBarCallbackDelegate = new J3ProgrammerNativeLib.InitProgressBarCallbackDelegate(InitProgressBar);
            m_UpdateProgressBarCallbackDelegate = new J3ProgrammerNativeLib.UpdateProgressBarCallbackDelegate(UpdateProgressBar);
            m_IncrementProgressBarCallbackDelegate = new J3ProgrammerNativeLib.IncrementProgressBarCallbackDelegate(IncrementProgressBar);
            m_IncrementSizeCallbackDelegate = new J3ProgrammerNativeLib.IncrementSizeCallbackDelegate(IncrementSize);
            m_UpdateSizeCallbackDelegate = new J3ProgrammerNativeLib.UpdateSizeCallbackDelegate(UpdateSize);
            m_UpdateProgressBarColorCallbackDelegate = new J3ProgrammerNativeLib.UpdateProgressBarColorCallbackDelegate(UpdateProgressBarColor);

            // Set the delegate callback functions (important to do this before calling any other library functions)
            m_j3ProgrammerNativeLib.setClosePortCallbackFunc(m_ClosePortCallbackDelegate);
            m_j3ProgrammerNativeLib.setEnableControlsCallbackFunc(m_EnableControlsCallbackDelegate);
            m_j3ProgrammerNativeLib.setUpdateStatusCallbackFunc(m_UpdateStatusCallbackDelegate);
            m_j3ProgrammerNativeLib.setAddLogMessageCallbackFunc(m_AddLogMessageCallbackDelegate);
            m_j3ProgrammerNativeLib.setInitProgressBarCallbackFunc(m_InitProgressBarCallbackDelegate);
            m_j3ProgrammerNativeLib.setUpdateProgressBarCallbackFunc(m_UpdateProgressBarCallbackDelegate);
            m_j3ProgrammerNativeLib.setUpdateSizeCallbackFunc(m_UpdateSizeCallbackDelegate);
            m_j3ProgrammerNativeLib.setIncrementProgressBarCallbackFunc(m_IncrementProgressBarCallbackDelegate);
            m_j3ProgrammerNativeLib.setIncrementSizeCallbackFunc(m_IncrementSizeCallbackDelegate);
            // From here on the library can report through all ten callbacks; EnableControls and
            // UpdateProgressBarColor, called below, are the same methods it invokes.
            m_j3ProgrammerNativeLib.setUpdateProgressBarColorCallbackFunc(m_UpdateProgressBarColorCallbackDelegate);

            // Initial button text
            btnEraseBank.Text = "Erase All";
            // These match SelectedIndex 0 (ALL), which the constructor set.
            // cbBankSelection_SelectionChangeCommitted changes them after that.
            btnReadBank.Text = "Read All";
            btnWriteBank.Text = "Write All";
            btnVerifyBank.Text = "Verify All";

            // Initial label/sizing values
            tbSizeStatus.Text = "";
            // Clears the designer placeholders "57344 Bytes" and "Ready...".
            tbStatus.Text = "";

            // Sort the enables out
            EnableControls(false, false);
            // With enabled=false and allControls=false, the operation buttons are locked but Open
            // Port, the status boxes and the COM combo box stay usable. The list is then filled
            // from the attached devices, so the user's first step is to pick and open a port.
            RefreshPortsComboBox();

            // init the hardware version Controls
            InitHWVersion();
            // Hides both version captions and blanks the "xx.xx.xx" placeholders until a port is
            // opened.
            InitFWVersion();

            // initiaize the progressbar color
            UpdateProgressBarColor(Color.Lime.ToArgb(), Color.Green.ToArgb());
        }

        /// <summary>
        /// Rebuilds cbCOMport from ports that are both present now and registered under the
        /// VID/PID, then selects the first one. Invoke moves the work onto the UI thread when a USB
        /// event arrives from another thread.
        /// </summary>
        private void RefreshPortsComboBox()
        {
            this.Invoke(new MethodInvoker(() =>
            {

                //Clear Combobox if it currently has anything in it
                cbCOMport.Text = "";
                // Clearing the text as well drops the old selection even when that port is still
                // present; the SelectedIndex = 0 step below picks one again.
                cbCOMport.Items.Clear();

                // get a list of open com ports  
                string[] ports = SerialPort.GetPortNames();

                // get the complete list of com ports that match our PID and VID   
                List<string> comPortMatches = ComPortNames(VID, PID);

                // GetPortNames reports ports that exist now, while the registry walk can also name
                // ports of devices seen earlier but no longer attached. Only names in both lists
                // are kept. For example, registry COM3 and COM7 against present COM1 and COM7
                // leaves just COM7. The list order follows GetPortNames.
                foreach (string port in ports)
                {
                    foreach (string portMatch in comPortMatches)
                    {
                        if(portMatch == port)
                        {
                            // Either list can hold the same name more than once, so a port already
                            // added is skipped.
                            if (!cbCOMport.Items.Contains(port))
                            {
                                cbCOMport.Items.Add(port);
                            }

                        }
                    }
                    
                }

                // With no match the box stays empty and SelectedItem stays null, which
                // OpenSerialPort treats as nothing to open.
                if (cbCOMport.Items.Count > 0)
                {
                    cbCOMport.SelectedIndex = 0;
                }
            }));
        }

        /// <summary>
        /// Walks HKLM\SYSTEM\CurrentControlSet\Enum three levels deep (bus, device, instance) and
        /// collects PortName from each matching instance's "Device Parameters" key. OpenSubKey with
        /// only a name opens read-only, so no write access is needed.
        /// </summary>
        private List<string> ComPortNames(String VID, String PID)
        {
            // The pattern here is "^VID_303A.PID_1001". The "." matches any one separator
            // character, as in "VID_303A&PID_1001". The match ignores case and is anchored only
            // at the start.
            String pattern = String.Format("^VID_{0}.PID_{1}", VID, PID);
            Regex rx = new Regex(pattern, RegexOptions.IgnoreCase);
            List<string> comports = new List<string>();

            RegistryKey enumKey = Registry.LocalMachine.OpenSubKey("SYSTEM\\CurrentControlSet\\Enum");

            foreach (string bus in enumKey.GetSubKeyNames())
            {
                RegistryKey busKey = enumKey.OpenSubKey(bus);
                foreach (string device in busKey.GetSubKeyNames())
                {
                    if (rx.Match(device).Success)
                    {
                        RegistryKey deviceKey = busKey.OpenSubKey(device);
                        // A matching device key can hold several instance subkeys, and each one
                        // contributes its own PortName, so the result can repeat names.
                        foreach (string instance in deviceKey.GetSubKeyNames())
                        {
                            RegistryKey instanceKey = deviceKey.OpenSubKey(instance);
                            RegistryKey parametersKey = instanceKey.OpenSubKey("Device Parameters");
                            // The value is cast to string and added without a duplicate check;
                            // RefreshPortsComboBox filters and deduplicates afterwards.
                            comports.Add((string)parametersKey.GetValue("PortName"));
                            parametersKey.Close();
                            instanceKey.Close();
                        }
                        deviceKey.Close();
                    }
                }
                busKey.Close();
            }
            enumKey.Close();

            // Returned in registry order; the combo box takes its order from GetPortNames instead.
            return comports;
        }

        /// <summary>
        /// Sets Enabled on every top-level control except the status and version displays, tbFile
        /// and the firmware button, which keep their current state. With allControls=false, Open
        /// Port and the status displays are then forced on, and the COM combo box gets the opposite
        /// of enabled. EnableControls(true) after opening therefore locks the port choice, and
        /// EnableControls(false) after closing unlocks it. With allControls=true nothing is forced
        /// back on, so even Open Port is locked.
        /// </summary>
        private void EnableControls(Boolean enabled, Boolean allControls = false)
        {
            this.Invoke(new MethodInvoker(() =>
            {
                // Set all buttons and combo boxes
                foreach (Control ctrl in this.Controls)
                {
                    // Only direct children of the form are visited. A control placed inside a
                    // container would follow its container's Enabled state rather than being
                    // switched here.
                    if (ctrl != btnUpdateFirmware && ctrl != tbStatusWindow && ctrl != lblStatus && ctrl != tbStatus && ctrl != lblSize && ctrl != tbSizeStatus && ctrl != programVersionLbl && ctrl != fwVersionLBL && ctrl != fwVersionTxt && ctrl != hwVersionLBL && ctrl != hwVersionTxt && ctrl != tbFile)
                    {
                        ctrl.Enabled = enabled;
                    }
                }

                if (!allControls)
                {
                    btnOpenPort.Enabled = true;
                    tbStatusWindow.Enabled = true;
                    tbSizeStatus.Enabled = true;
                    lblSize.Enabled = true;
                    lblStatus.Enabled = true;
                    tbStatus.Enabled = true;
                    cbCOMport.Enabled = !enabled;
                }
            }));
        }

        /// <summary>
        /// Adds text to the statuswindow. Use append false to clear before adding Text.
        /// </summary>
        /// <param name="message"></param>
        /// <param name="append"></param>
        private void AddLogMessage(string message, bool append = true)
        {
            // Appends one line with a 12-hour timestamp to tenths of a second. A message at
            // 15:07:09.45 becomes "3:07:09.4 - message", because "f" truncates rather than rounds.
            // The Func<int> return value only gives Invoke a delegate type.
            Func<int> del = delegate ()
            {

                if (append == false)
                {
                    // append=false clears the window first. The one caller in this form uses the
                    // default, so entries build up until btnClear_Click.
                    tbStatusWindow.Text = "";
                }

                tbStatusWindow.AppendText(DateTime.Now.ToString("h:mm:ss.f - ") + message + Environment.NewLine);
                return 0;
            };
            // Invoke blocks until the UI thread has appended the line, so a native caller resumes
            // only after the message is in the window.
            Invoke(del);
        }

        /// <summary>
        /// Updates the 'Size' Textbox to the size provided
        /// </summary>
        /// <param name="size"></param>
        private void UpdateSize(long size)
        {
            // Sets an absolute byte count, unlike IncrementSize. Zero also resets m_totalSize, so
            // a following IncrementSize(512) shows "512 Bytes".
            Func<int> del = delegate()
            {
                //if size is 0 then clear m_totalSize
                if(size == 0)
                {
                    m_totalSize = 0;
                }

                tbSizeStatus.Text = size.ToString() + " Bytes";

                // Progress bar is added to show percentage using the Size for now
                percentageProgressBar.Value = (int)size;
                return 0;
            };
            Invoke(del);
        }

        /// <summary>
        /// Increments the 'k' string in the 'Size' Textbox to the increment provided. (m_totalSize is incremented too)
        /// </summary>
        /// <param name="increment"></param>
        private void IncrementSize(int increment)
        {
            Func<int> del = delegate ()
            {
                // m_totalSize carries over between calls. After UpdateSize(0), three
                // IncrementSize(4096) calls show "12288 Bytes".
                m_totalSize = m_totalSize + increment;
                tbSizeStatus.Text = m_totalSize.ToString() + " Bytes";
                return 0;
            };
            Invoke(del);
        }

        /// <summary>
        /// Initializes the progress bar by setting the max value and current value
        /// </summary>
        private void InitProgressBar(int maxValue, int currentValue)
        {
            // Maximum is assigned before Value, so a starting value above the old Maximum is
            // checked against the new range, e.g. going from Maximum 100 to 57344 with value 1000.
            Func<int> del = delegate()
            {
                // set max
                percentageProgressBar.Maximum = maxValue;
                // set value
                percentageProgressBar.Value = currentValue;
                    
                return 0;
            };
            Invoke(del);
        }

        /// <summary>
        /// Updates the progress bar current value
        /// </summary>
        private void UpdateProgressBar(int value)
        {
            // Absolute counterpart of IncrementProgressBar; the value must lie within the range
            // set by InitProgressBar.
            Func<int> del = delegate ()
            {
                    // set value
                    percentageProgressBar.Value = value;

                    return 0;
            };
            Invoke(del);
        }

        /// <summary>
        /// Updates the progress bar colors
        /// </summary>
        private void UpdateProgressBarColor(int backColor, int foreColor)
        {
            // Both arguments are packed ARGB integers of the kind Color.ToArgb returns, so colors
            // cross the native boundary as plain ints. MainForm_Load starts with a lime background
            // and a green foreground.
            Func<int> del = delegate ()
            {
                percentageProgressBar.BackColor = Color.FromArgb(backColor);
                percentageProgressBar.ForeColor = Color.FromArgb(foreColor);
                return 0;
            };
            Invoke(del);
        }

        /// <summary>
        /// Increments the progress bar current value using the increment provided
        /// </summary>
        private void IncrementProgressBar(int increment)
        {
            Func<int> del = delegate ()
            {
                // An increment that would pass Maximum is dropped, not clamped: with Maximum 100
                // and Value 98, IncrementProgressBar(5) leaves the bar at 98.
                if (percentageProgressBar.Value + increment > percentageProgressBar.Maximum)
                {
                    return 0;
                }
                // add increment value to progress bar if it doesnt exceed the max value
                percentageProgressBar.Value = percentageProgressBar.Value + increment;

                return 0;
            };
            Invoke(del);
        }

        /// <summary>
        /// Generic Logging Callback from native DLL
        /// This function adds a log message to the log window by calling a GUI function in MainForm.cs
        /// </summary>
        public void AddLogMessageCallback(IntPtr pLogMessage)
        {
            // First check if the C++/C# intrpo code passed a null pointer...
            if (pLogMessage == IntPtr.Zero)
            {
                return;
            }

            // If a default encoding is required in the current method, you can use the PtrToStringAuto or PtrToStringUni methods instead of calling the ToString method:
            string sLogMessage = System.Runtime.InteropServices.Marshal.PtrToStringAuto(pLogMessage);

            // sLogMessage is a managed copy made by PtrToStringAuto, which on Windows reads the
            // pointer as a null-terminated UTF-16 string. The native buffer is neither kept nor
            // freed here.
            AddLogMessage(sLogMessage);
        }

        /// <summary>
        /// Callback function to update the status textbox on the GUI. This callback is from the native DLL
        /// </summary>
        public void UpdateStatusCallback(IntPtr pStatusMessage)
        {
            // First check if the C++/C# intrpo code passed a null pointer...
            if (pStatusMessage == IntPtr.Zero)
            {
                return;
            }

            // If a default encoding is required in the current method, you can use the PtrToStringAuto or PtrToStringUni methods instead of calling the ToString method:
            string sStatusMessage = System.Runtime.InteropServices.Marshal.PtrToStringAuto(pStatusMessage);

            // Same conversion as AddLogMessageCallback, except the text replaces tbStatus instead
            // of being appended to the log.
            UpdateStatus(sStatusMessage);
        }


        /// <summary>
        /// Updates the status in the textbox tbStatus
        /// </summary>
        /// <param name="status"></param>
        private void UpdateStatus(string status)
        {
            Func<int> del = delegate ()
            {
                tbStatus.Text = status;
                return 0;
            };
            Invoke(del);
        }

        /// <summary>
        /// The button text is the port-state flag read by btnOpenPort_Click, OpenSerialPort and
        /// CloseSerialPort, so "Open Port" and "Close Port" are the only values those checks
        /// recognize.
        /// </summary>
        private void UpdateOpenButtonText(string text)
        {
            Func<int> del = delegate ()
            {
                btnOpenPort.Text = text;

                return 0;
            };
            Invoke(del);
        }

        
        /// <summary>
        /// Restores the closed-port look of the hardware version; OpenSerialPort shows the caption
        /// again after reading the hardware info.
        /// </summary>
        private void InitHWVersion()
        {
            Func<int> del = delegate ()
            {
                hwVersionTxt.Text = "";
                hwVersionLBL.Visible = false;

                return 0;
            };
            Invoke(del);
        }

        /// <summary>
        /// Firmware counterpart of InitHWVersion, called alongside it on close and at load.
        /// </summary>
        private void InitFWVersion()
        {
            Func<int> del = delegate ()
            {
                fwVersionTxt.Text = "";
                fwVersionLBL.Visible = false;

                return 0;
            };
            Invoke(del);
        }

        /// <summary>
        /// Chooses between opening and closing by the button's text, not by m_bPortOpen; the two
        /// are changed together in OpenSerialPort and CloseSerialPort.
        /// </summary>
        private void btnOpenPort_Click(object sender, EventArgs e)
        {
            try
            {
                if (btnOpenPort.Text == "Open Port")
                {
                    OpenSerialPort();
                }
                else
                {
                    CloseSerialPort();
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Opens the serial port and gets Hardware Info if the device is present, otherwise it enables all controls
        /// </summary>
        private async void OpenSerialPort()
        {
            // The method is declared async but contains no await, so it runs synchronously on the
            // UI thread and returns only after the native open and hardware query finish.
            try
            {
                // No selected item means the port list is empty, and the click then does nothing.
                if (cbCOMport.SelectedItem != null )
                {
                    // Checked again here because this method only opens; a click while open goes
                    // to CloseSerialPort instead.
                    if (btnOpenPort.Text == "Open Port")
                    {
                        // The port name crosses to native code as a BSTR that is freed right after
                        // openPortFunc returns, so the pointer is valid only during that call.
                        IntPtr bstrPort = Marshal.StringToBSTR(cbCOMport.SelectedItem.ToString());
                        bool bOpened = m_j3ProgrammerNativeLib.openPortFunc(bstrPort);
                        Marshal.FreeBSTR(bstrPort);
                        if (bOpened)
                        {
                            m_sCurrentPort = cbCOMport.SelectedItem.ToString();
                            m_bPortOpen = true;
                            UpdateOpenButtonText("Close Port");

                            // The returned struct is used only for IsDevicePresent. The version
                            // strings are read from the library object's m_hardwareInfo field
                            // after this call.
                            J3ProgrammerNativeLib.HardwareInfo hwInfo = m_j3ProgrammerNativeLib.GetHardwareInfoStruct();
                            fwVersionTxt.Text = m_j3ProgrammerNativeLib.m_hardwareInfo.sFirmwareVersion;
                            hwVersionTxt.Text = m_j3ProgrammerNativeLib.m_hardwareInfo.sHardwareVersion;
                            hwVersionLBL.Visible = true;
                            fwVersionLBL.Visible = true;

                            // this will make sure the device is still connected and firmware is responding before enabling controls.
                            if (hwInfo.IsDevicePresent)
                            {
                                // When IsDevicePresent is false, controls keep their earlier
                                // state, but the button already reads "Close Port" so the user can
                                // close again.
                                EnableControls(true);
                            }

                            // check for a firmware file to flash
                            IsFirmwareUpdateAvailable();

                        }
                        else
                        {
                            // A failed open clears the versions and firmware button and reapplies
                            // the closed-port enables, leaving "Open Port" for another try.
                            fwVersionTxt.Text = "";
                            hwVersionTxt.Text = "";
                            hwVersionLBL.Visible = false;
                            fwVersionLBL.Visible = false;
                            btnUpdateFirmware.Visible = false;
                            UpdateOpenButtonText("Open Port");
                            EnableControls(false);
                            
                        }
      
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Close the serial port (open is done with another function so device can be opened independant of the gui)
        /// </summary>
        private void CloseSerialPort()
        {
            // Runs its body through Invoke because this method is also the native close-port
            // callback and the target of the USB removal handler, and either may run off the UI
            // thread. The helpers called inside run inline, since Invoke from the UI thread
            // executes directly.
            Invoke(new MethodInvoker(() =>
            {
                try
                {
                    // Acts only while the button shows "Close Port", so a second close request,
                    // such as a callback after the user has already closed, does nothing.
                    if (btnOpenPort.Text == "Close Port")
                    {
                        // If closePortFunc returns false, the form keeps its open-port state and
                        // the user can try again.
                        if (m_j3ProgrammerNativeLib.closePortFunc())
                        {
                            if (cbCOMport.SelectedItem != null)
                            {
                                m_sCurrentPort = cbCOMport.SelectedItem.ToString();
                            }
                            else
                            {
                                m_sCurrentPort = "";
                            }

                            m_bPortOpen = false;
                            btnUpdateFirmware.Visible = false;
                            // EnableControls(false) locks the operation buttons and unlocks Open
                            // Port and the COM combo box.
                            EnableControls(false);
                            UpdateStatus("Port Closed");
                            UpdateOpenButtonText("Open Port");
                            InitFWVersion();
                            InitHWVersion();
                        }
                    }
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message);
                }
            }));
        }

        /// <summary>
        /// checks if Firmware folder exists, and if so, sets button visible
        /// </summary>
        private bool IsFirmwareUpdateAvailable()
        {
            // bResult is captured by the lambda, and Invoke waits for the lambda to run, so the
            // value is set before the return below.
            bool bResult = false;
            
            Invoke(new MethodInvoker(() =>
            {
                // Combine the current directory with the folder name
                string sFolderPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Firmware");
                // Looks only for a "Firmware" folder under the application's base directory; the
                // files inside are not examined. The button is excluded from EnableControls, so
                // only this method and the close and failed-open paths change it. OpenSerialPort
                // calls this for that effect and does not read the result.
                if (Directory.Exists(sFolderPath))
                {
                    // folder found
                    btnUpdateFirmware.Enabled = true;
                    btnUpdateFirmware.Visible = true;
                    bResult = true;
                }
                else
                {
                    // no folder, hide button
                    btnUpdateFirmware.Enabled = false;
                    btnUpdateFirmware.Visible = false;
                    bResult = false;
                }
            })); 

            return bResult;
        }
        /// <summary>
        /// Resets the running byte count so IncrementSize callbacks for this read count from zero.
        /// </summary>
        private void btnReadBank_Click(object sender, EventArgs e)
        {
            m_totalSize = 0;
            ReadBank();
        }

        private void btnEraseBank_Click(object sender, EventArgs e)
        {
            try
            {
                m_totalSize = 0;
                // The bank argument is the combo box position, not the bank number, e.g. 3 for
                // BANK 8.
                m_j3ProgrammerNativeLib.eraseBankFunc(cbBankSelection.SelectedIndex);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Locks every control and picks a filter and title for the selected bank. It then checks
        /// that a single-bank file is exactly BANK_SIZE bytes and passes the path and bank index to
        /// writeBankFunc. Cancelling or failing the size check unlocks the controls through
        /// EnableControls(true, false).
        /// </summary>
        private void btnWriteBank_Click(object sender, EventArgs e)
        {
            try
            {
                string filter = string.Empty;
                string title = string.Empty;
                m_totalSize = 0;

                // allControls=true locks even Open Port and the COM combo box while the file is
                // chosen and written.
                EnableControls(false, true);

                // Positions 0 to 4 follow BlockSelectionType, whose order matches
                // cbBankSelection's items. Any other index leaves filter and title empty.
                switch (cbBankSelection.SelectedIndex)
                {
                    case (int)BlockSelectionType.ALL:
                        filter = "Bin files (*.bin)|*.bin| All files (*.*)|*.*";
                        title = $"Write All BANKS: Please provide a Binary File. The file type and BANKS will automatically be determined.";
                        break;
                    case (int)BlockSelectionType.BLOCK_0:
                        filter = "Bank 0 56K (*.bin)|*.bin";
                        title = $"Write Bank 0: Please provide a 56K Binary File to write to Bank 0.";
                        break;
                    case (int)BlockSelectionType.BLOCK_1:
                        filter = "Bank 1 56K (*.bin)|*.bin";
                        title = $"Write Bank 1: Please provide a 56K Binary File to write to Bank 1.";
                        break;
                    case (int)BlockSelectionType.BLOCK_8:
                        filter = "Bank 8 56K (*.bin)|*.bin";
                        title = $"Write Bank 8: Please provide a 56K Binary File to write to Bank 8.";
                        break;
                    case (int)BlockSelectionType.BLOCK_9:
                        filter = "Bank 9 56K (*.bin)|*.bin";
                        title = $"Write Bank 9: Please provide a 56K Binary File to write to Bank 9.";
                        break;
                }

                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = filter;
                dlg.Title = title;

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    tbFile.Text = dlg.FileName;

                    FileInfo fInfo = new FileInfo(tbFile.Text);
                    long fileSize = fInfo.Length;

                    // With ALL selected the check is skipped, since its title says the file type
                    // and banks are worked out from the file. For BANK 1, a 57345-byte file shows
                    // the error and a 57344-byte file goes through.
                    if (cbBankSelection.SelectedIndex != (int)BlockSelectionType.ALL && fileSize != BANK_SIZE)
                    {
                        MessageBox.Show(string.Format("The file provided is the incorrect size. FileSize = {0}, FileSize Expected = {1}", fileSize, BANK_SIZE), "J3 Chip Programmer: Error", MessageBoxButtons.OK, MessageBoxIcon.Error);
                        EnableControls(true, false);
                        return;
                    }
                }
                else
                {
                    EnableControls(true, false);
                    return;
                }

                // tbFile holds the chosen path, so its text is what gets marshalled, and the BSTR
                // is freed as soon as writeBankFunc returns. Nothing in this method unlocks the
                // controls after that call.
                IntPtr bstrFile = Marshal.StringToBSTR(tbFile.Text);
                m_j3ProgrammerNativeLib.writeBankFunc(bstrFile, cbBankSelection.SelectedIndex);
                Marshal.FreeBSTR(bstrFile);
            }
            catch (Exception exc)
            {
                MessageBox.Show(exc.Message);
            }
        }

        /// <summary>
        /// Clears the status window and 'size' textbox
        /// </summary>
        private void btnClear_Click(object sender, EventArgs e)
        {
            // Called from a click, so it is already on the UI thread and sets the controls
            // directly. Resetting the counter makes the next IncrementSize count from zero.
            m_totalSize = 0;
            tbStatusWindow.Text = "";
            tbSizeStatus.Text = "";
            percentageProgressBar.Value = 0;
        }

        /// <summary>
        /// Selects the appropriate task name for buttons based on selection made. 'All' will always have the 'All' task name
        /// </summary>
        private void cbBankSelection_SelectionChangeCommitted(object sender, EventArgs e)
        {
            //update button names
            if (cbBankSelection.SelectedIndex == (int)BlockSelectionType.ALL)
            {
                // SelectionChangeCommitted fires only for user changes, not for the SelectedIndex
                // assignment in the constructor, so MainForm_Load sets these "All" texts itself.
                btnEraseBank.Text = "Erase All";
                btnReadBank.Text = "Read All";
                btnWriteBank.Text = "Write All";
                btnVerifyBank.Text = "Verify All";
            }else
            {
                // All single banks share the "Bank" captions; the actual bank index is read from
                // the combo box when a button is clicked.
                btnEraseBank.Text = "Erase Bank";
                btnReadBank.Text = "Read Bank";
                btnWriteBank.Text = "Write Bank";
                btnVerifyBank.Text = "Verify Bank";
            }
        }

        private void btnVerifyBank_Click(object sender, EventArgs e)
        {
            // Takes the same path as a read, but with bVerify=true, so ReadBank asks for an
            // existing file to compare instead of a save location.
            m_totalSize = 0;
            ReadBank(true);
        }

        /// <summary>
        /// Reads the Bank selected and compares it against the Binary File provided
        /// </summary>
        private void ReadBank(bool bVerify= false)
        {
            // Locks the controls, chooses a dialog by mode and takes the file format from the
            // chosen filter entry. It then calls readBankFunc with the path, bank index, format
            // and verify flag.
            try
            {

                //Select bank to store bin
                string saveTitle = string.Empty;
                string filter = string.Empty;
                string verifyTitle = string.Empty;
                // Starts at value 1 and is replaced by the dialog's FilterIndex whenever the user
                // confirms.
                FileFormatType fileFormatType = FileFormatType.TUNERPRO_0189_256K;
                m_bVerify = bVerify;

                EnableControls(false, true);
                int bankSelection = cbBankSelection.SelectedIndex;

                switch (bankSelection)
                {
                    // The six filter entries below are in the same order as FileFormatType 1 to 6,
                    // because FilterIndex is later cast straight to that enum. Picking the fourth
                    // entry, for example, yields BINARYEDITOR_0198_216K (4).
                    case (int)BlockSelectionType.ALL:
                        // Dont forget to update the SaveFileDialog_FileOk event if you change the string
                        filter = $"TunerPro 0189-256k(*.bin)|*.bin| Binary Editor 0198-256k(*.bin)|*.bin| Binary Editor 0198-224k(*.bin)|*.bin| Binary Editor 0198-216k(*.bin)|*.bin| PCMFlash/Kess 1809-224k(*.bin)|*.bin| Misc 8109-224k(*.bin)|*.bin";
                        verifyTitle = "Verify All BANKS: Please select the Bin File that contains all BANKS to compare to the J3 Chip BANKS.";
                        saveTitle = "Save All BANKS: Please provide a File name and choose the Save as type.";
                        break;
                    case (int)BlockSelectionType.BLOCK_0:
                        filter = $"Bank 0 56K (*.bin)|*.bin";
                        verifyTitle = "Verify BANK 0: Please select the 56K Bin File to compare to the J3 Chip BANK0.";
                        saveTitle = "Save Bank 0: Please provide a File name to Save As.";
                        break;
                    case (int)BlockSelectionType.BLOCK_1:
                        filter = $"Bank 1 56K (*.bin)|*.bin";
                        verifyTitle = $"Verify BANK 1: Please select the 56K Bin File to compare to the J3 Chip BANK1.";
                        saveTitle = $"Save Bank 1: Please provide a File name to Save As.";
                        break;
                    case (int)BlockSelectionType.BLOCK_8:
                        filter = "Bank 8 56K (*.bin)|*.bin";
                        verifyTitle = $"Verify BANK 8: Please select the 56K Bin File to compare to the J3 Chip BANK8.";
                        saveTitle = $"Save Bank 8: Please provide a File name to Save As.";
                        break;
                    case (int)BlockSelectionType.BLOCK_9:
                        filter = $"Bank 9 56K (*.bin)|*.bin";
                        verifyTitle = $"Verify BANK 9: Please select the 56K Bin File to compare to the J3 Chip BANK9.";
                        saveTitle = $"Save Bank 9: Please provide a File name to Save As.";
                        break;
                }

                if (m_bVerify)
                {
                    OpenFileDialog dlg = new OpenFileDialog();
                    dlg.Title = verifyTitle;
                    // Verify uses this fixed two-entry filter instead of the bank filter, so
                    // FilterIndex is 1 or 2 here, and that number is what the cast below passes
                    // on.
                    dlg.Filter = "Bin files (*.bin)|*.bin| All files (*.*)|*.*";

                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        fileFormatType = (FileFormatType)dlg.FilterIndex;
                        tbFile.Text = dlg.FileName;
                    }
                    else
                    {
                        EnableControls(true, false);
                        return;
                    }
                }
                else
                {
                    SaveFileDialog dlg = new SaveFileDialog();
                    dlg.Title = saveTitle;
                    dlg.Filter = filter;

                    if (dlg.ShowDialog() == DialogResult.OK)
                    {
                        // FilterIndex is 1-based, matching the enum's first value. A single-bank
                        // filter has one entry, so the value sent is 1.
                        fileFormatType = (FileFormatType)dlg.FilterIndex;
                        tbFile.Text = dlg.FileName;
                    }
                    else
                    {
                        EnableControls(true, false);
                        return;
                    }
                }

                IntPtr bstrFile = Marshal.StringToBSTR(tbFile.Text);
                // bVerify tells the library whether to compare against the file or write it out.
                // As in btnWriteBank_Click, the BSTR lives only for this call.
                m_j3ProgrammerNativeLib.readBankFunc(bstrFile, cbBankSelection.SelectedIndex, (int)fileFormatType, bVerify);
                Marshal.FreeBSTR(bstrFile);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }

        /// <summary>
        /// Rescans each time the list opens, so a port attached since the last USB event still
        /// appears. This also clears the current selection before refilling.
        /// </summary>
        private void cbCOMport_DropDown(object sender, EventArgs e)
        {
            RefreshPortsComboBox();
        }

        /// <summary>
        /// Lets the user pick a .bin file, starting in the Firmware folder when it exists, and
        /// passes the path to updateFirmwareFunc.
        /// </summary>
        private void btnUpdateFirmware_Click(object sender, EventArgs e)
        {
            try
            {
                m_totalSize = 0;

                string sFolderPath = AppDomain.CurrentDomain.BaseDirectory;
                sFolderPath = Path.Combine(sFolderPath, "Firmware");

                // EnableControls(false, false) leaves the COM combo box enabled (it gets !enabled,
                // which is true), so the next line locks it separately.
                EnableControls(false, false);

                // need to close the port. must use the open button
                cbCOMport.Enabled = false;

                OpenFileDialog dlg = new OpenFileDialog();
                dlg.Filter = "Firmware Bin (*.bin)|*.bin";

                // start in the firmware folder when it exists
                if (Directory.Exists(sFolderPath))
                {
                    // Without the folder, the dialog keeps its default start location.
                    dlg.InitialDirectory = sFolderPath;
                }

                if (dlg.ShowDialog() == DialogResult.OK)
                {
                    tbFile.Text = dlg.FileName;
                }
                else
                {
                    EnableControls(true, false);
                    return;
                }

                IntPtr bstrFile = Marshal.StringToBSTR(tbFile.Text);
                // Controls stay locked after this returns; cancelling the dialog is the only path
                // in this method that unlocks them.
                m_j3ProgrammerNativeLib.updateFirmwareFunc(bstrFile);
                Marshal.FreeBSTR(bstrFile);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message);
            }
        }


        #region DesignerCode

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            // components holds designer-created components; base.Dispose then releases the form
            // and its child controls.
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(MainForm));
            this.btnOpenPort = new System.Windows.Forms.Button();
            this.btnReadBank = new System.Windows.Forms.Button();
            this.tbFile = new System.Windows.Forms.TextBox();
            this.lblSize = new System.Windows.Forms.Label();
            this.cbBankSelection = new System.Windows.Forms.ComboBox();
            this.btnEraseBank = new System.Windows.Forms.Button();
            this.lblStatus = new System.Windows.Forms.Label();
            this.btnWriteBank = new System.Windows.Forms.Button();
            this.tbStatusWindow = new System.Windows.Forms.TextBox();
            this.btnClear = new System.Windows.Forms.Button();
            this.tbSizeStatus = new System.Windows.Forms.TextBox();
            this.tbStatus = new System.Windows.Forms.TextBox();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.cbCOMport = new System.Windows.Forms.ComboBox();
            this.percentageProgressBar = new PercentageProgressBar();
            this.btnVerifyBank = new System.Windows.Forms.Button();
            this.btnUpdateFirmware = new System.Windows.Forms.Button();
            this.fwVersionLBL = new System.Windows.Forms.Label();
            this.hwVersionLBL = new System.Windows.Forms.Label();
            this.fwVersionTxt = new System.Windows.Forms.Label();
            this.hwVersionTxt = new System.Windows.Forms.Label();
            this.programVersionLbl = new System.Windows.Forms.Label();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // btnOpenPort
            // 
            this.btnOpenPort.Location = new System.Drawing.Point(15, 17);
            this.btnOpenPort.Margin = new System.Windows.Forms.Padding(4);
            this.btnOpenPort.Name = "btnOpenPort";
            this.btnOpenPort.Size = new System.Drawing.Size(88, 26);
            this.btnOpenPort.TabIndex = 0;
            this.btnOpenPort.Text = "Open Port";
            this.btnOpenPort.UseVisualStyleBackColor = true;
            this.btnOpenPort.Click += new System.EventHandler(this.btnOpenPort_Click);
            // 
            // btnReadBank
            // 
            this.btnReadBank.Location = new System.Drawing.Point(15, 82);
            this.btnReadBank.Margin = new System.Windows.Forms.Padding(4);
            this.btnReadBank.Name = "btnReadBank";
            this.btnReadBank.Size = new System.Drawing.Size(88, 26);
            this.btnReadBank.TabIndex = 1;
            this.btnReadBank.Text = "Read Bank";
            this.btnReadBank.UseVisualStyleBackColor = true;
            this.btnReadBank.Click += new System.EventHandler(this.btnReadBank_Click);
            // 
            // tbFile
            // 
            this.tbFile.Location = new System.Drawing.Point(109, 50);
            this.tbFile.Margin = new System.Windows.Forms.Padding(4);
            this.tbFile.Name = "tbFile";
            this.tbFile.Size = new System.Drawing.Size(593, 23);
            this.tbFile.TabIndex = 2;
            // 
            // lblSize
            // 
            this.lblSize.AutoSize = true;
            this.lblSize.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblSize.Location = new System.Drawing.Point(290, 419);
            this.lblSize.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblSize.Name = "lblSize";
            this.lblSize.Size = new System.Drawing.Size(35, 13);
            this.lblSize.TabIndex = 4;
            this.lblSize.Text = "Size:";
            this.lblSize.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // cbBankSelection
            // 
            this.cbBankSelection.FormattingEnabled = true;
            this.cbBankSelection.Items.AddRange(new object[] {
            "ALL",
            "BANK 0",
            "BANK 1",
            "BANK 8",
            "BANK 9"});
            this.cbBankSelection.Location = new System.Drawing.Point(15, 50);
            this.cbBankSelection.Margin = new System.Windows.Forms.Padding(4);
            this.cbBankSelection.Name = "cbBankSelection";
            this.cbBankSelection.Size = new System.Drawing.Size(87, 23);
            this.cbBankSelection.TabIndex = 6;
            this.cbBankSelection.SelectionChangeCommitted += new System.EventHandler(this.cbBankSelection_SelectionChangeCommitted);
            // 
            // btnEraseBank
            // 
            this.btnEraseBank.Location = new System.Drawing.Point(15, 115);
            this.btnEraseBank.Margin = new System.Windows.Forms.Padding(4);
            this.btnEraseBank.Name = "btnEraseBank";
            this.btnEraseBank.Size = new System.Drawing.Size(88, 26);
            this.btnEraseBank.TabIndex = 7;
            this.btnEraseBank.Text = "Erase Bank";
            this.btnEraseBank.UseVisualStyleBackColor = true;
            this.btnEraseBank.Click += new System.EventHandler(this.btnEraseBank_Click);
            // 
            // lblStatus
            // 
            this.lblStatus.AutoSize = true;
            this.lblStatus.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.lblStatus.Location = new System.Drawing.Point(106, 419);
            this.lblStatus.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.lblStatus.Name = "lblStatus";
            this.lblStatus.Size = new System.Drawing.Size(51, 13);
            this.lblStatus.TabIndex = 8;
            this.lblStatus.Text = "Status: ";
            this.lblStatus.TextAlign = System.Drawing.ContentAlignment.MiddleRight;
            // 
            // btnWriteBank
            // 
            this.btnWriteBank.Location = new System.Drawing.Point(15, 149);
            this.btnWriteBank.Margin = new System.Windows.Forms.Padding(4);
            this.btnWriteBank.Name = "btnWriteBank";
            this.btnWriteBank.Size = new System.Drawing.Size(88, 26);
            this.btnWriteBank.TabIndex = 10;
            this.btnWriteBank.Text = "Write Bank";
            this.btnWriteBank.UseVisualStyleBackColor = true;
            this.btnWriteBank.Click += new System.EventHandler(this.btnWriteBank_Click);
            // 
            // tbStatusWindow
            // 
            this.tbStatusWindow.Location = new System.Drawing.Point(109, 73);
            this.tbStatusWindow.Margin = new System.Windows.Forms.Padding(4);
            this.tbStatusWindow.Multiline = true;
            this.tbStatusWindow.Name = "tbStatusWindow";
            this.tbStatusWindow.ScrollBars = System.Windows.Forms.ScrollBars.Vertical;
            this.tbStatusWindow.Size = new System.Drawing.Size(297, 335);
            this.tbStatusWindow.TabIndex = 11;
            // 
            // btnClear
            // 
            this.btnClear.Location = new System.Drawing.Point(616, 415);
            this.btnClear.Margin = new System.Windows.Forms.Padding(4);
            this.btnClear.Name = "btnClear";
            this.btnClear.Size = new System.Drawing.Size(88, 25);
            this.btnClear.TabIndex = 12;
            this.btnClear.Text = "Clear";
            this.btnClear.UseVisualStyleBackColor = true;
            this.btnClear.Click += new System.EventHandler(this.btnClear_Click);
            // 
            // tbSizeStatus
            // 
            this.tbSizeStatus.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tbSizeStatus.Location = new System.Drawing.Point(323, 419);
            this.tbSizeStatus.Margin = new System.Windows.Forms.Padding(4);
            this.tbSizeStatus.Name = "tbSizeStatus";
            this.tbSizeStatus.ReadOnly = true;
            this.tbSizeStatus.Size = new System.Drawing.Size(76, 16);
            this.tbSizeStatus.TabIndex = 13;
            this.tbSizeStatus.Text = "57344 Bytes";
            this.tbSizeStatus.TextAlign = System.Windows.Forms.HorizontalAlignment.Right;
            // 
            // tbStatus
            // 
            this.tbStatus.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.tbStatus.Location = new System.Drawing.Point(152, 419);
            this.tbStatus.Margin = new System.Windows.Forms.Padding(4);
            this.tbStatus.Name = "tbStatus";
            this.tbStatus.ReadOnly = true;
            this.tbStatus.Size = new System.Drawing.Size(119, 16);
            this.tbStatus.TabIndex = 14;
            this.tbStatus.Text = "Ready...";
            // 
            // pictureBox1
            // 
            this.pictureBox1.BorderStyle = System.Windows.Forms.BorderStyle.FixedSingle;
            this.pictureBox1.Image = ((System.Drawing.Image)(resources.GetObject("pictureBox1.Image")));
            this.pictureBox1.Location = new System.Drawing.Point(406, 73);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(4);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(297, 336);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.StretchImage;
            this.pictureBox1.TabIndex = 15;
            this.pictureBox1.TabStop = false;
            // 
            // cbCOMport
            // 
            this.cbCOMport.FormattingEnabled = true;
            this.cbCOMport.Location = new System.Drawing.Point(109, 19);
            this.cbCOMport.Margin = new System.Windows.Forms.Padding(4);
            this.cbCOMport.Name = "cbCOMport";
            this.cbCOMport.Size = new System.Drawing.Size(85, 23);
            this.cbCOMport.TabIndex = 16;
            this.cbCOMport.DropDown += new System.EventHandler(this.cbCOMport_DropDown);
            // 
            // percentageProgressBar
            // 
            this.percentageProgressBar.Location = new System.Drawing.Point(414, 415);
            this.percentageProgressBar.Margin = new System.Windows.Forms.Padding(4);
            this.percentageProgressBar.Name = "percentageProgressBar";
            this.percentageProgressBar.Size = new System.Drawing.Size(195, 25);
            this.percentageProgressBar.TabIndex = 18;
            // 
            // btnVerifyBank
            // 
            this.btnVerifyBank.Location = new System.Drawing.Point(15, 182);
            this.btnVerifyBank.Margin = new System.Windows.Forms.Padding(4);
            this.btnVerifyBank.Name = "btnVerifyBank";
            this.btnVerifyBank.Size = new System.Drawing.Size(88, 26);
            this.btnVerifyBank.TabIndex = 19;
            this.btnVerifyBank.Text = "Verify Bank";
            this.btnVerifyBank.UseVisualStyleBackColor = true;
            this.btnVerifyBank.Click += new System.EventHandler(this.btnVerifyBank_Click);
            // 
            // btnUpdateFirmware
            // 
            this.btnUpdateFirmware.Location = new System.Drawing.Point(616, 17);
            this.btnUpdateFirmware.Margin = new System.Windows.Forms.Padding(4);
            this.btnUpdateFirmware.Name = "btnUpdateFirmware";
            this.btnUpdateFirmware.Size = new System.Drawing.Size(88, 26);
            this.btnUpdateFirmware.TabIndex = 20;
            this.btnUpdateFirmware.Text = "FWUpdate";
            this.btnUpdateFirmware.UseVisualStyleBackColor = true;
            this.btnUpdateFirmware.Visible = false;
            this.btnUpdateFirmware.Click += new System.EventHandler(this.btnUpdateFirmware_Click);
            // 
            // fwVersionLBL
            // 
            this.fwVersionLBL.AutoSize = true;
            this.fwVersionLBL.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.fwVersionLBL.Location = new System.Drawing.Point(209, 23);
            this.fwVersionLBL.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.fwVersionLBL.Name = "fwVersionLBL";
            this.fwVersionLBL.Size = new System.Drawing.Size(111, 13);
            this.fwVersionLBL.TabIndex = 21;
            this.fwVersionLBL.Text = "Firmware Version: ";
            // 
            // hwVersionLBL
            // 
            this.hwVersionLBL.AutoSize = true;
            this.hwVersionLBL.Font = new System.Drawing.Font("Microsoft Sans Serif", 8.25F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.hwVersionLBL.Location = new System.Drawing.Point(393, 23);
            this.hwVersionLBL.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.hwVersionLBL.Name = "hwVersionLBL";
            this.hwVersionLBL.Size = new System.Drawing.Size(115, 13);
            this.hwVersionLBL.TabIndex = 22;
            this.hwVersionLBL.Text = "Hardware Version: ";
            // 
            // fwVersionTxt
            // 
            this.fwVersionTxt.AutoSize = true;
            this.fwVersionTxt.Location = new System.Drawing.Point(316, 23);
            this.fwVersionTxt.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.fwVersionTxt.Name = "fwVersionTxt";
            this.fwVersionTxt.Size = new System.Drawing.Size(49, 15);
            this.fwVersionTxt.TabIndex = 23;
            this.fwVersionTxt.Text = "xx.xx.xx";
            // 
            // hwVersionTxt
            // 
            this.hwVersionTxt.AutoSize = true;
            this.hwVersionTxt.Location = new System.Drawing.Point(503, 23);
            this.hwVersionTxt.Margin = new System.Windows.Forms.Padding(4, 0, 4, 0);
            this.hwVersionTxt.Name = "hwVersionTxt";
            this.hwVersionTxt.Size = new System.Drawing.Size(49, 15);
            this.hwVersionTxt.TabIndex = 24;
            this.hwVersionTxt.Text = "xx.xx.xx";
            // 
            // programVersionLbl
            // 
            this.programVersionLbl.AutoSize = true;
            this.programVersionLbl.BackColor = System.Drawing.Color.White;
            this.programVersionLbl.Font = new System.Drawing.Font("Segoe UI", 9F, System.Drawing.FontStyle.Bold);
            this.programVersionLbl.Location = new System.Drawing.Point(654, 384);
            this.programVersionLbl.Name = "programVersionLbl";
            this.programVersionLbl.Size = new System.Drawing.Size(42, 15);
            this.programVersionLbl.TabIndex = 25;
            this.programVersionLbl.Text = "Vx.x.x";
            // 
            // MainForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 15F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Control;
            this.ClientSize = new System.Drawing.Size(722, 470);
            this.Controls.Add(this.programVersionLbl);
            this.Controls.Add(this.hwVersionTxt);
            this.Controls.Add(this.fwVersionTxt);
            this.Controls.Add(this.hwVersionLBL);
            this.Controls.Add(this.fwVersionLBL);
            this.Controls.Add(this.btnUpdateFirmware);
            this.Controls.Add(this.btnVerifyBank);
            this.Controls.Add(this.percentageProgressBar);
            this.Controls.Add(this.cbCOMport);
            this.Controls.Add(this.tbStatus);
            this.Controls.Add(this.tbSizeStatus);
            this.Controls.Add(this.btnClear);
            this.Controls.Add(this.tbStatusWindow);
            this.Controls.Add(this.btnWriteBank);
            this.Controls.Add(this.lblStatus);
            this.Controls.Add(this.btnEraseBank);
            this.Controls.Add(this.cbBankSelection);
            this.Controls.Add(this.lblSize);
            this.Controls.Add(this.tbFile);
            this.Controls.Add(this.btnReadBank);
            this.Controls.Add(this.btnOpenPort);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.Name = "MainForm";
            this.Text = "J3 Chip Programmer (www.chiptools.example)";
            this.Load += new System.EventHandler(this.MainForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion

        /// <summary>
        /// These fields are filled by InitializeComponent. Several are excluded by identity in
        /// EnableControls, so replacing one here needs the same change in that list.
        /// </summary>
        private System.Windows.Forms.Button btnOpenPort;
        private System.Windows.Forms.Button btnReadBank;
        /// <summary>
        /// Shows the last chosen path and is the source of every path handed to the native calls.
        /// </summary>
        private System.Windows.Forms.TextBox tbFile;
        private System.Windows.Forms.Label lblSize;
        /// <summary>
        /// Its five items line up with BlockSelectionType by position.
        /// </summary>
        private System.Windows.Forms.ComboBox cbBankSelection;
        private System.Windows.Forms.Button btnEraseBank;
        private System.Windows.Forms.Label lblStatus;
        private System.Windows.Forms.Button btnWriteBank;
        private System.Windows.Forms.TextBox tbStatusWindow;
        private System.Windows.Forms.Button btnClear;
        private System.Windows.Forms.TextBox tbSizeStatus;
        private System.Windows.Forms.TextBox tbStatus;
        private System.Windows.Forms.PictureBox pictureBox1;
        /// <summary>
        /// Filled only by RefreshPortsComboBox.
        /// </summary>
        private System.Windows.Forms.ComboBox cbCOMport;
        /// <summary>
        /// Receives values from UpdateSize as well as from the progress callbacks.
        /// </summary>
        private PercentageProgressBar percentageProgressBar;
        private System.Windows.Forms.Button btnVerifyBank;
        private System.Windows.Forms.Button btnUpdateFirmware;

        /// <summary>
        /// Values 0 to 4 are positions in cbBankSelection and are also the bank index sent to the
        /// native library, so BLOCK_8 is 3, not 8.
        /// </summary>
        private enum BlockSelectionType
        {
            ALL,
            BLOCK_0,
            BLOCK_1,
            BLOCK_8,
            BLOCK_9
        }

        // file name 'extensions', for lack if a better name
        private enum FileFormatType
        {
            /// <summary>
            /// Starts at 1 because FileDialog.FilterIndex is 1-based; ReadBank casts the index
            /// directly.
            /// </summary>
            TUNERPRO_0189_256K = 1,
            BINARYEDITOR_0198_256K = 2,
            BINARYEDITOR_0198_224K = 3,
            BINARYEDITOR_0198_216K = 4,
            PCMFLASH_1809_224K = 5,
            MISC_8109_224K = 6
        }

        /// <summary>
        /// Caption labels stay hidden until a port opens; the Txt labels beside them hold the
        /// version strings.
        /// </summary>
        private Label fwVersionLBL;
        private Label hwVersionLBL;
        private Label fwVersionTxt;
        private Label hwVersionTxt;
        /// <summary>
        /// Shows "V" plus the product version, set in the constructor.
        /// </summary>
        private Label programVersionLbl;
        #endregion
    }
}
