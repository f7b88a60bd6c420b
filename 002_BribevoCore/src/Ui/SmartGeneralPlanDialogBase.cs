/*
 * Provides the main general-plan panel, a fixed dialog of grouped buttons whose work is delegated
 * to the ISmartGeneralPlanDialogAdapter passed to the constructor. Each action button goes through
 * RunActionInPlace or ShowBuildMarkModeDialog, which hide the panel while the adapter runs and
 * then either show it again or close it. The shared _isExecutingAction flag stops a second action
 * from starting until the running one finishes. Because the flag is cleared in finally blocks, an
 * exception from the adapter does not leave the panel locked.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Bribevo.Core.Ui
{
    public abstract class SmartGeneralPlanDialogBase : Form
    {
        /// <summary>
        /// A null adapter fails in the constructor, so the button handlers never need to check for
        /// it.
        /// </summary>
        private readonly ISmartGeneralPlanDialogAdapter _adapter;
        /// <summary>
        /// True while an adapter call or the mark-mode dialog is in progress; both entry points
        /// return early while it is set.
        /// </summary>
        private bool _isExecutingAction;

        protected SmartGeneralPlanDialogBase(ISmartGeneralPlanDialogAdapter adapter)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));

            Text = "示例工作室 - 智慧总图";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ShowInTaskbar = false;
            TopMost = false;
            ClientSize = new Size(708, 472);
            BackColor = Color.FromArgb(245, 246, 248);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            BuildLayout();
        }

        public void RefreshSummary()
        {
        }

        private void BuildLayout()
        {
            Controls.Add(new Label
            {
                Text = "智慧总图",
                Location = new Point(18, 14),
                Size = new Size(180, 28),
                Font = new Font(Font.FontFamily, 14F, FontStyle.Bold),
                ForeColor = Color.FromArgb(34, 34, 34)
            });
            Controls.Add(new Label
            {
                Text = "按旧版总图流程收口：先准备图层与建筑录入，再做标记汇总，最后通过防火间距面板统一处理总图距离核查。",
                Location = new Point(20, 46),
                Size = new Size(660, 34),
                ForeColor = Color.FromArgb(86, 86, 86)
            });

            // Groups are stacked 118 pixels apart and are each 108 tall, and each one holds up to
            // three action slots.
            var baseGroup = CreateGroup("基础准备", 18, 88, 672, 108);
            AddActionButton(baseGroup, 0, "一键生成图层", "生成智慧总图需要的标准图层。", () => RunActionInPlace(_adapter.EnsureLayers));
            AddActionButton(baseGroup, 1, "建筑物标记", "进入旧版标记分流：新建、现状、转换、汇总、文字层。", ShowBuildMarkModeDialog);
            AddActionButton(baseGroup, 2, "建筑物录入", "录入单体名称、层数、层高、防火分类、H1、H2。", () => RunActionInPlace(_adapter.RunBuildingEntry));

            var markGroup = CreateGroup("标记与汇总", 18, 206, 672, 108);
            // Actions passed true close the panel after they finish instead of showing it again.
            AddActionButton(markGroup, 0, "经济指标", "统计建筑、用地、绿地等指标。", () => RunActionInPlace(_adapter.RunIndex, true));
            AddActionButton(markGroup, 1, "一键汇总", "汇总当前图纸已标记的总图成果。", () => RunActionInPlace(_adapter.RunBuildSummary));

            var reviewGroup = CreateGroup("审查核查", 18, 324, 672, 108);
            AddActionButton(reviewGroup, 0, "防火间距", "统一打开总图距离核查面板：规范勾选、东南西北退红线录入、防火与退线距离检查。", () => RunActionInPlace(_adapter.RunFire, true));

            var settingsButton = new Button
            {
                Text = "参数设置",
                Location = new Point(376, 438),
                Size = new Size(96, 30)
            };
            settingsButton.Click += (_, __) => RunActionInPlace(_adapter.RunSettings, true);
            Controls.Add(settingsButton);

            var rebuildButton = new Button
            {
                Text = "返回主面板",
                Location = new Point(478, 438),
                Size = new Size(102, 30)
            };
            // The panel is hidden before control goes back to the main modules, and it is closed
            // in finally, so it closes even if that call throws.
            rebuildButton.Click += (_, __) =>
            {
                Hide();
                try
                {
                    _adapter.ReturnToMainModules();
                }
                finally
                {
                    Close();
                }
            };
            Controls.Add(rebuildButton);

            var closeButton = new Button
            {
                Text = "关闭",
                Location = new Point(588, 438),
                Size = new Size(102, 30),
                DialogResult = DialogResult.Cancel
            };
            closeButton.Click += (_, __) => Close();
            Controls.Add(closeButton);
        }

        private GroupBox CreateGroup(string title, int x, int y, int width, int height)
        {
            var group = new GroupBox
            {
                Text = title,
                Location = new Point(x, y),
                Size = new Size(width, height)
            };
            Controls.Add(group);
            return group;
        }

        /// <summary>
        /// Slots are 216 apart starting at 14, so index 2 starts at 446 and its 202-wide panel ends
        /// at 648, inside the 672-wide group; a fourth slot would not fit.
        /// </summary>
        private void AddActionButton(Control parent, int index, string title, string description, Action action)
        {
            int x = 14 + index * 216;
            int y = 24;

            var panel = new Panel
            {
                Location = new Point(x, y),
                Size = new Size(202, 68),
                BackColor = Color.Transparent
            };

            var button = new Button
            {
                Text = title,
                Location = new Point(0, 0),
                Size = new Size(92, 30)
            };
            button.Click += (_, __) => action?.Invoke();
            panel.Controls.Add(button);

            var label = new Label
            {
                Text = description,
                Location = new Point(0, 34),
                Size = new Size(196, 32),
                ForeColor = Color.FromArgb(88, 88, 88)
            };
            panel.Controls.Add(label);

            parent.Controls.Add(panel);
        }

        /// <summary>
        /// Hides the panel and runs the action. It then either clears the flag and closes, or shows
        /// and activates the panel again if the panel has not been disposed in the meantime. The
        /// finally block makes the restore or close happen even when the action throws, and the
        /// exception then reaches the button's Click handler.
        /// </summary>
        private void RunActionInPlace(Action action, bool closeAfterRun = false)
        {
            if (_isExecutingAction)
            {
                return;
            }

            _isExecutingAction = true;
            Hide();

            try
            {
                action?.Invoke();
            }
            finally
            {
                if (closeAfterRun)
                {
                    _isExecutingAction = false;
                    Close();
                }
                else
                {
                    if (!IsDisposed)
                    {
                        Show();
                        Activate();
                    }

                    _isExecutingAction = false;
                }
            }
        }

        /// <summary>
        /// Opens the mode dialog while the panel is hidden and runs the one adapter call that
        /// matches the selected action. Any of the five handled actions closes the panel
        /// afterwards, while cancelling the dialog or a selection the switch does not handle
        /// restores it.
        /// </summary>
        private void ShowBuildMarkModeDialog()
        {
            if (_isExecutingAction)
            {
                return;
            }

            _isExecutingAction = true;
            // Starts as true so that a cancelled dialog or an exception from the mode dialog
            // itself brings the panel back.
            bool restoreMainDialog = true;
            Hide();

            try
            {
                // The using block disposes the mode dialog before the finally block decides
                // whether to show or close the panel.
                using (var dialog = new SmartGeneralPlanMarkModeDialog())
                {
                    if (dialog.ShowDialog(this) != DialogResult.OK)
                    {
                        return;
                    }

                    switch (dialog.SelectedAction)
                    {
                        case SmartGeneralPlanMarkAction.NewMark:
                            restoreMainDialog = false;
                            _adapter.RunBuildMark();
                            break;
                        case SmartGeneralPlanMarkAction.ExistingMark:
                            restoreMainDialog = false;
                            _adapter.RunExistingBuildMark();
                            break;
                        case SmartGeneralPlanMarkAction.ExistingConvert:
                            restoreMainDialog = false;
                            _adapter.RunBuildConvert();
                            break;
                        case SmartGeneralPlanMarkAction.ExistingSummary:
                            restoreMainDialog = false;
                            _adapter.RunMarkSummary();
                            break;
                        case SmartGeneralPlanMarkAction.TextLayerPick:
                            restoreMainDialog = false;
                            _adapter.RunPickTextLayer();
                            break;
                    }
                }
            }
            finally
            {
                if (!IsDisposed && restoreMainDialog)
                {
                    Show();
                    Activate();
                }
                else if (!IsDisposed && !restoreMainDialog)
                {
                    Close();
                }

                _isExecutingAction = false;
            }
        }
    }
}
