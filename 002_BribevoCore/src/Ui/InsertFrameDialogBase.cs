/*
 * Modal dialog for choosing a drawing frame, an orientation and a scale denominator from the
 * choices the service offers. The constructor builds the controls and fills both combo boxes.
 * Confirm validates the input, copies it to the Selected* properties and closes with OK. Callers
 * should read those properties only after ShowDialog returns OK.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Bribevo.Core.InsertFrame;
using Bribevo.Core.Printing;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Modal dialog that picks a frame, orientation and scale denominator. The Selected* properties
    /// are only set when OK closes the dialog.
    /// </summary>
    public abstract class InsertFrameDialogBase : Form
    {
        /// <summary>
        /// Source of the frame list, frame display labels and orientation names.
        /// </summary>
        private readonly InsertFrameDrawingService _service;
        /// <summary>
        /// Controls are created here and configured in BuildLayout, which must run before
        /// LoadChoices adds items.
        /// </summary>
        private readonly ComboBox _frameComboBox = new ComboBox();
        private readonly ComboBox _orientationComboBox = new ComboBox();
        private readonly TextBox _scaleTextBox = new TextBox();
        private readonly Label _statusLabel = new Label();

        protected InsertFrameDialogBase(InsertFrameDrawingService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));

            Text = "插入图幅";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 212);
            BackColor = Color.FromArgb(245, 246, 248);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            BuildLayout();
            LoadChoices();
        }

        /// <summary>
        /// Null, or 0 for the scale, until Confirm succeeds.
        /// </summary>
        public string SelectedFrameName { get; private set; }

        public double SelectedScale { get; private set; }

        public string SelectedOrientation { get; private set; }

        private void BuildLayout()
        {
            AddLabel("图幅", 18);
            _frameComboBox.Name = "frameComboBox";
            _frameComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _frameComboBox.Location = new Point(100, 16);
            _frameComboBox.Size = new Size(240, 24);
            Controls.Add(_frameComboBox);

            AddLabel("方向", 54);
            _orientationComboBox.Name = "orientationComboBox";
            _orientationComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _orientationComboBox.Location = new Point(100, 52);
            _orientationComboBox.Size = new Size(240, 24);
            Controls.Add(_orientationComboBox);

            AddLabel("比例 1:", 90);
            _scaleTextBox.Name = "scaleTextBox";
            // Prefills 100, read as 1:100.
            _scaleTextBox.Text = "100";
            _scaleTextBox.Location = new Point(100, 88);
            _scaleTextBox.Size = new Size(240, 24);
            Controls.Add(_scaleTextBox);

            _statusLabel.Name = "statusLabel";
            _statusLabel.Location = new Point(18, 124);
            _statusLabel.Size = new Size(324, 36);
            _statusLabel.ForeColor = Color.FromArgb(180, 40, 40);
            Controls.Add(_statusLabel);

            // No DialogResult is set, so OK and Enter both go through Confirm's validation instead
            // of closing directly.
            var okButton = new Button { Name = "okButton", Text = "确定", Location = new Point(162, 170), Size = new Size(86, 30) };
            okButton.Click += (_, __) => Confirm();
            Controls.Add(okButton);

            // Cancel closes at once through its DialogResult, leaving the Selected* properties
            // unset.
            var cancelButton = new Button
            {
                Name = "cancelButton",
                Text = "取消",
                Location = new Point(254, 170),
                Size = new Size(86, 30),
                DialogResult = DialogResult.Cancel
            };
            Controls.Add(cancelButton);

            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        private void AddLabel(string text, int y)
        {
            // Label is 2 px lower than its control so the text lines up with the combo and text
            // boxes.
            Controls.Add(new Label { Text = text, Location = new Point(18, y + 2), Size = new Size(80, 22) });
        }

        private void LoadChoices()
        {
            // Falls back to the first frame when no frame named A1 exists.
            int defaultFrame = 0;
            foreach (DrawingFrameDefinition frame in _service.GetFrames())
            {
                if (string.Equals(frame.Name, "A1", StringComparison.OrdinalIgnoreCase))
                {
                    // Items.Count before the Add is the index the A1 item will get; with several
                    // A1 entries, the last one wins.
                    defaultFrame = _frameComboBox.Items.Count;
                }

                _frameComboBox.Items.Add(new FrameItem(frame.Name, _service.GetFrameDisplayLabel(frame.Name)));
            }

            if (_frameComboBox.Items.Count > 0)
            {
                _frameComboBox.SelectedIndex = defaultFrame;
            }

            foreach (string orientation in _service.GetOrientations())
            {
                _orientationComboBox.Items.Add(orientation);
            }

            // Landscape is the default orientation when the service lists it; otherwise the first
            // orientation is used.
            int landscape = _orientationComboBox.Items.IndexOf(InsertFrameDrawingService.OrientationLandscape);
            if (_orientationComboBox.Items.Count > 0)
            {
                _orientationComboBox.SelectedIndex = landscape >= 0 ? landscape : 0;
            }
        }

        private void Confirm()
        {
            // Only a FrameItem counts as a selection; an empty frame list leaves SelectedItem
            // null.
            if (!(_frameComboBox.SelectedItem is FrameItem frame))
            {
                _statusLabel.Text = "请选择图幅。";
                return;
            }

            if (!TryParseScale(_scaleTextBox.Text, out double scale))
            {
                _statusLabel.Text = "比例必须是大于 0 的数字，例如 100 表示 1:100。";
                _scaleTextBox.Focus();
                return;
            }

            SelectedFrameName = frame.Name;
            SelectedScale = scale;
            // Falls back to landscape when the orientation list is empty and nothing is selected.
            SelectedOrientation = _orientationComboBox.SelectedItem as string ?? InsertFrameDrawingService.OrientationLandscape;
            DialogResult = DialogResult.OK;
            Close();
        }

        private static bool TryParseScale(string text, out double value)
        {
            string trimmed = (text ?? string.Empty).Trim();
            // Invariant format is tried first, then the current culture: "1.5" parses either way,
            // and "1,5" parses as 1.5 only under a culture that uses a comma as the decimal mark.
            bool parsed = double.TryParse(trimmed, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(trimmed, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
            // Rejects zero, negatives and infinity; "NaN" parses but fails the greater-than-zero
            // test.
            return parsed && value > 0d && !double.IsInfinity(value);
        }

        private sealed class FrameItem
        {
            public FrameItem(string name, string label)
            {
                Name = name;
                // The combo box shows Label through ToString; an empty or null label falls back to
                // the frame name.
                Label = string.IsNullOrEmpty(label) ? name : label;
            }

            public string Name { get; }

            public string Label { get; }

            public override string ToString() => Label;
        }
    }
}
