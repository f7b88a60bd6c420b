/*
 * A modeless, always-on-top window edits two texture options of a colour-plan state and saves them
 * only through the confirm button. LoadState takes a normalized state and copies its two flags
 * into the check boxes. OnConfirm normalizes that stored state again and overwrites just these two
 * flags, so the service receives every other loaded setting unchanged. Closing through the close
 * button or Escape saves nothing, because only the confirm handler calls SaveTextureSettings.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// Texture settings of the colour plan: a random start offset of each parcel's texture, and a
    /// slight random rotation of the green textures. Saved only on confirm.
    /// </summary>
    internal sealed class AutoCadSmartColorPlanModelTextureSettingsDialog : Form
    {
        private readonly AutoCadSmartColorPlanModelService _service;
        /// <summary>
        /// Set by LoadState and used as the base of the saved state, so LoadState has to run before
        /// the user confirms.
        /// </summary>
        private AutoCadSmartColorPlanModelService.ColorPlanModelState _state;
        private readonly CheckBox _randomStartOffsetCheckBox = new CheckBox { Text = "单地块纹理随机起始偏移", AutoSize = true };
        private readonly CheckBox _greenRotationCheckBox = new CheckBox { Text = "绿化纹理允许轻微随机旋转", AutoSize = true };

        public AutoCadSmartColorPlanModelTextureSettingsDialog(AutoCadSmartColorPlanModelService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            Text = "纹理参数设置";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            TopMost = true;
            ClientSize = new Size(420, 180);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 134);

            var body = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(14) };
            body.Controls.Add(_randomStartOffsetCheckBox);
            body.Controls.Add(_greenRotationCheckBox);
            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 46, FlowDirection = FlowDirection.RightToLeft };
            // Its DialogResult is Cancel and it is the CancelButton, so Escape triggers it too,
            // and no save handler is attached.
            var closeButton = new Button { Text = "关闭", Width = 100, Height = 30, DialogResult = DialogResult.Cancel };
            var confirmButton = new Button { Text = "确定", Width = 100, Height = 30 };
            confirmButton.Click += (_, __) => OnConfirm();
            // The flow is RightToLeft, so the first button added, close, sits at the right edge
            // and confirm sits to its left.
            buttons.Controls.Add(closeButton);
            buttons.Controls.Add(confirmButton);
            AcceptButton = confirmButton;
            CancelButton = closeButton;
            Controls.Add(body);
            Controls.Add(buttons);
        }

        /// <summary>
        /// Together with TopMost, a call to Show keeps the window above the host without taking
        /// focus from it.
        /// </summary>
        protected override bool ShowWithoutActivation => true;

        public void LoadState(AutoCadSmartColorPlanModelService.ColorPlanModelState state)
        {
            _state = AutoCadSmartColorPlanModelService.ColorPlanModelState.Normalize(state);
            _randomStartOffsetCheckBox.Checked = _state.SingleParcelTextureRandomStartOffsetEnabled;
            _greenRotationCheckBox.Checked = _state.GreenAllowSlightRandomTextureRotation;
        }

        private void OnConfirm()
        {
            var state = AutoCadSmartColorPlanModelService.ColorPlanModelState.Normalize(_state);
            state.SingleParcelTextureRandomStartOffsetEnabled = _randomStartOffsetCheckBox.Checked;
            state.GreenAllowSlightRandomTextureRotation = _greenRotationCheckBox.Checked;
            _service.SaveTextureSettings(state);
            // If SaveTextureSettings throws, this line is not reached and the window stays open
            // with the user's choices.
            Close();
        }
    }
}
