/*
 * Shows general-plan economic summary rows in an editable grid and hands a cleaned list of them to
 * one of two callbacks that the caller supplies. The caller builds the dialog with both callbacks
 * and then fills it through LoadRows. The grid edits the rows held in the binding list. The
 * confirm and insert buttons each call GetCurrentRows, which drops unnamed rows and renumbers and
 * trims the rest into new row objects. Each button passes that list to its callback without
 * closing the dialog; only the close button closes it.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bribevo.Core.GeneralPlan;

namespace Bribevo.Core.Ui
{
    public sealed class SmartGeneralPlanEconomicSummaryDialog : Form
    {
        /// <summary>
        /// Called with the cleaned rows when the confirm button is pressed. The constructor rejects
        /// null.
        /// </summary>
        private readonly Action<IReadOnlyList<GeneralPlanEconomicSummaryRow>> _confirmAction;
        /// <summary>
        /// Called with the same kind of cleaned list when the insert button is pressed. It is also
        /// required.
        /// </summary>
        private readonly Action<IReadOnlyList<GeneralPlanEconomicSummaryRow>> _insertCadAction;
        /// <summary>
        /// Data source for the grid. LoadRows replaces its contents, and GetCurrentRows reads them
        /// back with any user edits.
        /// </summary>
        private readonly BindingList<GeneralPlanEconomicSummaryRow> _rows = new BindingList<GeneralPlanEconomicSummaryRow>();
        private readonly DataGridView _grid = new DataGridView();
        private readonly Label _statusLabel = new Label();

        public SmartGeneralPlanEconomicSummaryDialog(
            Action<IReadOnlyList<GeneralPlanEconomicSummaryRow>> confirmAction,
            Action<IReadOnlyList<GeneralPlanEconomicSummaryRow>> insertCadAction)
        {
            _confirmAction = confirmAction ?? throw new ArgumentNullException(nameof(confirmAction));
            _insertCadAction = insertCadAction ?? throw new ArgumentNullException(nameof(insertCadAction));

            Text = "示例设计 - 总平面经济技术指标";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            ClientSize = new Size(980, 660);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            // Runs after Font is set, because the bold title label takes its font family from
            // Font.
            BuildLayout();
        }

        public void LoadRows(IEnumerable<GeneralPlanEconomicSummaryRow> rows)
        {
            // Change events are paused so the grid is not refreshed once per added row.
            // ResetBindings below redraws it once with the full list.
            _rows.RaiseListChangedEvents = false;
            _rows.Clear();
            // A null argument is treated as an empty sequence, which leaves the grid empty and the
            // count at 0.
            foreach (var row in rows ?? Array.Empty<GeneralPlanEconomicSummaryRow>())
            {
                _rows.Add(row);
            }

            _rows.RaiseListChangedEvents = true;
            _rows.ResetBindings();
            // The count includes rows with a blank ItemName, even though GetCurrentRows will drop
            // them later.
            _statusLabel.Text = "共 " + _rows.Count + " 项，可直接修改数值、单位和备注。";
        }

        private void BuildLayout()
        {
            Controls.Add(new Label
            {
                Text = "总平面经济技术指标",
                Location = new Point(16, 12),
                Size = new Size(320, 28),
                Font = new Font(Font.FontFamily, 12F, FontStyle.Bold)
            });

            Controls.Add(new Label
            {
                Text = "默认值由建构筑物经济指标明细自动汇总，可人工直接修改后保存并插入 CAD。",
                Location = new Point(16, 42),
                Size = new Size(760, 24),
                ForeColor = Color.FromArgb(88, 88, 88)
            });

            _grid.Location = new Point(16, 76);
            _grid.Size = new Size(948, 522);
            // Columns are declared by hand, so only the four properties named by DataPropertyName
            // appear.
            _grid.AutoGenerateColumns = false;
            // Adding and deleting rows are disabled, so the row set stays exactly what LoadRows
            // supplied.
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.RowHeadersVisible = false;
            _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _grid.MultiSelect = false;
            _grid.DataSource = _rows;

            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(GeneralPlanEconomicSummaryRow.ItemName),
                HeaderText = "项目",
                Width = 320,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });

            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(GeneralPlanEconomicSummaryRow.Value),
                HeaderText = "数值",
                Width = 180,
                SortMode = DataGridViewColumnSortMode.NotSortable,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Format = "0.##",
                    Alignment = DataGridViewContentAlignment.MiddleRight
                }
            });

            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(GeneralPlanEconomicSummaryRow.Unit),
                HeaderText = "单位",
                Width = 120,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });

            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(GeneralPlanEconomicSummaryRow.Remark),
                HeaderText = "备注",
                Width = 300,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });

            // Typed numbers are parsed before the grid's own conversion runs, so either decimal
            // notation is accepted.
            _grid.CellParsing += GridOnCellParsing;
            Controls.Add(_grid);

            _statusLabel.Location = new Point(18, 610);
            _statusLabel.Size = new Size(520, 24);
            _statusLabel.ForeColor = Color.FromArgb(48, 88, 40);
            Controls.Add(_statusLabel);

            var confirmButton = new Button
            {
                Text = "确认入库",
                Location = new Point(688, 606),
                Size = new Size(84, 32)
            };
            confirmButton.Click += (_, __) => _confirmAction(GetCurrentRows());
            Controls.Add(confirmButton);

            var insertButton = new Button
            {
                Text = "插入CAD",
                Location = new Point(782, 606),
                Size = new Size(84, 32)
            };
            insertButton.Click += (_, __) => _insertCadAction(GetCurrentRows());
            Controls.Add(insertButton);

            var closeButton = new Button
            {
                Text = "关闭",
                Location = new Point(876, 606),
                Size = new Size(84, 32)
            };
            closeButton.Click += (_, __) => Close();
            Controls.Add(closeButton);
        }

        private static void GridOnCellParsing(object sender, DataGridViewCellParsingEventArgs e)
        {
            // Only cells bound to a double are handled. Other columns and null values fall through
            // to the grid's default parsing.
            if (e.Value == null || e.DesiredType != typeof(double))
            {
                return;
            }

            // Invariant notation is tried first, then the current culture. For example, under a
            // culture that uses a comma as decimal separator, "1,5" fails the invariant parse
            // because NumberStyles.Float allows no group separators, and then yields 1.5 on the
            // second try. If both parses fail, ParsingApplied stays false and the grid attempts
            // its default conversion.
            if (double.TryParse(Convert.ToString(e.Value, System.Globalization.CultureInfo.InvariantCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var parsed) ||
                double.TryParse(Convert.ToString(e.Value, System.Globalization.CultureInfo.CurrentCulture), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.CurrentCulture, out parsed))
            {
                e.Value = parsed;
                e.ParsingApplied = true;
            }
        }

        /// <summary>
        /// Builds new row objects from the current grid contents. Null rows and rows with a blank
        /// ItemName are dropped, and a blank RowKey falls back to the untrimmed ItemName. Name,
        /// unit and remark are trimmed, with null becoming empty. For example, names "A", "  " and
        /// "B" give two rows with SortOrder 1 and 2.
        /// </summary>
        private IReadOnlyList<GeneralPlanEconomicSummaryRow> GetCurrentRows()
        {
            // The lambda captures order and advances it while ToList enumerates, so numbering
            // restarts at 1 on every call.
            var order = 1;
            return _rows
                .Where(item => item != null && !string.IsNullOrWhiteSpace(item.ItemName))
                .Select(item => new GeneralPlanEconomicSummaryRow
                {
                    DrawingKey = item.DrawingKey,
                    SortOrder = order++,
                    RowKey = string.IsNullOrWhiteSpace(item.RowKey) ? item.ItemName : item.RowKey,
                    ItemName = (item.ItemName ?? string.Empty).Trim(),
                    Value = item.Value,
                    Unit = (item.Unit ?? string.Empty).Trim(),
                    Remark = (item.Remark ?? string.Empty).Trim()
                })
                .ToList();
        }
    }
}
