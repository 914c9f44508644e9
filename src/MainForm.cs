/*
 * Builds and drives the main window of a serial-port Modbus scanner. It lays out the controls in
 * code, fills the port and language lists, and runs one detection at a time through
 * ModbusCommunicatorV5. StartDetectionAsync first spends a detection through LicenseManager, then
 * runs DetectParameters on a worker thread. It passes ShowWiringConfirmation and
 * HandleDeviceDetected as callbacks; these marshal back to the UI thread with Invoke and block the
 * scan while they run. The stop button, these callbacks and the completion code share the flags
 * _manualStopRequested, _wiringConfirmed and _isDetectionPaused and the _detectedDeviceList, and
 * all four are reset at the start of each scan. Reports go to txtResult, running lines go to
 * txtLog, status text goes to the status label and the status strip, and every language change
 * ends by refreshing the license text.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Windows.Forms;
using App.Resources;

namespace ModbusScanner
{
    public partial class MainForm : Form
    {
        /// <summary>
        /// Created in the constructor after the controls exist and before the port list is filled,
        /// because InitializePortsComboBox queries it; OnFormClosing disposes it.
        /// </summary>
        private readonly ModbusCommunicatorV5 _modbusCommunicator;
        /// <summary>
        /// Set true when a scan starts, and set false when it ends or when the stop button is
        /// pressed.
        /// </summary>
        private bool _isDetecting = false;
        
        // Combobox listing the available serial ports
        private ComboBox? cmbPort;
        
        // Combobox for choosing the interface language
        private ComboBox cmbLanguage;
        
        // Button to refresh the serial port list
        private Button btnRefreshPort;
        
        // Button to start detection
        private Button btnStartDetection;
        /// <summary>
        /// Disabled at creation and enabled only by SetUIState while a scan runs, the reverse of
        /// btnStartDetection.
        /// </summary>
        private Button btnStopDetection;
        /// <summary>
        /// Copies the whole of txtResult to the clipboard through BtnCopyResult_Click.
        /// </summary>
        private Button btnCopyResult;
        private Label lblConfigPort;
        private Label lblConfigLanguage;
        /// <summary>
        /// Driven by the Percentage of each DetectionProgress report and reset to zero when a scan
        /// finishes.
        /// </summary>
        private ProgressBar progressBar;
        /// <summary>
        /// Takes the text and colour of every AddLog(string, Color) call, so it shows the latest
        /// status rather than a history.
        /// </summary>
        private Label lblStatus;
        /// <summary>
        /// txtResult is the result pane inside grpResultOut. DisplayResult and the device list write
        /// to it, and the Copy and Clear buttons act on it.
        /// </summary>
        private RichTextBox txtResult;
        /// <summary>
        /// txtLog is the running log inside grpLog. AddLog(string) appends to it.
        /// </summary>
        private RichTextBox txtLog;
        private GroupBox grpLog;
        private GroupBox grpResultOut;
        /// <summary>
        /// Written both by AddLog(string, Color) and by UpdateLicenseStatusDisplay, so whichever
        /// runs last decides what the user sees.
        /// </summary>
        private ToolStripStatusLabel toolStripStatus;
        /// <summary>
        /// Shows the trial caption; UpdateUILanguage rewrites it for the chosen language.
        /// </summary>
        private ToolStripStatusLabel slblBuyTrial;
        /// <summary>
        /// Link that opens the activation dialog; SetUIState disables it during a scan and
        /// UpdateLicenseStatusDisplay sets its caption from the license state.
        /// </summary>
        private ToolStripStatusLabel slblActivate;
        private PictureBox picLogo;
        private Label lblBrand;
        private Button btnClearResult;
        private Button btnActivate;
        /// <summary>
        /// Set when the scan asks for wiring confirmation and cleared at the start of every scan.
        /// </summary>
        private bool _isDetectionPaused = false;
        /// <summary>
        /// Holds the user's last answer to the wiring question; it starts true and is set back to
        /// true at the start of every scan, so a scan that never asks keeps it true.
        /// </summary>
        private bool _wiringConfirmed = true;
        /// <summary>
        /// Raised only by the stop button and checked first when the scan returns, so a stop
        /// outranks a valid result; cleared at the start of each scan.
        /// </summary>
        private bool _manualStopRequested = false;
        /// <summary>
        /// Refers to the top configuration panel once InitializeMainForm has run; until then
        /// LayoutTopBarRightAlign takes its fixed-position branch.
        /// </summary>
        private Panel? topBar;
        /// <summary>
        /// Filled on the UI thread by HandleDeviceDetected during a scan and cleared before the
        /// next one, so it only holds devices from the latest scan.
        /// </summary>
        private readonly List<ModbusCommunicatorV5.DetectedDevice> _detectedDeviceList = new();

        /// <summary>
        /// Any exception during setup is shown in a message box with its stack trace and then
        /// rethrown, so the caller never receives a half-built form.
        /// </summary>
        public MainForm()
        {
            try
            {
                // The controls must exist first, because every later step writes to them.
                InitializeMainForm();
                _modbusCommunicator = new ModbusCommunicatorV5();
                
                // Auto-detect and set language based on system locale
                LocalizationManager.SetLanguageFromSystem();
                
                // Runs after the system language is chosen, so the selected item matches it. The
                // handler is already bound, so setting SelectedIndex fires
                // CmbLanguage_SelectedIndexChanged and applies the language once.
                InitializeLanguageComboBox();
                // Needs _modbusCommunicator, so it must follow its creation; its port message goes
                // to lblStatus and the status strip, where the UpdateUILanguage call below
                // replaces it.
                InitializePortsComboBox();
                UpdateUILanguage();
                // Runs after the captions are set and places the logo through
                // LayoutTopBarRightAlign.
                UpdateLogo();
                // Runs when the window is first displayed, so the layout and captions are applied
                // once more before the license work starts.
                this.Shown += (s, e) => {
                    try
                    {
                        // Ensure the logo and brand label are visible and positioned correctly on first display
                        if (lblBrand != null && picLogo != null)
                        {
                            lblBrand.Visible = true;
                            picLogo.Visible = true;
                            // Bringing both to the front keeps them above any other top-bar
                            // control that overlaps the logo area.
                            lblBrand.BringToFront();
                            picLogo.BringToFront();
                            LayoutTopBarRightAlign();
                        }
                        UpdateUILanguage();
                        // Starts the license refresh on a worker thread and returns at once, so
                        // the trial prompt below is not delayed by the network.
                        StartBackendLicenseCheck();
                        // Reads the license state as it is now; the background check may change it
                        // later, and then it updates only the status strip.
                        ShowActivationPromptIfNeeded();
                    }
                    catch (Exception ex)
                    {
                        // Errors in the Shown work are logged rather than thrown, so the window
                        // stays open.
                        AddLog(LocalizationManager.GetString("ShowLogoFailed") + ": " + ex.Message);
                    }
                };
                
                // Clear log at startup
                if (txtLog != null) txtLog.Clear();
            }
            catch (Exception ex)
            {
                // Shows the message and the stack trace before rethrowing, so the failure is
                // visible even if the caller does not report it.
                MessageBox.Show($"{LocalizationManager.GetString("FormInitFailed")}: {ex.Message}{StringTable.StackTraceSeparator()}{ex.StackTrace}", 
                    LocalizationManager.GetString("ErrorTitle"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                throw;
            }
        }

        /// <summary>
        /// Trial version prompt: Show only when not authorized and only once in the same installation/registry
        /// </summary>
        private void ShowActivationPromptIfNeeded()
        {
            if (LicenseManager.IsLicensed) return; // Authorized users will not be prompted

            // A registry access error, or a stored value that Convert.ToInt32 cannot read, lands
            // in the empty catch and no prompt is shown.
            try
            {
                // CreateSubKey opens the per-user settings key or creates it, so on a first run
                // GetValue finds no value and falls back to 0.
                using (var rk = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(StringTable.SettingsRegistryKey()))
                {
                    if (rk == null || Convert.ToInt32(rk.GetValue(StringTable.TrialPromptShownValue(), 0)) == 1) return; // Already prompted, will not prompt again
                    // The flag is written before the message box opens, so the prompt counts as
                    // shown even if the app is closed while it is open.
                    rk.SetValue(StringTable.TrialPromptShownValue(), 1);
                }

                MessageBox.Show(LocalizationManager.GetString("TrialPrompt"),
                    LocalizationManager.GetString("TrialVersion"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch
            {
                // Ignore registry exceptions and do not block the main process
            }
        }

        /// <summary>
        /// The returned task is not awaited, so the form keeps responding while the license calls
        /// run.
        /// </summary>
        private void StartBackendLicenseCheck()
        {
            Task.Run(() => CheckBackendLicenseAtStartupAsync());
        }

        /// <summary>
        /// Runs on a thread-pool thread; the refresh is awaited before the trial sync begins, and
        /// the status strip is refreshed afterwards whether or not either call failed.
        /// </summary>
        private async Task CheckBackendLicenseAtStartupAsync()
        {
            try
            {
                await LicenseManager.RefreshIfNeededAsync();
                await LicenseManager.SyncTrialAsync();
            }
            catch { /* Ignore network exceptions, features will degrade to local cache authorization/temporary unrestricted */ }
            // BeginInvoke queues the status-strip update on the UI thread without waiting; it
            // throws if the window handle is gone, for example when the form closed before the
            // check finished, and the empty catch absorbs that.
            try { BeginInvoke(new Action(UpdateLicenseStatusDisplay)); } catch { }
        }

        /// <summary>
        /// Opens the dialog modally on this form with false, where StartDetectionAsync passes true
        /// when a scan is refused, and then refreshes the status strip.
        /// </summary>
        private void ShowActivationDialog()
        {
            using (var dialog = new ActivationDialog(false))
            {
                dialog.ShowDialog(this);
            }
            // Refresh status bar after activation/close
            UpdateLicenseStatusDisplay();
        }

        /// <summary>
        /// Builds every control in code with fixed pixel positions for the 860 by 680 window, wires
        /// the event handlers, and adds the top panel, the two group boxes and the status strip to
        /// the form.
        /// </summary>
        private void InitializeMainForm()
        {
            // === Form base settings ===
            this.SuspendLayout();
            // Bound before the controls exist; LayoutTopBarRightAlign copes with null fields and
            // the lambda swallows any exception, so an early resize cannot stop startup.
            this.Resize += (s, e) => { try { LayoutTopBarRightAlign(); } catch { } };
            this.Text = LocalizationManager.GetString("FormTitle") + StringTable.TitleSeparator() + LocalizationManager.GetString("WelcomeMessage");
            this.Size = new Size(860, 680);
            this.StartPosition = FormStartPosition.CenterScreen;
            // The border is fixed and maximising is off, so the fixed coordinates used below stay
            // valid.
            this.FormBorderStyle = FormBorderStyle.FixedSingle;
            this.MaximizeBox = false;
            this.Font = new Font(StringTable.UiFontName(), 9F);

            // === 1. Top Bar (Configuration Panel) ===
            var panelTop = new Panel
            {
                Dock = DockStyle.Top,
                Height = 150,
                BackColor = Color.FromArgb(240, 240, 240),
                Padding = new Padding(10)
            };

            // Serial Port Label and Dropdown
            lblConfigPort = new Label { 
                Name = "lblConfigPort", 
                Text = LocalizationManager.GetString("SelectSerialPort"), 
                Location = new Point(10, 15), 
                Size = new Size(90, 23),
                AutoSize = false
            };
            // DropDownList lets the user pick only listed ports; InitializePortsComboBox fills the
            // list.
            cmbPort = new ComboBox
            {
                Name = "cmbPort",
                Location = new Point(105, 12),
                Size = new Size(180, 23),
                DropDownStyle = ComboBoxStyle.DropDownList
            };
            
            // Refresh Button
            btnRefreshPort = new Button
            {
                Name = "btnRefreshPort",
                Text = LocalizationManager.GetString("RefreshPort"),
                Location = new Point(295, 10),
                Size = new Size(90, 28),
                UseVisualStyleBackColor = true
            };
            
            // Language Label and Dropdown
            lblConfigLanguage = new Label { 
                Name = "lblConfigLanguage", 
                Text = "esc5x", 
                Location = new Point(395, 15), 
                Size = new Size(70, 23),
                AutoSize = false
            };
            // The item order set in InitializeLanguageComboBox must match the Language enum
            // values, because the selection is converted by plain casts.
            cmbLanguage = new ComboBox
            {
                Name = "cmbLanguage",
                Location = new Point(468, 12),
                Size = new Size(100, 23),
                DropDownStyle = ComboBoxStyle.DropDownList
            };

            // PictureBox for logo (top-right)
            picLogo = new PictureBox
            {
                Name = "picLogo",
                Size = new Size(80, 80),
                Location = new Point(0, 8),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = Color.Transparent
            };

            // Brand display below logo (aligned with logo)
            lblBrand = new Label
            {
                Name = "lblBrand",
                Text = "Ralbevo",
                Location = new Point(650, 92),
                Size = new Size(100, 24),
                TextAlign = ContentAlignment.MiddleCenter,
                ForeColor = Color.FromArgb(51, 51, 51),
                Font = new Font(StringTable.UiFontName(), 8F, FontStyle.Regular),
                Anchor = AnchorStyles.Top | AnchorStyles.Right,
                BackColor = Color.Transparent,
                AutoEllipsis = false,
                AutoSize = false,
                UseCompatibleTextRendering = true
            };
            
            // Start Detection Button
            btnStartDetection = new Button
            {
                Name = "btnStartDetection",
                Text = StringTable.StartDetectionChinese(),
                Location = new Point(10, 50),
                Size = new Size(125, 28),
                UseVisualStyleBackColor = true,
                BackColor = Color.FromArgb(0, 122, 255),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            // Removes the flat-style border so only the fill colour shows.
            btnStartDetection.FlatAppearance.BorderSize = 0;
            
            // Stop Detection Button
            btnStopDetection = new Button
            {
                Name = "btnStopDetection",
                Text = StringTable.StopDetectionChinese(),
                Location = new Point(145, 50),
                Size = new Size(125, 28),
                UseVisualStyleBackColor = true,
                Enabled = false,
                BackColor = Color.FromArgb(255, 59, 48),
                ForeColor = Color.White,
                FlatStyle = FlatStyle.Flat
            };
            btnStopDetection.FlatAppearance.BorderSize = 0;
            
            // Progress Bar
            progressBar = new ProgressBar
            {
                Name = "progressBar",
                Location = new Point(10, 88),
                Size = new Size(560, 22),
                Style = ProgressBarStyle.Continuous
            };
            
            // Status Label
            lblStatus = new Label
            {
                Name = "lblStatus",
                Text = StringTable.ReadyChinese(),
                Location = new Point(10, 118),
                Size = new Size(600, 22),
                ForeColor = Color.FromArgb(0, 122, 255),
                AutoEllipsis = true
            };
            
            // The top panel holds the configuration row at y 10 to 15, the start and stop row at y
            // 50, the progress bar at y 88 and the status label at y 118, all within its 150-pixel
            // height.
            panelTop.Controls.Add(lblConfigPort);
            panelTop.Controls.Add(cmbPort);
            panelTop.Controls.Add(btnRefreshPort);
            panelTop.Controls.Add(lblConfigLanguage);
            panelTop.Controls.Add(cmbLanguage);
            
            panelTop.Controls.Add(btnStartDetection);
            panelTop.Controls.Add(btnStopDetection);
            panelTop.Controls.Add(progressBar);
            panelTop.Controls.Add(lblStatus);
            
            // Add logo controls
            panelTop.Controls.Add(picLogo);
            // Their real positions come from LayoutTopBarRightAlign, which also brings both to the
            // front.
            panelTop.Controls.Add(lblBrand);

            // === 2. Log (Top) ===
            grpLog = new GroupBox { 
                Name = "grpLog", 
                Text = StringTable.LogGroupChinese(), 
                Location = new Point(10, 160), 
                Size = new Size(810, 200),
                Font = new Font(StringTable.UiFontName(), 9F, FontStyle.Bold)
            };
            // Read-only, so only code changes its content, mainly AddLog(string).
            txtLog = new RichTextBox
            {
                Name = "txtLog",
                Location = new Point(10, 20),
                Size = new Size(790, 170),
                ReadOnly = true,
                BackColor = Color.FromArgb(248, 248, 248),
                Font = new Font(StringTable.MonoFontName(), 9F),
                ScrollBars = RichTextBoxScrollBars.Vertical
            };
            grpLog.Controls.Add(txtLog);

            // === 3. Detailed Output (Bottom) ===
            grpResultOut = new GroupBox { 
                Name = "grpResultOut", 
                Text = StringTable.ResultGroupChinese(), 
                Location = new Point(10, 370), 
                Size = new Size(810, 240),
                Font = new Font(StringTable.UiFontName(), 9F, FontStyle.Bold)
            };
            // A height of 172 leaves room in the 240-pixel group for the Copy and Clear buttons at
            // y 198.
            txtResult = new RichTextBox
            {
                Name = "txtResult",
                Location = new Point(10, 20),
                Size = new Size(790, 172),
                ReadOnly = true,
                BackColor = Color.White,
                Font = new Font(StringTable.MonoFontName(), 9F),
                ScrollBars = RichTextBoxScrollBars.Vertical
            };
            // Buttons: Copy and Clear (move to bottom-right corner of detailed output panel)
            btnCopyResult = new Button { 
                Name = "btnCopyResult", 
                Text = StringTable.CopyResultChinese(), 
                Location = new Point(596, 198), 
                Size = new Size(100, 28),
                UseVisualStyleBackColor = true
            };
            btnClearResult = new Button { 
                Name = "btnClearResult", 
                Text = StringTable.ClearLogChinese(), 
                Location = new Point(704, 198), 
                Size = new Size(96, 28),
                UseVisualStyleBackColor = true
            };
            grpResultOut.Controls.Add(txtResult);
            grpResultOut.Controls.Add(btnCopyResult);
            grpResultOut.Controls.Add(btnClearResult);

            // === 4. Status Bar ===
            var statusStrip = new StatusStrip() { Name = "statusStrip" };
            // Spring gives this label the spare width and pushes the trial and activation labels
            // to the right end of the strip.
            toolStripStatus = new ToolStripStatusLabel() { 
                Name = "toolStripStatus",
                Text = StringTable.ReadyChinese(),
                Spring = true,
                TextAlign = ContentAlignment.MiddleLeft
            };
            slblBuyTrial = new ToolStripStatusLabel() { 
                Name = "slblBuyTrial",
                Text = StringTable.TrialVersionChinese(),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.FromArgb(100,100,100) 
            };

            // IsLink draws the label as a link; the click handler bound below opens the activation
            // dialog.
            slblActivate = new ToolStripStatusLabel() {
                Name = "slblActivate",
                Text = StringTable.ActivateLinkText(),
                TextAlign = ContentAlignment.MiddleRight,
                ForeColor = Color.RoyalBlue,
                IsLink = true
            };
            slblActivate.Click += (s, e) => ShowActivationDialog();

            // The order of the items sets their left-to-right order on the strip: status, trial
            // text, then the activation link.
            statusStrip.Items.Add(toolStripStatus);
            statusStrip.Items.Add(slblBuyTrial);
            statusStrip.Items.Add(slblActivate);

            // Assign to class fields for easy use
            this.topBar = panelTop;
            // panelTop docks to the top at 150 pixels, and the two group boxes start below it at y
            // 160 and y 370; the status strip docks to the bottom by default.
            this.Controls.AddRange(new Control[] { panelTop, grpLog, grpResultOut, statusStrip });
            
            // Bind events
            btnRefreshPort.Click += (s, e) => InitializePortsComboBox();
            // The async lambda awaits the whole scan; StartDetectionAsync handles its own errors
            // and restores the buttons in its finally block.
            btnStartDetection.Click += async (s, e) => await StartDetectionAsync();
            btnStopDetection.Click += BtnStopDetection_Click;
            cmbLanguage.SelectedIndexChanged += CmbLanguage_SelectedIndexChanged;
            btnCopyResult.Click += BtnCopyResult_Click;
            // Clears only the result pane and leaves the log alone.
            btnClearResult.Click += (s, e) => { if (txtResult != null) txtResult.Clear(); };
            
            // Layout resumes without being forced now; the call below places the logo using the
            // top bar's width at this point, and the Shown handler repeats it.
            this.ResumeLayout(false);
            // Ensure the logo stays right-most and aligned
            LayoutTopBarRightAlign();
        }
        
        /// <summary>
        /// Right-aligns the logo inside the top bar and centres the brand label under it, keeping
        /// both in view. Example: a top bar 844 wide with right padding 10 and the 80-wide logo
        /// gives x = 844 - 20 - 80 - 10 = 734. brandX = 734 + (80 - 100) / 2 = 724 and brandY = 8 +
        /// 80 + 4 = 92. The clamp min(724, 844 - 100 - 20) keeps 724.
        /// </summary>
        private void LayoutTopBarRightAlign()
        {
            try
            {
                // Before InitializeMainForm finishes, these fields can be null, so fixed
                // coordinates are used instead of the computed ones.
                if (topBar == null || picLogo == null || lblBrand == null)
                {
                    // Fallback: directly set default position within the form
                    if (picLogo != null) picLogo.Location = new Point(650, 8);
                    if (lblBrand != null) lblBrand.Location = new Point(650, 92);
                    return;
                }
                int rightMargin = 20;
                int padRight = topBar.Padding.Right;
                // A top bar narrower than the margin, logo and padding together gives a negative
                // x, which the next line clamps to 0.
                int x = topBar.Width - rightMargin - picLogo.Width - padRight;
                // Ensure not negative
                x = Math.Max(x, 0);
                picLogo.Location = new Point(x, picLogo.Location.Y);
                // Center brand text below logo
                int brandX = x + (picLogo.Width - lblBrand.Width) / 2;
                int brandY = picLogo.Bottom + 4;
                // Keep within bounds
                brandX = Math.Max(0, Math.Min(brandX, topBar.Width - lblBrand.Width - rightMargin));
                lblBrand.Location = new Point(brandX, brandY);
                // Keep at front
                picLogo.BringToFront();
                lblBrand.BringToFront();
            }
            catch (Exception ex)
            {
                // Any failure is logged and the fixed default coordinates are applied.
                AddLog(LocalizationManager.GetString("LayoutAdjustmentFailed") + ": " + ex.Message);
                // Fallback default position
                picLogo.Location = new Point(650, 8);
                lblBrand.Location = new Point(650, 92);
            }
        }

        /// <summary>
        /// Loads the logo from the assembly's embedded resources. It first takes a resource whose
        /// name ends in .jpg, .jpeg or .png, then tries a list of fixed names, and on an unexpected
        /// error it draws a red placeholder instead.
        /// </summary>
        private void UpdateLogo()
        {
            try
            {
                var assembly = typeof(MainForm).Assembly;
                var resources = assembly.GetManifestResourceNames();
                
                // Search for any logo resources: .jpg / .jpeg / .png
                string? selectedLogo = null;
                // The first matching name wins, so when several image resources exist, the order
                // in which GetManifestResourceNames lists them decides which one is shown.
                foreach (var res in resources)
                {
                    if (res.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase) ||
                        res.EndsWith(".jpeg", StringComparison.OrdinalIgnoreCase) ||
                        res.EndsWith(".png", StringComparison.OrdinalIgnoreCase))
                    {
                        selectedLogo = res;
                        break;
                    }
                }

                if (selectedLogo != null)
                {
                    using (var stream = assembly.GetManifestResourceStream(selectedLogo))
                    {
                        if (stream != null)
                        {
                            // The copy no longer needs the stream, which is disposed below.
                            using (var image = Image.FromStream(stream)) picLogo.Image = new Bitmap(image);
                            picLogo.Visible = true;
                            lblBrand.Visible = true;
                            picLogo.BringToFront();
                            lblBrand.BringToFront();
                            // Use transparent background for logo
                            picLogo.BackColor = Color.Transparent;
                            lblBrand.BackColor = Color.Transparent;
                            // StretchImage scales the picture to the fixed 80 by 80 box, so the
                            // layout does not depend on the image's own size.
                            LayoutTopBarRightAlign();
                            // Repaint once to avoid text overlay remnants
                            lblBrand.Invalidate();
                            picLogo.Invalidate();
                            return;
                        }
                    }
                }
                
                // Fallback: search for other possible resource names
                string[] possibleNames = { "logo.jpg", "logo.jpeg", "logo.png", "yiweilogo.jpg", "yiweilogo.png" };
                // GetManifestResourceStream returns null for a name that is not embedded, so that
                // candidate is skipped; an error while reading one moves on to the next.
                foreach (var name in possibleNames)
                {
                    try
                    {
                        using (var stream = assembly.GetManifestResourceStream(name))
                        {
                            if (stream != null)
                            {
                                using (var image = Image.FromStream(stream)) picLogo.Image = new Bitmap(image);
                                picLogo.Visible = true;
                                picLogo.BringToFront();
                                lblBrand.Visible = true;
                                lblBrand.BringToFront();
                                // Use transparent background for logo
                                picLogo.BackColor = Color.Transparent;
                                lblBrand.BackColor = Color.Transparent;
                                LayoutTopBarRightAlign();
                                // Repaint once to avoid text overlay remnants
                                lblBrand.Invalidate();
                                picLogo.Invalidate();
                                return;
                            }
                        }
                    }
                    catch { continue; }
                }
                
                // If logo not found, clear
                picLogo.Image = null;
            }
            catch (Exception)
            {
                // Display placeholder if loading fails
                try
                {
                    // The placeholder is an 80 by 80 red square with the localized error title
                    // drawn at (20, 35).
                    using (var bitmap = new Bitmap(80, 80))
                    using (var g = Graphics.FromImage(bitmap))
                    {
                        g.Clear(Color.Red);
                        using (var font = new Font(StringTable.PlaceholderFontName(), 8F))
                            g.DrawString(LocalizationManager.GetString("ErrorTitle"), font, Brushes.White, 20, 35);
                        // A clone is assigned because the using block disposes the original
                        // bitmap.
                        picLogo.Image = (Image)bitmap.Clone();
                    }
                    picLogo.Visible = true;
                    lblBrand.Visible = false;
                }
                catch
                {
                    // If even the placeholder fails, both controls are hidden.
                    picLogo.Visible = false;
                    lblBrand.Visible = false;
                }
            }
        }

        /// <summary>
        /// Adds the items in the order Chinese, English, Russian and selects the Language value
        /// cast to int, so the enum's numeric values must follow that order.
        /// </summary>
        private void InitializeLanguageComboBox()
        {
            if (cmbLanguage != null)
            {
                // Clearing first keeps repeated calls from duplicating the entries.
                cmbLanguage.Items.Clear();
                cmbLanguage.Items.Add(StringTable.LanguageChinese());
                cmbLanguage.Items.Add(StringTable.LanguageEnglish());
                cmbLanguage.Items.Add(StringTable.LanguageRussian());
                cmbLanguage.SelectedIndex = (int)LocalizationManager.CurrentLanguage;
            }
        }

        /// <summary>
        /// Casts the chosen index back to Language, so index 1 selects the enum value 1, then
        /// re-applies all captions.
        /// </summary>
        private void CmbLanguage_SelectedIndexChanged(object? sender, EventArgs e)
        {
            if (cmbLanguage != null)
            {
                LocalizationManager.CurrentLanguage = (Language)cmbLanguage.SelectedIndex;
                UpdateUILanguage();
            }
        }

        /// <summary>
        /// Writes each caption from StringTable or LocalizationManager for the current language;
        /// with no default case, any other value leaves the captions unchanged but still refreshes
        /// the license text.
        /// </summary>
        private void UpdateUILanguage()
        {
            // Update all UI text based on current language
            switch (LocalizationManager.CurrentLanguage)
            {
                case Language.Chinese:
                    this.Text = StringTable.TitleChinese();
                    if (lblConfigPort != null) lblConfigPort.Text = StringTable.PortLabelChinese();
                    if (lblConfigLanguage != null) lblConfigLanguage.Text = "esc5x";
                    if (btnStartDetection != null) btnStartDetection.Text = StringTable.StartDetectionChinese();
                    if (btnStopDetection != null) btnStopDetection.Text = StringTable.StopDetectionChinese();
                    if (btnRefreshPort != null) btnRefreshPort.Text = StringTable.RefreshPortChinese();
                    if (btnCopyResult != null) btnCopyResult.Text = StringTable.CopyResultChinese();
                    if (btnClearResult != null) btnClearResult.Text = StringTable.ClearLogChinese();
                    // Resetting lblStatus here replaces any status message shown before the
                    // language switch.
                    if (lblStatus != null) lblStatus.Text = StringTable.ReadyChinese();
                    if (slblBuyTrial != null) slblBuyTrial.Text = StringTable.TrialVersionChinese();
                    if (grpLog != null) grpLog.Text = StringTable.LogGroupChinese();
                    if (grpResultOut != null) grpResultOut.Text = StringTable.ResultGroupChinese();
                    if (lblBrand != null) lblBrand.Text = "Ralbevo";
                    break;
                    
                case Language.English:
                    this.Text = StringTable.TitleEnglish();
                    if (lblConfigPort != null) lblConfigPort.Text = StringTable.PortLabelEnglish();
                    if (lblConfigLanguage != null) lblConfigLanguage.Text = StringTable.ParamsLabelEnglish();
                    if (btnStartDetection != null) btnStartDetection.Text = StringTable.StartDetectionEnglish();
                    if (btnStopDetection != null) btnStopDetection.Text = StringTable.StopDetectionEnglish();
                    // In English, the refresh caption comes from LocalizationManager rather than
                    // from StringTable.
                    if (btnRefreshPort != null) btnRefreshPort.Text = LocalizationManager.GetString("RefreshPort");
                    if (btnCopyResult != null) btnCopyResult.Text = StringTable.CopyResultEnglish();
                    if (btnClearResult != null) btnClearResult.Text = StringTable.ClearLogEnglish();
                    if (lblStatus != null) lblStatus.Text = StringTable.ReadyEnglish();
                    if (slblBuyTrial != null) slblBuyTrial.Text = StringTable.TrialVersionEnglish();
                    if (grpLog != null) grpLog.Text = StringTable.LogGroupEnglish();
                    if (grpResultOut != null) grpResultOut.Text = StringTable.ResultGroupEnglish();
                    if (lblBrand != null) lblBrand.Text = StringTable.BrandEnglish();
                    break;
                    
                case Language.Russian:
                    this.Text = StringTable.TitleRussian();
                    if (lblConfigPort != null) lblConfigPort.Text = StringTable.PortLabelRussian();
                    if (lblConfigLanguage != null) lblConfigLanguage.Text = StringTable.ParamsLabelRussian();
                    if (btnStartDetection != null) btnStartDetection.Text = StringTable.StartDetectionRussian();
                    if (btnStopDetection != null) btnStopDetection.Text = StringTable.StopDetectionRussian();
                    if (btnRefreshPort != null) btnRefreshPort.Text = StringTable.RefreshPortRussian();
                    if (btnCopyResult != null) btnCopyResult.Text = StringTable.CopyResultRussian();
                    if (btnClearResult != null) btnClearResult.Text = StringTable.ClearLogRussian();
                    if (lblStatus != null) lblStatus.Text = StringTable.ReadyRussian();
                    if (slblBuyTrial != null) slblBuyTrial.Text = StringTable.TrialVersionRussian();
                    if (grpLog != null) grpLog.Text = StringTable.LogGroupRussian();
                    if (grpResultOut != null) grpResultOut.Text = StringTable.ResultGroupRussian();
                    if (lblBrand != null) lblBrand.Text = StringTable.BrandRussian();
                    break;
            }
            // Runs last, so the status-strip text follows the new language as well.
            UpdateLicenseStatusDisplay();
        }

        /// <summary>
        /// Sets the status-strip text and the link caption from LicenseManager.IsLicensed; an
        /// unlicensed user sees the remaining trial count, passed as a format argument to the
        /// localized TrialRemaining text.
        /// </summary>
        private void UpdateLicenseStatusDisplay()
        {
            bool isLicensed = LicenseManager.IsLicensed;

            if (toolStripStatus != null)
            {
                if (isLicensed)
                {
                    toolStripStatus.Text = LocalizationManager.GetString("Authorized");
                }
                else
                {
                    int remaining = LicenseManager.GetRemainingTrialCount();
                    toolStripStatus.Text = LocalizationManager.GetString("TrialRemaining", remaining);
                }
            }

            if (slblActivate != null)
            {
                // A licensed user gets the activate caption and everyone else gets the buy
                // caption; the link stays visible either way.
                slblActivate.Text = isLicensed ? LocalizationManager.GetString("ActivateButton") : LocalizationManager.GetString("BuyButton");
                slblActivate.Visible = true;
            }
        }

        /// <summary>
        /// Refills the port list from GetAvailablePorts and enables Start only when at least one
        /// port exists.
        /// </summary>
        private void InitializePortsComboBox()
        {
            if (cmbPort != null)
            {
                cmbPort.Items.Clear();
                var ports = _modbusCommunicator.GetAvailablePorts();
                // Example: with three ports, each is added, the first is selected, and the status
                // shows the prefix, 3 and the suffix for the current language.
                if (ports.Count > 0)
                {
                    foreach (var port in ports)
                    {
                        cmbPort.Items.Add(port);
                    }
                    // Selecting the first port means StartDetectionAsync finds a selection without
                    // the user having to choose one.
                    cmbPort.SelectedIndex = 0;
                    
                    // Use multi-language log
                    string logMessage = LocalizationManager.CurrentLanguage switch
                    {
                        Language.Chinese => StringTable.PortsFoundPrefixChinese() + ports.Count + StringTable.PortsFoundSuffixChinese(),
                        Language.English => StringTable.PortsFoundPrefixEnglish() + ports.Count + StringTable.PortsFoundSuffixEnglish(),
                        Language.Russian => StringTable.PortsFoundPrefixRussian() + ports.Count + StringTable.PortsFoundSuffixRussian(),
                        _ => StringTable.PortsFoundPrefixEnglish() + ports.Count + StringTable.PortsFoundSuffixEnglish()
                    };
                    AddLog(logMessage, Color.Green);
                    
                    // Only enable detection button when there are serial ports
                    if (btnStartDetection != null)
                    {
                        btnStartDetection.Enabled = true;
                    }
                }
                else
                {
                    // With no ports the selection stays empty and Start is disabled, so no scan
                    // can begin.
                    string noPortsMessage = LocalizationManager.CurrentLanguage switch
                    {
                        Language.Chinese => StringTable.NoPortsChinese(),
                        Language.English => StringTable.NoPortsEnglish(),
                        Language.Russian => StringTable.NoPortsRussian(),
                        _ => StringTable.NoPortsEnglish()
                    };
                    AddLog(noPortsMessage, Color.Red);
                    if (btnStartDetection != null)
                    {
                        btnStartDetection.Enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// Runs one scan: it checks that a port is chosen and spends a detection through
        /// LicenseManager. It then resets the shared state, runs DetectParameters on a worker
        /// thread, and reports stop, success or failure; the finally block always restores the UI.
        /// </summary>
        private async Task StartDetectionAsync()
        {
            if (cmbPort?.SelectedItem == null)
            {
                MessageBox.Show(LocalizationManager.GetString("PleaseSelectPortFirst"), 
                    LocalizationManager.GetString("ErrorTitle"), 
                    MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // License/Trial check
            if (!await LicenseManager.TryConsumeDetectionAsync())
            {
                // When no detection is available, the activation dialog opens instead and no scan
                // starts; the UI was never locked, so only the status strip needs refreshing.
                using (var dialog = new ActivationDialog(true))
                {
                    dialog.ShowDialog(this);
                }
                UpdateLicenseStatusDisplay();
                return;
            }
            // Locks Start, the port list, refresh, the language list and the activate link for the
            // length of the scan.
            SetUIState(detecting: true);
            if (txtLog != null) txtLog.Clear();
            if (txtResult != null) txtResult.Clear();
            // Per-scan state is reset here because the callbacks and the stop button changed it
            // during the previous scan.
            _isDetecting = true;
            _wiringConfirmed = true;
            _isDetectionPaused = false;
            _manualStopRequested = false;
            _detectedDeviceList.Clear();

            // Read on the UI thread before the worker starts, because the worker does not touch
            // the controls.
            string portName = cmbPort.SelectedItem.ToString();
            AddLog(LocalizationManager.GetString("StartingPortDetection", portName));
            // Progress<T> is created on the UI thread, so each report runs there and may set the
            // bar directly; Percentage must lie within the bar's default 0 to 100 range, or the
            // setter throws.
            var progress = new Progress<DetectionProgress>(p => 
            {
                if (progressBar != null) progressBar.Value = p.Percentage;
                AddLog(p.Status, Color.Blue);
                AddLog($"[{DateTime.Now:HH:mm:ss}] {p.Status}");
            });

            try
            {
                // The worker calls ShowWiringConfirmation and HandleDeviceDetected; both marshal
                // to the UI thread with Invoke and block the scan until they return.
                var settings = await Task.Run(() => _modbusCommunicator.DetectParameters(portName, progress, ShowWiringConfirmation, HandleDeviceDetected));

                // If stopped before returning, clean up and exit
                if (_manualStopRequested)
                {
                    AddLog(LocalizationManager.GetString("DetectionCanceled"));
                    AddLog(LocalizationManager.GetString("DetectionCanceled"), Color.DarkOrange);
                }
                else if (settings.IsValid)
                {
                    // DisplayResult clears the pane first, so it replaces the interim report shown
                    // during wiring confirmation; the device list is then appended below it.
                    DisplayResult(settings);
                    // Also print the list (if any)
                    if (_detectedDeviceList.Count > 0)
                    {
                        PrintDetectedDeviceList(_detectedDeviceList);
                    }
                    AddLog(LocalizationManager.GetString("DetectionCompleted"));
                    // AddLog with a colour writes to the status label and the strip, so the plain
                    // call before it is the one that reaches txtLog.
                    AddLog(LocalizationManager.GetString("Success"), Color.Green);
                    MessageBox.Show(LocalizationManager.GetString("DetectionCompleted"), 
                        LocalizationManager.GetString("Success"), 
                        MessageBoxButtons.OK, MessageBoxIcon.Information);
                }
                else
                {
                    // Print the device list found (if any)
                    if (_detectedDeviceList.Count > 0)
                    {
                        // Even a failed scan lists any devices found along the way.
                        PrintDetectedDeviceList(_detectedDeviceList);
                    }
                    AddLog(LocalizationManager.GetString("DetectionFailed"));
                    AddLog(LocalizationManager.GetString("Warning"), Color.Red);
                    MessageBox.Show(LocalizationManager.GetString("DetectionFailed"), 
                        LocalizationManager.GetString("Warning"), 
                        MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
            catch (Exception ex)
            {
                // Any exception from the scan, including one from the callbacks, ends here; the
                // message is formatted into the localized text whose key StringTable supplies.
                AddLog(LocalizationManager.GetString(StringTable.GetString426(), ex.Message));
                AddLog(LocalizationManager.GetString("ErrorTitle"), Color.Red);
                MessageBox.Show(LocalizationManager.GetString(StringTable.GetString426(), ex.Message), 
                    LocalizationManager.GetString("ErrorTitle"), 
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Runs after stop, success, failure and exception alike, re-enabling the controls
                // and zeroing the bar.
                _isDetecting = false;
                SetUIState(detecting: false);
                if (progressBar != null) progressBar.Value = 0;
                // Restore readiness state
                UpdateLicenseStatusDisplay();
            }
        }

        /// <summary>
        /// Disables everything that could change the port, language or license state while a scan
        /// runs, and enables Stop only then.
        /// </summary>
        private void SetUIState(bool detecting)
        {
            if (btnStartDetection != null) btnStartDetection.Enabled = !detecting;
            if (btnStopDetection != null) btnStopDetection.Enabled = detecting;
            if (cmbPort != null) cmbPort.Enabled = !detecting;
            if (btnRefreshPort != null) btnRefreshPort.Enabled = !detecting;
            if (cmbLanguage != null) cmbLanguage.Enabled = !detecting;
            if (slblActivate != null) slblActivate.Enabled = !detecting;
        }

        /// <summary>
        /// Callback through which the scan asks whether the detected settings should be accepted.
        /// Off the UI thread it re-invokes itself with Invoke and returns the UI thread's answer,
        /// so the worker waits for the user.
        /// </summary>
        private bool ShowWiringConfirmation(ModbusSettings detectedSettings)
        {
            // Set on the calling thread before marshalling, and again on the UI thread by the
            // re-invoked call.
            _isDetectionPaused = true;
            if (this.InvokeRequired)
            {
                return (bool)this.Invoke(new Func<ModbusSettings, bool>(ShowWiringConfirmation), detectedSettings);
            }

            // Log detected parameters
            AddLog(LocalizationManager.GetString("ConfigDetected", detectedSettings.BaudRate, detectedSettings.DataBits, detectedSettings.ParityString, detectedSettings.StopBits, detectedSettings.SlaveId));
            // Shows the candidate settings in the result pane while the question is open.
            DisplayResult(detectedSettings);

            // No is the default button, so pressing Enter rejects the settings.
            var result = MessageBox.Show(LocalizationManager.GetString("WiringConfirmMessage", 
                detectedSettings.PortName, detectedSettings.BaudRate, detectedSettings.DataBits, detectedSettings.ParityString, detectedSettings.StopBits, detectedSettings.SlaveId),
                LocalizationManager.GetString("WiringConfirmTitle"),
                MessageBoxButtons.YesNo, MessageBoxIcon.Question, MessageBoxDefaultButton.Button2);
            
            _wiringConfirmed = (result == DialogResult.Yes);
            return _wiringConfirmed;
        }
        
        /// <summary>
        /// Device callback from the worker; it marshals with a blocking Invoke, so every addition
        /// to the list happens on the UI thread in the order the worker reports devices.
        /// </summary>
        private void HandleDeviceDetected(ModbusCommunicatorV5.DetectedDevice device)
        {
            if (this.InvokeRequired)
            {
                this.Invoke(new Action<ModbusCommunicatorV5.DetectedDevice>(HandleDeviceDetected), device);
                return;
            }
            _detectedDeviceList.Add(device);
            AddLog(LocalizationManager.GetString("FoundDeviceListItem", device.SlaveId, GetDeviceTypeString(device.DeviceType), device.DeviceDescription));
        }

        /// <summary>
        /// Builds the whole block as one string and appends it once, sorted by SlaveId; OrderBy
        /// yields a new sequence, so devices found as 5 then 2 print as 2 then 5 while the list
        /// keeps its own order.
        /// </summary>
        private void PrintDetectedDeviceList(List<ModbusCommunicatorV5.DetectedDevice> devices)
        {
            if (txtResult == null) return;
            string block = LocalizationManager.GetString("DeviceListTitle") + Environment.NewLine;
            block += LocalizationManager.GetString("DeviceCount", devices.Count) + Environment.NewLine;
            foreach (var d in devices.OrderBy(d => d.SlaveId))
            {
                block += $"{StringTable.DeviceEntryPrefix()}{LocalizationManager.GetString("DecimalAddress")}{d.SlaveId}{StringTable.DeviceEntryEnd()}";
                block += $"  {LocalizationManager.GetString("DeviceType")}: {GetDeviceTypeString(d.DeviceType)}" + Environment.NewLine;
                block += $"  {LocalizationManager.GetString("DeviceDescription")}: {d.DeviceDescription}" + Environment.NewLine;
                // The supported-functions line is left out when the array is empty.
                if (d.SupportedFunctions.Length > 0)
                {
                    var funcs = d.SupportedFunctions.Select(f => GetFunctionCodeString(f));
                    block += $"  {LocalizationManager.GetString("SupportedFunctions")}: {string.Join(", ", funcs)}" + Environment.NewLine;
                }
                block += Environment.NewLine;
            }
            txtResult.AppendText(block);
            // Moving the caret to the end before ScrollToCaret brings the newly appended block
            // into view.
            txtResult.SelectionStart = txtResult.Text.Length;
            txtResult.ScrollToCaret();
        }

        /// <summary>
        /// Maps the four known device types to localized names; any other value reads as unknown.
        /// </summary>
        private string GetDeviceTypeString(ModbusCommunicatorV5.DeviceType t)
        {
            return t switch
            {
                ModbusCommunicatorV5.DeviceType.PLC            => LocalizationManager.GetString("PLC"),
                ModbusCommunicatorV5.DeviceType.SensorModule   => LocalizationManager.GetString("SensorModule"),
                ModbusCommunicatorV5.DeviceType.IntelligentInstrument => LocalizationManager.GetString("IntelligentInstrument"),
                ModbusCommunicatorV5.DeviceType.Actuator       => LocalizationManager.GetString("Actuator"),
                _                                              => LocalizationManager.GetString("UnknownDevice")
            };
        }

        /// <summary>
        /// Names Modbus function codes 1 to 4, the reads of coils, discrete inputs, holding
        /// registers and input registers. Any other code is shown as the SupportedFunctions text
        /// plus the code as two hex digits, so 0x10 prints as 10 and 0x0F as 0F.
        /// </summary>
        private string GetFunctionCodeString(byte f)
        {
            return f switch
            {
                0x01 => LocalizationManager.GetString("ReadCoil"),
                0x02 => LocalizationManager.GetString("ReadDiscreteInput"),
                0x03 => LocalizationManager.GetString("ReadHoldingRegister"),
                0x04 => LocalizationManager.GetString("ReadInputRegister"),
                _    => $"{LocalizationManager.GetString("SupportedFunctions")}{StringTable.TitleSeparator()}{f:X2}"
            };
        }

        /// <summary>
        /// Runs on the UI thread while the scan is being awaited; it only signals
        /// ModbusCommunicatorV5 to stop, and the buttons stay as they are until
        /// StartDetectionAsync's finally block runs.
        /// </summary>
        private void BtnStopDetection_Click(object? sender, EventArgs e)
        {
            _isDetecting = false; // Direct stop
            _manualStopRequested = true; // StartDetectionAsync takes its stop branch when the scan returns
            _modbusCommunicator.StopDetection();
            // The plain call reaches txtLog and the coloured one reaches the status label and the
            // strip.
            AddLog(LocalizationManager.GetString("DetectionCanceled"));
            AddLog(LocalizationManager.GetString("DetectionCanceled"), Color.Orange);
        }
        
        /// <summary>
        /// Copies the result pane to the clipboard as plain text.
        /// </summary>
        private void BtnCopyResult_Click(object? sender, EventArgs e)
        {
            try
            {
                // Clipboard.SetText throws on empty text, so an empty or whitespace-only pane is
                // reported instead.
                if (txtResult == null || string.IsNullOrWhiteSpace(txtResult.Text))
                {
                    AddLog(LocalizationManager.GetString("NoResultToCopy"), Color.DarkOrange);
                    return;
                }

                Clipboard.SetText(txtResult.Text);
                AddLog(LocalizationManager.GetString("ResultCopied"), Color.Green);
            }
            catch (Exception ex)
            {
                // Clipboard failures, such as the clipboard being held by another process, are
                // logged rather than shown in a dialog.
                AddLog(LocalizationManager.GetString("ErrorTitle") + ": " + ex.Message);
            }
        }

        /// <summary>
        /// Appends a line to txtLog from any thread; from a worker it uses the blocking Invoke, so
        /// lines keep the order in which they were written.
        /// </summary>
        private void AddLog(string message)
        {
            Action invoker = () =>
            {
                if (txtLog != null)
                {
                    txtLog.AppendText(message + Environment.NewLine);
                    txtLog.ScrollToCaret(); // Automatically scroll to bottom
                }
            };

            // Nothing is written when the log box does not exist, which covers calls made before
            // InitializeMainForm creates it.
            if (txtLog != null)
            {
                if (this.InvokeRequired)
                    this.Invoke(invoker);
                else
                    invoker();
            }
        }

        /// <summary>
        /// Writes the message to lblStatus in the given colour and to the status-strip label, never
        /// to txtLog; off the UI thread, each control is updated through its own Invoke.
        /// </summary>
        private void AddLog(string message, Color color)
        {
            Action invoker = () =>
            {
                if (lblStatus != null)
                {
                    lblStatus.Text = message;
                    lblStatus.ForeColor = color; // The label colour marks the kind of status
                }
            };
            
            if (lblStatus != null)
            {
                if (this.InvokeRequired)
                    this.Invoke(invoker);
                else
                    invoker();
            }
            
            // Also show the same status on the status bar
            if (toolStripStatus != null)
            {
                if (this.InvokeRequired)
                    this.Invoke(new Action(() => toolStripStatus.Text = message));
                else
                    toolStripStatus.Text = message;
            }
        }

        /// <summary>
        /// Rewrites txtResult as a formatted report: a bold header, the port parameters, and a
        /// parity description. It adds the slave address with a wiring line coloured by
        /// WiringReversed, then a plain section that repeats the port, connection string and
        /// address.
        /// </summary>
        private void DisplayResult(ModbusSettings settings)
        {
            if (txtResult == null) return;
            // Clearing first means each call replaces the previous report rather than adding to
            // it.
            txtResult.Clear();

            // Title: Bold + 10pt
            txtResult.SelectionFont = new Font(StringTable.UiFontName(), 10F, FontStyle.Bold);
            // A SelectionFont set with the caret at the end applies to the text appended next, so
            // the header comes out bold at 10 points.
            txtResult.AppendText(StringTable.ResultHeaderPrefix());
            txtResult.AppendText(LocalizationManager.GetString("DetectionCompleted"));
            txtResult.AppendText(StringTable.ResultHeaderSuffix());

            // Serial port parameters: 9pt
            txtResult.SelectionFont = new Font(StringTable.MonoFontName(), 9F, FontStyle.Regular);
            txtResult.AppendText(LocalizationManager.GetString("SerialPortParameters") + settings.PortName + StringTable.LineEnd());
            txtResult.AppendText($"{LocalizationManager.GetString("BaudRate")}{settings.BaudRate}{StringTable.LineEnd()}");
            txtResult.AppendText($"{LocalizationManager.GetString("DataBits")}{settings.DataBits}{StringTable.LineEnd()}");
            txtResult.AppendText($"{LocalizationManager.GetString("StopBits")}{settings.StopBits}{StringTable.LineEnd()}");
            txtResult.AppendText($"{LocalizationManager.GetString("ParityCheck")}{settings.ParityString}{StringTable.ParityLineEnd()}");
            // Adds a localized word for each of the five Parity values; there is no default case,
            // so any other value adds nothing.
            switch (settings.Parity)
            {
                case Parity.None:
                    txtResult.AppendText(LocalizationManager.GetString("NoParity"));
                    break;
                case Parity.Odd:
                    txtResult.AppendText(LocalizationManager.GetString("OddParity"));
                    break;
                case Parity.Even:
                    txtResult.AppendText(LocalizationManager.GetString("EvenParity"));
                    break;
                case Parity.Mark:
                    txtResult.AppendText(LocalizationManager.GetString("MarkParity"));
                    break;
                case Parity.Space:
                    txtResult.AppendText(LocalizationManager.GetString("SpaceParity"));
                    break;
            }
            txtResult.AppendText(StringTable.ParityBlockEnd());

            // Device and address: Green with rich prompt
            txtResult.AppendText($"{LocalizationManager.GetString("DecimalAddress")}{settings.SlaveId}{StringTable.AddressLineEnd()}");
            // Example: WiringReversed true colours the marker and the hint red and adds the
            // reversed-wiring text; false gives green and the normal-wiring text.
            txtResult.SelectionColor = settings.WiringReversed ? Color.Red : Color.Green;
            txtResult.AppendText(StringTable.WiringMarker());
            txtResult.AppendText(LocalizationManager.GetString("WiringReversedHint"));
            if (settings.WiringReversed)
                txtResult.AppendText(LocalizationManager.GetString("ReceiveSendReversedWiring") + StringTable.LineEnd());
            else
                txtResult.AppendText(LocalizationManager.GetString("NormalSendReceiveWiring") + StringTable.LineEnd());
            // The colour is reset so the rest of the report is black.
            txtResult.SelectionColor = Color.Black;
            
            // Add blank line to distinguish between previous and following
            txtResult.AppendText(StringTable.SectionBreak());
            
            // Copyable text content (including segment descriptions)
            txtResult.AppendText(LocalizationManager.GetString(StringTable.CopyableSectionKey()));
            txtResult.AppendText(LocalizationManager.GetString("SerialPortParameters") + settings.PortName + StringTable.LineEnd());
            txtResult.AppendText(LocalizationManager.GetString("ConnectionString") + settings.ConnectionString + StringTable.LineEnd());
            txtResult.AppendText($"{LocalizationManager.GetString("DeviceAddress")}{settings.SlaveId}{StringTable.LineEnd()}");
            txtResult.AppendText(StringTable.ResultFooter());
        }

        /// <summary>
        /// Disposes the communicator before the base closing logic runs; the null-conditional makes
        /// the call do nothing if the field is null.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            _modbusCommunicator?.Dispose();
            base.OnFormClosing(e);
        }
    }
}
