using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bribevo.Core.Security
{
    /// <summary>
    /// Modal dialog that edits <see cref="SmartSecurityDrawingEncryptOptions"/> and runs the
    /// runtime's encrypt-current-drawing and export-encrypted-copy actions, showing each result
    /// in the status label.
    /// </summary>
    public sealed class SmartSecurityDrawingEncryptDialog : Form
    {
        private readonly SmartSecurityRuntimeService _runtimeService;
        private readonly NumericUpDown _validDaysUpDown = new NumericUpDown();
        private readonly NumericUpDown _maxOpenCountUpDown = new NumericUpDown();
        private readonly TextBox _xorKeyTextBox = new TextBox();
        private readonly TextBox _outputDirectoryTextBox = new TextBox();
        private readonly Label _statusLabel = new Label();

        public SmartSecurityDrawingEncryptDialog(SmartSecurityRuntimeService runtimeService)
        {
            // Every action and the default export path go through the runtime service, so a null
            // one is rejected before any control is built.
            _runtimeService = runtimeService ?? throw new ArgumentNullException(nameof(runtimeService));
            Text = "澜图设计 - 智慧安全 - 图纸加密";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(640, 470);
            BackColor = Color.FromArgb(242, 242, 242);
            Font = new Font("Microsoft YaHei UI", 9.0f, FontStyle.Regular, GraphicsUnit.Point);

            BuildLayout();
        }

        private void BuildLayout()
        {
            var optionGroup = new GroupBox
            {
                Text = "加密参数",
                Location = new Point(16, 12),
                Size = new Size(608, 170)
            };
            Controls.Add(optionGroup);

            optionGroup.Controls.Add(CreateLabel("有效天数（自首次打开起）:", 16, 30));
            _validDaysUpDown.Name = "validDaysUpDown";
            _validDaysUpDown.Location = new Point(200, 27);
            _validDaysUpDown.Size = new Size(120, 24);
            _validDaysUpDown.Minimum = 1;
            // ReadOptions casts this decimal to int; the 1 to 3650 range keeps that cast exact and
            // never lets ValidDays drop to zero.
            _validDaysUpDown.Maximum = 3650;
            _validDaysUpDown.Value = 30;
            optionGroup.Controls.Add(_validDaysUpDown);

            optionGroup.Controls.Add(CreateLabel("最大打开次数:", 16, 64));
            _maxOpenCountUpDown.Name = "maxOpenCountUpDown";
            _maxOpenCountUpDown.Location = new Point(200, 61);
            _maxOpenCountUpDown.Size = new Size(120, 24);
            _maxOpenCountUpDown.Minimum = 1;
            // The same rule applies to MaxOpenCount: 1 to 100000 always fits an int and is never
            // zero.
            _maxOpenCountUpDown.Maximum = 100000;
            _maxOpenCountUpDown.Value = 50;
            optionGroup.Controls.Add(_maxOpenCountUpDown);

            optionGroup.Controls.Add(CreateLabel("异或密钥（数字）:", 16, 98));
            _xorKeyTextBox.Name = "xorKeyTextBox";
            _xorKeyTextBox.Location = new Point(200, 95);
            _xorKeyTextBox.Size = new Size(120, 24);
            // The dialog never parses the key; ReadOptions passes the trimmed text on as it
            // stands.
            _xorKeyTextBox.Text = "73";
            optionGroup.Controls.Add(_xorKeyTextBox);

            optionGroup.Controls.Add(CreateLabel("导出目录:", 16, 132));
            _outputDirectoryTextBox.Name = "outputDirectoryTextBox";
            _outputDirectoryTextBox.Location = new Point(200, 129);
            _outputDirectoryTextBox.Size = new Size(300, 24);
            // This is read once when the layout is built; later runs may overwrite it with the
            // directory the runtime reports back.
            _outputDirectoryTextBox.Text = _runtimeService.GetDefaultExportDirectoryPath();
            optionGroup.Controls.Add(_outputDirectoryTextBox);

            var browseButton = new Button
            {
                Name = "browseButton",
                Text = "浏览...",
                Location = new Point(510, 128),
                Size = new Size(80, 26),
                BackColor = Color.White
            };
            browseButton.Click += delegate { BrowseOutputDirectory(); };
            optionGroup.Controls.Add(browseButton);

            var applyButton = new Button
            {
                Name = "applyButton",
                Text = "加密当前图纸",
                Location = new Point(16, 194),
                Size = new Size(150, 34),
                BackColor = Color.White
            };
            applyButton.Click += delegate
            {
                // Each click reads the controls afresh, so both actions always use the values
                // currently shown.
                RunAction(options => _runtimeService.ApplyDrawingEncryptToCurrentDrawing(options));
            };
            Controls.Add(applyButton);

            var exportButton = new Button
            {
                Name = "exportButton",
                Text = "导出加密副本",
                Location = new Point(178, 194),
                Size = new Size(150, 34),
                BackColor = Color.White
            };
            exportButton.Click += delegate
            {
                RunAction(options => _runtimeService.ExportEncryptedDrawingPackage(options));
            };
            Controls.Add(exportButton);

            var closeButton = new Button
            {
                Name = "closeButton",
                Text = "关闭",
                Location = new Point(534, 194),
                Size = new Size(90, 34),
                DialogResult = DialogResult.Cancel
            };
            // DialogResult.Cancel already closes a modal dialog; Close also covers the case where
            // the dialog was shown modeless.
            closeButton.Click += delegate { Close(); };
            Controls.Add(closeButton);
            CancelButton = closeButton;

            _statusLabel.Name = "statusLabel";
            _statusLabel.Location = new Point(16, 240);
            _statusLabel.Size = new Size(608, 216);
            _statusLabel.BorderStyle = BorderStyle.FixedSingle;
            _statusLabel.BackColor = Color.White;
            _statusLabel.Padding = new Padding(6);
            _statusLabel.Text = "设置参数后选择“加密当前图纸”或“导出加密副本”。当前图纸需先保存。";
            Controls.Add(_statusLabel);
        }

        private static Label CreateLabel(string text, int x, int y)
        {
            return new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(180, 22)
            };
        }

        /// <summary>
        /// TextBox.Text is never null, so blank boxes give empty strings here rather than null.
        /// </summary>
        private SmartSecurityDrawingEncryptOptions ReadOptions()
        {
            return new SmartSecurityDrawingEncryptOptions
            {
                ValidDays = (int)_validDaysUpDown.Value,
                MaxOpenCount = (int)_maxOpenCountUpDown.Value,
                XorKey = _xorKeyTextBox.Text.Trim(),
                OutputDirectory = _outputDirectoryTextBox.Text.Trim()
            };
        }

        /// <summary>
        /// Runs one runtime action and shows its message, or the error, in the status label. The
        /// runtime normalizes the options in place, so any value it replaced is shown back.
        /// </summary>
        private void RunAction(Func<SmartSecurityDrawingEncryptOptions, string> action)
        {
            var options = ReadOptions();
            try
            {
                // The wait cursor is set inside try so that finally always restores it, even when
                // the action throws.
                Cursor = Cursors.WaitCursor;
                _statusLabel.Text = action(options);
            }
            catch (Exception ex)
            {
                // Any exception is shown as text, and the dialog stays open for another attempt.
                _statusLabel.Text = "操作失败: " + ex.Message;
            }
            finally
            {
                Cursor = Cursors.Default;
            }

            // The write-back also runs after a failure, showing whatever the options held when the
            // action stopped. Blank values are skipped so the user's text is not wiped.
            if (!string.IsNullOrWhiteSpace(options.XorKey))
            {
                _xorKeyTextBox.Text = options.XorKey;
            }

            if (!string.IsNullOrWhiteSpace(options.OutputDirectory))
            {
                _outputDirectoryTextBox.Text = options.OutputDirectory;
            }
        }

        private void BrowseOutputDirectory()
        {
            using (var folderDialog = new FolderBrowserDialog())
            {
                folderDialog.Description = "选择加密副本的导出目录";
                // The folder browser starts from the current text; on cancel the text box is left
                // unchanged.
                folderDialog.SelectedPath = _outputDirectoryTextBox.Text.Trim();
                if (folderDialog.ShowDialog(this) == DialogResult.OK)
                {
                    _outputDirectoryTextBox.Text = folderDialog.SelectedPath;
                }
            }
        }
    }
}
