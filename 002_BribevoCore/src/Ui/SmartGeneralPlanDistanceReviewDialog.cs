/*
 * Presents a dialog where the user ticks standards in three groups and enters east, south, west
 * and north setback distances in metres, then hands them back as GeneralPlanDistanceReviewOptions
 * through Result. The constructor builds the controls, fills the three checked lists from the
 * supplied items by group name, restores earlier ticks and distances, and writes the summary text.
 * Ticking items or changing a distance refreshes a status summary; check events reach it through
 * the message queue. Only Confirm, with at least one item ticked, sets Result and closes with OK,
 * while Cancel closes and leaves Result untouched.
 */
namespace Bribevo.Core.Ui
{
    using System;
    using System.Collections.Generic;
    using System.Drawing;
    using System.Linq;
    using System.Windows.Forms;
    using Bribevo.Core.GeneralPlan;
    using Bribevo.Core.Standards;

    public sealed class SmartGeneralPlanDistanceReviewDialog : Form
    {
        /// <summary>
        /// Group keys that BindStandardList matches against each item's GroupName after trimming,
        /// ignoring case; an item whose group matches none of the three is kept in _items but shown
        /// in no list.
        /// </summary>
        private const string DistanceGroupCommon = "COMMON";
        private const string DistanceGroupProfessional = "PROFESSIONAL";
        private const string DistanceGroupGuide = "GUIDE";
        /// <summary>
        /// Stays null until Confirm succeeds, so callers should read it only after an OK result.
        /// </summary>
        public GeneralPlanDistanceReviewOptions Result { get; private set; }

        private readonly CheckedListBox _commonStandardList = CreateStandardList();
        private readonly CheckedListBox _professionalStandardList = CreateStandardList();
        private readonly CheckedListBox _guideStandardList = CreateStandardList();
        private readonly NumericUpDown _eastBox = CreateDistanceBox();
        private readonly NumericUpDown _southBox = CreateDistanceBox();
        private readonly NumericUpDown _westBox = CreateDistanceBox();
        private readonly NumericUpDown _northBox = CreateDistanceBox();
        private readonly DataGridView _previewGrid = new DataGridView();
        private readonly Label _previewStatusLabel = new Label();
        /// <summary>
        /// Filtered copy of the supplied standards that all three lists are filled from;
        /// BindStandards rebuilds it on each call.
        /// </summary>
        private readonly List<SmartStandardSelectionItem> _items = new List<SmartStandardSelectionItem>();

        public SmartGeneralPlanDistanceReviewDialog(IReadOnlyList<SmartStandardSelectionItem> standards, GeneralPlanDistanceReviewOptions existingOptions)
        {
            Text = "蓝图设计 - 防火间距检查";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.Sizable;
            ShowInTaskbar = false;
            MaximizeBox = true;
            MinimizeBox = false;
            MinimumSize = new Size(1180, 720);
            // ClientSize must be set before BuildLayout, because the layout sizes its panels and
            // footer from these dimensions and relies on anchors for later resizing.
            ClientSize = new Size(1260, 760);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.White;
            // Order matters: the lists must exist and be filled before LoadExisting can tick items
            // by id, and the final UpdatePreview is needed because check events raised before the
            // window handle exists are dropped by QueuePreviewUpdate.
            BuildLayout();
            BindStandards(standards ?? Array.Empty<SmartStandardSelectionItem>());
            LoadExisting(existingOptions);
            UpdatePreview();
        }

