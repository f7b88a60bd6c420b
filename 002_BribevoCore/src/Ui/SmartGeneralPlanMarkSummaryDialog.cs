using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Bribevo.Core.GeneralPlan;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Modeless confirmation table for marked buildings. Name, fire category and floor count are
    /// edited in place on the loaded items; both buttons hand the rows over and keep the dialog open.
    /// </summary>
    public sealed class SmartGeneralPlanMarkSummaryDialog : Form
    {
        private readonly Action<IReadOnlyList<GeneralPlanMarkSummaryItem>> _confirm;
        private readonly Action<IReadOnlyList<GeneralPlanMarkSummaryItem>> _insertIntoCad;
        private readonly BindingList<GeneralPlanMarkSummaryItem> _items = new BindingList<GeneralPlanMarkSummaryItem>();
        private readonly DataGridView _itemsGrid = new DataGridView();
        private readonly Label _statusLabel = new Label();

        public SmartGeneralPlanMarkSummaryDialog(
            Action<IReadOnlyList<GeneralPlanMarkSummaryItem>> confirm,
            Action<IReadOnlyList<GeneralPlanMarkSummaryItem>> insertIntoCad)
        {
            _confirm = confirm ?? throw new ArgumentNullException(nameof(confirm));
            _insertIntoCad = insertIntoCad ?? throw new ArgumentNullException(nameof(insertIntoCad));
            Text = "示例工作室 - 标记汇总确认";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            ClientSize = new Size(900, 560);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BuildLayout();
        }

        /// <summary>
        /// Replaces all rows; null items are dropped.
        /// </summary>
        public void LoadItems(IEnumerable<GeneralPlanMarkSummaryItem> items)
        {
            _itemsGrid.CancelEdit();
            _items.RaiseListChangedEvents = false;
            _items.Clear();
            foreach (var item in (items ?? Array.Empty<GeneralPlanMarkSummaryItem>()).Where(item => item != null))
            {
                _items.Add(item);
            }
            _items.RaiseListChangedEvents = true;
            _items.ResetBindings();
            _statusLabel.Text = "共 " + _items.Count + " 条标记，名称为空的行不会插入。";
        }

        private void BuildLayout()
        {
            Controls.Add(new Label
            {
                Text = "可直接修改名称、火灾危险类别、层数，确认后更新后台记录。",
                Location = new Point(16, 12),
                Size = new Size(700, 24),
                ForeColor = Color.FromArgb(88, 88, 88)
            });

            _itemsGrid.Name = "itemsGrid";
            _itemsGrid.Location = new Point(16, 42);
            _itemsGrid.Size = new Size(868, 460);
            _itemsGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _itemsGrid.AutoGenerateColumns = false;
            _itemsGrid.AllowUserToAddRows = false;
            _itemsGrid.AllowUserToDeleteRows = false;
            _itemsGrid.RowHeadersVisible = false;
            _itemsGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _itemsGrid.MultiSelect = false;
            _itemsGrid.DataSource = _items;
            _itemsGrid.Columns.Add(CreateColumn(nameof(GeneralPlanMarkSummaryItem.SequenceNumber), "序号", 56, true));
            _itemsGrid.Columns.Add(CreateColumn(nameof(GeneralPlanMarkSummaryItem.DisplayName), "名称", 180, false));
            _itemsGrid.Columns.Add(CreateColumn(nameof(GeneralPlanMarkSummaryItem.FireCategory), "火灾危险类别", 130, false));
            _itemsGrid.Columns.Add(CreateColumn(nameof(GeneralPlanMarkSummaryItem.FloorCount), "层数", 60, false));
            _itemsGrid.Columns.Add(CreateColumn(nameof(GeneralPlanMarkSummaryItem.OriginalDisplayName), "原名称", 150, true));
            _itemsGrid.Columns.Add(CreateColumn(nameof(GeneralPlanMarkSummaryItem.LayerName), "图层", 160, true));
            _itemsGrid.Columns.Add(CreateColumn(nameof(GeneralPlanMarkSummaryItem.Category), "分类", 110, true));
            _itemsGrid.CellParsing += GridOnCellParsing;
            // Handled so the grid never shows its own error message box.
            _itemsGrid.DataError += (_, e) => e.ThrowException = false;
            Controls.Add(_itemsGrid);

            _statusLabel.Location = new Point(16, 516);
            _statusLabel.Size = new Size(560, 24);
            _statusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _statusLabel.ForeColor = Color.FromArgb(48, 88, 40);
            Controls.Add(_statusLabel);

            AddButton("confirmButton", "确认", 612, () => _confirm(GetCurrentItems()));
            AddButton("insertButton", "插入CAD", 706, () => _insertIntoCad(GetCurrentItems()));
            AddButton("closeButton", "关闭", 800, Close);
        }

        private void AddButton(string name, string text, int left, Action onClick)
        {
            var button = new Button
            {
                Name = name,
                Text = text,
                Location = new Point(left, 512),
                Size = new Size(84, 32),
                Anchor = AnchorStyles.Bottom | AnchorStyles.Right
            };
            button.Click += (_, _) => onClick();
            Controls.Add(button);
        }

        private static DataGridViewTextBoxColumn CreateColumn(string propertyName, string header, int width, bool readOnly)
        {
            return new DataGridViewTextBoxColumn
            {
                DataPropertyName = propertyName,
                HeaderText = header,
                Width = width,
                ReadOnly = readOnly,
                SortMode = DataGridViewColumnSortMode.NotSortable
            };
        }

        /// <summary>
        /// Text is trimmed (a cleared cell becomes ""). Floor count accepts a non-negative integer;
        /// anything else keeps the row's previous value, so parsing never fails.
        /// </summary>
        private void GridOnCellParsing(object sender, DataGridViewCellParsingEventArgs e)
        {
            var text = (Convert.ToString(e.Value, CultureInfo.CurrentCulture) ?? string.Empty).Trim();
            if (e.DesiredType == typeof(int))
            {
                var previous = e.RowIndex >= 0 && e.RowIndex < _items.Count ? _items[e.RowIndex].FloorCount : 0;
                e.Value = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var floors) ? Math.Max(0, floors) : previous;
            }
            else
            {
                e.Value = text;
            }

            e.ParsingApplied = true;
        }

        /// <summary>
        /// Commits a pending cell edit, then returns the loaded items (edited in place) in row order.
        /// </summary>
        private IReadOnlyList<GeneralPlanMarkSummaryItem> GetCurrentItems()
        {
            _itemsGrid.EndEdit();
            return _items.ToList();
        }
    }
}
