/*
 * Builds the industry hub: a 3-by-2 grid of tool buttons, each bound to one adapter method, above
 * a read-only preview box. Pointing at or focusing a button swaps the preview text through
 * SmartIndustryFeaturePreviewBuilder. Clicking routes the adapter method through RunActionInPlace,
 * which hides the hub while the method runs. Derived classes supply only the adapter.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using Bribevo.Core.Industry;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Modeless hub for the industry tools. The hub hides while an action runs, so CAD prompts
    /// and the tool dialogs are not covered, and comes back once the action returns.
    /// </summary>
    public abstract class SmartIndustryDialogBase : Form
    {
        /// <summary>
        /// This is used both as the title label text and as the preview key shown when the hub
        /// first opens.
        /// </summary>
        private const string HubFeatureName = "智慧工业";

        private readonly ISmartIndustryDialogAdapter _adapter;
        /// <summary>
        /// Read once in the constructor; the window title and every preview use this cached value.
        /// </summary>
        private readonly string _hostName;
        private readonly TextBox _previewTextBox = new TextBox();
        /// <summary>
        /// True while an action runs. A click that arrives then is ignored, instead of hiding the
        /// hub a second time.
        /// </summary>
        private bool _isExecutingAction;

        protected SmartIndustryDialogBase(ISmartIndustryDialogAdapter adapter)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            _hostName = _adapter.GetHostName();

            Text = "智慧工业 - " + _hostName;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ShowInTaskbar = false;
            ClientSize = new Size(560, 420);
            BackColor = Color.FromArgb(245, 246, 248);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            BuildLayout();
            // Fills the preview with the hub's own entry until a tool button is pointed at or
            // focused.
            ShowPreview(HubFeatureName);
        }

        private void BuildLayout()
        {
            Controls.Add(new Label
            {
                Text = HubFeatureName,
                Location = new Point(18, 14),
                Size = new Size(180, 28),
                Font = new Font(Font.FontFamily, 14F, FontStyle.Bold),
                ForeColor = Color.FromArgb(34, 34, 34)
            });

            AddActionButton("reliefButton", "工业泄爆", 0, 0, _adapter.OpenIndustrialRelief);
            AddActionButton("legendButton", "智慧图例", 1, 0, _adapter.OpenSmartLegend);
            AddActionButton("hazardZoneButton", "爆炸危险区域", 2, 0, _adapter.OpenExplosionHazardZone);
            AddActionButton("equipmentTagButton", "设备位号", 0, 1, _adapter.OpenEquipmentTagging);
            AddActionButton("pipelineButton", "管道编号", 1, 1, _adapter.OpenPipelineNumbering);
            AddActionButton("nozzleButton", "管口方位", 2, 1, _adapter.OpenNozzleOrientation);

            _previewTextBox.Name = "previewTextBox";
            _previewTextBox.Multiline = true;
            _previewTextBox.ReadOnly = true;
            _previewTextBox.ScrollBars = ScrollBars.Vertical;
            _previewTextBox.BackColor = Color.White;
            _previewTextBox.Location = new Point(18, 134);
            _previewTextBox.Size = new Size(524, 230);
            Controls.Add(_previewTextBox);


            var closeButton = new Button
            {
                Name = "closeButton",
                Text = "关闭",
                Location = new Point(440, 376),
                Size = new Size(102, 30),
                DialogResult = DialogResult.Cancel
            };
            closeButton.Click += (_, __) => Close();
            Controls.Add(closeButton);
            CancelButton = closeButton;
        }

        /// <summary>
        /// Places buttons on a grid of 178 by 38 pixels starting at (18, 54). Column 2, row 1 lands
        /// at (374, 92).
        /// </summary>
        private void AddActionButton(string name, string title, int column, int row, Action action)
        {
            var button = new Button
            {
                Name = name,
                Text = title,
                Location = new Point(18 + column * 178, 54 + row * 38),
                Size = new Size(168, 30)
            };
            // Pointing at or tabbing to a tool shows its preview text.
            button.MouseEnter += (_, __) => ShowPreview(title);
            button.GotFocus += (_, __) => ShowPreview(title);
            // Clicking runs the adapter method through the wrapper that hides the hub and restores
            // it afterwards.
            button.Click += (_, __) => RunActionInPlace(title, action);
            Controls.Add(button);
        }

        private void ShowPreview(string featureName)
        {
            // The adapter has no drawing name, so the builder shows its placeholder.
            _previewTextBox.Text = SmartIndustryFeaturePreviewBuilder.Build(featureName, _hostName, null);
        }

        /// <summary>
        /// Hides the hub while the action runs and shows it again in finally, unless the action
        /// disposed it or it was not visible before.
        /// </summary>
        private void RunActionInPlace(string title, Action action)
        {
            if (_isExecutingAction)
            {
                return;
            }

            _isExecutingAction = true;
            // Captured before Hide, so a hub that was already hidden is not brought back when the
            // action ends.
            bool wasVisible = Visible;
            Hide();

            try
            {
                // A null action runs nothing. Any exception from the action propagates out of the
                // click handler after the finally block has restored the hub and cleared the flag.
                action?.Invoke();
            }
            finally
            {
                if (wasVisible && !IsDisposed)
                {
                    Show();
                    // Activate gives focus back to the hub after CAD prompts or tool windows have
                    // held it.
                    Activate();
                }

                _isExecutingAction = false;
            }
        }
    }
}
