/*
 * A modeless, always-on-top window edits the vegetation settings of a colour-plan state: a
 * random-planting switch, three plant-type shares, and four distances in metres. LoadState
 * normalizes the incoming state, then clamps each stored number into its input's range before
 * showing it. OnConfirm writes the check box and all seven decimal values back onto a normalized
 * copy of the loaded state and hands it to SaveVegetationSettings. Closing any other way keeps
 * nothing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// Vegetation settings of the colour plan: random planting of the green parcels, the shares of
    /// large trees, small trees and shrubs, spacing, the buffer to the parcel edge and the tree
    /// sizes. Saved only on confirm.
    /// </summary>
    internal sealed class AutoCadSmartColorPlanModelVegetationSettingsDialog : Form
    {
        private readonly AutoCadSmartColorPlanModelService _service;
        private AutoCadSmartColorPlanModelService.ColorPlanModelState _state;
        private readonly CheckBox _randomVegetationCheckBox = new CheckBox { Text = "随机植被", AutoSize = true };
        /// <summary>
        /// Shares run from 0 to 100 and the arrow keys step by 1; like every input here they show
        /// two decimal places.
        /// </summary>
        private readonly NumericUpDown _treeLargeInput = CreateInput(0M, 100M, 1M);
        private readonly NumericUpDown _treeSmallInput = CreateInput(0M, 100M, 1M);
        private readonly NumericUpDown _shrubInput = CreateInput(0M, 100M, 1M);
        /// <summary>
        /// Distances run from 0 to 99 metres and the arrow keys step by 0.1.
        /// </summary>
        private readonly NumericUpDown _spacingInput = CreateInput(0M, 99M, 0.1M);
        private readonly NumericUpDown _bufferInput = CreateInput(0M, 99M, 0.1M);
        private readonly NumericUpDown _treeSizeMinInput = CreateInput(0M, 99M, 0.1M);
        private readonly NumericUpDown _treeSizeMaxInput = CreateInput(0M, 99M, 0.1M);

        public AutoCadSmartColorPlanModelVegetationSettingsDialog(AutoCadSmartColorPlanModelService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            Text = "植被参数设置";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(460, 420);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 134);

            // Column 0 is fixed at 200 px for the labels, and column 1 takes the remaining width
            // for the inputs. The check box sits alone in row 0, and AddRow fills rows 1 to 7.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 2, Padding = new Padding(14) };
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 200F));
            layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100F));
            layout.Controls.Add(_randomVegetationCheckBox, 0, 0);
            AddRow(layout, 1, "大乔木占比 (%)", _treeLargeInput);
            AddRow(layout, 2, "小乔木占比 (%)", _treeSmallInput);
            AddRow(layout, 3, "灌木占比 (%)", _shrubInput);
            AddRow(layout, 4, "最小种植间距 (m)", _spacingInput);
            AddRow(layout, 5, "绿地边界退让 (m)", _bufferInput);
            AddRow(layout, 6, "树冠最小尺寸 (m)", _treeSizeMinInput);
            AddRow(layout, 7, "树冠最大尺寸 (m)", _treeSizeMaxInput);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft };
            // Escape triggers this button as well, and no handler saves anything from it.
            var closeButton = new Button { Text = "关闭", Width = 100, Height = 30, DialogResult = DialogResult.Cancel };
            var confirmButton = new Button { Text = "确定", Width = 100, Height = 30 };
            confirmButton.Click += (_, __) => OnConfirm();
            buttons.Controls.Add(closeButton);
            buttons.Controls.Add(confirmButton);
            AcceptButton = confirmButton;
            CancelButton = closeButton;
            Controls.Add(layout);
            Controls.Add(buttons);
        }

        protected override bool ShowWithoutActivation => true;

        public void LoadState(AutoCadSmartColorPlanModelService.ColorPlanModelState state)
        {
            _state = AutoCadSmartColorPlanModelService.ColorPlanModelState.Normalize(state);
            _randomVegetationCheckBox.Checked = _state.RandomVegetationEnabled;
            // NumericUpDown throws outside its range, so stored values are clamped first.
            _treeLargeInput.Value = Clamp(_state.TreeLargeRatioPercent, _treeLargeInput);
            _treeSmallInput.Value = Clamp(_state.TreeSmallRatioPercent, _treeSmallInput);
            _shrubInput.Value = Clamp(_state.ShrubRatioPercent, _shrubInput);
            _spacingInput.Value = Clamp(_state.MinimumPlantSpacingMeters, _spacingInput);
            _bufferInput.Value = Clamp(_state.GreenBoundaryBufferMeters, _bufferInput);
            _treeSizeMinInput.Value = Clamp(_state.TreeSizeMinMeters, _treeSizeMinInput);
            _treeSizeMaxInput.Value = Clamp(_state.TreeSizeMaxMeters, _treeSizeMaxInput);
        }

        /// <summary>
        /// Each NumericUpDown value is already a decimal inside its range, so it is assigned
        /// straight to the matching state property.
        /// </summary>
        private void OnConfirm()
        {
            var state = AutoCadSmartColorPlanModelService.ColorPlanModelState.Normalize(_state);
            state.RandomVegetationEnabled = _randomVegetationCheckBox.Checked;
            state.TreeLargeRatioPercent = _treeLargeInput.Value;
            state.TreeSmallRatioPercent = _treeSmallInput.Value;
            state.ShrubRatioPercent = _shrubInput.Value;
            state.MinimumPlantSpacingMeters = _spacingInput.Value;
            state.GreenBoundaryBufferMeters = _bufferInput.Value;
            state.TreeSizeMinMeters = _treeSizeMinInput.Value;
            state.TreeSizeMaxMeters = _treeSizeMaxInput.Value;
            // Close runs only after the save returns, so if the save throws, the dialog stays open
            // with its edits intact.
            _service.SaveVegetationSettings(state);
            Close();
        }

        /// <summary>
        /// The label fills its cell and is centred vertically, so it lines up with the input in the
        /// same row.
        /// </summary>
        private static void AddRow(TableLayoutPanel layout, int row, string text, Control input)
        {
            layout.Controls.Add(new Label { Text = text, Dock = DockStyle.Fill, TextAlign = ContentAlignment.MiddleLeft }, 0, row);
            layout.Controls.Add(input, 1, row);
        }

        /// <summary>
        /// Every input uses the same width, right alignment and two decimal places; only the range
        /// and step differ.
        /// </summary>
        private static NumericUpDown CreateInput(decimal min, decimal max, decimal increment)
        {
            return new NumericUpDown { Minimum = min, Maximum = max, Increment = increment, DecimalPlaces = 2, Width = 120, TextAlign = HorizontalAlignment.Right };
        }

        /// <summary>
        /// The value is limited to the maximum first and then raised to the minimum. For the
        /// spacing input (0 to 99), a stored 120 becomes 99 and a stored -5 becomes 0.
        /// </summary>
        private static decimal Clamp(decimal value, NumericUpDown input)
        {
            return Math.Max(input.Minimum, Math.Min(input.Maximum, value));
        }
    }
}
