/*
 * Shows a dialog that lists door and window items in a grid bound to a BindingList, with a side
 * editor for the selected item's parameters and a drawn preview. Items are generic, and every
 * value is read and written by reflection using property names such as WinNo, HoleW, WindowStyle
 * and Leaf1W. Editor changes are written into the current item and the whole list is saved through
 * the adapter each time. The _loading and _loadingEditor flags stop event handlers from writing
 * back or rebalancing while code fills controls. RebalanceLeafWidths and DistributeTargetWidth
 * keep the visible leaf widths adding up to the hole width.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// The class constraint on TItem lets rows be read with "as TItem" and lets a missing selection
    /// be represented as null.
    /// </summary>
    public abstract class SmartWindowDialogBase<TItem> : Form where TItem : class
    {
        /// <summary>
        /// Supplies extraction, value normalization, leaf counts, saving, insertion and the
        /// return-to-main action; it is required and never replaced.
        /// </summary>
        private readonly ISmartWindowDialogAdapter<TItem> _adapter;
        /// <summary>
        /// Serves as the grid's data source; LoadItems refills it in WinNo order, and edits change
        /// these same item objects in place.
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
        /// Slot i is the editor for property Leaf{i+1}W, so there are at most four leaves.
        /// </summary>
        private readonly TextBox[] _leafTextBoxes = new TextBox[4];
        private readonly Label[] _leafLabels = new Label[4];
        private readonly Label[] _leafUnitLabels = new Label[4];
        private readonly Panel _previewPanel = new Panel();
        /// <summary>
        /// Holds the indices of leaves the user typed into, oldest first. RebalanceLeafWidths caps
        /// it at leafCount - 1 so that at least one leaf stays free to absorb the difference from
        /// the hole width.
        /// </summary>
        private readonly List<int> _manualLeafPriority = new List<int>();
        /// <summary>
        /// Is true while LoadItems replaces the list, so selection changes and grid cell changes
        /// caused by the rebuild do not reload the editor or save.
        /// </summary>
        private bool _loading;
        /// <summary>
        /// Is true while code writes editor controls, so their TextChanged and SelectedIndexChanged
        /// handlers do not apply, rebalance or save half-filled values.
        /// </summary>
        private bool _loadingEditor;

        protected SmartWindowDialogBase(ISmartWindowDialogAdapter<TItem> adapter)
        {
            _adapter = adapter ?? throw new ArgumentNullException("adapter");

            Text = "示例工作室 - 智慧门窗";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = false;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(1240, 780);
            Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Regular, GraphicsUnit.Point);
            BackColor = Color.FromArgb(242, 242, 242);

            // Layout runs after the form properties so the controls pick up the form's font.
            BuildLayout();
        }

        /// <summary>
        /// A null list counts as empty, null entries are dropped, and items are sorted by WinNo
        /// ignoring case. If an exception occurs, the finally block still clears _loading.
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

                // The WinNo combo handler checks only _loadingEditor, so the selection this sets
                // can already move the grid's current cell to the matching row.
                RebuildWinNoList();

                // Falls back to the first row only when nothing became current during the rebuild.
                if (_items.Count > 0 && _grid.CurrentCell == null)
                {
                    _grid.CurrentCell = _grid.Rows[0].Cells[0];
                }

                // The flag is cleared before the editor load because LoadEditorFromCurrentItem
                // returns at once while _loading is set.
                _loading = false;
                LoadEditorFromCurrentItem();
                _statusLabel.Text = "已加载 " + _items.Count.ToString(CultureInfo.InvariantCulture) + " 条门窗数据，可继续编辑参数或批量出详图。";
            }
            finally
            {
                _loading = false;
            }
        }

        private void BuildLayout()
        {
            Controls.Add(new Label
            {
                Text = "智慧门窗",
                Location = new Point(22, 14),
                Size = new Size(180, 30),
                Font = new Font("Microsoft YaHei UI", 14f, FontStyle.Bold, GraphicsUnit.Point)
            });

            Controls.Add(new Label
            {
                Text = "提取门窗表、配置门窗参数、预览联动，并按 1:50 批量生成门窗立面详图。",
                Location = new Point(22, 44),
                Size = new Size(1090, 24),
                ForeColor = Color.FromArgb(80, 80, 80)
            });

            // The dialog is hidden while the adapter extracts, then the list is reloaded from the
            // returned items.
            AddTopButton("一键提取所有门窗数据", 22, 78, 176, (s, e) => RunAndReload(() => _adapter.ExtractAndMerge(), "门窗表提取完成。"));
            AddTopButton("一键批量插入所有详图", 210, 78, 176, (s, e) => InsertCheckedDetails());
            AddTopButton("门窗母版入库", 398, 78, 130, (s, e) => ShowTemplateNotice());
            AddTopButton("管理母版库", 540, 78, 118, (s, e) => ShowTemplateNotice());

            _statusLabel.Location = new Point(22, 116);
            _statusLabel.Size = new Size(1190, 24);
            _statusLabel.BorderStyle = BorderStyle.FixedSingle;
            _statusLabel.BackColor = Color.White;
            _statusLabel.Padding = new Padding(8, 3, 8, 0);
            _statusLabel.Text = "就绪。";
            Controls.Add(_statusLabel);

            var gridGroup = new GroupBox
            {
                Text = "门窗列表",
                Location = new Point(18, 148),
                Size = new Size(452, 566)
            };
            Controls.Add(gridGroup);

            _grid.Location = new Point(14, 26);
            _grid.Size = new Size(422, 526);
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            _grid.AutoGenerateColumns = false;
            _grid.BackgroundColor = Color.White;
            _grid.BorderStyle = BorderStyle.FixedSingle;
            // AutoGenerateColumns is off, so only the columns from BuildColumns appear, each bound
            // through DataPropertyName.
            _grid.DataSource = _items;
            // Committing as soon as a cell becomes dirty makes checkbox and combo edits raise
            // CellValueChanged right away instead of when the cell is left.
            _grid.CurrentCellDirtyStateChanged += GridCurrentCellDirtyStateChanged;
            _grid.CellValueChanged += GridCellValueChanged;
            // Any change of selection, including one caused by SelectGridByWinNo, refills the
            // editor from the new current item.
            _grid.SelectionChanged += delegate { LoadEditorFromCurrentItem(); };
            BuildColumns();
            gridGroup.Controls.Add(_grid);

            var editorGroup = new GroupBox
            {
                Text = "详图参数",
                Location = new Point(482, 148),
                Size = new Size(740, 566)
            };
            Controls.Add(editorGroup);
            BuildEditor(editorGroup);

            var returnButton = new Button
            {
                Text = "返回上一页",
                Location = new Point(1020, 726),
                Size = new Size(96, 30)
            };
            // Close runs in finally, so the form closes even if ReturnToMainModules throws.
            returnButton.Click += delegate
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
            Controls.Add(returnButton);

            var closeButton = new Button
            {
                Text = "关闭",
                Location = new Point(1128, 726),
                Size = new Size(80, 30),
                DialogResult = DialogResult.Cancel
            };
            Controls.Add(closeButton);
            // Setting CancelButton lets the Escape key trigger the close button, whose
            // DialogResult is Cancel.
            CancelButton = closeButton;
        }

        private void BuildEditor(Control parent)
        {
            AddLabel(parent, "门窗编号", 20, 32);
            _winNoComboBox.Location = new Point(96, 28);
            _winNoComboBox.Size = new Size(164, 26);
            _winNoComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // Picking a number moves the grid to that row, and the grid's SelectionChanged then
            // reloads the editor. The _loadingEditor check keeps the editor's own assignment of
            // the combo from starting that loop again.
            _winNoComboBox.SelectedIndexChanged += delegate
            {
                if (_loadingEditor)
                {
                    return;
                }

                var winNo = _winNoComboBox.SelectedItem as string;
                SelectGridByWinNo(winNo);
            };
            parent.Controls.Add(_winNoComboBox);

            AddLabel(parent, "洞口宽", 270, 32);
            _holeWTextBox.Location = new Point(360, 30);
            _holeWTextBox.Size = new Size(62, 24);
            // The hole size only mirrors the list value here; ApplyEditorToCurrentItem still reads
            // it back.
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
            // ConfigureCombo makes each of these combos apply and save the current item whenever
            // its selection changes.
            ConfigureCombo(_windowStyleComboBox, parent, 116, 68, 122, new[] { "单开", "双开", "三开", "四开" });

            AddLabel(parent, "开启方式", 236, 72);
            ConfigureCombo(_openModeComboBox, parent, 334, 68, 120, new[] { "平开", "推拉", "上悬" });

            AddLabel(parent, "是否有亮子", 450, 72);
            ConfigureCombo(_hasTransomComboBox, parent, 562, 68, 74, new[] { "否", "是" });

            AddTopButtonTo(parent, "详图立面拾取", 20, 108, 116, (s, e) => ShowTemplateNotice());
            _detailPathTextBox.Location = new Point(146, 110);
            _detailPathTextBox.Size = new Size(560, 24);
            _detailPathTextBox.ReadOnly = true;
            _detailPathTextBox.Text = "兼容版当前按参数化母版生成详图。";
            parent.Controls.Add(_detailPathTextBox);

            AddTopButtonTo(parent, "拾取图中块", 20, 146, 116, (s, e) => ShowTemplateNotice());
            _bindingSummaryTextBox.Location = new Point(146, 148);
            _bindingSummaryTextBox.Size = new Size(560, 24);
            _bindingSummaryTextBox.ReadOnly = true;
            _bindingSummaryTextBox.Text = "兼容版当前未启用图中块绑定。";
            parent.Controls.Add(_bindingSummaryTextBox);

            parent.Controls.Add(new Label
            {
                Text = "缩略预览",
                Location = new Point(422, 184),
                Size = new Size(88, 22),
                ForeColor = Color.FromArgb(80, 80, 80)
            });

            _previewPanel.Location = new Point(486, 210);
            _previewPanel.Size = new Size(224, 180);
            _previewPanel.BackColor = Color.White;
            _previewPanel.BorderStyle = BorderStyle.FixedSingle;
            _previewPanel.Paint += PreviewPanelPaint;
            parent.Controls.Add(_previewPanel);

            AddLabel(parent, "亮子高", 20, 202);
            _transHTextBox.Location = new Point(92, 202);
            _transHTextBox.Size = new Size(88, 24);
            // Every keystroke in the transom height applies the editor and saves the whole list.
            _transHTextBox.TextChanged += delegate { ApplyEditorToCurrentItem(); };
            parent.Controls.Add(_transHTextBox);
            AddLabel(parent, "mm", 184, 202);

            AddLabel(parent, "开启扇高", 20, 242);
            _sashHTextBox.Location = new Point(92, 242);
            _sashHTextBox.Size = new Size(88, 24);
            // The sash height is derived in UpdateDerivedEditorState and never typed.
            _sashHTextBox.ReadOnly = true;
            _sashHTextBox.BackColor = Color.FromArgb(245, 245, 245);
            parent.Controls.Add(_sashHTextBox);
            AddLabel(parent, "mm", 184, 242);

            // The value named row picks the horizontal offset and column picks the vertical one.
            // For example, i = 3 gives row 1 and column 1, so the label sits at (214, 334), the
            // text box at x 286 and the unit at x 378.
            for (var i = 0; i < 4; i++)
            {
                var row = i % 2;
                var column = i / 2;
                var y = 292 + column * 42;
                var x = 20 + row * 194;
                var labelWidth = 92 + row * 194;
                var unitX = 184 + row * 194;

                _leafLabels[i] = AddLabel(parent, "扇" + (i + 1).ToString(CultureInfo.InvariantCulture) + "宽", x, y);
                _leafTextBoxes[i] = new TextBox();
                _leafTextBoxes[i].Location = new Point(labelWidth, y);
                _leafTextBoxes[i].Size = new Size(88, 24);
                // A C# for loop shares one variable across iterations, so each handler needs this
                // per-iteration copy; capturing i directly would give every handler the value 4.
                var capturedIndex = i;
                _leafTextBoxes[i].TextChanged += delegate { HandleLeafWidthChanged(capturedIndex); };
                parent.Controls.Add(_leafTextBoxes[i]);
                _leafUnitLabels[i] = AddLabel(parent, "mm", unitX, y);
            }

            var note1 = new Label
            {
                Text = "规则：门窗编号在右侧下拉选择，洞口宽高直接联动门窗列表。样式、开启方式、亮子、扇宽参数修改后实时自动保存。",
                Location = new Point(20, 430),
                Size = new Size(622, 42),
                ForeColor = Color.FromArgb(90, 90, 90)
            };
            parent.Controls.Add(note1);

            var note2 = new Label
            {
                Text = "点“门窗母版入库”后，先在 CAD 里点选或框选门窗立面，再设置母版类型。批量出详图时优先按样式类型自动调用母版库。",
                Location = new Point(20, 472),
                Size = new Size(622, 42),
                ForeColor = Color.FromArgb(90, 90, 90)
            };
            parent.Controls.Add(note2);
        }

        /// <summary>
        /// DataPropertyName values must match public property names on TItem for binding to work.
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
            // Remark is shown as the binding column and cannot be edited in the grid.
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "绑定", DataPropertyName = "Remark", Width = 88, ReadOnly = true });
        }

        /// <summary>
        /// Saves first so the adapter sees the latest edits, then passes the whole list and shows
        /// the count it reports. The dialog is shown again in finally even if insertion throws,
        /// though the status text then stays unchanged.
        /// </summary>
        private void InsertCheckedDetails()
        {
            PersistCurrentItems(null);
            Hide();
            try
            {
                var inserted = _adapter.InsertCheckedDetailsWithDefaultPoint(_items.ToList());
                _statusLabel.Text = "已插入 " + inserted.ToString(CultureInfo.InvariantCulture) + " 樘门窗详图。";
            }
            finally
            {
                Show();
                BringToFront();
            }
        }

        /// <summary>
        /// LoadItems writes its own status message; successText replaces it only after the reload
        /// succeeds.
        /// </summary>
        private void RunAndReload(Func<List<TItem>> action, string successText)
        {
            Hide();
            try
            {
                LoadItems(action());
                _statusLabel.Text = successText;
            }
            finally
            {
                Show();
                BringToFront();
            }
        }

        /// <summary>
        /// Fills every editor control from the current item while _loadingEditor is set, so none of
        /// their change handlers apply or save.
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
                // With no selection, the editor is blanked and the leaf lock history is reset.
                if (item == null)
                {
                    _manualLeafPriority.Clear();
                    _winNoComboBox.SelectedIndex = -1;
                    foreach (TextBox textBox in new[] { _holeWTextBox, _holeHTextBox, _transHTextBox, _sashHTextBox, _detailPathTextBox, _bindingSummaryTextBox })
                    {
                        textBox.Text = string.Empty;
                    }
                    foreach (TextBox leafTextBox in _leafTextBoxes)
                    {
                        leafTextBox.Text = string.Empty;
                    }
                    return;
                }

                var winNo = GetString(item, "WinNo");
                // Blank WinNo values are never added to the combo, so the combo keeps its old
                // selection for such rows.
                if (_winNoComboBox.Items.Contains(winNo))
                {
                    _winNoComboBox.SelectedItem = winNo;
                }

                _holeWTextBox.Text = FormatNumber(GetDouble(item, "HoleW"));
                _holeHTextBox.Text = FormatNumber(GetDouble(item, "HoleH"));
                // SetComboValue adds any normalized value missing from the fixed list so it can
                // still be shown.
                SetComboValue(_windowStyleComboBox, _adapter.NormalizeWindowStyle(GetString(item, "WindowStyle")));
                SetComboValue(_openModeComboBox, _adapter.NormalizeOpenMode(GetString(item, "OpenMode")));
                SetComboValue(_hasTransomComboBox, _adapter.NormalizeHasTransom(GetString(item, "HasTransom")));
                _transHTextBox.Text = FormatNumber(GetDouble(item, "TransH"));
                _detailPathTextBox.Text = "参数化母版预览 - " + BuildTypeText(item);
                _bindingSummaryTextBox.Text = string.IsNullOrWhiteSpace(GetString(item, "Remark")) ? "未绑定图中块。" : GetString(item, "Remark");
                _manualLeafPriority.Clear();
                // The adapter's leaf count is clamped to 1 through 4 to match the four editor
                // slots.
                var leafCount = Math.Max(1, Math.Min(4, _adapter.GetLeafCount(GetString(item, "WindowStyle"))));
                // Stored leaf widths are scaled so they add up to the rounded hole width. Stored
                // zeros give an even split, so 1200 across 3 leaves gives 400 each.
                var leafWidths = NormalizeLeafWidths(item, leafCount, GetDouble(item, "HoleW"));
                for (var i = 0; i < _leafTextBoxes.Length; i++)
                {
                    double width = i < leafWidths.Length ? leafWidths[i] : 0;
                    // Writes the normalized widths into the item in memory only; they are saved on
                    // the next edit. Unused slots become 0 and show as blank text.
                    SetValue(item, "Leaf" + (i + 1).ToString(CultureInfo.InvariantCulture) + "W", width);
                    _leafTextBoxes[i].Text = FormatNumber(width);
                }
            }
            finally
            {
                _loadingEditor = false;
            }

            // This runs after _loadingEditor is cleared; its rebalance sets the flag again while
            // it rewrites the text boxes.
            UpdateDerivedEditorState();
            _previewPanel.Invalidate();
        }

        /// <summary>
        /// Rebalances first, with the typed leaf marked as locked, so the item is then written with
        /// widths that already add up to the hole width.
        /// </summary>
        private void HandleLeafWidthChanged(int changedIndex)
        {
            if (_loading || _loadingEditor)
            {
                return;
            }

            RebalanceLeafWidths(changedIndex);
            ApplyEditorToCurrentItem();
        }

        /// <summary>
        /// Copies every editor control into the current item, marks it locked, stamps local time,
        /// then refreshes the grid and preview and saves the whole list. Blank or unreadable text
        /// is stored as 0.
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

            // The hole boxes show rounded values, so reading them back rounds the stored size. For
            // example, 1200.4 becomes 1200.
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

            SetValue(item, "ParametersLocked", true);
            SetValue(item, "UpdatedTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));

            UpdateDerivedEditorState();
            _grid.Refresh();
            _previewPanel.Invalidate();
            PersistCurrentItems(null);
        }

        /// <summary>
        /// Shows the transom box only when the transom combo normalizes to 是. Sash height is the
        /// hole height minus the transom height, floored at 0; for example, 1500 minus 400 gives
        /// 1100. Without a transom it is simply the hole height.
        /// </summary>
        private void UpdateDerivedEditorState()
        {
            if (CurrentItem == null)
            {
                return;
            }

            var holeHeight = ParseNumber(_holeHTextBox.Text);
            var transomHeight = ParseNumber(_transHTextBox.Text);
            var hasTransom = _adapter.NormalizeHasTransom(_hasTransomComboBox.SelectedItem as string) == "是";

            _transHTextBox.Enabled = hasTransom;
            _transHTextBox.Visible = hasTransom;
            _sashHTextBox.Text = hasTransom ? FormatNumber(Math.Max(0, holeHeight - transomHeight)) : FormatNumber(holeHeight);

            var leafCount = Math.Max(1, Math.Min(4, _adapter.GetLeafCount(_windowStyleComboBox.SelectedItem as string)));
            for (var i = 0; i < _leafTextBoxes.Length; i++)
            {
                var enabled = i < leafCount;
                _leafLabels[i].Visible = enabled;
                _leafTextBoxes[i].Visible = enabled;
                _leafUnitLabels[i].Visible = enabled;
                _leafLabels[i].Text = ResolveLeafLabel(leafCount, i);
            }

            // An index of -1 locks nothing new; it only forces the visible leaf widths back to the
            // hole width after a style or count change.
            RebalanceLeafWidths(-1);
        }

        /// <summary>
        /// Fits the hole into the panel less an 18-pixel margin on each side. On a 224×180 panel, a
        /// 1200×1500 hole gets scale min(188/1200, 144/1500) = 0.096, which draws 115×144 at (54,
        /// 18) with a frame thickness of min(10, 115/16) = 7.
        /// </summary>
        private void PreviewPanelPaint(object sender, PaintEventArgs e)
        {
            var graphics = e.Graphics;
            graphics.Clear(Color.White);

            var item = CurrentItem;
            if (item == null)
            {
                DrawCenteredText(graphics, _previewPanel.ClientRectangle, "请选择门窗编号");
                return;
            }

            // Sizes are floored at 1 so that a zero or missing hole size cannot cause a division
            // by zero in the scale.
            var width = Math.Max(GetDouble(item, "HoleW"), 1);
            var height = Math.Max(GetDouble(item, "HoleH"), 1);
            var inner = new Rectangle(18, 18, _previewPanel.Width - 36, _previewPanel.Height - 36);
            var scale = Math.Min(inner.Width / width, inner.Height / height);
            var drawWidth = Math.Max(30, (int)Math.Round(width * scale));
            var drawHeight = Math.Max(30, (int)Math.Round(height * scale));
            var left = inner.Left + (inner.Width - drawWidth) / 2;
            var top = inner.Top + (inner.Height - drawHeight) / 2;
            var frame = new Rectangle(left, top, drawWidth, drawHeight);
            var frameThickness = Math.Max(3, Math.Min(10, Math.Min(drawWidth, drawHeight) / 16));

            using (var framePen = new Pen(Color.FromArgb(30, 30, 30), 2))
            using (var sashPen = new Pen(Color.FromArgb(60, 60, 60), 1))
            {
                graphics.DrawRectangle(framePen, frame);
                var innerFrame = Rectangle.Inflate(frame, -frameThickness, -frameThickness);
                graphics.DrawRectangle(sashPen, innerFrame);

                var hasTransom = _adapter.NormalizeHasTransom(GetString(item, "HasTransom")) == "是";
                var bodyTop = innerFrame.Top;
                if (hasTransom)
                {
                    // Uses the scaled transom height, or a quarter of the drawing height when none
                    // is set. It is at least twice the frame thickness and at most half the inner
                    // frame height.
                    var transomHeight = GetDouble(item, "TransH") > 0
                        ? Math.Max(frameThickness * 2, (int)Math.Round(GetDouble(item, "TransH") * scale))
                        : Math.Max(frameThickness * 2, drawHeight / 4);
                    transomHeight = Math.Min(transomHeight, innerFrame.Height / 2);
                    bodyTop = innerFrame.Top + transomHeight + frameThickness;
                    graphics.DrawRectangle(sashPen, innerFrame.Left, bodyTop - frameThickness, innerFrame.Width, frameThickness);
                }

                var leafCount = Math.Max(1, Math.Min(4, _adapter.GetLeafCount(GetString(item, "WindowStyle"))));
                var bodyHeight = Math.Max(8, innerFrame.Bottom - bodyTop);
                var splitWidth = (leafCount - 1) * frameThickness;
                // Stored leaf widths are first fitted to the hole width, then scaled to the pixels
                // left after the mullions between leaves.
                var contentWidth = Math.Max(leafCount, innerFrame.Width - splitWidth);
                var sourceLeafWidths = NormalizeLeafWidths(item, leafCount, width);
                var leafWidths = DistributeTargetWidth(sourceLeafWidths, contentWidth);
                var x = innerFrame.Left;
                for (var i = 0; i < leafCount; i++)
                {
                    // The last leaf runs to the inner frame's right edge, so rounding never leaves
                    // a gap or overlap there.
                    var sashWidth = i == leafCount - 1 ? innerFrame.Right - x : leafWidths[i];
                    var sash = new Rectangle(x, bodyTop, Math.Max(8, sashWidth), bodyHeight);
                    var content = Rectangle.Inflate(sash, -frameThickness, -frameThickness);
                    // Leaves too small to inset by the frame thickness are drawn without a glass
                    // outline or opening lines.
                    if (content.Width > 4 && content.Height > 4)
                    {
                        graphics.DrawRectangle(sashPen, content);
                        DrawOpenLine(graphics, sashPen, content, GetString(item, "OpenMode"), i);
                    }

                    if (i < leafCount - 1)
                    {
                        graphics.DrawRectangle(sashPen, sash.Right, bodyTop, frameThickness, bodyHeight);
                    }

                    x = sash.Right + frameThickness;
                }
            }
        }

        /// <summary>
        /// Chooses the opening symbol from substrings of the raw OpenMode text. Text containing 推
        /// gets two crossing diagonals through the horizontal middle, and text containing 悬 gets a
        /// V from the top corners to the bottom middle. Any other text gets lines from mid-height
        /// on one side to the opposite corners, with odd leaves mirrored.
        /// </summary>
        private static void DrawOpenLine(Graphics graphics, Pen pen, Rectangle sash, string openMode, int index)
        {
            if ((openMode ?? string.Empty).Contains("推"))
            {
                var centerX = sash.Left + sash.Width / 2;
                graphics.DrawLine(pen, centerX, sash.Bottom, sash.Right, sash.Top);
                graphics.DrawLine(pen, centerX, sash.Top, sash.Left, sash.Bottom);
                return;
            }

            if ((openMode ?? string.Empty).Contains("悬"))
            {
                var midpoint = sash.Left + sash.Width / 2;
                graphics.DrawLine(pen, sash.Left, sash.Top, midpoint, sash.Bottom);
                graphics.DrawLine(pen, sash.Right, sash.Top, midpoint, sash.Bottom);
                return;
            }

            var midY = sash.Top + sash.Height / 2;
            if (index % 2 == 0)
            {
                graphics.DrawLine(pen, sash.Left, midY, sash.Right, sash.Top);
                graphics.DrawLine(pen, sash.Left, midY, sash.Right, sash.Bottom);
            }
            else
            {
                graphics.DrawLine(pen, sash.Right, midY, sash.Left, sash.Top);
                graphics.DrawLine(pen, sash.Right, midY, sash.Left, sash.Bottom);
            }
        }

        /// <summary>
        /// Keeps the leaves the user typed most recently, at most leafCount - 1 of them, and
        /// spreads the rest of the hole width over the other leaves in proportion to their current
        /// values. For example, with a 1200 hole and 400/400/400, typing 600 in leaf 1 locks it and
        /// turns leaves 2 and 3 into 300 and 300.
        /// </summary>
        private void RebalanceLeafWidths(int changedIndex)
        {
            var leafCount = Math.Max(1, Math.Min(4, _adapter.GetLeafCount(_windowStyleComboBox.SelectedItem as string)));
            var holeWidth = Math.Max(0, (int)Math.Round(ParseNumber(_holeWTextBox.Text)));
            // leafCount is already clamped to at least 1, so in practice this stops only on a zero
            // hole width.
            if (leafCount <= 0 || holeWidth <= 0)
            {
                return;
            }

            if (changedIndex >= 0 && changedIndex < leafCount)
            {
                // Moves the edited index to the newest end; the oldest entries are dropped so at
                // least one leaf stays movable.
                _manualLeafPriority.Remove(changedIndex);
                _manualLeafPriority.Add(changedIndex);
                while (_manualLeafPriority.Count > leafCount - 1)
                {
                    _manualLeafPriority.RemoveAt(0);
                }
            }

            var lockedIndices = _manualLeafPriority
                .Where(index => index >= 0 && index < leafCount)
                .Distinct()
                .ToList();

            // Covers a style change to fewer leaves. For example, history [0, 1, 2] filtered for 2
            // leaves leaves [0, 1], so the oldest entry is freed.
            if (lockedIndices.Count >= leafCount)
            {
                lockedIndices.RemoveAt(0);
            }

            var widths = new int[leafCount];
            for (var i = 0; i < leafCount; i++)
            {
                widths[i] = Math.Max(0, (int)Math.Round(ParseNumber(_leafTextBoxes[i].Text)));
            }

            var lockedSum = lockedIndices.Sum(index => widths[index]);
            // If the locked leaves exceed the hole, only the leaf just typed is cut back. For
            // example, hole 1200 with leaf 1 locked at 500 and 900 typed in leaf 2 trims leaf 2 to
            // 700, and leaf 3 gets 0.
            if (lockedSum > holeWidth && changedIndex >= 0 && lockedIndices.Contains(changedIndex))
            {
                var overflow = lockedSum - holeWidth;
                widths[changedIndex] = Math.Max(0, widths[changedIndex] - overflow);
                lockedSum = lockedIndices.Sum(index => widths[index]);
            }

            var movableIndices = Enumerable.Range(0, leafCount).Where(index => !lockedIndices.Contains(index)).ToList();
            var remaining = Math.Max(0, holeWidth - lockedSum);
            var distributed = DistributeTargetWidth(movableIndices.Select(index => widths[index]).ToArray(), remaining);
            for (var i = 0; i < movableIndices.Count; i++)
            {
                widths[movableIndices[i]] = distributed[i];
            }

            // Rewriting the boxes under _loadingEditor stops their TextChanged handlers from
            // running this method again. A width of 0 shows as an empty box.
            _loadingEditor = true;
            try
            {
                for (var i = 0; i < _leafTextBoxes.Length; i++)
                {
                    _leafTextBoxes[i].Text = i < leafCount ? FormatNumber(widths[i]) : string.Empty;
                }
            }
            finally
            {
                _loadingEditor = false;
            }
        }

        private void GridCurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (_grid.IsCurrentCellDirty)
            {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        /// <summary>
        /// Whichever column changed, the row's style, open mode and transom values are normalized,
        /// the row is marked locked, the list is saved and the editor is refilled.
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
            PersistCurrentItems(null);
            LoadEditorFromCurrentItem();
        }

        /// <summary>
        /// Always hands the adapter a fresh copy of the whole list, never only the changed item; a
        /// blank statusText leaves the status bar as it is.
        /// </summary>
        private void PersistCurrentItems(string statusText)
        {
            _adapter.SaveItems(_items.ToList());
            if (!string.IsNullOrWhiteSpace(statusText))
            {
                _statusLabel.Text = statusText;
            }
        }

        /// <summary>
        /// Keeps the previous number selected if it still exists, otherwise picks the first one.
        /// Blank numbers are skipped, so combo indices do not line up with grid rows.
        /// </summary>
        private void RebuildWinNoList()
        {
            var currentWinNo = _winNoComboBox.SelectedItem as string;
            _winNoComboBox.Items.Clear();
            foreach (var winNo in _items.Select(item => GetString(item, "WinNo")).Where(text => !string.IsNullOrWhiteSpace(text)))
            {
                _winNoComboBox.Items.Add(winNo);
            }

            if (!string.IsNullOrWhiteSpace(currentWinNo) && _winNoComboBox.Items.Contains(currentWinNo))
            {
                _winNoComboBox.SelectedItem = currentWinNo;
            }
            else if (_winNoComboBox.Items.Count > 0)
            {
                _winNoComboBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Matches ignoring case and stops at the first hit, so duplicate numbers always select the
        /// earliest row.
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
                if (item == null)
                {
                    continue;
                }

                if (string.Equals(GetString(item, "WinNo"), winNo, StringComparison.OrdinalIgnoreCase))
                {
                    _grid.CurrentCell = _grid.Rows[i].Cells[0];
                    return;
                }
            }
        }

        /// <summary>
        /// Is null when the grid has no current row, for example on an empty list.
        /// </summary>
        private TItem CurrentItem
        {
            get { return _grid.CurrentRow == null ? null : _grid.CurrentRow.DataBoundItem as TItem; }
        }

        private void ConfigureTextBox(TextBox textBox, Control parent, int x, int y, int width)
        {
            textBox.Location = new Point(x, y);
            textBox.Size = new Size(width, 26);
            textBox.TextChanged += delegate { ApplyEditorToCurrentItem(); };
            parent.Controls.Add(textBox);
        }

        /// <summary>
        /// DropDownList limits the user to the listed values, though SetComboValue can add more.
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
            var column = new DataGridViewComboBoxColumn
            {
                HeaderText = header,
                DataPropertyName = propertyName,
                Width = width,
                FlatStyle = FlatStyle.Flat
            };
            foreach (var item in items)
            {
                column.Items.Add(item);
            }

            return column;
        }

        private void AddTopButton(string text, int x, int y, int width, EventHandler handler)
        {
            var button = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, 30)
            };
            button.Click += handler;
            Controls.Add(button);
        }

        private static void AddTopButtonTo(Control parent, string text, int x, int y, int width, EventHandler handler)
        {
            var button = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, 30)
            };
            button.Click += handler;
            parent.Controls.Add(button);
        }

        /// <summary>
        /// Returns the label so the leaf loop can later hide it or change its text.
        /// </summary>
        private static Label AddLabel(Control parent, string text, int x, int y)
        {
            var label = new Label
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(72, 24),
                TextAlign = ContentAlignment.MiddleLeft
            };
            parent.Controls.Add(label);
            return label;
        }

        /// <summary>
        /// Shared by the template, pick and library buttons, which only show this message.
        /// </summary>
        private void ShowTemplateNotice()
        {
            MessageBox.Show(
                this,
                "三宿主兼容版当前使用参数化母版生成门窗详图。\n母版库入库/管理入口已保留，后续可继续接回旧版母版库服务。",
                "智慧门窗",
                MessageBoxButtons.OK,
                MessageBoxIcon.Information);
        }

        /// <summary>
        /// Any value not yet listed is added permanently, so the combo's list can grow. Setting
        /// SelectedItem raises SelectedIndexChanged, which callers guard with _loadingEditor.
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
        /// Zero and negative values show as empty text; other values round to a whole number using
        /// Math.Round's default half-to-even rule, so 1199.6 gives 1200 and 2.5 gives 2.
        /// </summary>
        private static string FormatNumber(double value)
        {
            return value <= 0 ? string.Empty : Math.Round(value).ToString("0", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Tries the invariant culture first, then the current culture, so "1,5" fails the first
        /// attempt and can parse as 1.5 where the comma is the decimal separator. Negative values
        /// become 0 and unparsable text becomes 0.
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
        /// A missing property or a null value both give an empty string.
        /// </summary>
        private static string GetString(TItem item, string propertyName)
        {
            var property = GetProperty(item, propertyName);
            if (property == null)
            {
                return string.Empty;
            }

            var value = property.GetValue(item, null);
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
        }

        private static double GetDouble(TItem item, string propertyName)
        {
            var property = GetProperty(item, propertyName);
            if (property == null)
            {
                return 0;
            }

            object value = property.GetValue(item, null);
            if (value == null)
            {
                return 0;
            }

            return Convert.ToDouble(value, CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Silently does nothing if the property is missing or read-only. Values are converted for
        /// double, bool and string properties, and other property types receive the value
        /// unchanged.
        /// </summary>
        private static void SetValue(TItem item, string propertyName, object value)
        {
            var property = GetProperty(item, propertyName);
            if (property == null || !property.CanWrite)
            {
                return;
            }

            object converted = value;
            if (property.PropertyType == typeof(double))
            {
                converted = Convert.ToDouble(value, CultureInfo.InvariantCulture);
            }
            else if (property.PropertyType == typeof(bool))
            {
                converted = Convert.ToBoolean(value, CultureInfo.InvariantCulture);
            }
            else if (property.PropertyType == typeof(string))
            {
                converted = Convert.ToString(value, CultureInfo.InvariantCulture) ?? string.Empty;
            }

            property.SetValue(item, converted, null);
        }

        /// <summary>
        /// Looks up the runtime type rather than TItem, so public instance properties declared on
        /// derived classes are found too.
        /// </summary>
        private static PropertyInfo GetProperty(TItem item, string propertyName)
        {
            const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public;
            object value = item;
            return value == null ? null : value.GetType().GetProperty(propertyName, flags);
        }

        private static void DrawCenteredText(Graphics graphics, Rectangle bounds, string text)
        {
            using (var format = new StringFormat())
            {
                format.Alignment = StringAlignment.Center;
                format.LineAlignment = StringAlignment.Center;
                using (var brush = new SolidBrush(Color.FromArgb(130, 130, 130)))
                {
                    graphics.DrawString(text, SystemFonts.MessageBoxFont, brush, bounds, format);
                }
            }
        }

        /// <summary>
        /// Names leaves by position for one to three leaves and by number for four; slots beyond
        /// the count get empty labels.
        /// </summary>
        private static string ResolveLeafLabel(int leafCount, int index)
        {
            if (leafCount <= 1)
            {
                return index == 0 ? "开启扇宽" : string.Empty;
            }

            if (leafCount == 2)
            {
                return index == 0 ? "左扇宽" : index == 1 ? "右扇宽" : string.Empty;
            }

            if (leafCount == 3)
            {
                return index == 0 ? "左扇宽" : index == 1 ? "中扇宽" : index == 2 ? "右扇宽" : string.Empty;
            }

            return index == 0 ? "扇1宽" : index == 1 ? "扇2宽" : index == 2 ? "扇3宽" : "扇4宽";
        }

        /// <summary>
        /// Reads Leaf1W through Leaf{leafCount}W, rounds negatives up to 0, and scales the result
        /// to the rounded hole width.
        /// </summary>
        private static int[] NormalizeLeafWidths(TItem item, int leafCount, double holeWidth)
        {
            var widths = new int[leafCount];
            for (var i = 0; i < leafCount; i++)
            {
                var propertyName = "Leaf" + (i + 1).ToString(CultureInfo.InvariantCulture) + "W";
                widths[i] = Math.Max(0, (int)Math.Round(GetDouble(item, propertyName)));
            }

            return DistributeTargetWidth(widths, Math.Max(0, (int)Math.Round(holeWidth)));
        }

        /// <summary>
        /// Scales the source widths to a whole-number total, and the last entry takes whatever
        /// remains so the sum equals the target exactly. For example, 400/400/400 scaled to 1000
        /// gives 333/333/334. An all-zero or empty source splits the total evenly, with the
        /// remainder on the last entry.
        /// </summary>
        private static int[] DistributeTargetWidth(IReadOnlyList<int> sourceWidths, int targetWidth)
        {
            var count = sourceWidths == null ? 0 : sourceWidths.Count;
            if (count <= 0)
            {
                return Array.Empty<int>();
            }

            var normalizedTargetWidth = Math.Max(0, targetWidth);
            var result = new int[count];
            var sourceSum = 0;
            for (var i = 0; i < count; i++)
            {
                sourceSum += Math.Max(0, sourceWidths[i]);
            }

            if (sourceSum <= 0)
            {
                var evenWidth = normalizedTargetWidth / count;
                var remainder = normalizedTargetWidth;
                for (var i = 0; i < count; i++)
                {
                    result[i] = i == count - 1 ? remainder : evenWidth;
                    remainder -= result[i];
                }

                return result;
            }

            var assigned = 0;
            for (var i = 0; i < count; i++)
            {
                if (i == count - 1)
                {
                    result[i] = Math.Max(0, normalizedTargetWidth - assigned);
                    continue;
                }

                var ratio = (double)Math.Max(0, sourceWidths[i]) / sourceSum;
                result[i] = Math.Max(0, (int)Math.Round(normalizedTargetWidth * ratio));
                assigned += result[i];
            }

            // Rounding can overshoot when the last source is small. For example, sources 1/1/0
            // with target 3 round to 2 and 2; the loop then trims from the right to give 2/1/0.
            if (assigned > normalizedTargetWidth)
            {
                var overflow = assigned - normalizedTargetWidth;
                for (var i = count - 2; i >= 0 && overflow > 0; i--)
                {
                    var reduction = Math.Min(result[i], overflow);
                    result[i] -= reduction;
                    overflow -= reduction;
                }
            }

            result[count - 1] = Math.Max(0, normalizedTargetWidth - result.Take(count - 1).Sum());
            return result;
        }

        /// <summary>
        /// Joins the raw open mode, the raw style and a transom suffix, for example 平开双开有亮子.
        /// </summary>
        private string BuildTypeText(TItem item)
        {
            return GetString(item, "OpenMode") + GetString(item, "WindowStyle") + (_adapter.NormalizeHasTransom(GetString(item, "HasTransom")) == "是" ? "有亮子" : "无亮子");
        }
    }
}
