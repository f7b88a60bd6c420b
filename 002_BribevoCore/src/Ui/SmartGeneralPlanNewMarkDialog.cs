using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Modeless layer picker for new general-plan marks. The host keeps one instance until it is
    /// disposed and calls BindLayers before each show; picking a layer hands its name to the host.
    /// </summary>
    public sealed class SmartGeneralPlanNewMarkDialog : Form
    {
        private readonly Action<string> _applyLayerSelection;
        private readonly ListBox _layerListBox = new ListBox();
        private readonly Label _statusLabel = new Label();
        // Set while BindLayers refills the list so the programmatic selection is not reported
        // back to the host as a user choice.
        private bool _isBinding;

        public SmartGeneralPlanNewMarkDialog(Action<string> applyLayerSelection)
        {
            _applyLayerSelection = applyLayerSelection ?? throw new ArgumentNullException(nameof(applyLayerSelection));
            Text = "示例工作室 - 新建总图标记";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            ClientSize = new Size(340, 460);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BuildLayout();
        }

        /// <summary>
        /// Replaces the list with the distinct non-blank names and selects currentLayerName if it
        /// is listed (case-insensitive); otherwise nothing is selected.
        /// </summary>
        public void BindLayers(IEnumerable<string> layerNames, string currentLayerName)
        {
            var names = (layerNames ?? Array.Empty<string>())
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Select(name => name.Trim())
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            var current = (currentLayerName ?? string.Empty).Trim();

            _isBinding = true;
            _layerListBox.BeginUpdate();
            try
            {
                _layerListBox.Items.Clear();
                foreach (var name in names)
                {
                    _layerListBox.Items.Add(name);
                }

                _layerListBox.SelectedIndex = names.FindIndex(name => string.Equals(name, current, StringComparison.OrdinalIgnoreCase));
            }
            finally
            {
                _layerListBox.EndUpdate();
                _isBinding = false;
            }

            UpdateStatus(current);
        }

        private void BuildLayout()
        {
            Controls.Add(new Label
            {
                Text = "选择标记图层后直接在图中绘制：",
                Location = new Point(12, 10),
                Size = new Size(316, 22)
            });

            _layerListBox.Name = "layerListBox";
            _layerListBox.Location = new Point(12, 36);
            _layerListBox.Size = new Size(316, 340);
            _layerListBox.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _layerListBox.IntegralHeight = false;
            _layerListBox.SelectedIndexChanged += (_, _) => OnLayerSelected();
            Controls.Add(_layerListBox);

            _statusLabel.Location = new Point(12, 384);
            _statusLabel.Size = new Size(316, 22);
            _statusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _statusLabel.ForeColor = Color.FromArgb(48, 88, 40);
            Controls.Add(_statusLabel);

            var closeButton = new Button
            {
                Name = "closeButton",
                Text = "关闭",
                Location = new Point(244, 416),
                Size = new Size(84, 32),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            closeButton.Click += (_, _) => Close();
            Controls.Add(closeButton);
        }

        private void OnLayerSelected()
        {
            if (_isBinding || !(_layerListBox.SelectedItem is string layerName))
            {
                return;
            }

            // The host switches the CAD layer; a failed switch is reported by the host, and the
            // next BindLayers restores the layer it actually remembers.
            _applyLayerSelection(layerName);
            UpdateStatus(layerName);
        }

        private void UpdateStatus(string layerName)
        {
            _statusLabel.Text = string.IsNullOrWhiteSpace(layerName) ? "当前图层：未选择" : "当前图层：" + layerName;
        }
    }
}
