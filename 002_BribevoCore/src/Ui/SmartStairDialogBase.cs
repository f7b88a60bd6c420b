/*
 * Shows stair records in an editable grid and passes all loading, saving, detail insertion and
 * insert-point clearing to an injected adapter. LoadItems refills a BindingList bound to the grid,
 * sorted by each item's StairNo property, which is read through reflection. Each committed cell
 * change stamps the row's UpdatedTime property and saves the whole list through the adapter. The
 * _loading flag suppresses that stamping while a reload is running. Toolbar buttons either reload
 * from the adapter or save first and then call it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Bribevo.Core.Ui
{
    public abstract class SmartStairDialogBase<TItem> : Form where TItem : class
    {
        /// <summary>
        /// The constructor rejects null, so every handler calls the adapter without a null check.
        /// </summary>
        private readonly ISmartStairDialogAdapter<TItem> _adapter;
        /// <summary>
        /// LoadItems clears and refills this list instead of replacing it, so the grid's DataSource
        /// set in BuildLayout stays bound to the same instance.
        /// </summary>
        private readonly BindingList<TItem> _items = new BindingList<TItem>();
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _statusLabel = new Label();
        /// <summary>
        /// True only while LoadItems rebuilds _items, so value-change events raised during the
        /// rebuild neither timestamp nor save rows.
        /// </summary>
        private bool _loading;

        protected SmartStairDialogBase(ISmartStairDialogAdapter<TItem> adapter)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
            Text = "示例工具箱 - 智慧楼梯";
            StartPosition = FormStartPosition.CenterScreen;
            ShowInTaskbar = false;
            TopMost = false;
            ClientSize = new Size(1240, 740);
            MinimumSize = new Size(1240, 740);
            BackColor = Color.FromArgb(242, 242, 242);
            Font = new Font("Microsoft YaHei UI", 9F);

            BuildLayout();
        }

        /// <summary>
        /// A null list loads as empty. Null items are kept and sort with an empty key, and
        /// GridCellValueChanged later skips them.
        /// </summary>
        public void LoadItems(List<TItem> items)
        {
            _loading = true;
            try
            {
                _items.Clear();
                // The comparison is ordinal and ignores case, so "ls-2" sorts before "LT-1"
                // because S precedes T. Items with no StairNo property or value get an empty key
                // and come first.
                foreach (var item in (items ?? new List<TItem>()).OrderBy(GetSortKey, StringComparer.OrdinalIgnoreCase))
                {
                    _items.Add(item);
                }

                _statusLabel.Text = $"已加载 {_items.Count} 条楼梯数据。当前宿主: {_adapter.GetHostName()}";
            }
            finally
            {
                // The flag is reset in finally, so an exception from the adapter while building
                // the status text does not leave edits permanently ignored.
                _loading = false;
            }
        }

        private void BuildLayout()
        {
            Controls.Add(new Label
            {
                Text = "智慧楼梯",
                Location = new Point(18, 14),
                Size = new Size(160, 30),
                Font = new Font("Microsoft YaHei UI", 14F, FontStyle.Bold)
            });

            Controls.Add(new Label
            {
                Text = "维护楼梯参数，并批量插入楼梯详图。当前只统一面板外壳，不改楼梯绘图与数据存储链路。",
                Location = new Point(20, 48),
                Size = new Size(920, 24),
                ForeColor = Color.FromArgb(80, 80, 80)
            });

            var buttonY = 82;
            Controls.Add(CreateButton("新增楼梯", 20, buttonY, 120, (sender, args) =>
            {
                // The adapter receives a copy of the current rows. The list it returns is reloaded
                // and re-sorted, so the new row lands at its StairNo position rather than at the
                // end.
                LoadItems(_adapter.AddDefaultItem(_items.ToList()));
            }));
            Controls.Add(CreateButton("保存参数", 152, buttonY, 110, (sender, args) =>
            {
                PersistCurrentItems();
                _statusLabel.Text = "楼梯参数已保存。";
            }));
            Controls.Add(CreateButton("批量插入详图", 274, buttonY, 130, (sender, args) =>
            {
                // Grid values are saved before insertion. The dialog is hidden for the call and
                // shown again in finally, even if the adapter throws.
                PersistCurrentItems();
                Hide();
                try
                {
                    var insertedCount = _adapter.InsertCheckedDetails(_items.ToList());
                    _statusLabel.Text = $"已插入 {insertedCount} 樘楼梯详图。";
                }
                finally
                {
                    Show();
                    BringToFront();
                }
            }));
            // Edits are already saved on each change, so a reload mainly re-reads the adapter's
            // data and re-sorts it.
            Controls.Add(CreateButton("重新加载", 416, buttonY, 110, (sender, args) => LoadItems(_adapter.LoadItems())));
            Controls.Add(CreateButton("清空记忆点", 538, buttonY, 130, (sender, args) =>
            {
                // Only adapter state changes here; the grid and its rows are left untouched.
                _adapter.ClearNextInsertPoint();
                _statusLabel.Text = "楼梯详图插入记忆点已清空。";
            }));
            Controls.Add(CreateButton("关闭", 680, buttonY, 110, (sender, args) => Close()));

            _statusLabel.Location = new Point(20, 122);
            _statusLabel.Size = new Size(1180, 26);
            _statusLabel.BorderStyle = BorderStyle.FixedSingle;
            _statusLabel.BackColor = Color.White;
            _statusLabel.Padding = new Padding(8, 4, 8, 0);
            _statusLabel.Text = "就绪。";
            Controls.Add(_statusLabel);

            _grid.Location = new Point(20, 164);
            _grid.Size = new Size(1180, 540);
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _grid.MultiSelect = false;
            // Only the columns from BuildColumns appear. Each one binds by DataPropertyName to a
            // property TItem is expected to expose.
            _grid.AutoGenerateColumns = false;
            _grid.BackgroundColor = Color.White;
            _grid.BorderStyle = BorderStyle.FixedSingle;
            _grid.DataSource = _items;
            // Committing on dirty state makes check box and combo edits raise CellValueChanged at
            // once, instead of only when the cell loses focus.
            _grid.CurrentCellDirtyStateChanged += GridCurrentCellDirtyStateChanged;
            _grid.CellValueChanged += GridCellValueChanged;
            BuildColumns();
            Controls.Add(_grid);
        }

        private void BuildColumns()
        {
            _grid.Columns.Clear();
            // These property names must match TItem's properties for binding to work. UpdatedTime
            // is read-only in the grid and is written only through SetUpdatedTime.
            _grid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "出图", DataPropertyName = "IsChecked", Width = 52 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "编号", DataPropertyName = "StairNo", Width = 100 });
            _grid.Columns.Add(CreateComboColumn("类型", "StairType", new[] { "双跑楼梯", "三跑楼梯", "剪刀楼梯" }, 120));
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "层高", DataPropertyName = "FloorHeight", Width = 90 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "梯宽", DataPropertyName = "StairWidth", Width = 90 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "踏步宽", DataPropertyName = "TreadDepth", Width = 90 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "踏步高", DataPropertyName = "RiserHeight", Width = 90 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "平台宽", DataPropertyName = "LandingWidth", Width = 90 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "梁宽", DataPropertyName = "BeamWidth", Width = 90 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "梁高", DataPropertyName = "BeamHeight", Width = 90 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "更新时间", DataPropertyName = "UpdatedTime", Width = 170, ReadOnly = true });
        }

        /// <summary>
        /// The given strings are copied into the column's drop-down list in their supplied order.
        /// </summary>
        private static DataGridViewComboBoxColumn CreateComboColumn(
            string header,
            string propertyName,
            IEnumerable<string> items,
            int width)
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

        /// <summary>
        /// Button height is fixed at 30, and the caller supplies position, width and the click
        /// handler.
        /// </summary>
        private static Button CreateButton(string text, int x, int y, int width, EventHandler onClick)
        {
            var button = new Button
            {
                Text = text,
                Location = new Point(x, y),
                Size = new Size(width, 30)
            };
            button.Click += onClick;
            return button;
        }

        private void GridCurrentCellDirtyStateChanged(object sender, EventArgs e)
        {
            if (_grid.IsCurrentCellDirty)
            {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        }

        private void GridCellValueChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Skips changes made during a reload, header-row events with index -1, and indexes
            // beyond the bound list.
            if (_loading || e.RowIndex < 0 || e.RowIndex >= _items.Count)
            {
                return;
            }

            var item = _items[e.RowIndex];
            if (item == null)
            {
                return;
            }

            // Local time in 24-hour year-month-day hour:minute:second form; setting it runs before
            // the save so the stamp is persisted with the edit.
            SetUpdatedTime(item, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Every single cell change sends the entire list to the adapter, not only the edited
            // row.
            PersistCurrentItems();
        }

        private void PersistCurrentItems()
        {
            _adapter.SaveItems(_items.ToList());
        }

        private static string GetSortKey(TItem item)
        {
            // A missing StairNo property or a null value yields an empty string, because
            // Convert.ToString on a null object returns an empty string.
            var prop = item?.GetType().GetProperty("StairNo");
            return Convert.ToString(prop?.GetValue(item)) ?? string.Empty;
        }

        private static void SetUpdatedTime(TItem item, string value)
        {
            // Does nothing when the item is null or its type has no UpdatedTime property.
            var prop = item?.GetType().GetProperty("UpdatedTime");
            prop?.SetValue(item, value);
        }
    }
}
