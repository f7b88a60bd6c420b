/*
 * Builds a fixed-size WinForms dialog entirely in code that collects a window template's rule
 * (style, opening mode, transom) plus dimensions, ratios, detail path and remark, and returns them
 * as a WindowTemplateLibraryEntry. The constructor lays out the controls, fills them from a draft
 * seed while a loading flag suppresses change events, then runs one validation pass. After that,
 * each edit re-runs ValidateForm, which shows the rule key, the parsed ratios and whether the
 * service already holds an entry for that rule, and repaints a scaled thumbnail of frame, transom
 * and leaves. ResultEntry stays null unless OK is pressed, which re-parses every input into it,
 * sets DialogResult to OK and closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bribevo.Core.Windows;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// 门窗母版入库窗口。
    /// 说明：采用代码创建对话框，避免引入新的 WinForms Designer 依赖，便于继续使用现有构建链路。
    /// </summary>
    public sealed class WindowTemplateLibraryDialog : Form
    {
        #region 成员字段

        /// <summary>
        /// Source of the initial values; it is never null after construction because a fresh seed
        /// replaces a missing one.
        /// </summary>
        private readonly WindowTemplateDraftSeed _seed;
        /// <summary>
        /// Used only for the FindByRule lookup in ValidateForm that reports whether the current
        /// rule already exists; this class does not save through it.
        /// </summary>
        private readonly WindowTemplateLibraryService _service;
        /// <summary>
        /// The three rule combo boxes feed the catalog's key, display-name and lookup calls; their
        /// selections are read with `as string`, so having no selection yields null.
        /// </summary>
        private readonly ComboBox _windowStyleComboBox = new ComboBox();
        private readonly ComboBox _openModeComboBox = new ComboBox();
        private readonly ComboBox _hasTransomComboBox = new ComboBox();
        private readonly TextBox _templateNameTextBox = new TextBox();
        private readonly TextBox _baseWidthTextBox = new TextBox();
        private readonly TextBox _baseHeightTextBox = new TextBox();
        private readonly TextBox _transomHeightTextBox = new TextBox();
        /// <summary>
        /// Hold serialized rate arrays; each one is parsed against the leaf count (horizontal) or
        /// the row count, 2 with a transom and 1 without (vertical).
        /// </summary>
        private readonly TextBox _horizontalRatesTextBox = new TextBox();
        private readonly TextBox _verticalRatesTextBox = new TextBox();
        private readonly TextBox _filePathTextBox = new TextBox();
        private readonly TextBox _remarkTextBox = new TextBox();
        private readonly Label _statusLabel = new Label();
        private readonly Panel _previewPanel = new Panel();
        /// <summary>
        /// True while LoadDefaults writes control values, so InputChanged ignores the TextChanged
        /// and SelectedIndexChanged events those writes raise.
        /// </summary>
        private bool _loading;

        #endregion

        #region 构造函数

        /// <summary>
        /// 创建门窗母版入库窗体。
        /// </summary>
        public WindowTemplateLibraryDialog(WindowTemplateLibraryService service, WindowTemplateDraftSeed seed = null)
        {
            // The service is required, but the seed is optional.
            _service = service ?? throw new ArgumentNullException(nameof(service));
            _seed = seed ?? new WindowTemplateDraftSeed();
            Text = "奕辰建筑 - 门窗母版入库";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            ClientSize = new Size(900, 690);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.FromArgb(242, 242, 242);
            // BuildLayout must come first so the combo boxes already hold their items when
            // LoadDefaults assigns SelectedItem.
            BuildLayout();
            LoadDefaults();
            // Validation is run explicitly here because LoadDefaults suppressed it while filling
            // the controls.
            ValidateForm();
        }

        #endregion

        #region 公开属性

        /// <summary>
        /// 获取用户确认后的入库条目。
        /// </summary>
        public WindowTemplateLibraryEntry ResultEntry { get; private set; }

        #endregion

        #region 界面布局

        /// <summary>
        /// 构建对话框布局。
        /// </summary>
        private void BuildLayout()
        {
            Controls.Add(new Label
            {
                Text = "门窗母版入库",
                Location = new Point(20, 14),
                Size = new Size(220, 28),
                Font = new Font(Font.FontFamily, 13F, FontStyle.Bold)
            });
            Controls.Add(new Label
            {
                Text = "按当前门窗参数生成或补录旧版母版规则，保存到母版库 JSON，供模板绑定、旧版延续和批量出图回填使用。",
                Location = new Point(20, 44),
                Size = new Size(820, 22),
                ForeColor = Color.FromArgb(90, 90, 90)
            });

            // All controls are placed at absolute pixel positions inside the fixed 900x690 client
            // area, so moving one means checking its neighbours by hand.
            var basicGroup = new GroupBox
            {
                Text = "基础参数",
                Location = new Point(20, 78),
                Size = new Size(860, 190)
            };
            Controls.Add(basicGroup);
            AddLabel(basicGroup, "母版名称", 18, 30);
            _templateNameTextBox.Location = new Point(92, 30);
            _templateNameTextBox.Size = new Size(250, 24);
            // Every editable input shares InputChanged, so any keystroke refreshes the status text
            // and the preview.
            _templateNameTextBox.TextChanged += InputChanged;
            basicGroup.Controls.Add(_templateNameTextBox);
            var autoButton = new Button { Text = "自动命名", Location = new Point(356, 28), Size = new Size(88, 28) };
            // Recomputes the name from the current combo selections; assigning Text raises
            // TextChanged, which re-runs validation.
            autoButton.Click += (sender, args) => _templateNameTextBox.Text = BuildAutoTemplateName();
            basicGroup.Controls.Add(autoButton);

            AddLabel(basicGroup, "窗样式", 18, 68);
            // BuildCombo also wires SelectedIndexChanged to InputChanged, so picking a style
            // refreshes the status and preview like typing does.
            BuildCombo(_windowStyleComboBox, 92, 66, 120, new[] { "单开", "双开", "三开", "四开" }, InputChanged);
            basicGroup.Controls.Add(_windowStyleComboBox);
            AddLabel(basicGroup, "开启方式", 232, 68);
            BuildCombo(_openModeComboBox, 306, 66, 120, new[] { "平开", "推拉", "上悬", "固定" }, InputChanged);
            basicGroup.Controls.Add(_openModeComboBox);
            AddLabel(basicGroup, "有无亮子", 446, 68);
            // The values "有" and "无" are compared against the literal "有" elsewhere in this class
            // to decide whether a transom row exists.
            BuildCombo(_hasTransomComboBox, 520, 66, 90, new[] { "有", "无" }, InputChanged);
            basicGroup.Controls.Add(_hasTransomComboBox);

            AddLabel(basicGroup, "基准宽", 18, 106);
            _baseWidthTextBox.Location = new Point(92, 106);
            _baseWidthTextBox.Size = new Size(120, 24);
            _baseWidthTextBox.TextChanged += InputChanged;
            basicGroup.Controls.Add(_baseWidthTextBox);
            // Unit captions only; the numbers are parsed as plain doubles with no unit conversion.
            AddLabel(basicGroup, "mm", 216, 106);
            AddLabel(basicGroup, "基准高", 232, 106);
            _baseHeightTextBox.Location = new Point(306, 106);
            _baseHeightTextBox.Size = new Size(120, 24);
            _baseHeightTextBox.TextChanged += InputChanged;
            basicGroup.Controls.Add(_baseHeightTextBox);
            AddLabel(basicGroup, "mm", 430, 106);
            AddLabel(basicGroup, "亮子高", 446, 106);
            _transomHeightTextBox.Location = new Point(520, 106);
            _transomHeightTextBox.Size = new Size(90, 24);
            _transomHeightTextBox.TextChanged += InputChanged;
            basicGroup.Controls.Add(_transomHeightTextBox);
            AddLabel(basicGroup, "mm", 614, 106);

            AddLabel(basicGroup, "详图路径", 18, 144);
            _filePathTextBox.Location = new Point(92, 144);
            _filePathTextBox.Size = new Size(600, 24);
            _filePathTextBox.TextChanged += InputChanged;
            basicGroup.Controls.Add(_filePathTextBox);
            var pickButton = new Button { Text = "浏览", Location = new Point(706, 142), Size = new Size(70, 28) };
            // The path can be typed directly or chosen through the file dialog; both routes end in
            // TextChanged.
            pickButton.Click += PickPathClicked;
            basicGroup.Controls.Add(pickButton);

            var ratioGroup = new GroupBox
            {
                Text = "比例参数",
                Location = new Point(20, 280),
                Size = new Size(860, 140)
            };
            Controls.Add(ratioGroup);
            AddLabel(ratioGroup, "水平比例", 18, 34);
            _horizontalRatesTextBox.Location = new Point(92, 34);
            _horizontalRatesTextBox.Size = new Size(744, 24);
            _horizontalRatesTextBox.TextChanged += InputChanged;
            ratioGroup.Controls.Add(_horizontalRatesTextBox);
            AddLabel(ratioGroup, "竖向比例", 18, 72);
            _verticalRatesTextBox.Location = new Point(92, 72);
            _verticalRatesTextBox.Size = new Size(744, 24);
            _verticalRatesTextBox.TextChanged += InputChanged;
            ratioGroup.Controls.Add(_verticalRatesTextBox);
            ratioGroup.Controls.Add(new Label
            {
                Text = "示例: [0.5, 0.5] 或 [0.25, 0.5, 0.25]，保存时会自动归一化。",
                Location = new Point(92, 106),
                Size = new Size(580, 22),
                ForeColor = Color.FromArgb(90, 90, 90)
            });

            var previewGroup = new GroupBox
            {
                Text = "缩略预览",
                Location = new Point(20, 432),
                Size = new Size(420, 210)
            };
            Controls.Add(previewGroup);
            _previewPanel.Location = new Point(16, 26);
            _previewPanel.Size = new Size(388, 166);
            _previewPanel.BorderStyle = BorderStyle.FixedSingle;
            _previewPanel.BackColor = Color.White;
            // The preview is drawn on demand from the current inputs; InputChanged triggers it by
            // invalidating the panel.
            _previewPanel.Paint += PreviewPanelPaint;
            previewGroup.Controls.Add(_previewPanel);

            var statusGroup = new GroupBox
            {
                Text = "校验状态",
                Location = new Point(460, 432),
                Size = new Size(420, 210)
            };
            Controls.Add(statusGroup);
            _statusLabel.Location = new Point(16, 26);
            // Shows a four-line summary written by ValidateForm; OkClicked does not read it.
            _statusLabel.Size = new Size(388, 86);
            statusGroup.Controls.Add(_statusLabel);
            AddLabel(statusGroup, "备注", 16, 124);
            _remarkTextBox.Location = new Point(16, 150);
            _remarkTextBox.Size = new Size(388, 42);
            _remarkTextBox.Multiline = true;
            _remarkTextBox.TextChanged += InputChanged;
            statusGroup.Controls.Add(_remarkTextBox);

            // Pressing Cancel closes the form through its DialogResult without setting
            // ResultEntry; assigning CancelButton also maps the Esc key to it.
            var cancelButton = new Button { Text = "取消", Location = new Point(700, 650), Size = new Size(84, 30), DialogResult = DialogResult.Cancel };
            Controls.Add(cancelButton);
            CancelButton = cancelButton;

            // The OK button has no DialogResult of its own; OkClicked sets one only after
            // ResultEntry has been built.
            var okButton = new Button { Text = "确定入库", Location = new Point(796, 650), Size = new Size(84, 30) };
            okButton.Click += OkClicked;
            Controls.Add(okButton);
        }

        #endregion

        #region 交互事件

        /// <summary>
        /// 加载默认参数。
        /// </summary>
        private void LoadDefaults()
        {
            // The flag is raised before any control is written, and the finally block lowers it
            // even if a catalog call throws.
            _loading = true;
            try
            {
                // Seed strings are normalized first so they match the combo items and the rules
                // the catalog applies to user selections.
                var normalizedStyle = WindowTemplateLibraryCatalog.NormalizeWindowStyle(_seed.WindowStyle);
                var normalizedOpenMode = WindowTemplateLibraryCatalog.NormalizeOpenMode(_seed.OpenMode);
                var normalizedHasTransom = WindowTemplateLibraryCatalog.NormalizeTransom(_seed.HasTransom);
                // The seed rates come from the normalized values directly, because the combo boxes
                // have not been set yet at this point.
                var leafCount = WindowTemplateLibraryCatalog.GetLeafCount(normalizedStyle);
                var horizontalRates = ResolveHorizontalSeedRates(leafCount);
                var verticalRates = ResolveVerticalSeedRates(normalizedHasTransom);

                _windowStyleComboBox.SelectedItem = normalizedStyle;
                _openModeComboBox.SelectedItem = normalizedOpenMode;
                _hasTransomComboBox.SelectedItem = normalizedHasTransom;
                // FormatNumber leaves non-positive seed sizes blank instead of showing 0.
                _baseWidthTextBox.Text = FormatNumber(_seed.HoleW);
                _baseHeightTextBox.Text = FormatNumber(_seed.HoleH);
                _transomHeightTextBox.Text = FormatNumber(_seed.TransH);
                _horizontalRatesTextBox.Text = WindowTemplateLibraryCatalog.SerializeRates(horizontalRates);
                _verticalRatesTextBox.Text = WindowTemplateLibraryCatalog.SerializeRates(verticalRates);
                _filePathTextBox.Text = _seed.DetailDwgPath ?? string.Empty;
                // The name is built last because BuildAutoTemplateName reads the combo selections
                // assigned above.
                _templateNameTextBox.Text = BuildAutoTemplateName();
            }
            finally
            {
                _loading = false;
            }
        }

        /// <summary>
        /// Replaces the path only when the user confirms a file that exists; cancelling leaves the
        /// current text unchanged.
        /// </summary>
        private void PickPathClicked(object sender, EventArgs e)
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "选择详图母版 DWG";
                dialog.Filter = "DWG 文件 (*.dwg)|*.dwg|所有文件 (*.*)|*.*";
                dialog.CheckFileExists = true;
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    _filePathTextBox.Text = dialog.FileName;
                }
            }
        }

        /// <summary>
        /// Runs once per input change outside loading: it refreshes the status label, then
        /// invalidates the preview so PreviewPanelPaint redraws with the same inputs.
        /// </summary>
        private void InputChanged(object sender, EventArgs e)
        {
            if (_loading)
            {
                return;
            }

            ValidateForm();
            _previewPanel.Invalidate();
        }

        /// <summary>
        /// Recomputes the status from scratch on each call: the expected counts come from the
        /// combos, and both ratio boxes are parsed with the same count and flag values that
        /// OkClicked and PreviewPanelPaint use, so the status shows what will be saved.
        /// </summary>
        private void ValidateForm()
        {
            var leafCount = WindowTemplateLibraryCatalog.GetLeafCount(_windowStyleComboBox.SelectedItem as string);
            var hasTransom = string.Equals(WindowTemplateLibraryCatalog.NormalizeTransom(_hasTransomComboBox.SelectedItem as string), "有", StringComparison.OrdinalIgnoreCase);
            var horizontalRates = WindowTemplateLibraryCatalog.ParseRates(_horizontalRatesTextBox.Text, leafCount, false);
            var verticalRates = WindowTemplateLibraryCatalog.ParseRates(_verticalRatesTextBox.Text, hasTransom ? 2 : 1, true);
            var key = WindowTemplateLibraryCatalog.BuildTemplateKey(
                _windowStyleComboBox.SelectedItem as string,
                _openModeComboBox.SelectedItem as string,
                _hasTransomComboBox.SelectedItem as string);
            // Raw combo selections are passed here; a match means confirming will replace that
            // entry's template, and its name is shown in the status.
            var existing = _service.FindByRule(
                _windowStyleComboBox.SelectedItem as string,
                _openModeComboBox.SelectedItem as string,
                _hasTransomComboBox.SelectedItem as string);
            // The colour is set to the same green on every call, whatever the lookup returns.
            _statusLabel.ForeColor = Color.FromArgb(60, 110, 60);
            _statusLabel.Text = "规则键: " + key + Environment.NewLine +
                                "水平比例: " + WindowTemplateLibraryCatalog.BuildPreviewText(horizontalRates) + Environment.NewLine +
                                "竖向比例: " + WindowTemplateLibraryCatalog.BuildPreviewText(verticalRates) + Environment.NewLine +
                                (existing == null ? "当前规则将新增一条母版。" : "当前规则已存在，将覆盖母版: " + existing.TemplateName);
        }

        /// <summary>
        /// Builds the entry from the current control values without consulting the status text;
        /// empty combos fall back to single-leaf, casement and no transom.
        /// </summary>
        private void OkClicked(object sender, EventArgs e)
        {
            var windowStyle = _windowStyleComboBox.SelectedItem as string ?? "单开";
            var openMode = _openModeComboBox.SelectedItem as string ?? "平开";
            var hasTransom = _hasTransomComboBox.SelectedItem as string ?? "无";
            var leafCount = WindowTemplateLibraryCatalog.GetLeafCount(windowStyle);
            var transomEnabled = string.Equals(
                WindowTemplateLibraryCatalog.NormalizeTransom(hasTransom),
                "有",
                StringComparison.OrdinalIgnoreCase);
            // TemplateId is left empty here, so the dialog never chooses an id itself.
            ResultEntry = new WindowTemplateLibraryEntry
            {
                TemplateId = string.Empty,
                WindowStyle = windowStyle,
                OpenMode = openMode,
                HasTransom = hasTransom,
                TemplateName = string.IsNullOrWhiteSpace(_templateNameTextBox.Text)
                    ? BuildAutoTemplateName()
                    : _templateNameTextBox.Text.Trim(),
                CategoryName = WindowTemplateLibraryCatalog.GetCategoryName(openMode),
                FilePath = (_filePathTextBox.Text ?? string.Empty).Trim(),
                BaseWidth = ParseNumber(_baseWidthTextBox.Text),
                BaseHeight = ParseNumber(_baseHeightTextBox.Text),
                BaseTransomHeight = transomEnabled ? ParseNumber(_transomHeightTextBox.Text) : 0D,
                LeafCount = leafCount,
                HorizontalRateJson = WindowTemplateLibraryCatalog.SerializeRates(WindowTemplateLibraryCatalog.ParseRates(_horizontalRatesTextBox.Text, leafCount, false)),
                VerticalRateJson = WindowTemplateLibraryCatalog.SerializeRates(WindowTemplateLibraryCatalog.ParseRates(_verticalRatesTextBox.Text, transomEnabled ? 2 : 1, true)),
                Remark = (_remarkTextBox.Text ?? string.Empty).Trim()
            };
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Shared by the auto-name button, LoadDefaults and the OK fallback, so all three produce
        /// the same name for the same selections.
        /// </summary>
        private string BuildAutoTemplateName()
        {
            return WindowTemplateLibraryCatalog.BuildTemplateDisplayName(
                _windowStyleComboBox.SelectedItem as string,
                _openModeComboBox.SelectedItem as string,
                _hasTransomComboBox.SelectedItem as string);
        }

        /// <summary>
        /// Takes the first leafCount seed leaf widths and drops non-positive ones; any drop, or a
        /// leaf count above four, causes a length mismatch and falls back to default rates.
        /// Example: two leaves with widths 600 and 0 leave [600], and since 1 ≠ 2 the defaults are
        /// used; widths 600 and 900 are passed on as raw widths to NormalizeRates.
        /// </summary>
        private double[] ResolveHorizontalSeedRates(int leafCount)
        {
            var values = new[] { _seed.Leaf1W, _seed.Leaf2W, _seed.Leaf3W, _seed.Leaf4W }
                .Take(leafCount)
                .Where(item => item > 0D)
                .ToArray();
            if (values.Length != leafCount)
            {
                return WindowTemplateLibraryCatalog.BuildDefaultRates(leafCount, false);
            }

            return WindowTemplateLibraryCatalog.NormalizeRates(values, leafCount, false);
        }

        /// <summary>
        /// The vertical rates are ordered top row first, which matches the preview drawing
        /// verticalRates[0] as the transom at the top.
        /// </summary>
        private double[] ResolveVerticalSeedRates(string hasTransom)
        {
            var transomEnabled = string.Equals(hasTransom, "有", StringComparison.OrdinalIgnoreCase);
            // Without a transom, or without a positive hole height and transom height, the catalog
            // defaults for one or two rows are used.
            if (!transomEnabled || _seed.HoleH <= 0D || _seed.TransH <= 0D)
            {
                return WindowTemplateLibraryCatalog.BuildDefaultRates(transomEnabled ? 2 : 1, true);
            }

            // The transom share is clamped to the range 0 to 1. Example: HoleH 1800 and TransH 450
            // give upper 0.25, so [0.25, 0.75] goes to NormalizeRates.
            var upper = Math.Max(0D, Math.Min(1D, _seed.TransH / _seed.HoleH));
            return WindowTemplateLibraryCatalog.NormalizeRates(new[] { upper, 1D - upper }, 2, true);
        }

        private void PreviewPanelPaint(object sender, PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);
            // Sizes are floored at 100 so blank or zero input still draws a visible shape.
            var width = Math.Max(ParseNumber(_baseWidthTextBox.Text), 100D);
            var height = Math.Max(ParseNumber(_baseHeightTextBox.Text), 100D);
            var style = _windowStyleComboBox.SelectedItem as string ?? "单开";
            var openMode = _openModeComboBox.SelectedItem as string ?? "平开";
            var hasTransom = _hasTransomComboBox.SelectedItem as string ?? "无";
            var leafCount = WindowTemplateLibraryCatalog.GetLeafCount(style);
            var transomEnabled = string.Equals(WindowTemplateLibraryCatalog.NormalizeTransom(hasTransom), "有", StringComparison.OrdinalIgnoreCase);
            var horizontalRates = WindowTemplateLibraryCatalog.ParseRates(_horizontalRatesTextBox.Text, leafCount, false);
            var verticalRates = WindowTemplateLibraryCatalog.ParseRates(_verticalRatesTextBox.Text, transomEnabled ? 2 : 1, true);
            // The container is an 18 px inset; the scale then fits the window inside it. Example:
            // with a 388x166 panel the container is 352x130, and a 1500x1800 window gives scale
            // min(0.2347, 0.0722) = 0.0722, a 108x130 frame at x = 18 + (352 − 108) / 2 = 140, y =
            // 18.
            var container = new Rectangle(18, 18, _previewPanel.Width - 36, _previewPanel.Height - 36);
            var scale = Math.Min(container.Width / width, container.Height / height);
            var drawWidth = Math.Max(40, (int)Math.Round(width * scale));
            var drawHeight = Math.Max(40, (int)Math.Round(height * scale));
            var x = container.Left + (container.Width - drawWidth) / 2;
            var y = container.Top + (container.Height - drawHeight) / 2;
            var frame = new Rectangle(x, y, drawWidth, drawHeight);
            // The stile is 1/18 of the shorter frame side, clamped to 3..10 px; for the 108x130
            // frame that is 6.
            var stile = Math.Max(3, Math.Min(10, Math.Min(drawWidth, drawHeight) / 18));
            using (var framePen = new Pen(Color.FromArgb(30, 30, 30), 2F))
            using (var innerPen = new Pen(Color.FromArgb(50, 50, 50), 1F))
            {
                e.Graphics.DrawRectangle(framePen, frame);
                var inner = Rectangle.Inflate(frame, -stile, -stile);
                e.Graphics.DrawRectangle(innerPen, inner);

                var mullionTop = inner.Top;
                if (transomEnabled)
                {
                    // The transom is at least two stiles tall and at most half the inner height;
                    // the leaves start below it plus one stile-thick bar, which is drawn just
                    // above mullionTop.
                    var transomHeight = Math.Max(stile * 2, (int)Math.Round(inner.Height * verticalRates[0]));
                    transomHeight = Math.Min(transomHeight, inner.Height / 2);
                    mullionTop = inner.Top + transomHeight + stile;
                    e.Graphics.DrawRectangle(innerPen, inner.Left, mullionTop - stile, inner.Width, stile);
                }

                var sashHeight = inner.Bottom - mullionTop;
                var left = inner.Left;
                // The space left after the stiles between leaves is shared by rate; each leaf
                // except the last is rounded, and the last takes whatever remains up to
                // inner.Right so rounding leaves no gap. Example: inner width 96, two leaves,
                // stile 6 gives 90, so the first leaf is 45, and the last leaf is 96 − 51 = 45.
                var remainingWidth = inner.Width - (leafCount - 1) * stile;
                for (var i = 0; i < leafCount; i++)
                {
                    var actualWidth = i == leafCount - 1
                        ? inner.Right - left
                        : (int)Math.Round(remainingWidth * horizontalRates[i]);
                    // The leaf is at least 8 px wide; its inset outline and opening mark are
                    // skipped when the inset leaves 4 px or less.
                    var sash = new Rectangle(left, mullionTop, Math.Max(8, actualWidth), sashHeight);
                    var drawSash = Rectangle.Inflate(sash, -stile, -stile);
                    if (drawSash.Width > 4 && drawSash.Height > 4)
                    {
                        e.Graphics.DrawRectangle(innerPen, drawSash);
                        DrawOpenLine(e.Graphics, innerPen, drawSash, openMode, i);
                    }

                    if (i < leafCount - 1)
                    {
                        // Draws the stile bar between this leaf and the next one; the next leaf
                        // then starts after that bar.
                        e.Graphics.DrawRectangle(innerPen, sash.Right, mullionTop, stile, sashHeight);
                    }

                    left = sash.Right + stile;
                }
            }
        }

        /// <summary>
        /// The mode is normalized again because the caller passes the raw combo text.
        /// </summary>
        private static void DrawOpenLine(Graphics graphics, Pen pen, Rectangle sash, string openMode, int index)
        {
            var normalized = WindowTemplateLibraryCatalog.NormalizeOpenMode(openMode);
            // Sliding: two parallel diagonals, one from the bottom middle to the top right and one
            // from the top middle to the bottom left.
            if (normalized == "推拉")
            {
                var middle = sash.Left + sash.Width / 2;
                graphics.DrawLine(pen, middle, sash.Bottom, sash.Right, sash.Top);
                graphics.DrawLine(pen, middle, sash.Top, sash.Left, sash.Bottom);
                return;
            }

            // Top-hung: a V from both top corners down to the bottom middle.
            if (normalized == "上悬")
            {
                var middle = sash.Left + sash.Width / 2;
                graphics.DrawLine(pen, sash.Left, sash.Top, middle, sash.Bottom);
                graphics.DrawLine(pen, sash.Right, sash.Top, middle, sash.Bottom);
                return;
            }

            // Fixed leaves get no mark.
            if (normalized == "固定")
            {
                return;
            }

            // Any other mode, casement included, draws a wedge from the midpoint of one side to
            // the opposite corners; even-indexed leaves point left and odd-indexed leaves point
            // right, so adjacent leaves mirror each other.
            var pivot = sash.Top + sash.Height / 2;
            if (index % 2 == 0)
            {
                graphics.DrawLine(pen, sash.Left, pivot, sash.Right, sash.Top);
                graphics.DrawLine(pen, sash.Left, pivot, sash.Right, sash.Bottom);
            }
            else
            {
                graphics.DrawLine(pen, sash.Right, pivot, sash.Left, sash.Top);
                graphics.DrawLine(pen, sash.Right, pivot, sash.Left, sash.Bottom);
            }
        }

        #endregion

        #region 辅助方法

        private static void BuildCombo(ComboBox comboBox, int x, int y, int width, string[] items, EventHandler handler)
        {
            comboBox.Location = new Point(x, y);
            comboBox.Size = new Size(width, 24);
            // DropDownList stops free text, so SelectedItem is either one of the listed strings or
            // null.
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            comboBox.Items.AddRange(items.Cast<object>().ToArray());
            comboBox.SelectedIndexChanged += handler;
        }

        private static void AddLabel(Control parent, string text, int x, int y)
        {
            parent.Controls.Add(new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(70, 22),
                TextAlign = ContentAlignment.MiddleLeft
            });
        }

        /// <summary>
        /// Rounds to a whole number in invariant culture and returns blank for values of 0 or less.
        /// Example: 1499.6 becomes "1500".
        /// </summary>
        private static string FormatNumber(double value)
        {
            return value <= 0D ? string.Empty : Math.Round(value).ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tries invariant culture first, then the current culture, and clamps negatives to 0;
        /// unparsable text gives 0. Example: "1,5" fails invariant parsing because
        /// NumberStyles.Float allows no thousands separators, then reads as 1.5 under a
        /// comma-decimal culture.
        /// </summary>
        private static double ParseNumber(string text)
        {
            double value;
            if (double.TryParse((text ?? string.Empty).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out value))
            {
                return Math.Max(0D, value);
            }

            if (double.TryParse((text ?? string.Empty).Trim(), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out value))
            {
                return Math.Max(0D, value);
            }

            return 0D;
        }

        #endregion
    }
}
