/*
 * Shows one stair profile in a property grid, with a floor-level picker above it and a row of
 * action buttons below it. Every action goes through the adapter, which subclasses supply.
 * LoadProfile sets the profile that SelectLevel and Edited work on, and SelectLevel ignores level
 * changes until that has happened. Edits reach the adapter only through Edited, which first stores
 * the grid's values in the active level. The bottom label shows either the adapter's preview
 * summary or the result of the last action.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Stair profile editor: the profile's parameters per floor level in a property grid, and the
    /// buttons that save, reset, load and export it and generate the details through the adapter.
    /// </summary>
    public abstract class SmartStairProfileDialogBase<TProfile> : Form where TProfile : class
    {
        /// <summary>
        /// Each entry pairs the level key that is passed to and compared against the adapter (index
        /// 0) with the label shown in the combo box (index 1). The combo box items are added in
        /// this order, so its SelectedIndex indexes straight into this array.
        /// </summary>
        private static readonly string[][] Levels =
        {
            new[] { "First", "首层" },
            new[] { "Second", "二层" },
            new[] { "Standard", "标准层" },
            new[] { "Top", "顶层" },
            new[] { "Machine", "机房层" }
        };

        private readonly ISmartStairProfileDialogAdapter<TProfile> _adapter;
        private readonly ComboBox _levelComboBox = new ComboBox { Name = "levelComboBox", DropDownStyle = ComboBoxStyle.DropDownList, Width = 160 };
        private readonly PropertyGrid _grid = new PropertyGrid { Name = "profileGrid", Dock = DockStyle.Fill, PropertySort = PropertySort.Alphabetical };
        private readonly Label _statusLabel = new Label { Name = "statusLabel", Dock = DockStyle.Bottom, Height = 44 };
        /// <summary>
        /// Only LoadProfile sets this. The grid edits this same instance in place, and the adapter
        /// receives it.
        /// </summary>
        private TProfile _profile;
        /// <summary>
        /// True while LoadProfile moves the combo box, so the SelectedIndexChanged event that this
        /// raises does not run SelectLevel on the profile being loaded.
        /// </summary>
        private bool _loading;

        protected SmartStairProfileDialogBase(ISmartStairProfileDialogAdapter<TProfile> adapter)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            Text = "示例工具箱 - 智慧楼梯剖面";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 720);
            Font = new Font("Microsoft YaHei UI", 9F);

            var top = new FlowLayoutPanel { Dock = DockStyle.Top, Height = 36 };
            top.Controls.Add(new Label { Text = "楼层参数:", AutoSize = true, Margin = new Padding(3, 8, 3, 3) });
            _levelComboBox.Items.AddRange(Levels.Select(level => (object)level[1]).ToArray());
            _levelComboBox.SelectedIndexChanged += (sender, args) => SelectLevel();
            top.Controls.Add(_levelComboBox);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 72 };
            AddButton(buttons, "generateButton", "生成详图", () => ShowCount(_adapter.GenerateDetail(Edited())));
            AddButton(buttons, "openSourceButton", "开源剖面", () => ShowCount(_adapter.GenerateOpenSourceDetail(Edited())));
            AddButton(buttons, "saveButton", "保存参数", () =>
            {
                _adapter.SaveProfile(Edited());
                ShowStatus("参数已保存。");
            });
            AddButton(buttons, "resetButton", "恢复默认", () => LoadProfile(_adapter.ResetProfile()));
            // Loading a template goes through LoadProfile, so the grid, the level and the summary
            // switch to the returned profile. WithPath then replaces the summary with its
            // completion message.
            AddButton(buttons, "loadTemplateButton", "载入模板", () => WithPath(new OpenFileDialog(), path => LoadProfile(_adapter.LoadTemplate(path))));
            AddButton(buttons, "saveTemplateButton", "保存模板", () => WithPath(new SaveFileDialog(), path => _adapter.SaveTemplate(Edited(), path)));
            AddButton(buttons, "exportButton", "导出参数", () => WithPath(new SaveFileDialog { Filter = "文本 (*.txt)|*.txt|模板 (*.json)|*.json" }, path => _adapter.ExportProfile(Edited(), path)));
            AddButton(buttons, "geometryReportButton", "几何诊断", () => ShowStatus(_adapter.ExportSelectedStairGeometryReport()));
            AddButton(buttons, "concreteSampleButton", "混凝土图例", () => ShowStatus(_adapter.ExportSelectedConcretePatternSample()));

            // Each property edit refreshes the preview through Edited, so the changed value is
            // stored in the active level first.
            _grid.PropertyValueChanged += (sender, args) => ShowStatus(_adapter.BuildPreviewSummary(Edited()));
            // Docked controls are laid out starting from the last one added. The button row and
            // the status label therefore take the bottom and the top panel takes the top, before
            // the Fill grid takes whatever space is left.
            Controls.Add(_grid);
            Controls.Add(top);
            Controls.Add(_statusLabel);
            Controls.Add(buttons);
        }

        public void LoadProfile(TProfile profile)
        {
            _loading = true;
            try
            {
                _profile = profile;
                var key = _adapter.GetActiveLevel(profile);
                // FindIndex compares keys with ordinal equality and returns -1 for an unknown or
                // null key, which Math.Max turns into the first level. For example, the key "Top"
                // selects index 3.
                _levelComboBox.SelectedIndex = Math.Max(0, Array.FindIndex(Levels, level => level[0] == key));
                _grid.SelectedObject = profile;
                ShowStatus(_adapter.BuildPreviewSummary(profile));
            }
            finally
            {
                _loading = false;
            }
        }

        private void SelectLevel()
        {
            if (_loading || _profile == null)
            {
                return;
            }

            // Edited runs before the switch, so grid edits land in the level being left. The key
            // of the newly picked level is then passed on, and the grid is refreshed to show the
            // profile's values after the switch.
            _adapter.SelectLevel(Edited(), Levels[_levelComboBox.SelectedIndex][0]);
            _grid.Refresh();
            ShowStatus(_adapter.BuildPreviewSummary(_profile));
        }

        /// <summary>
        /// The grid edits the shared fields; they are kept in the active level before the profile
        /// is handed on, as normalising loads the level's values over them.
        /// </summary>
        private TProfile Edited()
        {
            _adapter.SaveEditsToLevel(_profile);
            return _profile;
        }

        private void ShowCount(int count)
        {
            _grid.Refresh();
            // A count of zero or less gives the nothing-generated message; a count of 3 gives "已生成
            // 3 个楼梯详图。".
            ShowStatus(count > 0 ? "已生成 " + count + " 个楼梯详图。" : "未生成楼梯详图。");
        }

        private void ShowStatus(string text)
        {
            _statusLabel.Text = text ?? string.Empty;
        }

        private void WithPath(FileDialog dialog, Action<string> act)
        {
            using (dialog)
            {
                // On cancel, neither the action nor the completion status runs. The using block
                // disposes the dialog either way.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    act(dialog.FileName);
                    ShowStatus("已完成: " + dialog.FileName);
                }
            }
        }

        private static void AddButton(Control parent, string name, string text, Action act)
        {
            var button = new Button { Name = name, Text = text, Width = 110, Height = 30 };
            button.Click += (sender, args) => act();
            parent.Controls.Add(button);
        }
    }
}
