/*
 * Modal settings dialog for cloud markup: shape, annotation text, review type, review date,
 * reviewer and scale. The controls are prefilled from a copy of the caller's options. Confirm
 * checks the scale and then builds a new SmartCloudDialogOptions from the trimmed control values.
 * The caller reads ResultOptions after ShowDialog returns OK.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Modal 智慧云线 settings dialog. ResultOptions stays null unless the user confirms with valid
    /// input; validation messages go to the status label instead of a message box.
    /// </summary>
    public sealed class SmartCloudDialog : Form
    {
        private readonly SmartCloudDialogOptions _initial;
        private RadioButton _rectangleRadioButton;
        private RadioButton _circleRadioButton;
        private TextBox _annotationTextBox;
        private ComboBox _reviewTypeComboBox;
        private TextBox _reviewDateTextBox;
        private TextBox _reviewerTextBox;
        private TextBox _scaleTextBox;
        private Label _statusLabel;

        public SmartCloudDialog(SmartCloudDialogOptions initial)
        {
            // Works on a member-wise copy, and a fresh default-valued instance when null is
            // passed, so the caller's object is never modified here.
            _initial = (initial ?? new SmartCloudDialogOptions()).Clone();

            Text = "智慧云线";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(360, 318);
            BackColor = Color.FromArgb(245, 246, 248);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            BuildLayout();
        }

        /// <summary>The confirmed options, or null when the dialog was cancelled.</summary>
        public SmartCloudDialogOptions ResultOptions { get; private set; }

        private void BuildLayout()
        {
            var shapeGroup = new GroupBox
            {
                Text = "云线形状",
                Location = new Point(16, 10),
                Size = new Size(328, 54)
            };
            // Any ShapeType other than the circle value, including unexpected numbers, checks the
            // rectangle, so exactly one radio button starts checked.
            _rectangleRadioButton = new RadioButton
            {
                Name = "rectangleRadioButton",
                Text = "矩形",
                Location = new Point(16, 22),
                Size = new Size(80, 24),
                Checked = _initial.ShapeType != SmartCloudDialogOptions.ShapeTypeCircle
            };
            _circleRadioButton = new RadioButton
            {
                Name = "circleRadioButton",
                Text = "圆形",
                Location = new Point(120, 22),
                Size = new Size(80, 24),
                Checked = _initial.ShapeType == SmartCloudDialogOptions.ShapeTypeCircle
            };
            shapeGroup.Controls.Add(_rectangleRadioButton);
            shapeGroup.Controls.Add(_circleRadioButton);
            Controls.Add(shapeGroup);

            _annotationTextBox = AddTextRow(0, "批注文字", "annotationTextBox", _initial.AnnotationText);

            AddLabel(1, "审查类型");
            // DropDown style lets the user type a review type that is not in the list; the layer
            // and colour resolvers in SmartCloudDialogOptions later map unknown text to the
            // default type.
            _reviewTypeComboBox = new ComboBox
            {
                Name = "reviewTypeComboBox",
                DropDownStyle = ComboBoxStyle.DropDown,
                Location = new Point(104, RowY(1)),
                Size = new Size(240, 24)
            };
            _reviewTypeComboBox.Items.AddRange(SmartCloudDialogOptions.ReviewTypes.Cast<object>().ToArray());
            // A blank initial review type shows the default instead of an empty box.
            _reviewTypeComboBox.Text = string.IsNullOrWhiteSpace(_initial.ReviewType)
                ? SmartCloudDialogOptions.DefaultReviewType
                : _initial.ReviewType;
            Controls.Add(_reviewTypeComboBox);

            _reviewDateTextBox = AddTextRow(2, "审查日期", "reviewDateTextBox", _initial.ReviewDateText);
            _reviewerTextBox = AddTextRow(3, "审查人", "reviewerTextBox", _initial.Reviewer);
            // The "0.###" format drops trailing zeros, e.g. 50 shows as "50" and 12.3456 as
            // "12.346", so the shown value may be rounded.
            _scaleTextBox = AddTextRow(4, "比例 1:", "scaleTextBox",
                _initial.ScaleDenominator.ToString("0.###", CultureInfo.InvariantCulture));

            // Sits below row 4, whose text box spans y 204 to 228.
            _statusLabel = new Label
            {
                Name = "statusLabel",
                Location = new Point(16, 244),
                Size = new Size(328, 22),
                ForeColor = Color.FromArgb(196, 43, 28)
            };
            Controls.Add(_statusLabel);

            var okButton = new Button
            {
                Name = "okButton",
                Text = "确定",
                Location = new Point(160, 274),
                Size = new Size(88, 30)
            };
            okButton.Click += (_, __) => Confirm();
            Controls.Add(okButton);

            var cancelButton = new Button
            {
                Name = "cancelButton",
                Text = "取消",
                Location = new Point(256, 274),
                Size = new Size(88, 30),
                DialogResult = DialogResult.Cancel
            };
            Controls.Add(cancelButton);

            AcceptButton = okButton;
            CancelButton = cancelButton;
        }

        private static int RowY(int row)
        {
            // Rows are 32 px apart starting at 76, e.g. row 0 at 76 and row 4 at 204.
            return 76 + row * 32;
        }

        private void AddLabel(int row, string text)
        {
            Controls.Add(new Label
            {
                Text = text,
                Location = new Point(16, RowY(row) + 3),
                Size = new Size(84, 22),
                ForeColor = Color.FromArgb(34, 34, 34)
            });
        }

        private TextBox AddTextRow(int row, string label, string name, string value)
        {
            AddLabel(row, label);
            var textBox = new TextBox
            {
                Name = name,
                Location = new Point(104, RowY(row)),
                Size = new Size(240, 24),
                Text = value ?? string.Empty
            };
            Controls.Add(textBox);
            return textBox;
        }

        /// <summary>
        /// Accepts the scale in invariant or current-culture format; anything below 1 keeps the
        /// dialog open with a message.
        /// </summary>
        private void Confirm()
        {
            var scaleText = _scaleTextBox.Text.Trim();
            // Invariant format first, then the current culture. The NaN check is needed because
            // "NaN" parses and NaN < 1.0 is false, so it would otherwise pass the range test.
            if ((!double.TryParse(scaleText, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale)
                    && !double.TryParse(scaleText, NumberStyles.Float, CultureInfo.CurrentCulture, out scale))
                || double.IsNaN(scale) || double.IsInfinity(scale) || scale < 1.0)
            {
                // Keeps the dialog open and moves focus to the scale box so the user can correct
                // it.
                _statusLabel.Text = "比例必须是不小于 1 的数字。";
                _scaleTextBox.Focus();
                return;
            }

            _statusLabel.Text = string.Empty;
            // Built from the controls rather than from _initial, so every field reflects what the
            // dialog shows. The review type is only trimmed and is not normalised here.
            ResultOptions = new SmartCloudDialogOptions
            {
                ShapeType = _circleRadioButton.Checked
                    ? SmartCloudDialogOptions.ShapeTypeCircle
                    : SmartCloudDialogOptions.ShapeTypeRectangle,
                AnnotationText = _annotationTextBox.Text.Trim(),
                ReviewType = _reviewTypeComboBox.Text.Trim(),
                ReviewDateText = _reviewDateTextBox.Text.Trim(),
                Reviewer = _reviewerTextBox.Text.Trim(),
                ScaleDenominator = scale
            };
            // Setting DialogResult before Close makes ShowDialog return OK; the cancel path never
            // sets ResultOptions.
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
