/*
 * Shows a small always-on-top WinForms window for editing the shadow settings of a colour plan
 * model state, and hands the edited state to the service passed to the constructor. The
 * constructor builds every control, so LoadState can fill them right after construction. LoadState
 * normalizes the incoming state and copies it into the controls, clamping each number into its
 * control's range. The colour picker only changes the preview panel, which holds the chosen colour
 * until confirm. On confirm, the four shadow fields are read back from the controls into a
 * normalized state, the service saves it, and the window closes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bribevo.Host.AutoCAD
{
    internal sealed class AutoCadSmartColorPlanModelShadowSettingsDialog : Form
    {
        private readonly AutoCadSmartColorPlanModelService _service;
        /// <summary>
        /// Set by LoadState and reused by OnConfirm, so non-shadow members of the state reach
        /// SaveShadowSettings as Normalize returns them.
        /// </summary>
        private AutoCadSmartColorPlanModelService.ColorPlanModelState _state;
        private RadioButton _leftTopRadio;
        private RadioButton _rightTopRadio;
        private RadioButton _leftBottomRadio;
        private RadioButton _rightBottomRadio;
        private NumericUpDown _stretchInput;
        private NumericUpDown _opacityInput;
        private Panel _colorPreview;
        private Button _colorButton;
        private NumericUpDown _softnessInput;

        public AutoCadSmartColorPlanModelShadowSettingsDialog(AutoCadSmartColorPlanModelService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            Text = "阴影参数设置";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(640, 280);
            BackColor = Color.White;
            // The font is built before BuildBody runs, so every child control created later
            // inherits it unless it sets its own.
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 134);

            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(14)
            };
            // Fixed 48-pixel title row and 46-pixel button row; the body row takes whatever height
            // is left.
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 48F));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100F));
            root.RowStyles.Add(new RowStyle(SizeType.Absolute, 46F));
            Controls.Add(root);

            var titleLabel = new Label
            {
                Dock = DockStyle.Fill,
                Text = "阴影参数设置",
                Font = new Font(Font, FontStyle.Bold),
                TextAlign = ContentAlignment.MiddleLeft
            };
            root.Controls.Add(titleLabel, 0, 0);

            var body = BuildBody();
            root.Controls.Add(body, 0, 1);

            var buttonPanel = BuildButtons();
            root.Controls.Add(buttonPanel, 0, 2);
        }

        /// <summary>
        /// Lets the window appear without taking focus when it is shown non-modally, while TopMost
        /// keeps it above other windows.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        public void LoadState(AutoCadSmartColorPlanModelService.ColorPlanModelState state)
        {
            _state = AutoCadSmartColorPlanModelService.ColorPlanModelState.Normalize(state);
            // A null direction is treated as empty, so it matches no radio and falls through to
            // the default below.
            var direction = _state.ShadowLightDirection ?? string.Empty;
            // Each direction string must equal the radio's label text, ignoring case, which is
            // also the string OnConfirm writes back.
            _leftTopRadio.Checked = string.Equals(direction, "左上 45°", StringComparison.OrdinalIgnoreCase);
            _rightTopRadio.Checked = string.Equals(direction, "右上 45°", StringComparison.OrdinalIgnoreCase);
            _leftBottomRadio.Checked = string.Equals(direction, "左下 45°", StringComparison.OrdinalIgnoreCase);
            _rightBottomRadio.Checked = string.Equals(direction, "右下 45°", StringComparison.OrdinalIgnoreCase);
            // Covers unknown, empty or null directions, so exactly one radio is always checked
            // after loading.
            if (!_leftTopRadio.Checked && !_rightTopRadio.Checked && !_leftBottomRadio.Checked && !_rightBottomRadio.Checked)
            {
                _leftTopRadio.Checked = true;
            }

            // Clamping is needed because assigning a NumericUpDown value outside Minimum–Maximum
            // throws; for example, a stored stretch of 150 becomes 99 and -3 becomes 0.
            _stretchInput.Value = Normalize(_state.ShadowStretchFactor, _stretchInput);
            _opacityInput.Value = Normalize(_state.ShadowOpacity, _opacityInput);
            _softnessInput.Value = Normalize(_state.ShadowSoftness, _softnessInput);
            _colorPreview.BackColor = _state.ShadowColor;
        }

        private Control BuildBody()
        {
            var layout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 3,
                RowCount = 4,
                Padding = new Padding(6)
            };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 160F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 120F));
            for (var i = 0; i < 4; i++)
            {
                layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 44F));
            }

            _leftTopRadio = new RadioButton { Text = "左上 45°", AutoSize = true };
            _rightTopRadio = new RadioButton { Text = "右上 45°", AutoSize = true };
            _leftBottomRadio = new RadioButton { Text = "左下 45°", AutoSize = true };
            _rightBottomRadio = new RadioButton { Text = "右下 45°", AutoSize = true };
            var directionFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            // The four radios share this panel as their parent, which makes WinForms treat them as
            // one mutually exclusive group.
            directionFlow.Controls.Add(_leftTopRadio);
            directionFlow.Controls.Add(_rightTopRadio);
            directionFlow.Controls.Add(_leftBottomRadio);
            directionFlow.Controls.Add(_rightBottomRadio);

            // Stretch and softness step by 0.1 within 0–99, while opacity steps by 1 within 0–100.
            _stretchInput = CreateDecimalInput(0M, 99M, 0.1M);
            _opacityInput = CreateDecimalInput(0M, 100M, 1M);
            _softnessInput = CreateDecimalInput(0M, 99M, 0.1M);
            _colorPreview = new Panel { Width = 42, Height = 22, BackColor = Color.FromArgb(120, 120, 120), BorderStyle = BorderStyle.FixedSingle };
            _colorButton = new Button { Text = "选择", AutoSize = true };
            // Only the preview changes here; nothing is saved until confirm.
            _colorButton.Click += (_, __) => OnPickColor();

            layout.Controls.Add(new Label { Text = "光源方向单选", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 0);
            layout.Controls.Add(directionFlow, 1, 0);
            layout.Controls.Add(new Label { Text = "阴影拉伸系数", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 1);
            layout.Controls.Add(_stretchInput, 1, 1);
            layout.Controls.Add(new Label { Text = "阴影透明度", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 2);
            layout.Controls.Add(_opacityInput, 1, 2);
            layout.Controls.Add(new Label { Text = "阴影颜色", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 2, 2);
            var colorFlow = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };
            colorFlow.Controls.Add(_colorPreview);
            colorFlow.Controls.Add(_colorButton);
            layout.Controls.Add(colorFlow, 2, 2);
            layout.Controls.Add(new Label { Text = "阴影柔化强度", Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, 3);
            layout.Controls.Add(_softnessInput, 1, 3);
            return layout;
        }

        private Control BuildButtons()
        {
            var panel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.RightToLeft,
                WrapContents = false,
                Padding = new Padding(0, 4, 0, 0)
            };

            // Its Cancel result plus the CancelButton assignment below lets Esc close the window
            // without saving.
            var closeButton = new Button { Text = "关闭", Width = 100, Height = 30, DialogResult = DialogResult.Cancel };
            var confirmButton = new Button { Text = "确定", Width = 100, Height = 30 };
            // Confirm has no DialogResult of its own, so saving happens only through OnConfirm,
            // which Enter also triggers via AcceptButton.
            confirmButton.Click += (_, __) => OnConfirm();

            // With right-to-left flow, the first control added sits at the far right, so Close
            // ends up right of Confirm.
            panel.Controls.Add(closeButton);
            panel.Controls.Add(confirmButton);
            AcceptButton = confirmButton;
            CancelButton = closeButton;
            return panel;
        }

        private void OnPickColor()
        {
            using (var dialog = new ColorDialog())
            {
                // The dialog opens on the current preview colour, and cancelling leaves the
                // preview as it was.
                dialog.Color = _colorPreview.BackColor;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _colorPreview.BackColor = dialog.Color;
                }
            }
        }

        private void OnConfirm()
        {
            // Starts again from the state given to LoadState, so only the four shadow fields set
            // below differ from it.
            var state = AutoCadSmartColorPlanModelService.ColorPlanModelState.Normalize(_state);
            if (_leftTopRadio.Checked)
            {
                state.ShadowLightDirection = "左上 45°";
            }
            else if (_rightTopRadio.Checked)
            {
                state.ShadowLightDirection = "右上 45°";
            }
            else if (_leftBottomRadio.Checked)
            {
                state.ShadowLightDirection = "左下 45°";
            }
            else
            {
                state.ShadowLightDirection = "右下 45°";
            }

            state.ShadowStretchFactor = _stretchInput.Value;
            state.ShadowOpacity = _opacityInput.Value;
            // The preview panel's background is where the picked colour lives between picking and
            // confirming.
            state.ShadowColor = _colorPreview.BackColor;
            state.ShadowSoftness = _softnessInput.Value;
            // The window closes only after SaveShadowSettings returns, so an exception there
            // leaves it open with the edits intact.
            _service.SaveShadowSettings(state);
            Close();
        }

        private static NumericUpDown CreateDecimalInput(decimal min, decimal max, decimal increment)
        {
            return new NumericUpDown
            {
                Minimum = min,
                Maximum = max,
                Increment = increment,
                DecimalPlaces = 2,
                Width = 120,
                TextAlign = HorizontalAlignment.Right
            };
        }

        /// <summary>
        /// Returns the value clamped to the control's range; values already inside it, including
        /// the bounds, come back unchanged.
        /// </summary>
        private static decimal Normalize(decimal value, NumericUpDown input)
        {
            if (value < input.Minimum)
            {
                return input.Minimum;
            }

            if (value > input.Maximum)
            {
                return input.Maximum;
            }

            return value;
        }
    }
}
