/*
 * Builds a four-tab WinForms panel for the colour-plan service: a property grid on the state, a
 * layer-mapping grid, a parcel grid and a read-only log. LoadState binds every view to a single
 * state object. Each button goes through Apply, which commits grid edits, hands that state to a
 * service call and loads whatever state comes back. When a service call returns nothing, GetState
 * is called afterwards to fetch the result. The texture, vegetation, shadow and material buttons
 * open service dialogs without reloading the panel.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using State = Bribevo.Host.AutoCAD.AutoCadSmartColorPlanModelService.ColorPlanModelState;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// 智慧彩平面板：设置（范围、识别、画布、描边）、图层归类、地块结果与生成日志。每个按钮把面板上的
    /// 状态交给服务，再显示服务返回的状态。
    /// </summary>
    internal sealed class AutoCadSmartColorPlanModelDialog : Form
    {
        private readonly AutoCadSmartColorPlanModelService _service;
        /// <summary>
        /// SelectedObject is the state itself, so edits in this grid change that object directly
        /// before any button is clicked.
        /// </summary>
        private readonly PropertyGrid _settingsGrid = new PropertyGrid { Name = "settingsGrid", Dock = DockStyle.Fill, PropertySort = PropertySort.Alphabetical };
        private readonly DataGridView _layersGrid = CreateGrid("layersGrid");
        private readonly DataGridView _parcelsGrid = CreateGrid("parcelsGrid");
        private readonly ComboBox _categoryComboBox = new ComboBox { Name = "categoryComboBox", DropDownStyle = ComboBoxStyle.DropDownList, Width = 120 };
        private readonly TextBox _logTextBox = new TextBox { Name = "logTextBox", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical };
        /// <summary>
        /// Null until LoadState runs. Apply passes it to the service as it stands, so LoadState
        /// must be called before any button is clicked.
        /// </summary>
        private State _state;

        public AutoCadSmartColorPlanModelDialog(AutoCadSmartColorPlanModelService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            Text = "示例工具箱 - 智慧彩平";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(1200, 780);
            Font = new Font("Microsoft YaHei UI", 9F);
            // Fills the combo box with ParcelCategories.All. Setting index 0 needs at least one
            // category, or the constructor throws.
            _categoryComboBox.Items.AddRange(AutoCadSmartColorPlanModelService.ParcelCategories.All.Cast<object>().ToArray());
            _categoryComboBox.SelectedIndex = 0;

            var tabs = new TabControl { Dock = DockStyle.Fill };
            // 恢复默认 ignores the current state and shows what ResetTemplate returns; 载入模板 and the
            // void calls work on the current state.
            tabs.TabPages.Add(Page("设置", _settingsGrid,
                ("图纸预检", () => Apply(state => { _service.RunDrawingPrecheck(state); return _service.GetState(); })),
                ("一键压平", () => Apply(state => { _service.FlattenAllToZero(state); return _service.GetState(); })),
                ("载入模板", () => Apply(_service.LoadTemplate)),
                ("保存模板", () => Apply(state => { _service.SaveTemplate(state); return _service.GetState(); })),
                ("恢复默认", () => Apply(state => _service.ResetTemplate())),
                ("纹理设置", _service.ShowTextureSettingsDialog),
                ("植被设置", _service.ShowVegetationSettingsDialog),
                ("阴影设置", _service.ShowShadowSettingsDialog),
                ("材质库", _service.ShowMaterialResourceManager)));
            // 批量归类 assigns the selected layer rows to the category shown in the combo box.
            tabs.TabPages.Add(Page("图层归类", _layersGrid,
                ("关键字匹配", () => Apply(_service.RunAutoKeywordMatch)),
                ("批量归类", () => Apply(state => _service.BatchClassifySelectedLayers(state, SelectedRows(_layersGrid), _categoryComboBox.Text)))));
            tabs.TabPages.Add(Page("地块结果", _parcelsGrid,
                ("识别预览", () => Apply(state => { _service.PreviewRecognition(state); return _service.GetState(); })),
                ("批量设类型", () => Apply(state => _service.BatchSetParcelType(state, SelectedRows(_parcelsGrid), _categoryComboBox.Text))),
                ("排除渲染", () => Apply(state => _service.ExcludeSelectedParcelsFromRender(state, SelectedRows(_parcelsGrid)))),
                ("定位地块", () => Apply(state => _service.LocateSelectedParcels(state, SelectedRows(_parcelsGrid)))),
                ("生成彩平", () => Apply(_service.ToggleGeneration))));
            // Index 1 is the 图层归类 page, whose button bar is its only FlowLayoutPanel. The combo
            // box is placed there but is also read by 批量设类型 on the parcel tab.
            tabs.TabPages[1].Controls.OfType<FlowLayoutPanel>().Single().Controls.Add(_categoryComboBox);
            tabs.TabPages.Add(Page("日志", _logTextBox));
            Controls.Add(tabs);
        }

        public void LoadState(State state)
        {
            _state = state;
            _settingsGrid.SelectedObject = state;
            // Clearing DataSource first forces a rebind. Assigning the same list instance again
            // would not show rows added or removed since the last bind.
            _layersGrid.DataSource = null;
            _layersGrid.DataSource = state.LayerMappings;
            _parcelsGrid.DataSource = null;
            _parcelsGrid.DataSource = state.ParcelResults;
            // Null logs show as an empty box.
            _logTextBox.Text = string.Join(Environment.NewLine, state.ProgressLogs ?? new List<string>());
        }

        /// <summary>
        /// Hands the panel's state to the service and shows the state it returns.
        /// </summary>
        private void Apply(Func<State, State> act)
        {
            // Commits any cell still being edited into its bound row, so a value typed but not yet
            // confirmed reaches the service.
            _layersGrid.EndEdit();
            _parcelsGrid.EndEdit();
            LoadState(act(_state));
        }

        private static IReadOnlyList<int> SelectedRows(DataGridView grid)
        {
            // Returns row indexes in ascending order whatever the click order: selecting rows 4
            // then 1 gives [1, 4]. No selection gives an empty list.
            return grid.SelectedRows.Cast<DataGridViewRow>().Select(row => row.Index).OrderBy(index => index).ToList();
        }

        private static DataGridView CreateGrid(string name)
        {
            // No new-row placeholder, so each row index matches an item in the bound list.
            return new DataGridView { Name = name, Dock = DockStyle.Fill, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        }

        private static TabPage Page(string text, Control content, params (string Text, Action Act)[] buttons)
        {
            var page = new TabPage(text);
            page.Controls.Add(content);
            // Pages given no buttons, such as 日志, get no bar.
            if (buttons.Length > 0)
            {
                var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 76 };
                foreach (var (buttonText, act) in buttons)
                {
                    var button = new Button { Text = buttonText, Width = 100, Height = 30 };
                    button.Click += (sender, args) => act();
                    panel.Controls.Add(button);
                }

                // The bar is added after the content, so WinForms docks it to the bottom first and
                // the Fill content takes the remaining space.
                page.Controls.Add(panel);
            }

            return page;
        }
    }
}
