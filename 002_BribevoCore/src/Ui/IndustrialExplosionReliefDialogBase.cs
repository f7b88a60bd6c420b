/*
 * Computes an explosion relief area in a modal WinForms dialog from a hazard category's C value
 * and a room's length, width and height. The adapter supplies the hazard list once, at
 * construction; picking an entry fills C and locks that box unless the entry is custom. 计算 checks
 * the four inputs, passes them to the adapter, shows the report lines and keeps the result in
 * _lastResult. 插入 reuses that result or calculates first, and publishes it through
 * ResultCalculation only when a result exists. Bad input, and an ArgumentException from the
 * adapter, are reported in the red status label.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Windows.Forms;
using Bribevo.Core.Industry;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Modal relief calculator. ResultCalculation is set only when 插入 closes the dialog with OK;
    /// any edit to the inputs discards the last result, so 插入 always uses the values shown.
    /// </summary>
    public abstract class IndustrialExplosionReliefDialogBase : Form
    {
        private readonly IIndustrialExplosionReliefDialogAdapter _adapter;
        /// <summary>
        /// Combo items are added in this list's order, so a combo index is also an index here;
        /// SelectedOption depends on that. A null list from the adapter becomes empty, which leaves
        /// the combo empty and C editable.
        /// </summary>
        private readonly IReadOnlyList<IndustrialExplosionHazardOption> _options;
        private readonly IndustrialExplosionReliefReportBuilder _reportBuilder = new IndustrialExplosionReliefReportBuilder();
        private readonly ComboBox _hazardComboBox = new ComboBox();
        private readonly TextBox _cValueTextBox = new TextBox();
        private readonly TextBox _lengthTextBox = new TextBox();
        private readonly TextBox _widthTextBox = new TextBox();
        private readonly TextBox _heightTextBox = new TextBox();
        private readonly TextBox _reportTextBox = new TextBox();
        private readonly Label _statusLabel = new Label();
        /// <summary>
        /// Set only by a successful Calculate. It is cleared at the start of Calculate, on any
        /// input keystroke and on every hazard change.
        /// </summary>
        private IndustrialExplosionReliefResult _lastResult;

        protected IndustrialExplosionReliefDialogBase(IIndustrialExplosionReliefDialogAdapter adapter)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            _options = _adapter.GetHazardOptions() ?? new List<IndustrialExplosionHazardOption>();

            Text = "工业泄爆计算 - " + _adapter.GetHostName();
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(640, 470);
            BackColor = Color.FromArgb(245, 246, 248);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // The layout must be built first, because it attaches the SelectedIndexChanged handler
            // that the SelectedIndex assignment below relies on.
            BuildLayout();
            foreach (IndustrialExplosionHazardOption option in _options)
            {
                _hazardComboBox.Items.Add(option.DisplayName);
            }

            if (_hazardComboBox.Items.Count > 0)
            {
                // This assignment fires SelectedIndexChanged, so ApplyHazardOption fills C for the
                // first option before the dialog opens.
                _hazardComboBox.SelectedIndex = 0;
            }
        }

        public IndustrialExplosionReliefResult ResultCalculation { get; private set; }

        private void BuildLayout()
        {
            AddLabel("危险物类别", 18, 18);
            _hazardComboBox.Name = "hazardComboBox";
            _hazardComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _hazardComboBox.Location = new Point(110, 16);
            _hazardComboBox.Size = new Size(330, 24);
            _hazardComboBox.SelectedIndexChanged += (_, __) => ApplyHazardOption();
            Controls.Add(_hazardComboBox);

            AddLabel("泄压比 C", 456, 18);
            AddInput(_cValueTextBox, "cValueTextBox", 530, 16);
            AddLabel("长 L (m)", 18, 54);
            AddInput(_lengthTextBox, "lengthTextBox", 110, 52);
            AddLabel("宽 W (m)", 224, 54);
            AddInput(_widthTextBox, "widthTextBox", 316, 52);
            AddLabel("高 H (m)", 430, 54);
            AddInput(_heightTextBox, "heightTextBox", 530, 52);

            _reportTextBox.Name = "reportTextBox";
            _reportTextBox.Multiline = true;
            _reportTextBox.ReadOnly = true;
            _reportTextBox.ScrollBars = ScrollBars.Vertical;
            _reportTextBox.BackColor = Color.White;
            _reportTextBox.Location = new Point(18, 90);
            _reportTextBox.Size = new Size(604, 300);
            Controls.Add(_reportTextBox);

            _statusLabel.Name = "statusLabel";
            _statusLabel.Location = new Point(18, 398);
            _statusLabel.Size = new Size(604, 22);
            _statusLabel.ForeColor = Color.FromArgb(180, 40, 40);
            Controls.Add(_statusLabel);

            var calculateButton = AddButton("calculateButton", "计算", 352);
            calculateButton.Click += (_, __) => Calculate();
            var okButton = AddButton("okButton", "插入", 442);
            okButton.Click += (_, __) => Insert();
            var cancelButton = AddButton("cancelButton", "取消", 532);
            cancelButton.DialogResult = DialogResult.Cancel;

            // Enter therefore calculates rather than inserts. The cancel button closes the dialog
            // through its DialogResult and leaves ResultCalculation null.
            AcceptButton = calculateButton;
            CancelButton = cancelButton;
        }

        private void AddLabel(string text, int x, int y)
        {
            Controls.Add(new Label { Text = text, Location = new Point(x, y + 2), Size = new Size(88, 22) });
        }

        private void AddInput(TextBox textBox, string name, int x, int y)
        {
            textBox.Name = name;
            textBox.Location = new Point(x, y);
            textBox.Size = new Size(92, 24);
            // Clearing the result here means 插入 after any edit recalculates instead of inserting a
            // stale result.
            textBox.TextChanged += (_, __) => _lastResult = null;
            Controls.Add(textBox);
        }

        private Button AddButton(string name, string text, int x)
        {
            var button = new Button { Name = name, Text = text, Location = new Point(x, 428), Size = new Size(90, 30) };
            Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Null when nothing is selected or the index falls outside _options.
        /// </summary>
        private IndustrialExplosionHazardOption SelectedOption =>
            _hazardComboBox.SelectedIndex >= 0 && _hazardComboBox.SelectedIndex < _options.Count ? _options[_hazardComboBox.SelectedIndex] : null;

        private void ApplyHazardOption()
        {
            IndustrialExplosionHazardOption option = SelectedOption;
            if (option != null)
            {
                // Shows at most three decimals: 0.11 shows as "0.11" and 0.1234 as "0.123". The
                // Text assignment also raises TextChanged, which clears the result.
                _cValueTextBox.Text = option.CValue.ToString("0.###", CultureInfo.InvariantCulture);
            }

            // Only the user-defined entry lets the C value be typed; catalogue rows keep theirs.
            _cValueTextBox.ReadOnly = option != null && !option.IsCustom;
            _lastResult = null;
        }

        private bool Calculate()
        {
            _lastResult = null;
            // The || chain stops at the first invalid field in the order C, L, W, H, so only that
            // field's message is shown and only that box gets focus.
            if (!TryReadPositive(_cValueTextBox, "泄压比 C", out double c)
                || !TryReadPositive(_lengthTextBox, "长度 L", out double length)
                || !TryReadPositive(_widthTextBox, "宽度 W", out double width)
                || !TryReadPositive(_heightTextBox, "高度 H", out double height))
            {
                return false;
            }

            var input = new IndustrialExplosionReliefInput
            {
                CValue = c,
                Length = length,
                Width = width,
                Height = height,
                HazardCategory = SelectedOption?.DisplayName ?? string.Empty
            };

            IndustrialExplosionReliefResult result;
            // Only ArgumentException is turned into a status message; any other exception from the
            // adapter propagates out of the click handler.
            try
            {
                result = _adapter.Calculate(input);
            }
            catch (ArgumentException ex)
            {
                _statusLabel.Text = "计算失败: " + ex.Message;
                return false;
            }

            if (result == null)
            {
                _statusLabel.Text = "计算失败: 未返回结果。";
                return false;
            }

            // The report is replaced, not appended to, on each successful run.
            _reportTextBox.Text = string.Join(Environment.NewLine, _reportBuilder.BuildLines(result));
            _statusLabel.Text = "计算完成: 泄压面积 A = " + result.ReliefArea.ToString("0.###", CultureInfo.InvariantCulture) + " m2。";
            _lastResult = result;
            return true;
        }

        private void Insert()
        {
            // A result that survived since the last calculation is inserted as is. Otherwise
            // Calculate runs, and on failure the dialog stays open with its message.
            if (_lastResult == null && !Calculate())
            {
                return;
            }

            ResultCalculation = _lastResult;
            DialogResult = DialogResult.OK;
            Close();
        }

        private bool TryReadPositive(TextBox textBox, string caption, out double value)
        {
            string text = textBox.Text.Trim();
            // The invariant culture is tried first, then the current one. "2.5" parses under the
            // invariant culture; "2,5" fails there because Float allows no group separator, but
            // parses as 2.5 under a culture whose decimal mark is a comma.
            bool parsed = double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out value)
                || double.TryParse(text, NumberStyles.Float, CultureInfo.CurrentCulture, out value);
            // Zero, negatives, infinity and NaN are all refused; NaN is refused because NaN > 0 is
            // false.
            if (parsed && value > 0d && !double.IsInfinity(value))
            {
                return true;
            }

            _statusLabel.Text = caption + " 必须是大于 0 的数字。";
            textBox.Focus();
            return false;
        }
    }
}
