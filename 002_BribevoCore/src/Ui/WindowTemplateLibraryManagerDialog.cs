/*
 * Shows the whole template library in a read-only grid bound to the list from the service's Load,
 * with buttons to add, delete, import, export and close. Add, delete and import go through
 * Changed, which sets HasChanges, reloads the grid and then writes the action's message over the
 * count that Reload shows. Export only writes a status and leaves HasChanges as it is. The
 * constructor's Reload fills the grid before the window is first shown.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bribevo.Core.Windows;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// 门窗母版库管理窗口：列出母版库条目，新增（入库窗口）、删除、导入和导出。
    /// </summary>
    public sealed class WindowTemplateLibraryManagerDialog : Form
    {
        private readonly WindowTemplateLibraryService _service;
        private readonly DataGridView _grid = new DataGridView
        {
            Name = "templateGrid",
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect
        };

        private readonly Label _statusLabel = new Label { Name = "statusLabel", Dock = DockStyle.Bottom, Height = 28 };

        public WindowTemplateLibraryManagerDialog(WindowTemplateLibraryService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            Text = "奕辰建筑 - 门窗母版库";
            StartPosition = FormStartPosition.CenterParent;
            ShowInTaskbar = false;
            ClientSize = new Size(960, 560);
            Font = new Font("Microsoft YaHei UI", 9F);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 40 };
            AddButton(buttons, "addButton", "新增母版", AddEntry);
            AddButton(buttons, "deleteButton", "删除选中", DeleteSelected);
            AddButton(buttons, "importButton", "导入", () => WithPath(new OpenFileDialog { Filter = "母版库 (*.json)|*.json" }, path => Changed("已导入 " + _service.Import(path, true) + " 条。")));
            AddButton(buttons, "exportButton", "导出", () => WithPath(new SaveFileDialog { Filter = "母版库 (*.json)|*.json" }, path =>
            {
                _service.Export(path, _service.Load());
                _statusLabel.Text = "已导出: " + path;
            }));
            AddButton(buttons, "closeButton", "关闭", Close);
            Controls.Add(_grid);
            Controls.Add(_statusLabel);
            Controls.Add(buttons);
            Reload();
        }

        /// <summary>
        /// True once the library has been added to, deleted from or imported into.
        /// </summary>
        public bool HasChanges { get; private set; }

        private void AddEntry()
        {
            // The entry form is shown modally with this window as its owner. Only OK with a
            // non-null ResultEntry writes to the library.
            using (var dialog = new WindowTemplateLibraryDialog(_service))
            {
                if (dialog.ShowDialog(this) == DialogResult.OK && dialog.ResultEntry != null)
                {
                    _service.Upsert(dialog.ResultEntry, true);
                    Changed("已入库: " + dialog.ResultEntry.TemplateName);
                }
            }
        }

        private void DeleteSelected()
        {
            // Ids are read from the entries bound to the selected rows, one per selected row, so
            // the reported count is the number of selected rows.
            var ids = _grid.SelectedRows.Cast<DataGridViewRow>()
                .Select(row => (row.DataBoundItem as WindowTemplateLibraryEntry)?.TemplateId)
                .ToList();
            // With no row selected, the service is not called and only the hint is shown.
            if (ids.Count == 0)
            {
                _statusLabel.Text = "请先选择要删除的母版。";
                return;
            }

            _service.DeleteByIds(ids);
            Changed("已删除 " + ids.Count + " 条。");
        }

        private void Changed(string status)
        {
            // The status is set after Reload because Reload writes the entry count to the same
            // label.
            HasChanges = true;
            Reload();
            _statusLabel.Text = status;
        }

        private void Reload()
        {
            // Load and Count are separate service calls, and the grid shows the list that Load
            // returns.
            _grid.DataSource = _service.Load();
            _statusLabel.Text = "母版库共 " + _service.Count() + " 条。";
        }

        private void WithPath(FileDialog dialog, Action<string> act)
        {
            using (dialog)
            {
                // Cancelling runs nothing and leaves the status unchanged.
                if (dialog.ShowDialog(this) == DialogResult.OK)
                {
                    act(dialog.FileName);
                }
            }
        }

        private static void AddButton(Control parent, string name, string text, Action act)
        {
            var button = new Button { Name = name, Text = text, Width = 100, Height = 30 };
            button.Click += (sender, args) => act();
            parent.Controls.Add(button);
        }
    }
}
