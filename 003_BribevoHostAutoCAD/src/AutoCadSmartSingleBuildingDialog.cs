using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
#if GSTARCAD
using Service = Bribevo.Host.GstarCAD.GcadCadSmartSingleBuildingService;

// AutoCAD's file, built by GstarCAD under its define as GcadCadSmartSingleBuildingDialog.
namespace Bribevo.Host.GstarCAD
#else
using Service = Bribevo.Host.AutoCAD.AutoCadSmartSingleBuildingService;

namespace Bribevo.Host.AutoCAD
#endif
{
    /// <summary>
    /// 智慧单体面板：项目信息与疏散计算行、AI 审图设置与图层、审图结果与问题定位。每个按钮先把面板上的
    /// 状态交给服务，服务的提示（如未选图纸、未填密钥）显示在状态栏。
    /// </summary>
#if GSTARCAD
    internal sealed class GcadCadSmartSingleBuildingDialog : Form
#else
    internal sealed class AutoCadSmartSingleBuildingDialog : Form
#endif
    {
        private readonly Service _service;
        private readonly PropertyGrid _projectGrid = new PropertyGrid { Name = "projectGrid", Dock = DockStyle.Fill, PropertySort = PropertySort.Alphabetical };
        private readonly DataGridView _rowsGrid = new DataGridView { Name = "rowsGrid", Dock = DockStyle.Fill, AllowUserToAddRows = false };
        private readonly PropertyGrid _aiGrid = new PropertyGrid { Name = "aiGrid", Dock = DockStyle.Fill, PropertySort = PropertySort.Alphabetical };
        private readonly TextBox _resultTextBox = new TextBox { Name = "resultTextBox", Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both };
        private readonly DataGridView _issuesGrid = new DataGridView { Name = "issuesGrid", Dock = DockStyle.Fill, ReadOnly = true, AllowUserToAddRows = false, SelectionMode = DataGridViewSelectionMode.FullRowSelect };
        private readonly Label _statusLabel = new Label { Name = "statusLabel", Dock = DockStyle.Bottom, Height = 40 };
        private Service.SingleBuildingState _state;
        private BindingList<Service.EvacuationCalcRow> _rows = new BindingList<Service.EvacuationCalcRow>();

#if GSTARCAD
        public GcadCadSmartSingleBuildingDialog(Service service)
#else
        public AutoCadSmartSingleBuildingDialog(Service service)
#endif
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            Text = "示例工具箱 - 智慧单体";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            ClientSize = new Size(1100, 760);
            Font = new Font("Microsoft YaHei UI", 9F);

            var tabs = new TabControl { Dock = DockStyle.Fill };
            var evacuation = new TabPage("疏散计算");
            var evacuationSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 300 };
            evacuationSplit.Panel1.Controls.Add(_projectGrid);
            evacuationSplit.Panel2.Controls.Add(_rowsGrid);
            evacuation.Controls.Add(evacuationSplit);
            evacuation.Controls.Add(Buttons(
                ("新增行", () => _rows.AddNew()),
                ("保存", () => Run(() => _service.SaveState(CurrentState()), "已保存。")),
                ("标记疏散路径", () => Run(() => _service.MarkEvacuationPath(CurrentState()), "疏散路径已标记。")),
                ("生成计算表", () => Run(() => _service.GenerateCalculationTable(CurrentState()), "计算表已生成。"))));

            var review = new TabPage("AI审图");
            var reviewSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Vertical, SplitterDistance = 420 };
            reviewSplit.Panel1.Controls.Add(_aiGrid);
            var resultSplit = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterDistance = 260 };
            resultSplit.Panel1.Controls.Add(_resultTextBox);
            resultSplit.Panel2.Controls.Add(_issuesGrid);
            reviewSplit.Panel2.Controls.Add(resultSplit);
            review.Controls.Add(reviewSplit);
            review.Controls.Add(Buttons(
                ("建筑图层", () => PickLayer("建筑", settings => settings.BuildingLayers)),
                ("门窗图层", () => PickLayer("门窗", settings => settings.DoorWindowLayers)),
                ("墙体图层", () => PickLayer("墙体", settings => settings.WallLayers)),
                ("楼梯图层", () => PickLayer("楼梯", settings => settings.StairLayers)),
                ("文字图层", () => PickLayer("文字", settings => settings.TextLayers)),
                ("柱子图层", () => PickLayer("柱子", settings => settings.ColumnLayers)),
                ("走廊范围", () => AddDefinition(_service.CaptureAiReviewCorridorRange)),
                ("防火墙", () => AddDefinition(_service.CaptureAiReviewFirewall)),
                ("自定义范围", () => AddDefinition(_service.CaptureAiReviewCustomDefinition)),
                ("一键图层", () => Run(() => _service.IsolateAiReviewLayers(CurrentState().AiReview), "已保留审图图层。")),
                ("打开全部图层", () => Run(_service.TurnOnAllLayers, "已打开全部图层。")),
                ("导出JSON", () => Run(() => _resultTextBox.Text = _service.ExportAiReviewJson(CurrentState()), "AI审图JSON已导出。")),
                ("AI审图", RunReview),
                ("定位问题", LocateIssue)));

            tabs.TabPages.Add(evacuation);
            tabs.TabPages.Add(review);
            Controls.Add(tabs);
            Controls.Add(_statusLabel);
        }

        public void LoadState(Service.SingleBuildingState state)
        {
            _state = state;
            _projectGrid.SelectedObject = state.ProjectInfo;
            _rows = new BindingList<Service.EvacuationCalcRow>(state.Rows) { AllowNew = true };
            _rowsGrid.DataSource = _rows;
            _aiGrid.SelectedObject = state.AiReview;
        }

        private Service.SingleBuildingState CurrentState()
        {
            _rowsGrid.EndEdit();
            _state.Rows = _rows.ToList();
            return _state;
        }

        private void PickLayer(string role, Func<Service.AiReviewSettings, List<string>> layers)
        {
            Run(() =>
            {
                var layer = _service.PickAiReviewLayer(role);
                var list = layers(CurrentState().AiReview);
                if (!string.IsNullOrWhiteSpace(layer) && !list.Contains(layer))
                {
                    list.Add(layer);
                }

                _aiGrid.Refresh();
                _statusLabel.Text = role + "图层: " + string.Join("、", list);
            });
        }

        private void AddDefinition(Func<Service.AiReviewSpecialDefinition> capture)
        {
            Run(() =>
            {
                var definition = capture();
                if (definition != null)
                {
                    CurrentState().AiReview.SpecialDefinitions.Add(definition);
                }

                _statusLabel.Text = "已记录空间定义 " + _state.AiReview.SpecialDefinitions.Count + " 项。";
            });
        }

        private void RunReview()
        {
            Run(() =>
            {
                _resultTextBox.Text = _service.RunAiReview(CurrentState());
                _issuesGrid.DataSource = Service.ParseAiReviewIssueRows(_resultTextBox.Text);
            }, "AI审图完成。");
        }

        private void LocateIssue()
        {
            var issue = _issuesGrid.CurrentRow?.DataBoundItem as Service.AiReviewIssueRow;
            if (issue == null)
            {
                _statusLabel.Text = "请先选择审图问题。";
                return;
            }

            Run(() => _service.MarkAiReviewIssueLocation(issue.Handle, issue.Problem, issue.Suggest), "已定位: " + issue.Problem);
        }

        /// <summary>
        /// The services report what stops a job (no drawing, no key, nothing to keep, a provider
        /// that cannot be reached) by throwing; the message goes to the status bar.
        /// </summary>
        private void Run(Action act, string done = null)
        {
            try
            {
                act();
                _statusLabel.Text = done ?? _statusLabel.Text;
            }
            catch (Exception ex)
            {
                _statusLabel.Text = ex.Message;
            }
        }

        private static FlowLayoutPanel Buttons(params (string Text, Action Act)[] buttons)
        {
            var panel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 76 };
            foreach (var (text, act) in buttons)
            {
                var button = new Button { Text = text, Width = 100, Height = 30 };
                button.Click += (sender, args) => act();
                panel.Controls.Add(button);
            }

            return panel;
        }
    }
}
