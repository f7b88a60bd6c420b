using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bribevo.Core.GeneralPlan;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Modeless review table for a batch-convert pass. Name and fire category are edited in place on
    /// the loaded items; both buttons hand the current rows to the host and leave the dialog open.
    /// </summary>
    public sealed class SmartGeneralPlanBatchConvertDialog : Form
    {
        private readonly Action<IReadOnlyList<GeneralPlanBatchRecognitionItem>> _confirm;
        private readonly Action<IReadOnlyList<GeneralPlanBatchRecognitionItem>> _insertIntoCad;
        private readonly BindingList<GeneralPlanBatchRecognitionItem> _items = new BindingList<GeneralPlanBatchRecognitionItem>();
        private readonly DataGridView _itemsGrid = new DataGridView();
        private readonly Label _statusLabel = new Label();

        public SmartGeneralPlanBatchConvertDialog(
            Action<IReadOnlyList<GeneralPlanBatchRecognitionItem>> confirm,
            Action<IReadOnlyList<GeneralPlanBatchRecognitionItem>> insertIntoCad)
        {
            _confirm = confirm ?? throw new ArgumentNullException(nameof(confirm));
            _insertIntoCad = insertIntoCad ?? throw new ArgumentNullException(nameof(insertIntoCad));
            Text = "示例工作室 - 批量转换审核";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            ClientSize = new Size(860, 560);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);
            BuildLayout();
        }

        /// <summary>
        /// Replaces all rows; null items are dropped.
        /// </summary>
        public void LoadItems(IEnumerable<GeneralPlanBatchRecognitionItem> items)
        {
            _itemsGrid.CancelEdit();
            _items.RaiseListChangedEvents = false;
            _items.Clear();
            foreach (var item in (items ?? Array.Empty<GeneralPlanBatchRecognitionItem>()).Where(item => item != null))
            {
                _items.Add(item);
            }
            _items.RaiseListChangedEvents = true;
            _items.ResetBindings();
            _statusLabel.Text = "共识别 " + _items.Count + " 条，名称为空的行不会入库或插入。";
        }

        private void BuildLayout()
        {
            Controls.Add(new Label
            {
                Text = "请核查“建筑物名字”和“火灾危险类别”，可直接在表内修改。",
                Location = new Point(16, 12),
                Size = new Size(700, 24),
                ForeColor = Color.FromArgb(88, 88, 88)
            });

            _itemsGrid.Name = "itemsGrid";
            _itemsGrid.Location = new Point(16, 42);
            _itemsGrid.Size = new Size(828, 460);
            _itemsGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            _itemsGrid.AutoGenerateColumns = false;
            _itemsGrid.AllowUserToAddRows = false;
            _itemsGrid.AllowUserToDeleteRows = false;
            _itemsGrid.RowHeadersVisible = false;
            _itemsGrid.SelectionMode = DataGridViewSelectionMode.CellSelect;
            _itemsGrid.MultiSelect = false;
            _itemsGrid.DataSource = _items;
            _itemsGrid.Columns.Add(CreateColumn(nameof(GeneralPlanBatchRecognitionItem.DisplayName), "建筑物名字", 200, false));
            _itemsGrid.Columns.Add(CreateColumn(nameof(GeneralPlanBatchRecognitionItem.FireCategory), "火灾危险类别", 140, false));
            _itemsGrid.Columns.Add(CreateColumn(nameof(GeneralPlanBatchRecognitionItem.LayerName), "图层", 200, true));
            _itemsGrid.Columns.Add(CreateColumn(nameof(GeneralPlanBatchRecognitionItem.EntityType), "对象类型", 140, true));
            _itemsGrid.Columns.Add(CreateColumn(nameof(GeneralPlanBatchRecognitionItem.EntityHandle), "句柄", 120, true));
            // Text is trimmed and stored as-is, so a cleared cell becomes "" rather than DBNull.
            _itemsGrid.CellParsing += (_, e) =>
            {
                e.Value = (Convert.ToString(e.Value) ?? string.Empty).Trim();
                e.ParsingApplied = true;
            };
            // Handled so the grid never shows its own error message box.
            _itemsGrid.DataError += (_, e) => e.ThrowException = false;
            Controls.Add(_itemsGrid);

            _statusLabel.Location = new Point(16, 516);
            _statusLabel.Size = new Size(520, 24);
            _statusLabel.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
            _statusLabel.ForeColor = Color.FromArgb(48, 88, 40);
            Controls.Add(_statusLabel);

            AddButton("confirmButton", "确认", 572, () => _confirm(GetCurrentItems()));
            AddButton("insertButton", "插入CAD", 666, () => _insertIntoCad(GetCurrentItems()));
            AddButton("closeButton", "关闭", 760, Close);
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
        /// Commits a pending cell edit, then returns the loaded items (edited in place) in row order.
        /// </summary>
        private IReadOnlyList<GeneralPlanBatchRecognitionItem> GetCurrentItems()
        {
            _itemsGrid.EndEdit();
            return _items.ToList();
        }
    }
}
