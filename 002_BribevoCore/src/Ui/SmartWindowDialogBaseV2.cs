/*
 * A generic WinForms dialog that lists door and window items in a grid, edits the selected item's
 * parameters in a side panel and draws a scaled elevation thumbnail of it. Items can be any
 * reference type: values are read and written by property name through reflection, so a missing
 * property reads as empty or 0 and a write to it is skipped. Data enters through LoadItems into a
 * BindingList bound to the grid. Selecting a row fills the editor; edits in the editor or the grid
 * are written back into the item, stamped and saved as a whole list through the adapter. Two flags
 * stop the control event handlers from treating the form's own control updates as user edits.
 * Extraction, saving, template-library work and drawing picks are all delegated to the adapter.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using System.Reflection;

namespace Bribevo.Core.Ui
{
    public abstract class SmartWindowDialogBaseV2<TItem> : Form where TItem : class
    {
        private readonly ISmartWindowDialogAdapter<TItem> _adapter;
        /// <summary>
        /// Bound as the grid's DataSource, so grid row i shows _items[i]; GridCellValueChanged
        /// indexes this list by row number on that basis.
        /// </summary>
        private readonly BindingList<TItem> _items = new BindingList<TItem>();
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _statusLabel = new Label();
        private readonly ComboBox _winNoComboBox = new ComboBox();
        private readonly TextBox _holeWTextBox = new TextBox();
        private readonly TextBox _holeHTextBox = new TextBox();
        private readonly ComboBox _windowStyleComboBox = new ComboBox();
        private readonly ComboBox _openModeComboBox = new ComboBox();
        private readonly ComboBox _hasTransomComboBox = new ComboBox();
        private readonly TextBox _detailPathTextBox = new TextBox();
        private readonly TextBox _bindingSummaryTextBox = new TextBox();
        private readonly TextBox _transHTextBox = new TextBox();
        private readonly TextBox _sashHTextBox = new TextBox();
        /// <summary>
        /// The three leaf arrays are sized to four, the most leaves the editor and preview ever
        /// show after clamping.
        /// </summary>
        private readonly TextBox[] _leafTextBoxes = new TextBox[4];
        private readonly Label[] _leafLabels = new Label[4];
        private readonly Label[] _leafUnitLabels = new Label[4];
        private readonly Panel _previewPanel = new Panel();

        /// <summary>
        /// True while LoadItems replaces the list; the editor load, editor write-back and grid
        /// value handler all return early while it is set.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// True while LoadEditorFromCurrentItem fills the controls, so their TextChanged and
        /// SelectedIndexChanged handlers don't write the values straight back into the item.
        /// </summary>
        private bool _loadingEditor;

        /// <summary>
        /// Throws ArgumentNullException for a null adapter and builds every control up front, so
        /// the form is complete before LoadItems is called.
        /// </summary>
        protected SmartWindowDialogBaseV2(ISmartWindowDialogAdapter<TItem> adapter)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            Text = "蓝山工作室 - 智慧门窗";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(1240, 780);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.FromArgb(242, 242, 242);
            BuildLayout();
        }

        /// <summary>
        /// A null list is treated as empty and null entries are dropped. The rest are ordered by
        /// WinNo with a case-insensitive ordinal compare, so "c2", "B1", "a3" load as a3, B1, c2.
        /// The list holds the caller's item objects themselves, so later edits change those
        /// objects.
        /// </summary>
        public void LoadItems(List<TItem> items)
        {
            _loading = true;
            try
            {
                _items.Clear();
                foreach (var item in (items ?? new List<TItem>())
                    .Where(item => item != null)
                    .OrderBy(item => GetString(item, "WinNo"), StringComparer.OrdinalIgnoreCase))
                {
                    _items.Add(item);
                }

                RebuildWinNoList();
                EnsureGridSelection();
                // The flag is cleared before this call so the editor is filled from the item
                // selected after the rebuild.
                _loading = false;
                LoadEditorFromCurrentItem();
                _statusLabel.Text = string.Format("已加载 {0} 条门窗数据，当前母版库 {1} 条。",
                    _items.Count,
                    _adapter.GetTemplateCount());
            }
            finally
            {
                // Also clears the flag when the adapter call in the status text throws, so the
                // handlers don't stay blocked.
                _loading = false;
            }
        }

        /// <summary>
        /// All positions are fixed pixel coordinates laid out for the 1240×780 client area set in
        /// the constructor.
        /// </summary>
        private void BuildLayout()
        {
            Controls.Add(new Label { Text = "智慧门窗", Location = new Point(22, 14), Size = new Size(180, 30), Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold, GraphicsUnit.Point) });
            Controls.Add(new Label { Text = "提取门窗表、编辑参数、绑定旧版母版库，并按参数化母版批量生成门窗立面详图。", Location = new Point(22, 44), Size = new Size(1090, 24), ForeColor = Color.FromArgb(80, 80, 80) });

            // The extract action runs while the form is hidden, and its result replaces the grid
            // contents through LoadItems.
            AddTopButton("一键提取所有门窗数据", 22, 78, 176, delegate { RunAndReload(_adapter.ExtractAndMerge, "门窗表提取完成。"); });
            AddTopButton("一键批量插入所有详图", 210, 78, 176, delegate { InsertCheckedDetails(); });
            AddTopButton("门窗母版入库", 398, 78, 130, delegate { ImportTemplateLibrary(); });
            AddTopButton("管理母版库", 540, 78, 118, delegate { ManageTemplateLibrary(); });

            _statusLabel.Location = new Point(22, 116);
            _statusLabel.Size = new Size(1190, 24);
            _statusLabel.BorderStyle = BorderStyle.FixedSingle;
            _statusLabel.BackColor = Color.White;
            _statusLabel.Padding = new Padding(8, 3, 8, 0);
            Controls.Add(_statusLabel);

            var gridGroup = new GroupBox { Text = "门窗列表", Location = new Point(18, 148), Size = new Size(452, 566) };
            Controls.Add(gridGroup);
            _grid.Location = new Point(14, 26);
            _grid.Size = new Size(422, 526);
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            // With auto-generation off, the grid shows only the columns BuildColumns adds, each
            // tied to an item property through DataPropertyName.
            _grid.AutoGenerateColumns = false;
            _grid.BackgroundColor = Color.White;
            _grid.BorderStyle = BorderStyle.FixedSingle;
            _grid.DataSource = _items;
            // Committing on the dirty-state change makes check box and combo box edits raise
            // CellValueChanged at once instead of when the cell loses focus.
            _grid.CurrentCellDirtyStateChanged += GridCurrentCellDirtyStateChanged;
            _grid.CellValueChanged += GridCellValueChanged;
            // After a binding reset the grid may have no current cell; this puts it back on the
            // first row.
            _grid.DataBindingComplete += delegate { EnsureGridSelection(); };
            _grid.SelectionChanged += delegate { LoadEditorFromCurrentItem(); };
            BuildColumns();
            gridGroup.Controls.Add(_grid);

            var editorGroup = new GroupBox { Text = "详图参数", Location = new Point(482, 148), Size = new Size(740, 566) };
            Controls.Add(editorGroup);
            BuildEditor(editorGroup);

            var backButton = new Button { Text = "返回上一页", Location = new Point(1020, 726), Size = new Size(96, 30) };
            // The form is hidden before control passes to the host and is closed in the finally
            // block, so it closes even when ReturnToMainModules throws; the exception still
            // propagates.
            backButton.Click += delegate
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
            Controls.Add(backButton);

            // Registered as CancelButton, so Esc also closes the dialog with DialogResult.Cancel.
            var closeButton = new Button { Text = "关闭", Location = new Point(1128, 726), Size = new Size(80, 30), DialogResult = DialogResult.Cancel };
            Controls.Add(closeButton);
            CancelButton = closeButton;
        }

        private void BuildEditor(Control parent)
        {
            AddLabel(parent, "门窗编号", 20, 32);
            _winNoComboBox.Location = new Point(96, 28);
            _winNoComboBox.Size = new Size(164, 26);
            _winNoComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // While the editor is loading, this combo is set from the item, so the handler
            // returns. A user pick moves the grid to the matching row; the resulting
            // SelectionChanged then reloads the editor.
            _winNoComboBox.SelectedIndexChanged += delegate
            {
                if (_loadingEditor)
                {
                    return;
                }
                SelectGridByWinNo(_winNoComboBox.SelectedItem as string);
            };
            parent.Controls.Add(_winNoComboBox);

            AddLabel(parent, "洞口宽", 270, 32);
            _holeWTextBox.Location = new Point(360, 30);
            _holeWTextBox.Size = new Size(62, 24);
            // Hole width and height are display-only here; they are changed only through the grid
            // or the adapter.
            _holeWTextBox.ReadOnly = true;
            parent.Controls.Add(_holeWTextBox);
            AddLabel(parent, "mm", 426, 32);
            AddLabel(parent, "洞口高", 458, 32);
            _holeHTextBox.Location = new Point(548, 30);
            _holeHTextBox.Size = new Size(62, 24);
            _holeHTextBox.ReadOnly = true;
            parent.Controls.Add(_holeHTextBox);
            AddLabel(parent, "mm", 614, 32);

            AddLabel(parent, "窗样式", 20, 72);
            // ConfigureCombo also hooks each combo to ApplyEditorToCurrentItem, so every pick is
            // written to the item and saved.
            ConfigureCombo(_windowStyleComboBox, parent, 116, 68, 122, new[] { "单开", "双开", "三开", "四开" });
            AddLabel(parent, "开启方式", 236, 72);
            ConfigureCombo(_openModeComboBox, parent, 334, 68, 120, new[] { "平开", "推拉", "上悬" });
            AddLabel(parent, "是否有亮子", 450, 72);
            ConfigureCombo(_hasTransomComboBox, parent, 562, 68, 74, new[] { "否", "是" });

            AddTopButtonTo(parent, "详图立面拾取", 20, 108, 116, delegate { PickDetailDrawing(); });
            _detailPathTextBox.Location = new Point(146, 110);
            _detailPathTextBox.Size = new Size(560, 24);
            _detailPathTextBox.ReadOnly = true;
            parent.Controls.Add(_detailPathTextBox);

            AddTopButtonTo(parent, "拾取图中块", 20, 146, 116, delegate { PickCurrentSourceBlock(); });
            _bindingSummaryTextBox.Location = new Point(146, 148);
            _bindingSummaryTextBox.Size = new Size(560, 24);
            _bindingSummaryTextBox.ReadOnly = true;
            parent.Controls.Add(_bindingSummaryTextBox);

            parent.Controls.Add(new Label { Text = "缩略预览", Location = new Point(422, 184), Size = new Size(88, 22), ForeColor = Color.FromArgb(80, 80, 80) });
            _previewPanel.Location = new Point(486, 210);
            _previewPanel.Size = new Size(224, 180);
            _previewPanel.BackColor = Color.White;
            _previewPanel.BorderStyle = BorderStyle.FixedSingle;
            _previewPanel.Paint += PreviewPanelPaint;
            parent.Controls.Add(_previewPanel);

            AddLabel(parent, "亮子高", 20, 202);
            _transHTextBox.Location = new Point(92, 202);
            _transHTextBox.Size = new Size(88, 24);
            // Fires on each keystroke, and every accepted change saves the whole list through the
            // adapter.
            _transHTextBox.TextChanged += delegate { ApplyEditorToCurrentItem(); };
            parent.Controls.Add(_transHTextBox);
            AddLabel(parent, "mm", 184, 202);

            AddLabel(parent, "开启扇高", 20, 242);
            _sashHTextBox.Location = new Point(92, 242);
            _sashHTextBox.Size = new Size(88, 24);
            // Read-only because UpdateDerivedEditorState computes it from the hole height and the
            // transom height.
            _sashHTextBox.ReadOnly = true;
            _sashHTextBox.BackColor = Color.FromArgb(245, 245, 245);
            parent.Controls.Add(_sashHTextBox);
            AddLabel(parent, "mm", 184, 242);

            // Lays the four leaf fields out in a two-by-two grid: index 0 at x 20, y 292; index 1
            // at x 214, y 292; index 2 at x 20, y 334; index 3 at x 214, y 334.
            for (var i = 0; i < 4; i++)
            {
                var column = i % 2;
                var row = i / 2;
                var y = 292 + row * 42;
                var x = 20 + column * 194;
                var textX = 92 + column * 194;
                var unitX = 184 + column * 194;
                // This numbered caption is only the starting text; UpdateDerivedEditorState
                // replaces it through ResolveLeafLabel.
                _leafLabels[i] = AddLabel(parent, "扇" + (i + 1).ToString(CultureInfo.InvariantCulture) + "宽", x, y);
                _leafTextBoxes[i] = new TextBox { Location = new Point(textX, y), Size = new Size(88, 24) };
                _leafTextBoxes[i].TextChanged += delegate { ApplyEditorToCurrentItem(); };
                parent.Controls.Add(_leafTextBoxes[i]);
                _leafUnitLabels[i] = AddLabel(parent, "mm", unitX, y);
            }

            parent.Controls.Add(new Label { Text = "母版库已接回：可将当前门窗参数入库为旧版母版，也可管理历史母版、拾取详图路径和绑定图中块。", Location = new Point(20, 430), Size = new Size(670, 40), ForeColor = Color.FromArgb(90, 90, 90) });
            parent.Controls.Add(new Label { Text = "批量出详图仍走当前参数化立面链路；母版库主要用于规则复用、模板绑定和旧版数据延续。", Location = new Point(20, 472), Size = new Size(670, 40), ForeColor = Color.FromArgb(90, 90, 90) });
        }

        /// <summary>
        /// Each DataPropertyName must match a property on TItem for the column to show a value. The
        /// binding column is read-only, and the two combo columns offer the same fixed choices as
        /// the editor combos.
        /// </summary>
        private void BuildColumns()
        {
            _grid.Columns.Clear();
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "出图", DataPropertyName = "IsChecked", Width = 52 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "编号", DataPropertyName = "WinNo", Width = 86 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "洞口宽", DataPropertyName = "HoleW", Width = 72 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "洞口高", DataPropertyName = "HoleH", Width = 72 });
            _grid.Columns.Add(CreateComboColumn("样式", "WindowStyle", new[] { "单开", "双开", "三开", "四开" }, 62));
            _grid.Columns.Add(CreateComboColumn("开启", "OpenMode", new[] { "平开", "推拉", "上悬" }, 62));
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "绑定", DataPropertyName = "Remark", Width = 88, ReadOnly = true });
        }

        /// <summary>
        /// The list is saved first so the adapter sees the latest edits. It then receives a new
        /// list holding the same items, while the form is hidden. The form is shown again in
        /// finally, even when the insert throws.
        /// </summary>
        private void InsertCheckedDetails()
        {
            PersistCurrentItems();
            Hide();
            try
            {
                var insertedCount = _adapter.InsertCheckedDetailsWithDefaultPoint(_items.ToList());
                _statusLabel.Text = string.Format("已插入 {0} 樘门窗详图。", insertedCount);
            }
            finally
            {
                Show();
                BringToFront();
            }
        }

        /// <summary>
        /// LoadItems writes its own status, which this method then overwrites with the success text
        /// and the template count. If the action throws, the items stay as they were and the form
        /// is still shown again.
        /// </summary>
        private void RunAndReload(Func<List<TItem>> action, string successText)
        {
            Hide();
            try
            {
                LoadItems(action());
                _statusLabel.Text = successText + " 当前母版库 " + _adapter.GetTemplateCount().ToString(CultureInfo.InvariantCulture) + " 条。";
            }
            finally
            {
                Show();
                BringToFront();
            }
        }

        /// <summary>
        /// Does nothing during LoadItems; LoadItems calls it itself once the list and selection are
        /// in place.
        /// </summary>
        private void LoadEditorFromCurrentItem()
        {
            if (_loading)
            {
                return;
            }

            var item = CurrentItem;
            _loadingEditor = true;
            try
            {
                // With no item, the text fields and the number selection are cleared; the style,
                // mode and transom combos keep their last values.
                if (item == null)
                {
                    _winNoComboBox.SelectedIndex = -1;
                    foreach (var box in new Control[] { _holeWTextBox, _holeHTextBox, _transHTextBox, _sashHTextBox, _detailPathTextBox, _bindingSummaryTextBox })
                    {
                        box.Text = string.Empty;
                    }
                    foreach (var leaf in _leafTextBoxes)
                    {
                        leaf.Text = string.Empty;
                    }
                    return;
                }

                var winNo = GetString(item, "WinNo");
                // Blank numbers never enter the combo (see RebuildWinNoList), so for such an item
                // the combo keeps its previous selection.
                if (_winNoComboBox.Items.Contains(winNo))
                {
                    _winNoComboBox.SelectedItem = winNo;
                }

                _holeWTextBox.Text = FormatNumber(GetDouble(item, "HoleW"));
                _holeHTextBox.Text = FormatNumber(GetDouble(item, "HoleH"));
                // Values pass through the adapter's normalizers before display, and SetComboValue
                // adds any result the combo does not yet list, so the selection always lands.
                SetComboValue(_windowStyleComboBox, _adapter.NormalizeWindowStyle(GetString(item, "WindowStyle")));
                SetComboValue(_openModeComboBox, _adapter.NormalizeOpenMode(GetString(item, "OpenMode")));
                SetComboValue(_hasTransomComboBox, _adapter.NormalizeHasTransom(GetString(item, "HasTransom")));
                _transHTextBox.Text = FormatNumber(GetDouble(item, "TransH"));
                for (var i = 0; i < _leafTextBoxes.Length; i++)
                {
                    _leafTextBoxes[i].Text = FormatNumber(GetDouble(item, "Leaf" + (i + 1).ToString(CultureInfo.InvariantCulture) + "W"));
                }
                var detailPath = _adapter.GetDetailPathSummary(item);
                // When the adapter returns a blank path, the box shows a fixed prefix plus
                // style/mode/transom, for example "参数化母版预览 - 双开/平开/否".
                _detailPathTextBox.Text = string.IsNullOrWhiteSpace(detailPath) ? "参数化母版预览 - " + BuildTypeText(item) : detailPath;
                _bindingSummaryTextBox.Text = _adapter.GetBindingSummary(item);
            }
            finally
            {
                _loadingEditor = false;
            }

            // Runs after the flag is cleared. It changes only visibility, captions and the
            // read-only sash height, and none of those controls has a handler that writes back.
            UpdateDerivedEditorState();
            _previewPanel.Invalidate();
        }

        /// <summary>
        /// Copies every editor field into the current item, not just the one that changed. Text
        /// goes through ParseNumber and combo text through the adapter's normalizers. The item is
        /// then flagged as locked and time-stamped, and the whole list is saved. Ignored during
        /// either load phase and when there is no item.
        /// </summary>
        private void ApplyEditorToCurrentItem()
        {
            if (_loading || _loadingEditor)
            {
                return;
            }

            var item = CurrentItem;
            if (item == null)
            {
                return;
            }

            SetValue(item, "HoleW", ParseNumber(_holeWTextBox.Text));
            SetValue(item, "HoleH", ParseNumber(_holeHTextBox.Text));
            SetValue(item, "WindowStyle", _adapter.NormalizeWindowStyle(_windowStyleComboBox.SelectedItem as string));
            SetValue(item, "OpenMode", _adapter.NormalizeOpenMode(_openModeComboBox.SelectedItem as string));
            SetValue(item, "HasTransom", _adapter.NormalizeHasTransom(_hasTransomComboBox.SelectedItem as string));
            SetValue(item, "TransH", ParseNumber(_transHTextBox.Text));
            for (var i = 0; i < _leafTextBoxes.Length; i++)
            {
                SetValue(item, "Leaf" + (i + 1).ToString(CultureInfo.InvariantCulture) + "W", ParseNumber(_leafTextBoxes[i].Text));
            }
            // Set on every editor write; the timestamp below uses local time in a fixed invariant
            // year-month-day hour:minute:second pattern.
            SetValue(item, "ParametersLocked", true);
            SetValue(item, "UpdatedTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            UpdateDerivedEditorState();
            _grid.Refresh();
            _previewPanel.Invalidate();
            PersistCurrentItems();
        }

        /// <summary>
        /// Recomputes what follows from the editor's current control values, not from the stored
        /// item. For example, hole 2100 with a 600 transom gives a sash height of 1500. A transom
        /// of 2400 clamps to 0, which FormatNumber shows as blank. Without a transom, the sash
        /// height equals the hole height.
        /// </summary>
        private void UpdateDerivedEditorState()
        {
            if (CurrentItem == null)
            {
                return;
            }

            var holeHeight = ParseNumber(_holeHTextBox.Text);
            var transHeight = ParseNumber(_transHTextBox.Text);
            // The transom box is only shown and enabled when the normalized transom choice equals
            // "是".
            var hasTransom = _adapter.NormalizeHasTransom(_hasTransomComboBox.SelectedItem as string) == "是";
            _transHTextBox.Enabled = hasTransom;
            _transHTextBox.Visible = hasTransom;
            _sashHTextBox.Text = hasTransom
                ? FormatNumber(Math.Max(0, holeHeight - transHeight))
                : FormatNumber(holeHeight);
            // The adapter's count is clamped to 1..4, so a result of 0 still shows one leaf field
            // and 6 shows four.
            var leafCount = Math.Max(1, Math.Min(4, _adapter.GetLeafCount(_windowStyleComboBox.SelectedItem as string)));
            for (var i = 0; i < _leafTextBoxes.Length; i++)
            {
                var visible = i < leafCount;
                _leafLabels[i].Visible = visible;
                _leafTextBoxes[i].Visible = visible;
                _leafUnitLabels[i].Visible = visible;
                _leafLabels[i].Text = ResolveLeafLabel(leafCount, i);
            }
        }

        /// <summary>
        /// Draws the stored item, not the unsaved editor text, fitted inside the panel minus an 18
        /// px margin. For a 224×180 panel the area is 188×144. A 1500×2100 hole scales by
        /// min(188/1500, 144/2100) ≈ 0.0686, giving a 103×144 rectangle at (60, 18) with a frame
        /// edge of 6.
        /// </summary>
        private void PreviewPanelPaint(object sender, PaintEventArgs e)
        {
            e.Graphics.Clear(Color.White);
            var item = CurrentItem;
            if (item == null)
            {
                DrawCenteredText(e.Graphics, _previewPanel.ClientRectangle, "请选择门窗编号");
                return;
            }

            // Clamping to 1 keeps the scale division finite when a dimension is missing or zero.
            var holeWidth = Math.Max(GetDouble(item, "HoleW"), 1);
            var holeHeight = Math.Max(GetDouble(item, "HoleH"), 1);
            var padding = 18;
            var drawRect = new Rectangle(padding, padding, _previewPanel.Width - padding * 2, _previewPanel.Height - padding * 2);
            var scale = Math.Min(drawRect.Width / holeWidth, drawRect.Height / holeHeight);
            // Each side is at least 30 px, so very narrow or tall openings still draw as a visible
            // box.
            var width = Math.Max(30, (int)Math.Round(holeWidth * scale));
            var height = Math.Max(30, (int)Math.Round(holeHeight * scale));
            var left = drawRect.Left + (drawRect.Width - width) / 2;
            var top = drawRect.Top + (drawRect.Height - height) / 2;
            var hole = new Rectangle(left, top, width, height);
            // The frame thickness is a sixteenth of the shorter side, kept between 3 and 10 px.
            var edge = Math.Max(3, Math.Min(10, Math.Min(width, height) / 16));
            using (var outerPen = new Pen(Color.FromArgb(30, 30, 30), 2f))
            using (var innerPen = new Pen(Color.FromArgb(60, 60, 60), 1f))
            {
                e.Graphics.DrawRectangle(outerPen, hole);
                var innerFrame = Rectangle.Inflate(hole, -edge, -edge);
                e.Graphics.DrawRectangle(innerPen, innerFrame);

                var hasTransom = _adapter.NormalizeHasTransom(GetString(item, "HasTransom")) == "是";
                var leafTop = innerFrame.Top;
                if (hasTransom)
                {
                    // A positive TransH is scaled and kept at least two edges tall; otherwise a
                    // quarter of the height is used. Either way it is capped at half the inner
                    // frame. In the example above, 600 × 0.0686 ≈ 41, under the cap of 66, so the
                    // leaves start at 24 + 41 + 6 = 71.
                    var transomHeight = GetDouble(item, "TransH") > 0
                        ? Math.Max(edge * 2, (int)Math.Round(GetDouble(item, "TransH") * scale))
                        : Math.Max(edge * 2, height / 4);
                    transomHeight = Math.Min(transomHeight, innerFrame.Height / 2);
                    leafTop = innerFrame.Top + transomHeight + edge;
                    e.Graphics.DrawRectangle(innerPen, innerFrame.Left, leafTop - edge, innerFrame.Width, edge);
                }

                // Uses the stored WindowStyle, clamped to 1..4 like the editor.
                var leafCount = Math.Max(1, Math.Min(4, _adapter.GetLeafCount(GetString(item, "WindowStyle"))));
                var leafHeight = Math.Max(8, innerFrame.Bottom - leafTop);
                // Each gap between leaves is one edge wide. Two leaves in a 91 px inner frame
                // leave 85 px of usable width.
                var totalGap = (leafCount - 1) * edge;
                var usableWidth = Math.Max(leafCount, innerFrame.Width - totalGap);
                var leafWidths = ResolvePreviewLeafWidths(item, leafCount, usableWidth);
                var x = innerFrame.Left;
                for (var i = 0; i < leafCount; i++)
                {
                    // The last leaf takes whatever remains up to the frame's right side, which
                    // absorbs rounding in the proportional widths.
                    var leafWidth = i == leafCount - 1 ? innerFrame.Right - x : Math.Max(8, leafWidths[i]);
                    var rect = new Rectangle(x, leafTop, Math.Max(8, leafWidth), leafHeight);
                    var sashRect = Rectangle.Inflate(rect, -edge, -edge);
                    // Sash outlines and opening marks are skipped when the inset rectangle is 4 px
                    // or less in either direction.
                    if (sashRect.Width > 4 && sashRect.Height > 4)
                    {
                        e.Graphics.DrawRectangle(innerPen, sashRect);
                        DrawOpenLine(e.Graphics, innerPen, sashRect, GetString(item, "OpenMode"), i);
                    }

                    if (i < leafCount - 1)
                    {
                        // Draws the mullion bar in the gap to the right of every leaf except the
                        // last.
                        e.Graphics.DrawRectangle(innerPen, rect.Right, leafTop, edge, leafHeight);
                    }

                    x = rect.Right + edge;
                }
            }
        }

        /// <summary>
        /// Splits the usable width in proportion to the stored Leaf1W..Leaf4W values, using only
        /// the first leafCount of them. For 85 px with widths 900 and 600, the first leaf gets
        /// round(85 × 0.6) = 51 and the last gets the remaining 34. A leaf whose weight is zero
        /// still gets at least 8 px.
        /// </summary>
        private List<int> ResolvePreviewLeafWidths(TItem item, int leafCount, int usableWidth)
        {
            var result = new List<int>();
            if (item == null || leafCount <= 0 || usableWidth <= 0)
            {
                // For degenerate input it returns equal shares, each at least 8 px, and never
                // fewer than one entry.
                return Enumerable.Range(0, Math.Max(1, leafCount)).Select(_ => Math.Max(8, usableWidth / Math.Max(1, leafCount))).ToList();
            }

            var weights = new[]
            {
                Math.Max(0d, GetDouble(item, "Leaf1W")),
                Math.Max(0d, GetDouble(item, "Leaf2W")),
                Math.Max(0d, GetDouble(item, "Leaf3W")),
                Math.Max(0d, GetDouble(item, "Leaf4W"))
            };
            // Non-positive weights are left out of the total. When all are zero, the width is
            // split evenly, for example 85 / 2 = 42 each.
            var totalWeight = weights.Take(leafCount).Where(value => value > 0d).Sum();
            if (totalWeight <= 0d)
            {
                var equalWidth = Math.Max(8, usableWidth / Math.Max(1, leafCount));
                return Enumerable.Range(0, leafCount).Select(_ => equalWidth).ToList();
            }

            var consumed = 0;
            for (var i = 0; i < leafCount; i++)
            {
                var width = i == leafCount - 1
                    ? Math.Max(8, usableWidth - consumed)
                    : Math.Max(8, (int)Math.Round(usableWidth * (weights[i] / totalWeight)));
                result.Add(width);
                consumed += width;
            }
            return result;
        }

        /// <summary>
        /// Picks the symbol by substring of the raw stored mode. Text containing "推" gets two
        /// diagonals through the top and bottom midpoints. Text containing "悬" gets a V from the
        /// top corners to the bottom middle. Anything else gets the casement mark. The "推" test
        /// comes first, so a value containing both characters draws as sliding.
        /// </summary>
        private static void DrawOpenLine(Graphics graphics, Pen pen, Rectangle sash, string openMode, int index)
        {
            var value = openMode ?? string.Empty;
            if (value.Contains("推"))
            {
                var middle = sash.Left + sash.Width / 2;
                graphics.DrawLine(pen, middle, sash.Bottom, sash.Right, sash.Top);
                graphics.DrawLine(pen, middle, sash.Top, sash.Left, sash.Bottom);
                return;
            }
            if (value.Contains("悬"))
            {
                var middle = sash.Left + sash.Width / 2;
                graphics.DrawLine(pen, sash.Left, sash.Top, middle, sash.Bottom);
                graphics.DrawLine(pen, sash.Right, sash.Top, middle, sash.Bottom);
                return;
            }

            // Even-indexed leaves draw lines from the left midpoint to both right corners, and
            // odd-indexed ones mirror this, so a pair of leaves shows opposite marks.
            var centerY = sash.Top + sash.Height / 2;
            if (index % 2 == 0)
            {
                graphics.DrawLine(pen, sash.Left, centerY, sash.Right, sash.Top);
                graphics.DrawLine(pen, sash.Left, centerY, sash.Right, sash.Bottom);
            }
            else
            {
                graphics.DrawLine(pen, sash.Right, centerY, sash.Left, sash.Top);
                graphics.DrawLine(pen, sash.Right, centerY, sash.Left, sash.Bottom);
            }
        }

        /// <summary>
        /// Forces the pending cell edit into the bound item right away; see the subscription in
        /// BuildLayout.
        /// </summary>
        private void GridCurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (_grid.IsCurrentCellDirty)
            {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Skips the list rebuild and header or out-of-range rows. Whatever column changed, even
        /// the check box, the three choice fields are normalized again, the item is flagged and
        /// stamped, the list is saved and the editor is refreshed from the item.
        /// </summary>
        private void GridCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            if (_loading || e.RowIndex < 0 || e.RowIndex >= _items.Count)
            {
                return;
            }
            var item = _items[e.RowIndex];
            SetValue(item, "WindowStyle", _adapter.NormalizeWindowStyle(GetString(item, "WindowStyle")));
            SetValue(item, "OpenMode", _adapter.NormalizeOpenMode(GetString(item, "OpenMode")));
            SetValue(item, "HasTransom", _adapter.NormalizeHasTransom(GetString(item, "HasTransom")));
            SetValue(item, "ParametersLocked", true);
            SetValue(item, "UpdatedTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            PersistCurrentItems();
            LoadEditorFromCurrentItem();
        }
        /// <summary>
        /// Always saves the full list; the status label changes only when non-blank text is passed.
        /// </summary>
        private void PersistCurrentItems(string statusText = null)
        {
            _adapter.SaveItems(_items.ToList());
            if (!string.IsNullOrWhiteSpace(statusText))
            {
                _statusLabel.Text = statusText;
            }
        }

        /// <summary>
        /// Blank numbers are left out, and duplicates appear as separate entries, with selection by
        /// value landing on the first. The previous selection is kept if it still exists; otherwise
        /// the first entry is chosen. Selecting here runs the combo's handler, which is not blocked
        /// by _loading. That moves the grid's current row before EnsureGridSelection runs, while
        /// the editor waits for LoadItems to clear its flag.
        /// </summary>
        private void RebuildWinNoList()
        {
            var selected = _winNoComboBox.SelectedItem as string;
            _winNoComboBox.Items.Clear();
            foreach (var winNo in _items.Select(item => GetString(item, "WinNo")).Where(text => !string.IsNullOrWhiteSpace(text)))
            {
                _winNoComboBox.Items.Add(winNo);
            }
            if (!string.IsNullOrWhiteSpace(selected) && _winNoComboBox.Items.Contains(selected))
            {
                _winNoComboBox.SelectedItem = selected;
                return;
            }
            if (_winNoComboBox.Items.Count > 0)
            {
                _winNoComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Goes to the first row whose WinNo matches case-insensitively. Setting CurrentCell raises
        /// SelectionChanged, which refreshes the editor, and a blank number is ignored.
        /// </summary>
        private void SelectGridByWinNo(string winNo)
        {
            if (string.IsNullOrWhiteSpace(winNo))
            {
                return;
            }
            for (var i = 0; i < _grid.Rows.Count; i++)
            {
                var item = _grid.Rows[i].DataBoundItem as TItem;
                if (item != null && string.Equals(GetString(item, "WinNo"), winNo, StringComparison.OrdinalIgnoreCase))
                {
                    _grid.CurrentCell = _grid.Rows[i].Cells[0];
                    return;
                }
            }
        }
        /// <summary>
        /// The current item may be null here, and the adapter decides whether that succeeds. On
        /// success, the list is saved with the adapter's status, then the editor and grid are
        /// redrawn to show whatever the adapter changed on the item.
        /// </summary>
        private void ImportTemplateLibrary()
        {
            var item = CurrentItem;
            string statusText;
            if (_adapter.ImportTemplateLibrary(item, out statusText))
            {
                PersistCurrentItems(statusText);
                LoadEditorFromCurrentItem();
                _grid.Refresh();
                return;
            }
            if (!string.IsNullOrWhiteSpace(statusText))
            {
                _statusLabel.Text = statusText;
            }
        }

        /// <summary>
        /// No item is passed. On success the editor is reloaded, and a blank status falls back to a
        /// message with the current template count.
        /// </summary>
        private void ManageTemplateLibrary()
        {
            string statusText;
            if (_adapter.ManageTemplateLibrary(out statusText))
            {
                LoadEditorFromCurrentItem();
                _statusLabel.Text = string.IsNullOrWhiteSpace(statusText)
                    ? "母版库已更新，当前母版库 " + _adapter.GetTemplateCount().ToString(CultureInfo.InvariantCulture) + " 条。"
                    : statusText;
                return;
            }
            if (!string.IsNullOrWhiteSpace(statusText))
            {
                _statusLabel.Text = statusText;
            }
        }

        /// <summary>
        /// Does nothing without an item. A blank display path gets the same style/mode/transom
        /// fallback text as the editor load.
        /// </summary>
        private void PickDetailDrawing()
        {
            var item = CurrentItem;
            if (item == null)
            {
                return;
            }

            string displayPath;
            string statusText;
            if (_adapter.PickDetailDrawing(item, out displayPath, out statusText))
            {
                _detailPathTextBox.Text = string.IsNullOrWhiteSpace(displayPath)
                    ? "参数化母版预览 - " + BuildTypeText(item)
                    : displayPath;
                PersistCurrentItems(statusText);
                return;
            }
            if (!string.IsNullOrWhiteSpace(statusText))
            {
                _statusLabel.Text = statusText;
            }
        }

        /// <summary>
        /// Does nothing without an item. On success the adapter's summary replaces the binding box
        /// and the list is saved with the adapter's status.
        /// </summary>
        private void PickCurrentSourceBlock()
        {
            var item = CurrentItem;
            if (item == null)
            {
                return;
            }

            string bindingSummary;
            string statusText;
            if (_adapter.BindCurrentSourceBlock(item, out bindingSummary, out statusText))
            {
                _bindingSummaryTextBox.Text = bindingSummary;
                PersistCurrentItems(statusText);
                return;
            }
            if (!string.IsNullOrWhiteSpace(statusText))
            {
                _statusLabel.Text = statusText;
            }
        }

        /// <summary>
        /// Falls back to the first item when the grid has no current row, so the editor and preview
        /// show something before any selection. It is null only when the list is empty.
        /// </summary>
        private TItem CurrentItem => _grid.CurrentRow?.DataBoundItem as TItem ?? _items.FirstOrDefault();

        /// <summary>
        /// DataBindingComplete can still fire while the form is being torn down, so disposed
        /// controls are left alone. It also returns when a cell is already current or when there
        /// are no rows or columns to select.
        /// </summary>
        private void EnsureGridSelection()
        {
            if (IsDisposed || _grid.IsDisposed)
            {
                return;
            }
            if (_grid.CurrentCell != null || _grid.Rows.Count == 0 || _grid.Columns.Count == 0)
            {
                return;
            }
            _grid.CurrentCell = _grid.Rows[0].Cells[0];
        }

        /// <summary>
        /// DropDownList limits the user to the listed values, though SetComboValue can still add
        /// new ones from item data.
        /// </summary>
        private void ConfigureCombo(ComboBox comboBox, Control parent, int x, int y, int width, IEnumerable<string> values)
        {
            comboBox.Location = new Point(x, y);
            comboBox.Size = new Size(width, 28);
            comboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            foreach (var value in values)
            {
                comboBox.Items.Add(value);
            }
            comboBox.SelectedIndexChanged += delegate { ApplyEditorToCurrentItem(); };
            parent.Controls.Add(comboBox);
        }

        private static DataGridViewComboBoxColumn CreateComboColumn(string header, string propertyName, IEnumerable<string> items, int width)
        {
            var column = new DataGridViewComboBoxColumn();
            column.HeaderText = header;
            column.DataPropertyName = propertyName;
            column.Width = width;
            column.FlatStyle = FlatStyle.Flat;
            foreach (var item in items)
            {
                column.Items.Add(item);
            }
            return column;
        }

        private void AddTopButton(string text, int x, int y, int width, EventHandler handler)
        {
            var button = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 30) };
            button.Click += handler;
            Controls.Add(button);
        }

        private static void AddTopButtonTo(Control parent, string text, int x, int y, int width, EventHandler handler)
        {
            var button = new Button { Text = text, Location = new Point(x, y), Size = new Size(width, 30) };
            button.Click += handler;
            parent.Controls.Add(button);
        }

        /// <summary>
        /// Returns the label so the leaf captions can be kept and changed later.
        /// </summary>
        private static Label AddLabel(Control parent, string text, int x, int y)
        {
            var label = new Label { Text = text, Location = new Point(x, y), Size = new Size(72, 24), TextAlign = ContentAlignment.MiddleLeft };
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Adding an unknown value first means the assignment always finds a matching entry; the
        /// list grows with each new value seen.
        /// </summary>
        private static void SetComboValue(ComboBox comboBox, string value)
        {
            if (!comboBox.Items.Contains(value))
            {
                comboBox.Items.Add(value);
            }
            comboBox.SelectedItem = value;
        }

        /// <summary>
        /// Zero and negatives show as blank. Other values are rounded to whole millimetres with
        /// Math.Round's default round-half-to-even, so 1500.5 shows "1500" and 1501.5 shows "1502".
        /// </summary>
        private static string FormatNumber(double value)
        {
            return value > 0 ? Math.Round(value).ToString("0", CultureInfo.InvariantCulture) : string.Empty;
        }

        /// <summary>
        /// Tries invariant culture first, then the current culture, so "1,5" fails the first try
        /// but parses as 1.5 where the comma is the decimal separator. Negatives become 0, and
        /// blank or unparseable text also gives 0.
        /// </summary>
        private static double ParseNumber(string text)
        {
            double value;
            if (double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out value))
            {
                return Math.Max(0, value);
            }
            if (double.TryParse((text ?? string.Empty).Trim(), NumberStyles.Float, CultureInfo.CurrentCulture, out value))
            {
                return Math.Max(0, value);
            }
            return 0;
        }

        /// <summary>
        /// A missing property or a null value gives an empty string; other values are converted
        /// with the invariant culture, so a bool reads as "True" or "False".
        /// </summary>
        private static string GetString(TItem item, string propertyName)
        {
            return Convert.ToString(GetProperty(item, propertyName)?.GetValue(item, null), CultureInfo.InvariantCulture) ?? string.Empty;
        }

        /// <summary>
        /// Double values are returned as they are; anything else goes through invariant text, so an
        /// int 1200 gives 1200 and non-numeric text gives 0.
        /// </summary>
        private static double GetDouble(TItem item, string propertyName)
        {
            var value = GetProperty(item, propertyName)?.GetValue(item, null);
            if (value == null) return 0;
            if (value is double d) return d;
            return double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var parsed) ? parsed : 0;
        }

        /// <summary>
        /// Missing or read-only properties are skipped silently. The value is not converted, so
        /// each property must accept the type passed: double for sizes, string for normalized
        /// choices and the timestamp, bool for ParametersLocked.
        /// </summary>
        private static void SetValue(TItem item, string propertyName, object value)
        {
            var property = GetProperty(item, propertyName);
            if (property == null || !property.CanWrite)
            {
                return;
            }
            property.SetValue(item, value, null);
        }

        /// <summary>
        /// Looks up public instance properties on the item's runtime type, ignoring case; a null
        /// item gives null.
        /// </summary>
        private static System.Reflection.PropertyInfo GetProperty(TItem item, string propertyName)
        {
            var type = ((object)item)?.GetType();
            return type?.GetProperty(propertyName, System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.IgnoreCase);
        }

        private static void DrawCenteredText(Graphics graphics, Rectangle rectangle, string text)
        {
            using (var brush = new SolidBrush(Color.FromArgb(110, 110, 110)))
            using (var format = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center })
            {
                graphics.DrawString(text, SystemFonts.DefaultFont, brush, rectangle, format);
            }
        }

        /// <summary>
        /// Two leaves are labelled left and right; any other count gets numbered captions.
        /// </summary>
        private static string ResolveLeafLabel(int leafCount, int index)
        {
            if (leafCount == 2)
            {
                return index == 0 ? "左扇宽" : "右扇宽";
            }
            return "扇" + (index + 1).ToString(CultureInfo.InvariantCulture) + "宽";
        }

        /// <summary>
        /// Joins the raw stored values with slashes, for example "双开/平开/否"; a missing property
        /// leaves its part empty.
        /// </summary>
        private static string BuildTypeText(TItem item)
        {
            return GetString(item, "WindowStyle") + "/" + GetString(item, "OpenMode") + "/" + GetString(item, "HasTransom");
        }
    }
}