        private void BuildLayout()
        {
            Controls.Clear();

            Controls.Add(new Label
            {
                Text = "防火间距检查",
                Location = new Point(16, 14),
                Size = new Size(240, 28),
                Font = new Font(Font.FontFamily, 12F, FontStyle.Bold)
            });
            Controls.Add(new Label
            {
                Text = "左侧勾选规范，中间输入东南西北退红线距离，开始核查后会同步生成退让线并弹出检查清单。",
                Location = new Point(18, 42),
                Size = new Size(980, 24),
                ForeColor = Color.FromArgb(88, 88, 88)
            });

            // Three columns: the absolute 270-pixel middle column is reserved first and the 38/62
            // percent columns share what remains. The height leaves room for the header labels
            // above and the 52-pixel footer band below.
            var split = new TableLayoutPanel { Location = new Point(16, 74), Size = new Size(ClientSize.Width - 32, ClientSize.Height - 136), Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right, ColumnCount = 3, RowCount = 1 };
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 38F));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 270F));
            split.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 62F));
            Controls.Add(split);

            var standardsPanel = CreatePanelContainer();
            var retreatPanel = CreatePanelContainer();
            var previewPanel = CreatePanelContainer();
            split.Controls.Add(standardsPanel, 0, 0);
            split.Controls.Add(retreatPanel, 1, 0);
            split.Controls.Add(previewPanel, 2, 0);

            BuildStandardsPanel(standardsPanel);
            BuildRetreatPanel(retreatPanel);
            BuildPreviewPanel(previewPanel);

            var footer = new Panel { Location = new Point(16, ClientSize.Height - 52), Size = new Size(ClientSize.Width - 32, 36), Anchor = AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right };
            Controls.Add(footer);

            var cancelButton = CreateButton("取消", false);
            // Buttons are laid out right to left at 148-pixel steps (138 wide plus a 10-pixel
            // gap): Cancel at width-138, Confirm at width-286, Reset at width-434.
            cancelButton.Location = new Point(footer.Width - 138, 2);
            cancelButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            cancelButton.Click += (sender, args) =>
            {
                // Setting DialogResult is what a ShowDialog caller reads; Result is left as it
                // was.
                DialogResult = DialogResult.Cancel;
                Close();
            };
            footer.Controls.Add(cancelButton);

            var confirmButton = CreateButton("开始核查", true);
            confirmButton.Location = new Point(footer.Width - 286, 2);
            confirmButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            confirmButton.Click += (sender, args) => Confirm();
            footer.Controls.Add(confirmButton);

            var resetButton = CreateButton("重置", false);
            resetButton.Location = new Point(footer.Width - 434, 2);
            resetButton.Anchor = AnchorStyles.Top | AnchorStyles.Right;
            resetButton.Click += (sender, args) => ResetInputs();
            footer.Controls.Add(resetButton);
        }

        private void BuildStandardsPanel(Panel host)
        {
            host.Controls.Add(CreateTitleLabel("规范文件勾选", 12, 12));

            var commonGroup = CreateGroupBox("通用规范", 14, 44, host.Width - 28, 180);
            commonGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _commonStandardList.Dock = DockStyle.Fill;
            commonGroup.Controls.Add(_commonStandardList);
            host.Controls.Add(commonGroup);

            var professionalGroup = CreateGroupBox("专业规范", 14, 232, host.Width - 28, 180);
            professionalGroup.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _professionalStandardList.Dock = DockStyle.Fill;
            professionalGroup.Controls.Add(_professionalStandardList);
            host.Controls.Add(professionalGroup);

            // Fills the rest of the host below its top of 420 with a 14-pixel bottom margin, but
            // never shrinks below 180 pixels; for a 700-pixel host that is 700-434 = 266.
            var guideGroup = CreateGroupBox("导则/政策", 14, 420, host.Width - 28, Math.Max(180, host.Height - 434));
            guideGroup.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _guideStandardList.Dock = DockStyle.Fill;
            guideGroup.Controls.Add(_guideStandardList);
            host.Controls.Add(guideGroup);

            // ItemCheck fires before the checked state changes, so CheckedItems would still hold
            // the old set; queueing the refresh lets the count include the click that raised the
            // event.
            _commonStandardList.ItemCheck += (sender, args) => QueuePreviewUpdate();
            _professionalStandardList.ItemCheck += (sender, args) => QueuePreviewUpdate();
            _guideStandardList.ItemCheck += (sender, args) => QueuePreviewUpdate();
        }

        private void BuildRetreatPanel(Panel host)
        {
            host.Controls.Add(CreateTitleLabel("退红线条件（米）", 12, 12));
            var fields = new TableLayoutPanel
            {
                Location = new Point(14, 46),
                Size = new Size(host.Width - 28, 64),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ColumnCount = 4,
                RowCount = 2
            };
            // Four equal 25 percent columns, one per direction; row 0 holds the caption and row 1
            // the input.
            for (var index = 0; index < 4; index++)
            {
                fields.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 25F));
            }
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 24F));
            fields.RowStyles.Add(new RowStyle(SizeType.Absolute, 32F));
            host.Controls.Add(fields);

            AddRetreatField(fields, 0, "东侧", _eastBox);
            AddRetreatField(fields, 1, "南侧", _southBox);
            AddRetreatField(fields, 2, "西侧", _westBox);
            AddRetreatField(fields, 3, "北侧", _northBox);

            // ValueChanged fires after Value is updated, so these boxes can refresh the summary
            // directly without queueing.
            _eastBox.ValueChanged += (sender, args) => UpdatePreview();
            _southBox.ValueChanged += (sender, args) => UpdatePreview();
            _westBox.ValueChanged += (sender, args) => UpdatePreview();
            _northBox.ValueChanged += (sender, args) => UpdatePreview();

            host.Controls.Add(new Label
            {
                Text = "这里不再显示退让红线预览。输入东南西北退距后，点击开始核查会直接在图纸中生成对应退让线。",
                Location = new Point(14, 126),
                Size = new Size(host.Width - 28, 52),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = Color.FromArgb(88, 88, 88)
            });
        }

        private void BuildPreviewPanel(Panel host)
        {
            host.Controls.Add(CreateTitleLabel("检查预览", 12, 12));

            _previewGrid.Location = new Point(14, 44);
            _previewGrid.Size = new Size(host.Width - 28, 450);
            _previewGrid.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _previewGrid.BackgroundColor = Color.White;
            _previewGrid.BorderStyle = BorderStyle.FixedSingle;
            // Columns are declared by hand and the grid is read-only; UpdatePreview clears its
            // rows on each refresh.
            _previewGrid.AutoGenerateColumns = false;
            _previewGrid.AllowUserToAddRows = false;
            _previewGrid.AllowUserToDeleteRows = false;
            _previewGrid.AllowUserToResizeRows = false;
            _previewGrid.ReadOnly = true;
            _previewGrid.RowHeadersVisible = false;
            _previewGrid.EnableHeadersVisualStyles = false;
            _previewGrid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(238, 244, 252);
            _previewGrid.ColumnHeadersDefaultCellStyle.Font = new Font(Font.FontFamily, 9F, FontStyle.Bold);
            _previewGrid.ColumnHeadersHeight = 32;
            _previewGrid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _previewGrid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill;
            _previewGrid.Columns.Add(CreateColumn("Sequence", "序号"));
            _previewGrid.Columns.Add(CreateColumn("ObjectA", "对象A"));
            _previewGrid.Columns.Add(CreateColumn("ObjectB", "对象B"));
            _previewGrid.Columns.Add(CreateColumn("Actual", "实际间距"));
            _previewGrid.Columns.Add(CreateColumn("Required", "规范间距"));
            _previewGrid.Columns.Add(CreateColumn("Standard", "规范名"));
            _previewGrid.Columns.Add(CreateColumn("ClauseNo", "条文号"));
            _previewGrid.Columns.Add(CreateColumn("ClauseText", "条文内容"));
            host.Controls.Add(_previewGrid);

            // The status label sits under the 450-pixel grid (44 + 450 + 12 = 506) and stretches
            // with the panel through its anchors.
            _previewStatusLabel.Location = new Point(14, 506);
            _previewStatusLabel.Size = new Size(host.Width - 28, host.Height - 520);
            _previewStatusLabel.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _previewStatusLabel.ForeColor = Color.FromArgb(60, 60, 60);
            host.Controls.Add(_previewStatusLabel);
        }

        private void BindStandards(IEnumerable<SmartStandardSelectionItem> standards)
        {
            _items.Clear();
            // Null entries and items with a blank StandardId are dropped, so every listed item has
            // an id that LoadExisting and Confirm can match.
            _items.AddRange((standards ?? Enumerable.Empty<SmartStandardSelectionItem>()).Where(item => item != null && !string.IsNullOrWhiteSpace(item.StandardId)));

            BindStandardList(_commonStandardList, DistanceGroupCommon);
            BindStandardList(_professionalStandardList, DistanceGroupProfessional);
            BindStandardList(_guideStandardList, DistanceGroupGuide);
        }

        /// <summary>
        /// Replaces the list contents with the matching items sorted by DisplayText, ignoring case;
        /// any ticks already in that list are lost.
        /// </summary>
        private void BindStandardList(CheckedListBox list, string groupName)
        {
            list.Items.Clear();
            foreach (var item in _items
                .Where(current => string.Equals((current.GroupName ?? string.Empty).Trim(), groupName, StringComparison.OrdinalIgnoreCase))
                .OrderBy(current => current.DisplayText, StringComparer.OrdinalIgnoreCase))
            {
                list.Items.Add(item);
            }
        }

        private void LoadExisting(GeneralPlanDistanceReviewOptions options)
        {
            // With no earlier options the dialog keeps its defaults: nothing ticked and all four
            // distances at 0.
            if (options == null)
            {
                return;
            }

            // Ids are matched ignoring case, so a saved "abc" re-ticks an item whose StandardId is
            // "ABC".
            var selectedIds = new HashSet<string>(options.SelectedStandardIds ?? new List<string>(), StringComparer.OrdinalIgnoreCase);
            SetCheckedItems(_commonStandardList, selectedIds);
            SetCheckedItems(_professionalStandardList, selectedIds);
            SetCheckedItems(_guideStandardList, selectedIds);
            // NumericUpDown rejects values outside Minimum..Maximum, so each stored distance is
            // clamped first: -5 becomes 0 and 12000 becomes 10000.
            _eastBox.Value = Clamp((decimal)options.RetreatEastMeters, _eastBox.Minimum, _eastBox.Maximum);
            _southBox.Value = Clamp((decimal)options.RetreatSouthMeters, _southBox.Minimum, _southBox.Maximum);
            _westBox.Value = Clamp((decimal)options.RetreatWestMeters, _westBox.Minimum, _westBox.Maximum);
            _northBox.Value = Clamp((decimal)options.RetreatNorthMeters, _northBox.Minimum, _northBox.Maximum);
        }

        private void Confirm()
        {
            var checkedItems = GetCheckedItems().ToList();
            // Blocks confirmation with a notice while nothing is ticked; the dialog stays open and
            // Result keeps its previous value.
            if (checkedItems.Count == 0)
            {
                MessageBox.Show(this, "请至少勾选一个规范后再开始核查。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            Result = new GeneralPlanDistanceReviewOptions
            {
                SelectedStandardIds = checkedItems.Select(item => item.StandardId ?? string.Empty).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                SelectedStandardLabels = checkedItems.Select(item => item.DisplayText ?? item.StandardId ?? string.Empty).Where(value => !string.IsNullOrWhiteSpace(value)).Distinct(StringComparer.OrdinalIgnoreCase).ToList(),
                RetreatEastMeters = (double)_eastBox.Value,
                RetreatSouthMeters = (double)_southBox.Value,
                RetreatWestMeters = (double)_westBox.Value,
                RetreatNorthMeters = (double)_northBox.Value
            };
            // Result is assigned before DialogResult so the caller sees the new options as soon as
            // ShowDialog returns OK.
            DialogResult = DialogResult.OK;
            Close();
        }

        private IEnumerable<SmartStandardSelectionItem> GetCheckedItems()
        {
            // Yields checked items in list order: common first, then professional, then guide;
            // Cast is safe because BindStandardList adds only SmartStandardSelectionItem entries.
            return _commonStandardList.CheckedItems.Cast<SmartStandardSelectionItem>()
                .Concat(_professionalStandardList.CheckedItems.Cast<SmartStandardSelectionItem>())
                .Concat(_guideStandardList.CheckedItems.Cast<SmartStandardSelectionItem>());
        }

        private void ResetInputs()
        {
            // Each SetItemChecked raises ItemCheck and queues a refresh; those run after this
            // method and recompute the same summary.
            for (var index = 0; index < _commonStandardList.Items.Count; index++)
            {
                _commonStandardList.SetItemChecked(index, false);
            }
            for (var index = 0; index < _professionalStandardList.Items.Count; index++)
            {
                _professionalStandardList.SetItemChecked(index, false);
            }
            for (var index = 0; index < _guideStandardList.Items.Count; index++)
            {
                _guideStandardList.SetItemChecked(index, false);
            }
            _eastBox.Value = 0M;
            _southBox.Value = 0M;
            _westBox.Value = 0M;
            _northBox.Value = 0M;
            // Called explicitly because setting a box that is already 0 raises no ValueChanged,
            // and the queued check refreshes run only later.
            UpdatePreview();
        }

        private void UpdatePreview()
        {
            _previewGrid.Rows.Clear();
            // Uses the format 0.## so trailing zeros drop: 3.50 prints as 3.5 and 0 as 0.
            _previewStatusLabel.Text = $"已勾选规范: {GetCheckedItems().Count()}{Environment.NewLine}东/南/西/北退红线: {_eastBox.Value:0.##} / {_southBox.Value:0.##} / {_westBox.Value:0.##} / {_northBox.Value:0.##} m{Environment.NewLine}{Environment.NewLine}开始核查后会弹出正式检查清单，并在图纸中生成退让线。";
        }

        private void QueuePreviewUpdate()
        {
            // A deferred call must not be posted to a disposed form.
            if (IsDisposed)
            {
                return;
            }

            // BeginInvoke needs a window handle; before one exists, as while the constructor
            // restores ticks, the request is skipped and the constructor's own UpdatePreview
            // covers it.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(UpdatePreview));
            }
        }

        private static Panel CreatePanelContainer()
        {
            return new Panel { Dock = DockStyle.Fill, Margin = new Padding(6), BackColor = Color.White, BorderStyle = BorderStyle.FixedSingle };
        }

        private static Label CreateTitleLabel(string text, int left, int top)
        {
            return new Label { Text = text, Location = new Point(left, top), Size = new Size(240, 22), Font = new Font("Microsoft YaHei UI", 10F, FontStyle.Bold), ForeColor = Color.FromArgb(34, 94, 191) };
        }

        private static GroupBox CreateGroupBox(string text, int left, int top, int width, int height)
        {
            return new GroupBox { Text = text, Location = new Point(left, top), Size = new Size(width, height) };
        }

        private static CheckedListBox CreateStandardList()
        {
            return new CheckedListBox { CheckOnClick = true, BorderStyle = BorderStyle.None, IntegralHeight = false, BackColor = Color.White };
        }

        private static NumericUpDown CreateDistanceBox()
        {
            // Allows 0 to 10000 metres with two decimals and a 0.1 step; LoadExisting clamps to
            // this same range.
            return new NumericUpDown { DecimalPlaces = 2, Minimum = 0M, Maximum = 10000M, Increment = 0.1M, Width = 66 };
        }

        private static void AddRetreatField(TableLayoutPanel layout, int columnIndex, string labelText, Control input)
        {
            var label = new Label { Text = labelText, Dock = DockStyle.Fill, TextAlign = ContentAlignment.BottomLeft };
            var host = new Panel { Dock = DockStyle.Fill, Margin = new Padding(0) };
            // The fixed 72-pixel input size here replaces the width set in CreateDistanceBox, and
            // the unit label at x = 76 sits just right of it.
            input.Location = new Point(0, 2);
            input.Size = new Size(72, 24);
            host.Controls.Add(input);
            host.Controls.Add(new Label { Text = "m", AutoSize = true, Location = new Point(76, 5), ForeColor = Color.FromArgb(88, 88, 88) });
            layout.Controls.Add(label, columnIndex, 0);
            layout.Controls.Add(host, columnIndex, 1);
        }

        /// <summary>
        /// Only ticks matching items and never clears existing ticks, so it adds to whatever is
        /// already checked; items with a null StandardId are compared as an empty string.
        /// </summary>
        private static void SetCheckedItems(CheckedListBox list, ISet<string> selectedIds)
        {
            if (selectedIds == null)
            {
                return;
            }

            for (var index = 0; index < list.Items.Count; index++)
            {
                if (list.Items[index] is SmartStandardSelectionItem item && selectedIds.Contains(item.StandardId ?? string.Empty))
                {
                    list.SetItemChecked(index, true);
                }
            }
        }

        private static Button CreateButton(string text, bool primary)
        {
            return new Button { Text = text, Size = new Size(138, 32), FlatStyle = FlatStyle.Flat, BackColor = primary ? Color.FromArgb(46, 111, 223) : Color.White, ForeColor = primary ? Color.White : Color.FromArgb(28, 85, 186) };
        }

        private static DataGridViewTextBoxColumn CreateColumn(string name, string title)
        {
            return new DataGridViewTextBoxColumn { Name = name, HeaderText = title, ReadOnly = true, SortMode = DataGridViewColumnSortMode.NotSortable };
        }

        /// <summary>
        /// Returns min for values below it and max for values above it, so Clamp(12000, 0, 10000)
        /// gives 10000; it assumes min is not greater than max.
        /// </summary>
        private static decimal Clamp(decimal value, decimal min, decimal max)
        {
            if (value < min)
            {
                return min;
            }
            if (value > max)
            {
                return max;
            }
            return value;
        }
    }
}
