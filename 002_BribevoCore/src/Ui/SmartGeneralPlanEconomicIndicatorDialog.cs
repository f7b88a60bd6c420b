/*
 * Shows building economic indicator rows in an editable grid, keeps one summary row at the end of
 * the same bound list, and hands cleaned copies of the data rows to two callbacks supplied by the
 * caller. The caller constructs the dialog with both callbacks and then calls LoadItems. Each edit
 * is parsed by GridOnCellParsing and committed at once, and RebuildSummaryRow then recomputes
 * every row's totals and the summary. The Confirm and Insert buttons pass the result of
 * GetCurrentItems rather than the bound objects, so callers never receive the summary row or the
 * live items.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using Bribevo.Core.GeneralPlan;

namespace Bribevo.Core.Ui;

public sealed class SmartGeneralPlanEconomicIndicatorDialog : Form
{
    private readonly Action<IReadOnlyList<GeneralPlanEconomicIndicatorItem>> _confirmAction;
    private readonly Action<IReadOnlyList<GeneralPlanEconomicIndicatorItem>> _insertCadAction;
    /// <summary>
    /// Holds the data rows plus the summary row that RebuildSummaryRow appends. The grid binds to
    /// this list directly, so cell edits write into these same objects.
    /// </summary>
    private readonly BindingList<GeneralPlanEconomicIndicatorItem> _items = new BindingList<GeneralPlanEconomicIndicatorItem>();
    private readonly DataGridView _grid = new DataGridView();
    private readonly Label _statusLabel = new Label();

    public SmartGeneralPlanEconomicIndicatorDialog(
        Action<IReadOnlyList<GeneralPlanEconomicIndicatorItem>> confirmAction,
        Action<IReadOnlyList<GeneralPlanEconomicIndicatorItem>> insertCadAction)
    {
        // Both callbacks are required; passing null for either one makes the constructor throw
        // before any layout is built.
        _confirmAction = confirmAction ?? throw new ArgumentNullException(nameof(confirmAction));
        _insertCadAction = insertCadAction ?? throw new ArgumentNullException(nameof(insertCadAction));
        Text = "示例工作室 - 经济指标明细";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        ShowInTaskbar = false;
        ClientSize = new System.Drawing.Size(1420, 660);
        Font = new System.Drawing.Font("Microsoft YaHei UI", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point);
        // The grid is bound to the still-empty list here, so the summary row first appears only
        // after LoadItems runs or an edit triggers a rebuild.
        BuildLayout();
    }

    /// <summary>
    /// Replaces the whole contents of the list, and a null argument is treated as an empty
    /// sequence.
    /// </summary>
    public void LoadItems(IEnumerable<GeneralPlanEconomicIndicatorItem> items)
    {
        // List-change events are switched off while filling, so the grid is not refreshed once per
        // Add; the single ResetBindings afterwards redraws everything.
        _items.RaiseListChangedEvents = false;
        _items.Clear();
        foreach (var item in items ?? Array.Empty<GeneralPlanEconomicIndicatorItem>())
        {
            _items.Add(item);
        }
        _items.RaiseListChangedEvents = true;
        _items.ResetBindings();
        // Clear has already removed any earlier summary row, so a new one is appended at the end.
        // The exception is when the incoming items contain one flagged IsSummaryRow, in which case
        // that item is reused where it sits.
        RebuildSummaryRow();
    }

    private void BuildLayout()
    {
        Controls.Add(new Label
        {
            Text = "建、构筑物经济指标明细",
            Location = new System.Drawing.Point(16, 12),
            Size = new System.Drawing.Size(320, 28),
            Font = new System.Drawing.Font(Font.FontFamily, 12F, System.Drawing.FontStyle.Bold)
        });

        Controls.Add(new Label
        {
            Text = "数据默认联动建筑物标记与建筑物录入。可直接在表内修改数值，底部汇总行自动重算。",
            Location = new System.Drawing.Point(16, 42),
            Size = new System.Drawing.Size(760, 24),
            ForeColor = System.Drawing.Color.FromArgb(88, 88, 88)
        });

        _grid.Location = new System.Drawing.Point(16, 76);
        _grid.Size = new System.Drawing.Size(1388, 522);
        // Only the columns added below are shown, whatever other properties the item type has.
        _grid.AutoGenerateColumns = false;
        _grid.AllowUserToAddRows = false;
        _grid.AllowUserToDeleteRows = false;
        _grid.RowHeadersVisible = false;
        _grid.SelectionMode = DataGridViewSelectionMode.CellSelect;
        _grid.MultiSelect = false;
        _grid.DataSource = _items;

        // The sequence column is read-only. The summary row's number is set to 0, and
        // GetCurrentItems renumbers the data rows on export.
        _grid.Columns.Add(CreateTextColumn(nameof(GeneralPlanEconomicIndicatorItem.SequenceNumber), "序号", 56, true));
        _grid.Columns.Add(CreateTextColumn(nameof(GeneralPlanEconomicIndicatorItem.BuildingName), "名称", 160, false));
        _grid.Columns.Add(CreateTextColumn(nameof(GeneralPlanEconomicIndicatorItem.FireCategory), "火灾危险类别", 150, false));
        _grid.Columns.Add(CreateNumberColumn(nameof(GeneralPlanEconomicIndicatorItem.OccupiedArea), "占地面积", 92));
        _grid.Columns.Add(CreateNumberColumn(nameof(GeneralPlanEconomicIndicatorItem.FirstFloorArea), "一层面积", 92));
        _grid.Columns.Add(CreateNumberColumn(nameof(GeneralPlanEconomicIndicatorItem.SecondFloorArea), "二层面积", 92));
        _grid.Columns.Add(CreateNumberColumn(nameof(GeneralPlanEconomicIndicatorItem.ThirdFloorArea), "三层面积", 92));
        _grid.Columns.Add(CreateNumberColumn(nameof(GeneralPlanEconomicIndicatorItem.StandardFloorArea), "标准层面积", 96));
        _grid.Columns.Add(CreateNumberColumn(nameof(GeneralPlanEconomicIndicatorItem.TopFloorArea), "顶层面积", 92));
        _grid.Columns.Add(CreateNumberColumn(nameof(GeneralPlanEconomicIndicatorItem.MachineRoomArea), "机房面积", 92));
        // The two total columns are editable, but the next RebuildSummaryRow overwrites them from
        // the floor areas, so values typed there do not persist.
        _grid.Columns.Add(CreateNumberColumn(nameof(GeneralPlanEconomicIndicatorItem.TotalBuildingArea), "总建筑面积", 98));
        _grid.Columns.Add(CreateNumberColumn(nameof(GeneralPlanEconomicIndicatorItem.TotalPlotArea), "总计容面积", 98));
        // The floor-count column is bound to an int, so its input goes through the int branch of
        // GridOnCellParsing.
        _grid.Columns.Add(CreateTextColumn(nameof(GeneralPlanEconomicIndicatorItem.FloorCount), "层数", 56, false));
        _grid.CellFormatting += GridOnCellFormatting;
        _grid.CellParsing += GridOnCellParsing;
        // A committed cell change outside an active edit recomputes every row total and the
        // summary; changes committed while a cell is still being edited are recomputed once the
        // edit ends.
        _grid.CellValueChanged += (_, _) =>
        {
            if (!_grid.IsCurrentCellInEditMode)
            {
                RebuildSummaryRow();
            }
        };
        // The rebuild is posted to the message queue, so it runs after the grid has fully left
        // edit mode rather than inside the end-edit handler.
        _grid.CellEndEdit += (_, _) => BeginInvoke(new Action(RebuildSummaryRow));
        // Committing as soon as the cell turns dirty pushes each keystroke's value into the bound
        // item. Because the cell is still in edit mode, CellValueChanged skips the rebuild until
        // CellEndEdit.
        _grid.CurrentCellDirtyStateChanged += (_, _) =>
        {
            if (_grid.IsCurrentCellDirty)
            {
                _grid.CommitEdit(DataGridViewDataErrorContexts.Commit);
            }
        };
        Controls.Add(_grid);

        _statusLabel.Location = new System.Drawing.Point(18, 610);
        _statusLabel.Size = new System.Drawing.Size(720, 24);
        _statusLabel.ForeColor = System.Drawing.Color.FromArgb(48, 88, 40);
        Controls.Add(_statusLabel);

        var confirmButton = new Button
        {
            Text = "确认入库",
            Location = new System.Drawing.Point(1124, 606),
            Size = new System.Drawing.Size(84, 32)
        };
        // The dialog stays open after Confirm or Insert; only the Close button closes it.
        confirmButton.Click += (_, _) => _confirmAction(GetCurrentItems());
        Controls.Add(confirmButton);

        var insertButton = new Button
        {
            Text = "插入CAD",
            Location = new System.Drawing.Point(1218, 606),
            Size = new System.Drawing.Size(84, 32)
        };
        insertButton.Click += (_, _) => _insertCadAction(GetCurrentItems());
        Controls.Add(insertButton);

        var closeButton = new Button
        {
            Text = "关闭",
            Location = new System.Drawing.Point(1312, 606),
            Size = new System.Drawing.Size(84, 32)
        };
        closeButton.Click += (_, _) => Close();
        Controls.Add(closeButton);
    }

    private static DataGridViewTextBoxColumn CreateTextColumn(string propertyName, string header, int width, bool readOnly)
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
    /// The format "0.##" shows at most two decimals and drops trailing zeros, so 3.456 shows as
    /// 3.46, 12.50 as 12.5 and 100 as 100.
    /// </summary>
    private static DataGridViewTextBoxColumn CreateNumberColumn(string propertyName, string header, int width)
    {
        return new DataGridViewTextBoxColumn
        {
            DataPropertyName = propertyName,
            HeaderText = header,
            Width = width,
            SortMode = DataGridViewColumnSortMode.NotSortable,
            DefaultCellStyle = new DataGridViewCellStyle
            {
                Format = "0.##",
                Alignment = DataGridViewContentAlignment.MiddleRight
            }
        };
    }

    /// <summary>
    /// Restyles only the row whose bound item is the summary; the grid's row index matches the list
    /// index because sorting and user-added rows are both disabled. A new bold Font is created on
    /// each formatting call for that row.
    /// </summary>
    private void GridOnCellFormatting(object? sender, DataGridViewCellFormattingEventArgs e)
    {
        if (e.RowIndex < 0 || e.RowIndex >= _items.Count)
        {
            return;
        }

        if (!_items[e.RowIndex].IsSummaryRow)
        {
            return;
        }

        var row = _grid.Rows[e.RowIndex];
        row.DefaultCellStyle.BackColor = System.Drawing.Color.FromArgb(245, 248, 252);
        row.DefaultCellStyle.Font = new System.Drawing.Font(Font, System.Drawing.FontStyle.Bold);
    }

    /// <summary>
    /// Tries the invariant culture first and falls back to the current culture. NumberStyles.Float
    /// has no thousands separator, so "12,5" fails the invariant parse; in a culture that uses a
    /// comma for decimals it then parses as 12.5. If both attempts fail, ParsingApplied stays false
    /// and the grid's own conversion handles the value.
    /// </summary>
    private static void GridOnCellParsing(object? sender, DataGridViewCellParsingEventArgs e)
    {
        if (e.Value == null)
        {
            return;
        }

        if (e.DesiredType == typeof(double))
        {
            if (double.TryParse(Convert.ToString(e.Value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out var invariant))
            {
                e.Value = invariant;
                e.ParsingApplied = true;
            }
            else if (double.TryParse(Convert.ToString(e.Value, CultureInfo.CurrentCulture), NumberStyles.Float, CultureInfo.CurrentCulture, out var current))
            {
                e.Value = current;
                e.ParsingApplied = true;
            }
        }
        else if (e.DesiredType == typeof(int))
        {
            // NumberStyles.Integer rejects a decimal point, so "3.5" fails both attempts for the
            // floor count.
            if (int.TryParse(Convert.ToString(e.Value, CultureInfo.InvariantCulture), NumberStyles.Integer, CultureInfo.InvariantCulture, out var invariant))
            {
                e.Value = invariant;
                e.ParsingApplied = true;
            }
            else if (int.TryParse(Convert.ToString(e.Value, CultureInfo.CurrentCulture), NumberStyles.Integer, CultureInfo.CurrentCulture, out var current))
            {
                e.Value = current;
                e.ParsingApplied = true;
            }
        }
    }

    /// <summary>
    /// Recomputes each data row's two totals, then sums the data rows into the single summary row,
    /// locks that row, updates the status text and refreshes the grid. For example, floors of 100,
    /// 100, 0, 0, 50 and a machine room of 20 give a total of 270 and a plot area of 270 - 20 =
    /// 250.
    /// </summary>
    private void RebuildSummaryRow()
    {
        // Null entries and the summary row are excluded, so the summary never counts itself.
        var dataRows = _items.Where(item => item != null && !item.IsSummaryRow).ToList();
        foreach (var item in dataRows)
        {
            item.TotalBuildingArea =
                item.FirstFloorArea +
                item.SecondFloorArea +
                item.ThirdFloorArea +
                item.StandardFloorArea +
                item.TopFloorArea +
                item.MachineRoomArea;
            // The plot area equals the floor areas without the machine room, and it is floored at
            // 0 when negative inputs make the difference negative.
            item.TotalPlotArea = Math.Max(0d, item.TotalBuildingArea - item.MachineRoomArea);
        }

        // An existing summary row is found and reused, so repeated rebuilds never append a second
        // one.
        var summaryRow = _items.FirstOrDefault(item => item != null && item.IsSummaryRow);
        if (summaryRow == null)
        {
            summaryRow = new GeneralPlanEconomicIndicatorItem
            {
                IsSummaryRow = true,
                BuildingName = "汇总"
            };
            _items.Add(summaryRow);
        }

        summaryRow.SequenceNumber = 0;
        summaryRow.FireCategory = string.Empty;
        // The occupied area and floor count are summed as entered, since neither is recomputed per
        // row; the summary's floor count is the sum over all buildings.
        summaryRow.OccupiedArea = dataRows.Sum(item => item.OccupiedArea);
        summaryRow.FirstFloorArea = dataRows.Sum(item => item.FirstFloorArea);
        summaryRow.SecondFloorArea = dataRows.Sum(item => item.SecondFloorArea);
        summaryRow.ThirdFloorArea = dataRows.Sum(item => item.ThirdFloorArea);
        summaryRow.StandardFloorArea = dataRows.Sum(item => item.StandardFloorArea);
        summaryRow.TopFloorArea = dataRows.Sum(item => item.TopFloorArea);
        summaryRow.MachineRoomArea = dataRows.Sum(item => item.MachineRoomArea);
        summaryRow.TotalBuildingArea = dataRows.Sum(item => item.TotalBuildingArea);
        summaryRow.TotalPlotArea = dataRows.Sum(item => item.TotalPlotArea);
        summaryRow.FloorCount = dataRows.Sum(item => item.FloorCount);

        // Runs on every rebuild, so whichever grid row shows the summary item is locked against
        // edits.
        if (_grid.Rows.Count > 0)
        {
            foreach (DataGridViewRow row in _grid.Rows)
            {
                var item = row.DataBoundItem as GeneralPlanEconomicIndicatorItem;
                if (item != null && item.IsSummaryRow)
                {
                    row.ReadOnly = true;
                }
            }
        }

        // The status text uses invariant formatting, so the decimal separator is a period whatever
        // the current culture.
        _statusLabel.Text = "明细 " + dataRows.Count + " 条，汇总占地 " + summaryRow.OccupiedArea.ToString("0.##", CultureInfo.InvariantCulture)
            + " ㎡，总建筑 " + summaryRow.TotalBuildingArea.ToString("0.##", CultureInfo.InvariantCulture) + " ㎡。";
        // Redraws every row so the recomputed totals and the summary values appear in the grid.
        _items.ResetBindings();
    }

    /// <summary>
    /// Builds new items instead of returning the bound ones. The summary row and rows with a blank
    /// name are skipped, the rest are numbered from 1 in list order, text is trimmed, negative
    /// areas and counts are clamped to 0, and UpdatedAt is set to the local time. For example, rows
    /// named A, a blank name and B come out as A = 1 and B = 2. TotalBuildingArea is recomputed
    /// from the item's stored floor values and then clamped, while TotalPlotArea is copied as
    /// stored and clamped.
    /// </summary>
    private IReadOnlyList<GeneralPlanEconomicIndicatorItem> GetCurrentItems()
    {
        var sequence = 1;
        return _items
            .Where(item => item != null && !item.IsSummaryRow && !string.IsNullOrWhiteSpace(item.BuildingName))
            .Select(item => new GeneralPlanEconomicIndicatorItem
            {
                DrawingKey = item.DrawingKey,
                SequenceNumber = sequence++,
                BuildingName = (item.BuildingName ?? string.Empty).Trim(),
                FireCategory = (item.FireCategory ?? string.Empty).Trim(),
                OccupiedArea = Math.Max(0d, item.OccupiedArea),
                FirstFloorArea = Math.Max(0d, item.FirstFloorArea),
                SecondFloorArea = Math.Max(0d, item.SecondFloorArea),
                ThirdFloorArea = Math.Max(0d, item.ThirdFloorArea),
                StandardFloorArea = Math.Max(0d, item.StandardFloorArea),
                TopFloorArea = Math.Max(0d, item.TopFloorArea),
                MachineRoomArea = Math.Max(0d, item.MachineRoomArea),
                TotalBuildingArea = Math.Max(0d, item.FirstFloorArea + item.SecondFloorArea + item.ThirdFloorArea + item.StandardFloorArea + item.TopFloorArea + item.MachineRoomArea),
                TotalPlotArea = Math.Max(0d, item.TotalPlotArea),
                FloorCount = Math.Max(0, item.FloorCount),
                SourceHandle = item.SourceHandle,
                LayerName = item.LayerName,
                Category = item.Category,
                UpdatedAt = DateTime.Now
            })
            .ToList();
    }
}
