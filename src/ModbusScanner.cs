/*
 * Holds serial-link settings for a Modbus device and a progress record. The entry point turns on
 * per-monitor DPI awareness and runs the main window. If that run throws, it shows the exception
 * in a plain error window. The settings and progress types share no state and are filled in by
 * their callers.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.IO.Ports;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Windows.Forms;
using Microsoft.Win32;

namespace ModbusScanner
{
    /// <summary>
    /// The defaults describe 9600 baud, 8 data bits, no parity, 1 stop bit and slave 1, with an
    /// empty port name; the setters do no range checks.
    /// </summary>
    public class ModbusSettings
    {
        private string _portName = "";
        private int _baudRate = 9600;
        private Parity _parity = Parity.None;
        private int _dataBits = 8;
        private int _stopBits = 1;
        private int _slaveId = 1;
        private bool _isValid;
        private bool _wiringReversed;

        public string PortName { get => _portName; set => _portName = value; }
        public int BaudRate { get => _baudRate; set => _baudRate = value; }
        public Parity Parity { get => _parity; set => _parity = value; }
        public int DataBits { get => _dataBits; set => _dataBits = value; }
        public int StopBits { get => _stopBits; set => _stopBits = value; }
        public int SlaveId { get => _slaveId; set => _slaveId = value; }
        public bool IsValid { get => _isValid; set => _isValid = value; }
        public bool WiringReversed { get => _wiringReversed; set => _wiringReversed = value; }

        /// <summary>
        /// Any Parity value without a case here falls back to "N".
        /// </summary>
        public string ParityString => Parity switch
        {
            Parity.None => "N",
            Parity.Odd => "O",
            Parity.Even => "E",
            Parity.Mark => "M",
            Parity.Space => "S",
            _ => "N"
        };

        /// <summary>
        /// Gives the compact serial notation; for example, the defaults give 9600, then 8, N and 1,
        /// making "9600-8N1".
        /// </summary>
        public string ConnectionString => $"{BaudRate}-{DataBits}{ParityString}{StopBits}";
    }

    /// <summary>
    /// Carries a status text and a percentage, which is not clamped to 0–100.
    /// </summary>
    public class DetectionProgress
    {
        private string _status = "";
        private int _percentage;

        public string Status { get => _status; set => _status = value; }
        public int Percentage { get => _percentage; set => _percentage = value; }
    }
}

namespace Launcher
{
    using ModbusScanner;

    static class Program
    {
        [System.Runtime.InteropServices.DllImport("user32.dll")]
        private static extern bool SetProcessDpiAwarenessContext(IntPtr value);

        /// <summary>
        /// WinForms needs a single-threaded apartment for its UI thread.
        /// </summary>
        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // 设置 DPI 感知模式 - .NET 6 支持 PMv2
            try
            {
                // If the native call fails, for example when the entry point is absent, the catch
                // below swallows it.
                if (Environment.OSVersion.Version.Major >= 6)
                {
                    SetProcessDpiAwarenessContext(new IntPtr(-4)); // DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2
                }
            }
            catch
            {
                // 忽略 DPI 设置失败，使用默认值
            }

            // 添加全局异常处理
            try
            {
                // Only exceptions that escape the main message loop on this thread reach the
                // catch.
                Application.Run(new MainForm());
            }
            catch (Exception ex)
            {
                // 使用中文显示错误
                LocalizationManager.CurrentLanguage = Language.Chinese;
                // The Chinese template is used as the lookup key, and the message, type name and
                // stack trace fill {0}, {1} and {2}.
                string errorMessage = LocalizationManager.GetString("程序启动错误：\n\n{0}\n\n异常类型: {1}\n\n堆栈跟踪:\n{2}",
                    ex.Message, ex.GetType().Name, ex.StackTrace);
                errorMessage += LocalizationManager.GetString("ErrorMessageSuffix");

                // 创建一个简单的错误窗口
                var errorForm = new Form
                {
                    Text = LocalizationManager.GetString("程序错误"),
                    Width = 600,
                    Height = 400,
                    FormBorderStyle = FormBorderStyle.FixedDialog,
                    StartPosition = FormStartPosition.CenterScreen,
                    MaximizeBox = false,
                    MinimizeBox = false
                };

                var textBox = new RichTextBox
                {
                    Dock = DockStyle.Fill,
                    Text = errorMessage,
                    ReadOnly = true,
                    Font = new Font("Consolas", 9)
                };

                var okButton = new Button
                {
                    Text = LocalizationManager.GetString("确定"),
                    DialogResult = DialogResult.OK,
                    Width = 80,
                    Height = 30,
                    Anchor = AnchorStyles.Bottom | AnchorStyles.Right
                };

                var panel = new Panel { Dock = DockStyle.Bottom, Height = 50, BackColor = Color.White };
                panel.Controls.Add(okButton);

                // The Fill control is added before the bottom-docked panel, so the panel claims
                // the bottom strip and the text box takes the rest.
                errorForm.Controls.Add(textBox);
                errorForm.Controls.Add(panel);

                // Starts a fresh message loop for the error window, because the main loop has
                // already ended.
                Application.Run(errorForm);
            }
        }
    }
}
