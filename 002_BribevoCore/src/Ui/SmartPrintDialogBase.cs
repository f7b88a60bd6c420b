/*
 * Builds a print panel with three parts: a settings group bound to a SmartPrintSettings object, a
 * block of adapter action buttons, and two read-only boxes for the adapter summary and the last
 * result. Settings are loaded in OnLoad and on every RefreshSummary, which overwrites unsaved
 * edits. They are written back by the save button and before each drawing action. Drawing actions
 * hide the panel, run under the busy guard and reload the settings afterwards. The folder and
 * manager buttons only display the string the adapter returns. Every button handler catches
 * exceptions and prints their message in the result box.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;
using Bribevo.Core.Printing;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Modeless smart print panel: edits the settings returned by LoadSettings and runs the
    /// adapter's print actions. The services reload the settings file for every action, so drawing
    /// actions save the shown values first. _isExecutingAction blocks a second action from starting
    /// while one is already running.
    /// </summary>
    public abstract class SmartPrintDialogBase : Form
    {
        // TopToBottomLeftToRight and BottomToTopRightToLeft are aliases of the first and third
        // values, so each number is listed once. Indexes of modes and labels must line up.
        private static readonly SmartPrintOrderMode[] OrderModes =
        {
            SmartPrintOrderMode.TopBottomLeftRight, SmartPrintOrderMode.LeftRightTopBottom,
            SmartPrintOrderMode.BottomTopRightLeft, SmartPrintOrderMode.RightLeftBottomTop,
            SmartPrintOrderMode.RightToLeftTopToBottom, SmartPrintOrderMode.ByFrameName,
            SmartPrintOrderMode.BusinessRule, SmartPrintOrderMode.PageArrangement, SmartPrintOrderMode.CadOrder
        };
        /// <summary>
        /// Position i labels OrderModes[i]. Both arrays hold nine entries, and the combo's selected
        /// index is mapped back through OrderModes.
        /// </summary>
        private static readonly string[] OrderLabels =
        {
            "从上到下 从左到右", "从左到右 从上到下", "从下到上 从右到左", "从右到左 从下到上",
            "从右到左 从上到下", "按图框名称", "按业务规则", "按页面排列", "按CAD顺序"
        };
        /// <summary>
        /// These are the two range modes, in the same order as RangeLabels.
        /// </summary>
        private static readonly SmartPrintRangeMode[] RangeModes = { SmartPrintRangeMode.AllRecognizedFrames, SmartPrintRangeMode.WindowSelection };
        private static readonly string[] RangeLabels = { "全部识别图框", "窗口框选" };
        /// <summary>
        /// These values map by position to the display names from SmartPrintNamingCatalog that fill
        /// the name-mode list. The catalog's order has to match these four values.
        /// </summary>
        private static readonly SmartPrintSingleFileNameMode[] NameModes =
        {
            SmartPrintSingleFileNameMode.SequenceDrawingNoNameFrame, SmartPrintSingleFileNameMode.DrawingNoNameFrame,
            SmartPrintSingleFileNameMode.DrawingNoName, SmartPrintSingleFileNameMode.SequenceOnly
        };

        private readonly ISmartPrintDialogAdapter _adapter;
        /// <summary>
        /// Holds the settings object last loaded from the adapter. It is null until RefreshSummary
        /// first runs, in OnLoad at the latest, and SaveSettings edits this instance in place.
        /// </summary>
        private SmartPrintSettings _settings;
        private TextBox _outputDirectoryTextBox;
        private ComboBox _deviceComboBox;
        private ComboBox _plotStyleComboBox;
        private TextBox _frameLayerTextBox;
        private ComboBox _rangeComboBox;
        private ComboBox _orderComboBox;
        private ComboBox _nameModeComboBox;
        private TextBox _namePatternTextBox;
        private NumericUpDown _marginTopUpDown;
        private NumericUpDown _marginBottomUpDown;
        private NumericUpDown _marginLeftUpDown;
        private NumericUpDown _marginRightUpDown;
        private CheckBox _mergePdfCheckBox;
        private CheckBox _openAfterCheckBox;
        private TextBox _summaryTextBox;
        private TextBox _resultTextBox;
        /// <summary>
        /// True from the start of a drawing action until its finally block; further drawing actions
        /// return at once.
        /// </summary>
        private bool _isExecutingAction;

        protected SmartPrintDialogBase(ISmartPrintDialogAdapter adapter)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));

            Text = "智慧打印 - " + _adapter.GetHostName();
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 640);
            BackColor = Color.FromArgb(245, 246, 248);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // Only the layout is built here; the values arrive in OnLoad.
            BuildLayout();
        }

        /// <summary>
        /// Reloads the settings into the controls, discarding unsaved edits, and re-reads the
        /// adapter's summary.
        /// </summary>
        public void RefreshSummary()
        {
            // A disposed panel is left untouched, so a host may call this after the panel has been
            // closed.
            if (IsDisposed)
            {
                return;
            }

            LoadSettingsIntoControls();
            _summaryTextBox.Text = _adapter.BuildPanelSummary() ?? string.Empty;
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);
            // Runs when the form is first shown, so the controls already hold the saved settings
            // when the user sees them.
            RefreshSummary();
        }

        private void BuildLayout()
        {
            // The settings group spans rows 0 to 5 of AddField's grid plus the checkbox row at y
            // 226, all within its 262-pixel height.
            var settingsGroup = CreateGroup("打印设置", 12, 8, 736, 262);
            _outputDirectoryTextBox = AddField(settingsGroup, "输出目录", new TextBox { Name = "outputDirectoryTextBox" }, 0, 0, 626);
            _deviceComboBox = AddField(settingsGroup, "PDF设备", new ComboBox { Name = "deviceComboBox", DropDownStyle = ComboBoxStyle.DropDown }, 0, 1, 260);
            _plotStyleComboBox = AddField(settingsGroup, "打印样式", new ComboBox { Name = "plotStyleComboBox", DropDownStyle = ComboBoxStyle.DropDown }, 1, 1, 260);
            _frameLayerTextBox = AddField(settingsGroup, "图框图层", new TextBox { Name = "frameLayerTextBox" }, 0, 2, 260);
            _rangeComboBox = AddField(settingsGroup, "打印范围", CreateList("rangeComboBox", RangeLabels), 1, 2, 260);
            _orderComboBox = AddField(settingsGroup, "排序方式", CreateList("orderComboBox", OrderLabels), 0, 3, 260);
            _nameModeComboBox = AddField(settingsGroup, "命名模式", CreateList("nameModeComboBox", SmartPrintNamingCatalog.GetAllDisplayNames()), 1, 3, 260);
            _namePatternTextBox = AddField(settingsGroup, "命名格式", new TextBox { Name = "namePatternTextBox" }, 0, 4, 626);

            // Margins are four short fields on one row, in millimetres.
            _marginTopUpDown = AddField(settingsGroup, "上边距mm", CreateMargin("marginTopUpDown"), 0, 5, 90);
            // Offset 180 puts a second margin field inside the same column. Row 5 has y = 22 + 5 *
            // 34 = 192. The four labels start at x = 14, 194, 374 and 554, with their controls 74
            // pixels further right.
            _marginBottomUpDown = AddField(settingsGroup, "下边距mm", CreateMargin("marginBottomUpDown"), 0, 5, 90, 180);
            _marginLeftUpDown = AddField(settingsGroup, "左边距mm", CreateMargin("marginLeftUpDown"), 1, 5, 90);
            _marginRightUpDown = AddField(settingsGroup, "右边距mm", CreateMargin("marginRightUpDown"), 1, 5, 90, 180);

            _mergePdfCheckBox = new CheckBox { Name = "mergePdfCheckBox", Text = "合并PDF", Location = new Point(88, 226), AutoSize = true };
            _openAfterCheckBox = new CheckBox { Name = "openAfterCheckBox", Text = "完成后打开", Location = new Point(200, 226), AutoSize = true };
            settingsGroup.Controls.Add(_mergePdfCheckBox);
            settingsGroup.Controls.Add(_openAfterCheckBox);
            // Saving needs no busy guard, because it only copies the controls into _settings and
            // hands them to the adapter.
            AddButton(settingsGroup, "saveButton", "保存设置", 590, 222, SaveSettings);

            var actionGroup = CreateGroup("打印操作", 12, 276, 736, 96);
            // The five drawing actions go through RunDrawingAction, so they save the shown values
            // first. These buttons step 144 pixels from x = 14.
            AddButton(actionGroup, "previewButton", "预览任务", 14, 22, () => RunDrawingAction(_adapter.PreviewCurrentJobs));
            AddButton(actionGroup, "exportButton", "导出任务包", 158, 22, () => RunDrawingAction(_adapter.ExportPackage));
            AddButton(actionGroup, "planButton", "导出计划", 302, 22, () => RunDrawingAction(_adapter.ExportPlan));
            AddButton(actionGroup, "executeButton", "执行打印", 446, 22, () => RunDrawingAction(_adapter.ExecutePrint));
            AddButton(actionGroup, "syncButton", "同步图签库", 590, 22, () => RunDrawingAction(_adapter.SyncTitleBlockStore));
            // The second row runs directly, with no saving, hiding or busy flag; the adapter's
            // returned text is shown as the result.
            AddButton(actionGroup, "openFolderButton", "打开目录", 14, 58, () => ShowResult(_adapter.OpenOutputFolder()));
            AddButton(actionGroup, "plotterManagerButton", "绘图仪管理器", 158, 58, () => ShowResult(_adapter.OpenPlotterManager()));
            AddButton(actionGroup, "styleManagerButton", "打印样式管理器", 302, 58, () => ShowResult(_adapter.OpenPlotStyleManager()));
            // The title block panel call returns nothing, so the result box keeps its previous
            // text.
            AddButton(actionGroup, "titleBlockButton", "图签面板", 446, 58, _adapter.OpenTitleBlockPanel);

            // The summary box is on the left at x 12 and the result box on the right at x 386.
            // Each is 362 wide at y 378.
            _summaryTextBox = CreateOutputBox("summaryTextBox", "当前摘要", 12);
            _resultTextBox = CreateOutputBox("resultTextBox", "执行结果", 386);

            // The panel is hidden before the adapter call, and Close in finally still runs if
            // ReturnToMainPanel throws.
            AddButton(this, "returnButton", "返回主面板", 530, 602, () =>
            {
                Hide();
                try
                {
                    _adapter.ReturnToMainPanel();
                }
                finally
                {
                    Close();
                }
            }, 110);
            // Closing writes nothing, so unsaved edits are lost.
            AddButton(this, "closeButton", "关闭", 646, 602, Close, 102);
        }

        private void LoadSettingsIntoControls()
        {
            // A null from the adapter is replaced by defaults, so _settings is not null after this
            // line.
            _settings = _adapter.LoadSettings() ?? SmartPrintSettings.CreateDefault();
            // The lists are refilled before the texts are set. Both combos use DropDown style, so
            // a stored device or style name that the list lacks is still shown as free text.
            FillItems(_deviceComboBox, _adapter.GetAvailableDevices());
            FillItems(_plotStyleComboBox, _adapter.GetAvailablePlotStyles());

            _outputDirectoryTextBox.Text = _settings.OutputDirectory ?? string.Empty;
            _deviceComboBox.Text = _settings.PdfDeviceName ?? string.Empty;
            _plotStyleComboBox.Text = _settings.PlotStyleTable ?? string.Empty;
            _frameLayerTextBox.Text = _settings.FrameLayerName ?? string.Empty;
            // A value missing from the lists selects nothing, and GetSelected then keeps it.
            _rangeComboBox.SelectedIndex = Array.IndexOf(RangeModes, _settings.RangeMode);
            _orderComboBox.SelectedIndex = Array.IndexOf(OrderModes, _settings.OrderMode);
            _nameModeComboBox.SelectedIndex = Array.IndexOf(NameModes, _settings.SingleFileNameMode);
            _namePatternTextBox.Text = _settings.SingleFileNamePattern ?? string.Empty;
            _marginTopUpDown.Value = ToMargin(_settings.MarginTopMm);
            _marginBottomUpDown.Value = ToMargin(_settings.MarginBottomMm);
            _marginLeftUpDown.Value = ToMargin(_settings.MarginLeftMm);
            _marginRightUpDown.Value = ToMargin(_settings.MarginRightMm);
            _mergePdfCheckBox.Checked = _settings.MergePdf;
            _openAfterCheckBox.Checked = _settings.OpenAfterPublish;
        }

        /// <summary>
        /// Writes the controls into the loaded settings object, so fields the panel does not show
        /// (such as OutputFormat) are saved unchanged.
        /// </summary>
        private void SaveSettings()
        {
            // Text fields are trimmed, and an empty box is saved as an empty string, not as null.
            _settings.OutputDirectory = _outputDirectoryTextBox.Text.Trim();
            _settings.PdfDeviceName = _deviceComboBox.Text.Trim();
            _settings.PlotStyleTable = _plotStyleComboBox.Text.Trim();
            _settings.FrameLayerName = _frameLayerTextBox.Text.Trim();
            // Each list maps its selected index through the matching mode array, and keeps the
            // loaded value when nothing is selected.
            _settings.RangeMode = GetSelected(_rangeComboBox, RangeModes, _settings.RangeMode);
            _settings.OrderMode = GetSelected(_orderComboBox, OrderModes, _settings.OrderMode);
            _settings.SingleFileNameMode = GetSelected(_nameModeComboBox, NameModes, _settings.SingleFileNameMode);
            _settings.SingleFileNamePattern = _namePatternTextBox.Text.Trim();
            // The decimal margins go back as double. The 0.5 step and single decimal place keep
            // values such as 12.5 exact.
            _settings.MarginTopMm = (double)_marginTopUpDown.Value;
            _settings.MarginBottomMm = (double)_marginBottomUpDown.Value;
            _settings.MarginLeftMm = (double)_marginLeftUpDown.Value;
            _settings.MarginRightMm = (double)_marginRightUpDown.Value;
            _settings.MergePdf = _mergePdfCheckBox.Checked;
            _settings.OpenAfterPublish = _openAfterCheckBox.Checked;
            _adapter.SaveSettings(_settings);
        }

        /// <summary>
        /// Hides the panel while the action runs because it may prompt on the CAD command line, and
        /// saves the shown values first so the action uses them. The finally block always clears
        /// the busy flag and shows the panel again unless the action disposed it.
        /// </summary>
        private void RunDrawingAction(Func<string> action)
        {
            if (_isExecutingAction)
            {
                return;
            }

            _isExecutingAction = true;
            Hide();

            try
            {
                // Saving inside the try means a failing save skips the action but still restores
                // the panel. The exception then reaches AddButton's handler, which shows its
                // message.
                SaveSettings();
                // The action's returned text is written while the panel is still hidden; it
                // becomes visible in the finally block.
                ShowResult(action());
            }
            finally
            {
                // The flag is cleared first so a failing RefreshSummary cannot leave it set.
                _isExecutingAction = false;
                if (!IsDisposed)
                {
                    Show();
                    Activate();
                    // Reloads the settings from the adapter and re-reads the summary, so the
                    // controls reflect what is stored after the action.
                    RefreshSummary();
                }
            }
        }

        private void ShowResult(string text)
        {
            _resultTextBox.Text = text ?? string.Empty;
        }

        /// <summary>
        /// With nothing selected (a loaded value the list lacks) the current value is kept.
        /// </summary>
        private static T GetSelected<T>(ComboBox comboBox, T[] values, T current)
        {
            // For example, SelectedIndex 2 on the order list yields OrderModes[2], which is
            // BottomTopRightLeft; -1 yields current.
            return comboBox.SelectedIndex >= 0 ? values[comboBox.SelectedIndex] : current;
        }

        /// <summary>
        /// For example, 150 becomes 100, -3 becomes 0, positive infinity becomes 100 and NaN
        /// becomes 0.
        /// </summary>
        private static decimal ToMargin(double value)
        {
            // NumericUpDown throws on values outside 0-100, and NaN cannot become a decimal.
            return double.IsNaN(value) ? 0m : (decimal)Math.Max(0d, Math.Min(100d, value));
        }

        /// <summary>
        /// A null list leaves the combo empty. BeginUpdate and EndUpdate avoid a repaint for each
        /// added item.
        /// </summary>
        private static void FillItems(ComboBox comboBox, IReadOnlyList<string> items)
        {
            comboBox.BeginUpdate();
            comboBox.Items.Clear();
            foreach (string item in items ?? Array.Empty<string>())
            {
                comboBox.Items.Add(item);
            }

            comboBox.EndUpdate();
        }

        private static ComboBox CreateList(string name, string[] labels)
        {
            // DropDownList allows only listed entries, so the selected index is the only value
            // these lists carry.
            var comboBox = new ComboBox { Name = name, DropDownStyle = ComboBoxStyle.DropDownList };
            comboBox.Items.AddRange(labels);
            return comboBox;
        }

        private static NumericUpDown CreateMargin(string name)
        {
            // The range is 0 to 100 mm in 0.5 mm steps, with one decimal shown; ToMargin keeps
            // loaded values inside this range.
            return new NumericUpDown { Name = name, DecimalPlaces = 1, Minimum = 0, Maximum = 100, Increment = 0.5m };
        }

        /// <summary>
        /// Places a label and its control in one of two 360-pixel columns, 36 pixels per row;
        /// offset moves a field right within its column.
        /// </summary>
        private static T AddField<T>(Control parent, string label, T control, int column, int row, int width, int offset = 0)
            where T : Control
        {
            int x = 14 + column * 360 + offset;
            // Rows are 34 pixels apart. Row 3 gives y = 124, and column 1 gives x = 374 with the
            // control at 448.
            int y = 22 + row * 34;
            parent.Controls.Add(new Label { Text = label, Location = new Point(x, y + 4), Size = new Size(72, 22), ForeColor = Color.FromArgb(86, 86, 86) });
            // The label is 72 pixels wide and is set 4 pixels lower to line up with the control's
            // text.
            control.Location = new Point(x + 74, y);
            control.Width = width;
            parent.Controls.Add(control);
            return control;
        }

        /// <summary>
        /// Adds the group to the form itself; callers place their controls inside the returned
        /// group.
        /// </summary>
        private GroupBox CreateGroup(string title, int x, int y, int width, int height)
        {
            var group = new GroupBox { Text = title, Location = new Point(x, y), Size = new Size(width, height) };
            Controls.Add(group);
            return group;
        }

        private TextBox CreateOutputBox(string name, string title, int x)
        {
            // Each output box fills its 362 by 216 group with a 10-pixel margin. With wrapping off
            // and both scrollbars on, long result lines stay intact.
            var group = CreateGroup(title, x, 378, 362, 216);
            var textBox = new TextBox
            {
                Name = name, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Both, WordWrap = false,
                BackColor = Color.White, Location = new Point(10, 22), Size = new Size(342, 184)
            };
            group.Controls.Add(textBox);
            return textBox;
        }

        /// <summary>
        /// A failing action shows its message in 执行结果, and the panel goes on.
        /// </summary>
        private void AddButton(Control parent, string name, string text, int x, int y, Action action, int width = 132)
        {
            var button = new Button { Name = name, Text = text, Location = new Point(x, y), Size = new Size(width, 30) };
            // Exceptions from any action end here, including those from RunDrawingAction after its
            // finally block has run, and only their message is shown.
            button.Click += (_, __) =>
            {
                try
                {
                    action();
                }
                catch (Exception ex)
                {
                    ShowResult(ex.Message);
                }
            };
            parent.Controls.Add(button);
        }
    }
}
