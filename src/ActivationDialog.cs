/*
 * Modal activation dialog that unlocks the app in one of two ways: an online activation from a
 * typed license key, or importing an activation file. The constructor builds the controls and then
 * fills in their localized text. Both paths hand their input to LicenseManager and act on the
 * ActivationResult it returns. On success the dialog closes with DialogResult.OK; on failure it
 * shows the returned error message and stays open. The read-only machine code can be copied to the
 * clipboard.
 */
namespace ModbusScanner;

/// <summary>
/// Activation dialog. Two paths: submit a license key for online activation, or
/// import an activation file.
/// </summary>
public class ActivationDialog : Form
{
    /// <summary>
    /// Only decides whether the red trial message appears; it does not change either activation
    /// path.
    /// </summary>
    private readonly bool trialExhausted;
    private Label lblTitle;
    private Label lblTrialMsg;
    private Label lblMachineCodeLabel;
    private TextBox txtMachineCode;
    private Button btnCopy;
    private Label lblLicenseKeyLabel;
    private TextBox txtKey;
    private Button btnActivateKey;
    private Button btnImport;
    private Label lblMessage;
    private Button btnCancel;

    public ActivationDialog(bool trialExhausted = false)
    {
        this.trialExhausted = trialExhausted;
        // InitializeComponent must run first, because ApplyLocalization sets Text on the controls
        // it creates.
        InitializeComponent();
        ApplyLocalization();
    }

    private void InitializeComponent()
    {
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        ClientSize = new Size(500, 360);
        Font = new Font("Microsoft YaHei UI", 9F);

        lblTitle = new Label
        {
            Location = new Point(20, 12),
            Size = new Size(460, 24),
            TextAlign = ContentAlignment.MiddleCenter,
            Font = new Font("Microsoft YaHei UI", 11F, FontStyle.Bold)
        };

        lblTrialMsg = new Label
        {
            Location = new Point(20, 42),
            Size = new Size(460, 24),
            TextAlign = ContentAlignment.MiddleCenter,
            ForeColor = Color.Firebrick,
            Visible = false
        };

        lblMachineCodeLabel = new Label
        {
            Location = new Point(24, 78),
            Size = new Size(452, 20)
        };

        txtMachineCode = new TextBox
        {
            Location = new Point(24, 100),
            Size = new Size(330, 24),
            ReadOnly = true,
            Text = LicenseManager.MachineCode,
            BackColor = Color.White,
            TextAlign = HorizontalAlignment.Center,
            Font = new Font("Consolas", 10F, FontStyle.Bold)
        };

        btnCopy = new Button
        {
            Location = new Point(364, 99),
            Size = new Size(112, 26)
        };

        // ─── License key section ──────
        lblLicenseKeyLabel = new Label
        {
            Location = new Point(24, 140),
            Size = new Size(452, 20)
        };
        txtKey = new TextBox
        {
            Location = new Point(24, 162),
            Size = new Size(452, 26),
            CharacterCasing = CharacterCasing.Upper,
            Font = new Font("Consolas", 10F)
        };
        btnActivateKey = new Button
        {
            Location = new Point(24, 204),
            Size = new Size(220, 32)
        };

        // ─── Import section (activation file) ──────────
        btnImport = new Button
        {
            Location = new Point(256, 204),
            Size = new Size(220, 32)
        };

        lblMessage = new Label
        {
            Location = new Point(24, 248),
            Size = new Size(452, 48),
            ForeColor = Color.Firebrick
        };

        btnCancel = new Button
        {
            Location = new Point(390, 308),
            Size = new Size(86, 28),
            DialogResult = DialogResult.Cancel
        };
        btnCancel.Click += BtnCancel_Click;

        btnCopy.Click += BtnCopy_Click;
        btnActivateKey.Click += BtnActivateKey_Click;
        btnImport.Click += BtnImport_Click;

        Controls.Add(lblTitle);
        Controls.Add(lblTrialMsg);
        Controls.Add(lblMachineCodeLabel);
        Controls.Add(txtMachineCode);
        Controls.Add(btnCopy);
        Controls.Add(lblLicenseKeyLabel);
        Controls.Add(txtKey);
        Controls.Add(btnActivateKey);
        Controls.Add(btnImport);
        Controls.Add(lblMessage);
        Controls.Add(btnCancel);

        AcceptButton = btnActivateKey;
        CancelButton = btnCancel;
    }

