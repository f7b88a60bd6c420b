using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bribevo.Core.PersonalCenter
{
    /// <summary>
    /// Shows this machine's code and the licence status, and activates a pasted code through the
    /// runtime service. The status is reloaded after every activation attempt, whether it
    /// succeeded or not.
    /// </summary>
    public sealed class PersonalCenterLicenseDialog : Form
    {
        private readonly PersonalCenterRuntimeService _runtimeService;
        private TextBox _machineCodeTextBox;
        private TextBox _statusTextBox;
        private TextBox _activationCodeTextBox;
        private Label _statusLabel;

        public PersonalCenterLicenseDialog(PersonalCenterRuntimeService runtimeService)
        {
            _runtimeService = runtimeService ?? throw new ArgumentNullException(nameof(runtimeService));

            Text = "奕辰建筑 - 注册激活";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 430);
            BackColor = Color.FromArgb(245, 246, 248);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            BuildLayout();
            _machineCodeTextBox.Text = _runtimeService.GetMachineCode();
            RefreshStatus();
        }

        private void BuildLayout()
        {
            AddCaption("机器码", 14);
            _machineCodeTextBox = new TextBox
            {
                Name = "machineCodeTextBox",
                ReadOnly = true,
                BackColor = Color.White,
                Location = new Point(18, 36),
                Size = new Size(414, 24)
            };
            Controls.Add(_machineCodeTextBox);
            AddButton("复制机器码", "copyButton", 440, 34, CopyMachineCode);

            AddCaption("授权状态", 70);
            _statusTextBox = new TextBox
            {
                Name = "statusTextBox",
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White,
                Location = new Point(18, 92),
                Size = new Size(524, 90)
            };
            Controls.Add(_statusTextBox);

            AddCaption("激活码", 192);
            _activationCodeTextBox = new TextBox
            {
                Name = "activationCodeTextBox",
                Multiline = true,
                ScrollBars = ScrollBars.Vertical,
                Location = new Point(18, 214),
                Size = new Size(524, 110)
            };
            Controls.Add(_activationCodeTextBox);

            _statusLabel = new Label
            {
                Name = "statusLabel",
                Location = new Point(18, 332),
                Size = new Size(524, 44),
                ForeColor = Color.FromArgb(180, 60, 40)
            };
            Controls.Add(_statusLabel);

            AddButton("激活", "activateButton", 332, 386, ActivateLicense);
            var closeButton = AddButton("关闭", "closeButton", 440, 386, Close);
            closeButton.DialogResult = DialogResult.Cancel;
            CancelButton = closeButton;
        }

        private void AddCaption(string text, int y)
        {
            Controls.Add(new Label
            {
                Text = text,
                Location = new Point(18, y),
                Size = new Size(200, 20),
                ForeColor = Color.FromArgb(34, 34, 34)
            });
        }

        private Button AddButton(string text, string name, int x, int y, Action action)
        {
            var button = new Button
            {
                Name = name,
                Text = text,
                Location = new Point(x, y),
                Size = new Size(102, 30)
            };
            button.Click += (_, __) => action();
            Controls.Add(button);
            return button;
        }

        private void ActivateLicense()
        {
            _runtimeService.ActivateLicense(_activationCodeTextBox.Text, out string message);
            _statusLabel.Text = message ?? string.Empty;
            RefreshStatus();
        }

        /// <summary>
        /// The clipboard may be held by another program or unavailable off the STA thread; a
        /// failed copy is ignored and the code stays selectable in its box.
        /// </summary>
        private void CopyMachineCode()
        {
            if (string.IsNullOrEmpty(_machineCodeTextBox.Text))
            {
                return;
            }

            try
            {
                Clipboard.SetText(_machineCodeTextBox.Text);
                _statusLabel.Text = "机器码已复制到剪贴板。";
            }
            catch
            {
            }
        }

        private void RefreshStatus()
        {
            _statusTextBox.Text = _runtimeService.GetLicenseStatusSummary();
        }
    }
}
