/*
 * Shows a fixed list of five mark actions as a column of buttons, with a hint beside each, and
 * reports the picked one through SelectedAction. The dialog height is derived from the Choices
 * count. Adding a tuple to Choices grows the form, and the layout loop places the new button and
 * hint without further changes.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Modal chooser for the building-mark mode. Each button stores its action and closes with
    /// DialogResult.OK; cancelling leaves SelectedAction at None.
    /// </summary>
    public sealed class SmartGeneralPlanMarkModeDialog : Form
    {
        /// <summary>
        /// The order here is the on-screen order from top to bottom. Each tuple becomes one button
        /// named after its action plus one grey hint label.
        /// </summary>
        private static readonly (SmartGeneralPlanMarkAction Action, string Text, string Hint)[] Choices =
        {
            (SmartGeneralPlanMarkAction.NewMark, "新建标记", "选择标记图层后在图中新绘建筑轮廓"),
            (SmartGeneralPlanMarkAction.ExistingMark, "现状标记", "拾取图中已有轮廓并命名"),
            (SmartGeneralPlanMarkAction.ExistingConvert, "现状转换", "按图层批量识别现状对象并审核"),
            (SmartGeneralPlanMarkAction.ExistingSummary, "标记汇总", "汇总已标记建筑并核查名称、类别、层数"),
            (SmartGeneralPlanMarkAction.TextLayerPick, "拾取文字图层", "拾取建筑名称或编号所在的文字图层")
        };

        public SmartGeneralPlanMarkModeDialog()
        {
            Text = "示例工作室 - 建筑物标记";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            // The height is a 72-pixel header band, one 44-pixel row per choice and 48 pixels for
            // the cancel row. With five choices it is 72 + 220 + 48 = 340.
            ClientSize = new Size(420, 72 + Choices.Length * 44 + 48);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BuildLayout();
        }

        /// <summary>
        /// Only Choose sets this, so it stays None when the dialog is closed by the cancel button,
        /// by Esc or by the title bar.
        /// </summary>
        public SmartGeneralPlanMarkAction SelectedAction { get; private set; } = SmartGeneralPlanMarkAction.None;

        private void BuildLayout()
        {
            Controls.Add(new Label
            {
                Text = "请选择标记方式",
                Location = new Point(16, 12),
                Size = new Size(380, 26),
                Font = new Font(Font.FontFamily, 12F, FontStyle.Bold)
            });

            // Rows start below the title label and advance 44 pixels each. After five choices top
            // is 272, which then positions the cancel button.
            var top = 52;
            foreach (var choice in Choices)
            {
                var action = choice.Action;
                var button = new Button
                {
                    Name = action.ToString(),
                    Text = choice.Text,
                    Location = new Point(16, top),
                    Size = new Size(120, 34)
                };
                // The handler captures the per-iteration local, so each button reports its own
                // action.
                button.Click += (_, _) => Choose(action);
                Controls.Add(button);

                Controls.Add(new Label
                {
                    Text = choice.Hint,
                    Location = new Point(146, top + 8),
                    Size = new Size(260, 22),
                    ForeColor = Color.FromArgb(88, 88, 88)
                });
                top += 44;
            }

            // The button sits 100 pixels in from the right edge, at x = 420 - 100 = 320 and y =
            // 272 + 8 = 280. It ends at 312, inside the 340-pixel height.
            var cancelButton = new Button
            {
                Name = "cancelButton",
                Text = "取消",
                DialogResult = DialogResult.Cancel,
                Location = new Point(ClientSize.Width - 100, top + 8),
                Size = new Size(84, 32)
            };
            Controls.Add(cancelButton);
            // Registering it as CancelButton makes Esc close the dialog with DialogResult.Cancel.
            CancelButton = cancelButton;
        }

        private void Choose(SmartGeneralPlanMarkAction action)
        {
            SelectedAction = action;
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