    private void ApplyLocalization()
    {
        Text = LocalizationManager.GetString("ActivationTitle");
        lblTitle.Text = LocalizationManager.GetString("ActivationTitle");
        lblMachineCodeLabel.Text = LocalizationManager.GetString("MachineCodeLabel");
        btnCopy.Text = LocalizationManager.GetString("BtnCopyCode");
        lblLicenseKeyLabel.Text = LocalizationManager.GetString("EnterLicenseKey");
        btnActivateKey.Text = LocalizationManager.GetString("BtnActivateKey");
        btnImport.Text = LocalizationManager.GetString("BtnImportFile");
        btnCancel.Text = LocalizationManager.GetString("BtnCancel");

        // The trial label is created hidden, so it only appears when the caller passes true.
        if (trialExhausted)
        {
            lblTrialMsg.Text = LocalizationManager.GetString("TrialExhausted");
            lblTrialMsg.Visible = true;
        }
    }

    /// <summary>
    /// Key path: user enters a key and it is activated through LicenseManager.
    /// Dialog closes with DialogResult.OK on success.
    /// </summary>
    private async Task BtnActivateKey_Click()
    {
        // The box already upper-cases typed input, and Trim rejects whitespace-only keys through
        // the empty check below.
        string key = txtKey.Text.Trim();
        if (string.IsNullOrEmpty(key))
        {
            ShowMessage(LocalizationManager.GetString("LicenseKeyRequired"), Color.Firebrick);
            return;
        }

        // Disables both activation paths and the key box while the request is pending, so a second
        // activation or import cannot start.
        SetBusy(true);
        ShowMessage(LocalizationManager.GetString("Activating"), Color.DimGray);

        LicenseManager.ActivationResult result = await LicenseManager.ActivateAsync(key);

        SetBusy(false);
        if (result.Success)
        {
            DialogResult = DialogResult.OK;
            Close();
        }
        else
        {
            ShowMessage(result.ErrorMessage, Color.Firebrick);
        }
    }

    /// <summary>
    /// File path: pick an activation file, run it through ImportActivationFile
    /// and close the dialog on success.
    /// </summary>
    private void BtnImport_Click()
    {
        OpenFileDialog ofd = new()
        {
            Filter = LocalizationManager.GetString("LicenseFileFilter"),
            Title = LocalizationManager.GetString("BtnImportFile"),
        };
        using (ofd)
        {
            // If the user cancels the file picker, the dialog returns silently and shows no
            // message.
            if (ofd.ShowDialog(this) != DialogResult.OK) return;

            LicenseManager.ActivationResult result = LicenseManager.ImportActivationFile(ofd.FileName);
            if (result.Success)
            {
                DialogResult = DialogResult.OK;
                Close();
            }
            else
            {
                ShowMessage(result.ErrorMessage, Color.Firebrick);
            }
        }
    }

    private void SetBusy(bool busy)
    {
        // The Cancel button stays enabled, so the dialog can still be closed during an activation.
        UseWaitCursor = busy;
        btnActivateKey.Enabled = !busy;
        btnImport.Enabled = !busy;
        txtKey.Enabled = !busy;
    }

    private void ShowMessage(string text, Color color)
    {
        lblMessage.ForeColor = color;
        lblMessage.Text = text;
    }

    private void BtnCancel_Click(object? sender, EventArgs e)
    {
        Close();
    }

    private void BtnCopy_Click(object? sender, EventArgs e)
    {
        // Clipboard errors are swallowed, so a failed copy shows no confirmation.
        try
        {
            Clipboard.SetText(LicenseManager.MachineCode);
            ShowMessage(LocalizationManager.GetString("CodeCopied"), Color.Green);
        }
        catch { }
    }

    /// <summary>
    /// Event handlers must return void, so this async void wrapper awaits the Task-returning
    /// overload.
    /// </summary>
    private async void BtnActivateKey_Click(object? sender, EventArgs e)
        => await BtnActivateKey_Click();

    private void BtnImport_Click(object? sender, EventArgs e) => BtnImport_Click();
}
