/*
 * Shows a fixed-size dialog with a column of action buttons on the left and a read-only summary
 * text box on the right, all backed by one injected host service. Each action button calls one
 * host-service method and then calls RefreshSummary. The summary therefore shows the service's
 * overview text as it stands after that call. The summary is filled once during construction and
 * again after every button press.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bribevo.Core.Security
{
    public sealed class SmartSecurityMainDialog : Form
    {
        private readonly SmartSecurityHostService _hostService;
        private readonly TextBox _summaryBox = new TextBox();

        public SmartSecurityMainDialog(SmartSecurityHostService hostService)
        {
            // Rejected here because every button handler and RefreshSummary dereference the
            // service without further checks.
            _hostService = hostService ?? throw new ArgumentNullException(nameof(hostService));
            Text = "澜图设计 - 智慧安全";
            StartPosition = FormStartPosition.CenterScreen;
            // Fixed border with no minimize or maximize keeps the 960x640 client area constant,
            // which the absolute coordinates in BuildLayout rely on.
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(960, 640);
            BackColor = Color.FromArgb(242, 242, 242);
            Font = new Font("Microsoft YaHei UI", 9.0f, FontStyle.Regular, GraphicsUnit.Point);

            BuildLayout();
            RefreshSummary();
        }

        private void BuildLayout()
        {
            Controls.Add(new Label
            {
                Text = "智慧安全",
                Location = new Point(18, 14),
                Size = new Size(180, 30),
                Font = new Font(Font.FontFamily, 14.0f, FontStyle.Bold)
            });
            Controls.Add(new Label
            {
                Text = "统一进入图纸加密、商用加密、图纸保护及授权状态管理。",
                Location = new Point(20, 46),
                Size = new Size(620, 24),
                ForeColor = Color.FromArgb(80, 80, 80)
            });

            var actionGroup = new GroupBox
            {
                Text = "功能入口",
                Location = new Point(18, 82),
                Size = new Size(260, 520)
            };
            Controls.Add(actionGroup);

            // Buttons sit 68 pixels apart (52 high plus a 16-pixel gap): y = 34, 102, 170, then
            // 238 for the shorter refresh button.
            actionGroup.Controls.Add(CreateActionButton("图纸加密", 24, 34, 208, 52, delegate
            {
                _hostService.ShowDrawingEncryptDialog();
                RefreshSummary();
            }));
            actionGroup.Controls.Add(CreateActionButton("商用加密", 24, 102, 208, 52, delegate
            {
                _hostService.ShowCommercialSummary();
                RefreshSummary();
            }));
            actionGroup.Controls.Add(CreateActionButton("图纸保护", 24, 170, 208, 52, delegate
            {
                _hostService.ShowProtectionSummary();
                RefreshSummary();
            }));
            actionGroup.Controls.Add(CreateActionButton("刷新状态", 24, 238, 208, 40, delegate
            {
                RefreshSummary();
            }));

            var note = new Label
            {
                Text = "说明：主按钮打开总面板，子项按钮仍可直接从工具箱进入。",
                Location = new Point(24, 300),
                Size = new Size(208, 60),
                ForeColor = Color.FromArgb(90, 90, 90)
            };
            actionGroup.Controls.Add(note);

            // x = 296 leaves an 18-pixel gap after the action group, which spans 18 to 278.
            var summaryGroup = new GroupBox
            {
                Text = "状态与说明",
                Location = new Point(296, 82),
                Size = new Size(646, 520)
            };
            Controls.Add(summaryGroup);

            // A 618x482 box at (14, 24) leaves a 14-pixel margin on the right and bottom of the
            // 646x520 group.
            _summaryBox.Location = new Point(14, 24);
            _summaryBox.Size = new Size(618, 482);
            _summaryBox.Multiline = true;
            _summaryBox.ReadOnly = true;
            _summaryBox.ScrollBars = ScrollBars.Vertical;
            _summaryBox.WordWrap = true;
            _summaryBox.BackColor = Color.White;
            _summaryBox.Font = new Font("Microsoft YaHei UI", 9.0f, FontStyle.Regular, GraphicsUnit.Point);
            summaryGroup.Controls.Add(_summaryBox);

            Controls.Add(new Button
            {
                Text = "关闭",
                Location = new Point(852, 608),
                Size = new Size(90, 28)
            });

            // The last control at this point is the close button added just above, so inserting
            // another Controls.Add between them would attach Close to the wrong control.
            Controls[Controls.Count - 1].Click += delegate
            {
                Close();
            };
        }

        /// <summary>
        /// Wires the supplied handler to the new button's Click event and returns the button
        /// unparented, so the caller must add it to a container.
        /// </summary>
        private Button CreateActionButton(string text, int x, int y, int width, int height, EventHandler onClick)
        {
            var button = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, height),
                BackColor = Color.White
            };
            button.Click += onClick;
            return button;
        }

        /// <summary>
        /// Replaces the whole text with a fresh string from the service on each call, so nothing
        /// from earlier refreshes is kept.
        /// </summary>
        private void RefreshSummary()
        {
            _summaryBox.Text = _hostService.BuildOverviewSummary();
            // Puts the caret at the start with nothing selected after the text is replaced.
            _summaryBox.SelectionStart = 0;
            _summaryBox.SelectionLength = 0;
        }
    }
}
