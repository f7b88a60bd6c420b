/*
 * A modeless grid form whose derived class fixes the columns through the constructor's tuples and
 * fills the rows with LoadItems. The BindingList is the grid's data source and holds the caller's
 * own objects, so committed cell edits write straight into them. Cell text is normalised in
 * CellParsing before it is stored. The confirm and insert buttons commit any pending edit and then
 * pass a list copy of the rows to the host callbacks.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Modeless editable table of general-plan items. The editable columns change the loaded items in
    /// place; confirm and insert hand the current rows to the host and leave the dialog open.
    /// </summary>
    public abstract class SmartGeneralPlanItemsDialog<TItem> : Form where TItem : class
    {
        private readonly Action<IReadOnlyList<TItem>> _confirm;
        private readonly Action<IReadOnlyList<TItem>> _insertIntoCad;
        /// <summary>
        /// Filled in with the invariant culture on each LoadItems call, where {0} is the only
        /// argument supplied.
        /// </summary>
        private readonly string _statusFormat;
        private readonly BindingList<TItem> _items = new BindingList<TItem>();
        private readonly DataGridView _itemsGrid = new DataGridView();
        private readonly Label _statusLabel = new Label();

        /// <param name="statusFormat">The status line after loading; {0} is the row count.</param>
        /// <param name="columns">Property name, header, width and whether the column is read-only.</param>
        protected SmartGeneralPlanItemsDialog(
            Action<IReadOnlyList<TItem>> confirm,
            Action<IReadOnlyList<TItem>> insertIntoCad,
            string title,
            int width,
            string hint,
            string statusFormat,
            params (string Property, string Header, int Width, bool ReadOnly)[] columns)
        {
            _confirm = confirm ?? throw new ArgumentNullException(nameof(confirm));
            _insertIntoCad = insertIntoCad ?? throw new ArgumentNullException(nameof(insertIntoCad));
            _statusFormat = statusFormat;
            Text = title;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            // The height of 560 is fixed because the layout below uses absolute positions: the
            // grid ends at 502, the status label sits at 516 and the buttons at 512.
            ClientSize = new Size(width, 560);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BuildLayout(width, hint, columns);
        }

        /// <summary>
        /// Replaces all rows; null items are dropped.
        /// </summary>
        public void LoadItems(IEnumerable<TItem> items)
        {
            // Cancels an in-progress cell edit before the rows are replaced, so a half-typed value
            // is not written into an item that is about to be removed.
            _itemsGrid.CancelEdit();
            // Suspends notifications so the grid does not refresh on each Clear and Add.
            // ResetBindings then rebinds it once.
            _items.RaiseListChangedEvents = false;
            _items.Clear();
            // A null sequence counts as empty. Nulls are skipped, so five items with one null
            // leave four rows, and the status line shows 4.
            foreach (var item in (items ?? Array.Empty<TItem>()).Where(item => item != null))
            {
                _items.Add(item);
            }
            _items.RaiseListChangedEvents = true;
            _items.ResetBindings();
            _statusLabel.Text = string.Format(CultureInfo.InvariantCulture, _statusFormat, _items.Count);
        }

        private void BuildLayout(int width, string hint, (string Property, string Header, int Width, bool ReadOnly)[] columns)
        {
            Controls.Add(new Label
            {
                Text = hint,
                Location = new Point(16, 12),
                Size = new Size(700, 24),
                ForeColor = Color.FromArgb(88, 88, 88)
            });

            _itemsGrid.Name = "itemsGrid";
            _itemsGrid.Location = new Point(16, 42);
            _itemsGrid.Size = new Size(width - 32, 460);
            _itemsGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            // Only the columns passed in appear, each bound to its item property through
            // DataPropertyName.
            _itemsGrid.AutoGenerateColumns = false;
            // Rows can be neither added nor deleted in the grid, so the row set changes only
            // through LoadItems.
            _itemsGrid.AllowUserToAddRows = false;
            _itemsGrid.AllowUserToDeleteRows = false;
            _itemsGrid.RowHeadersVisible = false;
            _itemsGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _itemsGrid.MultiSelect = false;
            _itemsGrid.DataSource = _items;
            foreach (var column in columns)
            {
                _itemsGrid.Columns.Add(new DataGridViewTextBoxColumn
                {
                    DataPropertyName = column.Property,
                    HeaderText = column.Header,
                    Width = column.Width,
                    ReadOnly = column.ReadOnly,
                    SortMode = DataGridViewColumnSortMode.NotSortable
                });
            }

            _itemsGrid.CellParsing += GridOnCellParsing;
            // Handled so the grid never shows its own error message box.
            _itemsGrid.DataError += (_, e) => e.ThrowException = false;
            Controls.Add(_itemsGrid);

            _statusLabel.Location = new Point(16, 516);
            // Leaves room on the right for the three buttons.
            _statusLabel.Size = new Size(width - 340, 24);
            _statusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _statusLabel.ForeColor = Color.FromArgb(48, 88, 40);
            Controls.Add(_statusLabel);

            // The buttons are 94 px apart. A width of 900 puts them at 612, 706 and 800, and the
            // last ends at 884, 16 px from the edge.
            AddButton("confirmButton", "确认", width - 288, () => _confirm(GetCurrentItems()));
            AddButton("insertButton", "插入CAD", width - 194, () => _insertIntoCad(GetCurrentItems()));
            AddButton("closeButton", "关闭", width - 100, Close);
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

        /// <summary>
        /// Text is trimmed (a cleared cell becomes ""). A whole-number column accepts a
        /// non-negative integer; anything else keeps the cell's previous value, so parsing never
        /// fails.
        /// </summary>
        private void GridOnCellParsing(object sender, DataGridViewCellParsingEventArgs e)
        {
            var text = (Convert.ToString(e.Value, CultureInfo.CurrentCulture) ?? string.Empty).Trim();
            if (e.DesiredType == typeof(int))
            {
                // A cell whose value is not an int, such as null, counts as 0.
                var previous = _itemsGrid.Rows[e.RowIndex].Cells[e.ColumnIndex].Value is int value ? value : 0;
                // NumberStyles.Integer allows a sign and surrounding spaces: "-5" becomes 0 and "
                // 12 " becomes 12. Text such as "abc", or a number too large for an int, keeps the
                // previous value.
                e.Value = int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var number) ? Math.Max(0, number) : previous;
            }
            else
            {
                e.Value = text;
            }

            // Marks the value as already converted, so the grid skips its own conversion of the
            // text.
            e.ParsingApplied = true;
        }

        /// <summary>
        /// Commits a pending cell edit, then returns the loaded items (edited in place) in row order.
        /// </summary>
        private IReadOnlyList<TItem> GetCurrentItems()
        {
            // Commits a value that was typed but not yet left, so it reaches the item before the
            // host reads it.
            _itemsGrid.EndEdit();
            // The host gets a copy of the list, so a later LoadItems does not empty it. The items
            // themselves remain shared.
            return _items.ToList();
        }
    }
}
