/*
 * Lists fire-spacing check results for pairs of objects in a read-only grid and hands violating
 * entries to a mark callback that the caller supplies. LoadItems stores the full set in _allItems.
 * ApplyFilter copies the matching subset into the bound _items list and renumbers it. Three check
 * boxes act as mutually exclusive filter switches through FilterCheckChanged, which leaves exactly
 * one of them checked after each change. The mark button sends the selected rows, or every shown
 * row when none is selected, narrowed to violations.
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
    public sealed class SmartGeneralPlanFireChecklistDialog : Form
    {
        /// <summary>
        /// Receives the violating items chosen by MarkCurrentItems. The constructor rejects null.
        /// </summary>
        private readonly Action<IReadOnlyList<GeneralPlanFireChecklistItem>> _markAction;
        /// <summary>
        /// Data source for the grid. It holds only the currently filtered items, in the order of
        /// _allItems.
        /// </summary>
        private readonly BindingList<GeneralPlanFireChecklistItem> _items = new BindingList<GeneralPlanFireChecklistItem>();
        /// <summary>
        /// Full non-null result set from the last LoadItems call. Filters are always applied to
        /// this list and never to _items.
        /// </summary>
        private readonly List<GeneralPlanFireChecklistItem> _allItems = new List<GeneralPlanFireChecklistItem>();
        private readonly DataGridView _grid = new DataGridView();
        private readonly CheckBox _showAllCheckBox = new CheckBox();
        private readonly CheckBox _showCompliantCheckBox = new CheckBox();
        private readonly CheckBox _showViolationCheckBox = new CheckBox();
        private readonly Label _statusLabel = new Label();

        public SmartGeneralPlanFireChecklistDialog(Action<IReadOnlyList<GeneralPlanFireChecklistItem>> markAction)
        {
            _markAction = markAction ?? throw new ArgumentNullException(nameof(markAction));
            Text = "示例设计 - 防火间距检查清单";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            MaximizeBox = true;
            MinimizeBox = false;
            TopMost = false;
            ClientSize = new Size(1220, 680);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            // Runs after Font is set, because the title label and the grid headers take their font
            // family from Font.
            BuildLayout();
        }

        public void LoadItems(IEnumerable<GeneralPlanFireChecklistItem> items)
        {
            _allItems.Clear();
            // Null items are dropped here, so later reads of IsCompliant need no null checks. A
            // null sequence leaves the list empty.
            _allItems.AddRange(items?.Where(item => item != null) ?? Array.Empty<GeneralPlanFireChecklistItem>());
            // Checking show-all clears the other two switches through FilterCheckChanged.
            // ApplyFilter is still called explicitly, because CheckedChanged does not fire when
            // the box was already checked from an earlier load.
            _showAllCheckBox.Checked = true;
            ApplyFilter();
        }

        private void BuildLayout()
        {
            Controls.Add(new Label
            {
                Text = "防火间距检查清单",
                Location = new Point(16, 12),
                Size = new Size(280, 28),
                Font = new Font(Font.FontFamily, 12F, FontStyle.Bold)
            });

            Controls.Add(new Label
            {
                Text = "检查完成后将建筑/构筑物两两比对结果汇总到这里，可切换显示全部、合规或违规结果，并对违规项一键圈注。",
                Location = new Point(16, 42),
                Size = new Size(1160, 30),
                ForeColor = Color.FromArgb(88, 88, 88)
            });

            _showAllCheckBox.Text = "显示全部检查结果";
            _showAllCheckBox.Location = new Point(18, 82);
            _showAllCheckBox.AutoSize = true;
            // All three boxes share one handler, which makes them behave like a radio group.
            _showAllCheckBox.CheckedChanged += FilterCheckChanged;
            Controls.Add(_showAllCheckBox);

            _showCompliantCheckBox.Text = "仅显示合规";
            _showCompliantCheckBox.Location = new Point(182, 82);
            _showCompliantCheckBox.AutoSize = true;
            _showCompliantCheckBox.CheckedChanged += FilterCheckChanged;
            Controls.Add(_showCompliantCheckBox);

            _showViolationCheckBox.Text = "仅显示违规";
            _showViolationCheckBox.Location = new Point(300, 82);
            _showViolationCheckBox.AutoSize = true;
            _showViolationCheckBox.CheckedChanged += FilterCheckChanged;
            Controls.Add(_showViolationCheckBox);

            _grid.Location = new Point(16, 114);
            _grid.Size = new Size(1188, 500);
            _grid.AutoGenerateColumns = false;
            _grid.AllowUserToAddRows = false;
            _grid.AllowUserToDeleteRows = false;
            _grid.AllowUserToResizeRows = false;
            // The grid is display only. Results are changed only by reloading them through
            // LoadItems.
            _grid.ReadOnly = true;
            _grid.RowHeadersVisible = false;
            _grid.ColumnHeadersVisible = true;
            // Header visual styles are turned off so the custom back color, fore color and font of
            // the headers take effect.
            _grid.EnableHeadersVisualStyles = false;
            _grid.ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.DisableResizing;
            _grid.ColumnHeadersHeight = 34;
            _grid.ColumnHeadersDefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleCenter;
            _grid.ColumnHeadersDefaultCellStyle.BackColor = Color.FromArgb(238, 244, 252);
            _grid.ColumnHeadersDefaultCellStyle.ForeColor = Color.FromArgb(32, 32, 32);
            _grid.ColumnHeadersDefaultCellStyle.Font = new Font(Font.FontFamily, 9F, FontStyle.Bold);
            // Rows grow to fit wrapped text, so long clause content is shown in full instead of
            // cut off.
            _grid.AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells;
            _grid.DefaultCellStyle.WrapMode = DataGridViewTriState.True;
            _grid.DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleLeft;
            _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // MarkCurrentItems reads the bound item of each selected row from this full-row,
            // multi-row selection.
            _grid.MultiSelect = true;
            _grid.DataSource = _items;

            // The first five columns are frozen. Sequence number, both object names and both
            // distances stay visible while the standard and clause columns scroll horizontally.
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(GeneralPlanFireChecklistItem.SequenceNumber),
                HeaderText = "序号",
                Width = 56,
                Frozen = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(GeneralPlanFireChecklistItem.ObjectAName),
                HeaderText = "对象A",
                Width = 150,
                Frozen = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(GeneralPlanFireChecklistItem.ObjectBName),
                HeaderText = "对象B",
                Width = 150,
                Frozen = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(GeneralPlanFireChecklistItem.ActualDistance),
                HeaderText = "实际间距",
                Width = 86,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Format = "0.###",
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                },
                Frozen = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(GeneralPlanFireChecklistItem.RequiredDistance),
                HeaderText = "规范间距",
                Width = 86,
                DefaultCellStyle = new DataGridViewCellStyle
                {
                    Format = "0.###",
                    Alignment = DataGridViewContentAlignment.MiddleCenter
                },
                Frozen = true,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(GeneralPlanFireChecklistItem.StandardName),
                HeaderText = "规范名",
                Width = 170,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(GeneralPlanFireChecklistItem.ClauseNumber),
                HeaderText = "条文号",
                Width = 130,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            _grid.Columns.Add(new DataGridViewTextBoxColumn
            {
                DataPropertyName = nameof(GeneralPlanFireChecklistItem.ClauseContent),
                HeaderText = "条文内容",
                Width = 360,
                SortMode = DataGridViewColumnSortMode.NotSortable
            });
            Controls.Add(_grid);

            _statusLabel.Location = new Point(18, 628);
            _statusLabel.Size = new Size(760, 24);
            _statusLabel.ForeColor = Color.FromArgb(50, 90, 40);
            _statusLabel.Text = "等待检查结果。";
            Controls.Add(_statusLabel);

            var markButton = new Button
            {
                Text = "标记",
                Location = new Point(978, 624),
                Size = new Size(96, 32)
            };
            markButton.Click += (_, __) => MarkCurrentItems();
            Controls.Add(markButton);

            var closeButton = new Button
            {
                Text = "关闭",
                Location = new Point(1108, 624),
                Size = new Size(96, 32)
            };
            closeButton.Click += (_, __) => Close();
            Controls.Add(closeButton);
        }

        /// <summary>
        /// Keeps exactly one filter box checked. Checking a box unchecks the other two; each of
        /// those changes re-enters this handler with an unchecked sender and may apply the filter
        /// early, which the outer call then repeats. Unchecking the only checked box leaves none
        /// checked, so show-all is re-checked. For example, clearing compliant sets show-all, and
        /// the nested call then shows every item, so this call returns early.
        /// </summary>
        private void FilterCheckChanged(object sender, EventArgs e)
        {
            if (sender is CheckBox current && current.Checked)
            {
                if (!ReferenceEquals(current, _showAllCheckBox))
                {
                    _showAllCheckBox.Checked = false;
                }
                if (!ReferenceEquals(current, _showCompliantCheckBox))
                {
                    _showCompliantCheckBox.Checked = false;
                }
                if (!ReferenceEquals(current, _showViolationCheckBox))
                {
                    _showViolationCheckBox.Checked = false;
                }
            }

            if (!_showAllCheckBox.Checked && !_showCompliantCheckBox.Checked && !_showViolationCheckBox.Checked)
            {
                _showAllCheckBox.Checked = true;
                return;
            }

            ApplyFilter();
        }

        private void ApplyFilter()
        {
            IEnumerable<GeneralPlanFireChecklistItem> filtered = _allItems;
            // Compliant is tested first. Because only one box stays checked, the else branch
            // covers the violation view, and show-all applies no condition.
            if (_showCompliantCheckBox.Checked)
            {
                filtered = filtered.Where(item => item.IsCompliant);
            }
            else if (_showViolationCheckBox.Checked)
            {
                filtered = filtered.Where(item => !item.IsCompliant);
            }

            // The list is materialized first, so the renumbering and the counts below use the same
            // snapshot.
            var resultList = filtered.ToList();
            _items.RaiseListChangedEvents = false;
            _items.Clear();
            var index = 1;
            foreach (var item in resultList)
            {
                // SequenceNumber is written onto the item objects shared with _allItems. Numbers
                // restart at 1 in each view, and items hidden by the filter keep their previous
                // number. For example, with violations at positions 2 and 4 of five items, the
                // violation view numbers them 1 and 2.
                item.SequenceNumber = index++;
                _items.Add(item);
            }
            _items.RaiseListChangedEvents = true;
            _items.ResetBindings();
            // Counts come from the shown list, so under the compliant view the violation count is
            // 0.
            _statusLabel.Text = "当前显示 " + resultList.Count + " 条，合规 "
                + resultList.Count(item => item.IsCompliant) + " 条，违规 "
                + resultList.Count(item => !item.IsCompliant) + " 条。";
        }

        private void MarkCurrentItems()
        {
            // Rows whose bound item is not a checklist item are skipped.
            var selected = _grid.SelectedRows
                .Cast<DataGridViewRow>()
                .Select(row => row.DataBoundItem as GeneralPlanFireChecklistItem)
                .Where(item => item != null)
                .ToList();
            // With no row selected, the whole shown list is used; either way only non-compliant
            // items are kept. For example, selecting three rows of which one violates passes a
            // single item to the callback.
            var targetItems = (selected.Count > 0 ? selected : _items.ToList())
                .Where(item => !item.IsCompliant)
                .ToList();
            // When nothing is left to mark, for example under the compliant-only view, an
            // information message is shown and the callback is not called.
            if (targetItems.Count == 0)
            {
                MessageBox.Show(this, "当前筛选结果中没有可标记的违规项。", Text, MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            _markAction(targetItems);
        }
    }
}
