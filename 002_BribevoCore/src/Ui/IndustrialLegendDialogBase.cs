/*
 * Hosts a modeless legend browser: a category tree filters a legend list through the adapter, and
 * a row of buttons inserts, favourites, adds or captures legends. LoadData must run before the
 * dialog is useful. It fills the tree, restores the selection and expansion from the given state,
 * and binds the list. Every refresh goes through BindItems, which asks the adapter for the items
 * matching the current keys, keyword and favourite flag. The selected and expanded keys are
 * written back through the adapter on each category change and when the form closes.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bribevo.Core.Industry.Legend;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Modeless legend library. The list always comes from adapter.FilterItems; the lists returned
    /// by mutating calls only update the total count before the dialog rebinds through the filter.
    /// </summary>
    public abstract class IndustrialLegendDialogBase : Form
    {
        /// <summary>
        /// Supplies the host name, filtering, mutations, insertion and state persistence; every
        /// data access in this dialog goes through it.
        /// </summary>
        private readonly IIndustrialLegendDialogAdapter _adapter;
        private TreeView _categoryTreeView;
        private TextBox _keywordTextBox;
        private CheckBox _favoriteOnlyCheckBox;
        private ListView _legendListView;
        private Label _statusLabel;
        /// <summary>
        /// Only its Count is read here, for the total in the status line; LoadData replaces it, and
        /// so does any non-null result of a mutating call.
        /// </summary>
        private IReadOnlyList<IndustrialLegendItem> _items = Array.Empty<IndustrialLegendItem>();
        // Null until LoadData runs, so closing an unloaded dialog does not overwrite saved state.
        private IndustrialLegendDialogState _state;
        /// <summary>
        /// Current category filter held as tree node keys; the primary key is empty when nothing is
        /// selected, and the secondary key is empty when a top-level node is selected.
        /// </summary>
        private string _primaryKey = string.Empty;
        private string _secondaryKey = string.Empty;
        /// <summary>
        /// True while LoadData rebuilds the tree, so the AfterSelect raised by setting SelectedNode
        /// neither rebinds nor saves a half-restored state.
        /// </summary>
        private bool _isLoading;

        protected IndustrialLegendDialogBase(IIndustrialLegendDialogAdapter adapter)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));

            Text = "智慧图例 - " + _adapter.GetHostName();
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ShowInTaskbar = false;
            ClientSize = new Size(900, 560);
            BackColor = Color.FromArgb(245, 246, 248);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            BuildLayout();
            // Saving on close as well as on category changes matters because expanding or
            // collapsing a node raises no handler here, so the expansion state would otherwise
            // only be saved on the next category click.
            FormClosing += (_, __) => SaveState();
        }

        /// <summary>
        /// Can be called again on an open dialog; the tree is rebuilt and the selected and expanded
        /// categories are restored from the state.
        /// </summary>
        public void LoadData(IReadOnlyList<IndustrialLegendItem> items, IndustrialLegendDialogState state, IReadOnlyList<LegendPrimaryCategory> categories)
        {
            // Null inputs become empty collections or a fresh state, so the rest of the method
            // never checks for null.
            _items = items ?? Array.Empty<IndustrialLegendItem>();
            _state = state ?? new IndustrialLegendDialogState();
            _primaryKey = _state.SelectedPrimaryKey ?? string.Empty;
            _secondaryKey = _state.SelectedSecondaryKey ?? string.Empty;
            var expanded = _state.ExpandedPrimaryKeys ?? new List<string>();

            _isLoading = true;
            _categoryTreeView.BeginUpdate();
            try
            {
                // Clearing first lets a repeated call replace the tree instead of appending to it;
                // each node's key is its category key, so the key lookups below and SaveState can
                // find it by Name.
                _categoryTreeView.Nodes.Clear();
                foreach (var primary in categories ?? Array.Empty<LegendPrimaryCategory>())
                {
                    var primaryNode = _categoryTreeView.Nodes.Add(primary.Key, primary.Name);
                    foreach (var secondary in primary.SecondaryCategories ?? Array.Empty<LegendSecondaryCategory>())
                    {
                        primaryNode.Nodes.Add(secondary.Key, secondary.Name);
                    }

                    // Expansion matching ignores case, e.g. a saved "steel" re-expands a category
                    // keyed "Steel".
                    if (expanded.Contains(primary.Key, StringComparer.OrdinalIgnoreCase))
                    {
                        primaryNode.Expand();
                    }
                }

                // The key indexers ignore case and return null for empty or unknown keys.
                var selectedPrimary = _categoryTreeView.Nodes[_primaryKey];
                // The saved secondary node under the saved primary is preferred; if that key is
                // empty or absent the primary node is selected, and if the primary is absent
                // nothing is selected while the saved keys still act as the filter.
                _categoryTreeView.SelectedNode = selectedPrimary?.Nodes[_secondaryKey] ?? selectedPrimary;
            }
            finally
            {
                _categoryTreeView.EndUpdate();
                // Reset in finally so that an exception while building the tree does not leave
                // category clicks ignored from then on.
                _isLoading = false;
            }

            // Binding once here, after the guard is off, stands in for the rebinding that the
            // suppressed AfterSelect would have done.
            BindItems();
        }

        private void BuildLayout()
        {
            // HideSelection false keeps the chosen category highlighted while focus is in the list
            // or on a button.
            _categoryTreeView = new TreeView { Name = "categoryTreeView", Location = new Point(18, 18), Size = new Size(240, 482), HideSelection = false };
            _categoryTreeView.AfterSelect += (_, e) => OnCategorySelected(e.Node);
            Controls.Add(_categoryTreeView);

            Controls.Add(new Label { Text = "关键词", Location = new Point(274, 21), Size = new Size(52, 22) });
            _keywordTextBox = new TextBox { Name = "keywordTextBox", Location = new Point(328, 18), Size = new Size(240, 24) };
            // Each keystroke re-filters through the adapter; BindItems trims the keyword before
            // passing it on.
            _keywordTextBox.TextChanged += (_, __) => BindItems();
            Controls.Add(_keywordTextBox);

            _favoriteOnlyCheckBox = new CheckBox { Name = "favoriteOnlyCheckBox", Text = "只看收藏", Location = new Point(586, 19), Size = new Size(100, 24) };
            _favoriteOnlyCheckBox.CheckedChanged += (_, __) => BindItems();
            Controls.Add(_favoriteOnlyCheckBox);

            // Single selection, because SelectedId and the action buttons work on one legend at a
            // time.
            _legendListView = new ListView { Name = "legendListView", Location = new Point(274, 50), Size = new Size(608, 420), View = View.Details, FullRowSelect = true, MultiSelect = false, HideSelection = false };
            // Columns are name, code, category, layer and favourite, in the same order as the
            // sub-item array built in BindItems.
            foreach (var (text, width) in new[] { ("名称", 170), ("编码", 100), ("分类", 170), ("图层", 100), ("收藏", 50) })
            {
                _legendListView.Columns.Add(text, width);
            }

            Controls.Add(_legendListView);

            _statusLabel = new Label { Name = "statusLabel", Location = new Point(274, 478), Size = new Size(608, 22), ForeColor = Color.FromArgb(86, 86, 86) };
            Controls.Add(_statusLabel);

            AddButton("insertButton", "插入图例", 0, () => WithSelectedId(InsertLegend));
            // The list the adapter returns after toggling only refreshes the total; the star
            // column changes through the rebind that follows.
            AddButton("favoriteButton", "收藏/取消收藏", 1, () => WithSelectedId(id => Rebind(_adapter.ToggleFavorite(id))));
            AddButton("addCustomButton", "新增自定义", 2, AddCustomLegend);
            AddButton("captureButton", "从图纸采集", 3, CaptureLegendFromDrawing);
            AddButton("closeButton", "关闭", 4, Close);
        }

        private void AddButton(string name, string text, int index, Action onClick)
        {
            // Buttons sit in one row, 122 px apart by index: index 4 starts at x 762 and ends at
            // 876, inside the 900 px client width.
            var button = new Button { Name = name, Text = text, Location = new Point(274 + index * 122, 512), Size = new Size(114, 30) };
            button.Click += (_, __) => onClick();
            Controls.Add(button);
        }

        private void OnCategorySelected(TreeNode node)
        {
            if (_isLoading || node == null)
            {
                return;
            }

            // A secondary node takes its primary key from its parent; a top-level node supplies
            // its own key and clears the secondary key.
            _primaryKey = (node.Parent ?? node).Name;
            _secondaryKey = node.Parent == null ? string.Empty : node.Name;
            BindItems();
            SaveState();
        }

        private void BindItems()
        {
            // Read before the list is cleared, since clearing drops the selection.
            var selectedId = SelectedId;
            // A null result from the adapter is treated as an empty list.
            var filtered = _adapter.FilterItems(_primaryKey, _secondaryKey, _keywordTextBox.Text.Trim(), _favoriteOnlyCheckBox.Checked)
                ?? Array.Empty<IndustrialLegendItem>();

            _legendListView.BeginUpdate();
            _legendListView.Items.Clear();
            foreach (var item in filtered)
            {
                // Builds the category column, e.g. "A / B", or just "A" when the secondary name is
                // blank.
                var category = string.IsNullOrWhiteSpace(item.SecondaryCategoryName)
                    ? item.PrimaryCategoryName
                    : item.PrimaryCategoryName + " / " + item.SecondaryCategoryName;
                _legendListView.Items.Add(new ListViewItem(new[] { item.Name, item.StandardCode, category, item.LayerName, item.IsFavorite ? "★" : string.Empty })
                {
                    // Name carries the legend Id for SelectedId. The case-insensitive match
                    // re-selects the same legend after a rebind; if that legend is filtered out,
                    // nothing is selected.
                    Name = item.Id,
                    Tag = item,
                    Selected = selectedId != null && string.Equals(item.Id, selectedId, StringComparison.OrdinalIgnoreCase)
                });
            }

            _legendListView.EndUpdate();
            // Shows the filtered count against the total from _items, e.g. 12 shown out of 80.
            _statusLabel.Text = "显示 " + filtered.Count + " 项，共 " + _items.Count + " 项";
        }

        /// <summary>
        /// Null when no row is selected; otherwise the Id stored in the row's Name.
        /// </summary>
        private string SelectedId => _legendListView.SelectedItems.Count > 0 ? _legendListView.SelectedItems[0].Name : null;

        private void WithSelectedId(Action<string> action)
        {
            if (SelectedId == null)
            {
                _statusLabel.Text = "请先选择一个图例。";
                return;
            }

            action(SelectedId);
        }

        private void InsertLegend(string id)
        {
            bool inserted = false;
            // The lambda writes the captured local, so the result can come back out of RunHidden;
            // if the call throws, the status line is not updated.
            RunHidden(() => inserted = _adapter.InsertLegend(id));
            _statusLabel.Text = inserted ? "图例已插入。" : "图例未插入。";
        }

        private void AddCustomLegend()
        {
            if (PromptNameAndCode("新增自定义图例", string.Empty, string.Empty, out var name, out var code))
            {
                // The new legend goes under the current primary key, which is empty when no
                // category is selected.
                Rebind(_adapter.AddCustomLegend(name, code, _primaryKey));
            }
        }

        private void CaptureLegendFromDrawing()
        {
            LegendImportDraft draft = null;
            // A null draft skips the prompt, and nothing is imported.
            RunHidden(() => draft = _adapter.CaptureLegendFromDrawing());
            // The draft's suggested name and code prefill the prompt, and the user can edit them.
            if (draft != null && PromptNameAndCode("从图纸采集图例", draft.SuggestedName, draft.StandardCode, out var name, out var code))
            {
                Rebind(_adapter.ImportLegendFromDrawing(draft, name, code, _primaryKey));
            }
        }

        private void Rebind(IReadOnlyList<IndustrialLegendItem> items)
        {
            // A null result keeps the previous list, so the total count stays as it was.
            _items = items ?? _items;
            BindItems();
        }

        /// <summary>
        /// Hides the dialog so CAD prompts (insertion point, entity pick) are not covered, and shows
        /// it again in finally even if the host call throws.
        /// </summary>
        private void RunHidden(Action action)
        {
            Hide();
            try
            {
                action();
            }
            finally
            {
                // The action may close and dispose this form; calling Show on a disposed form
                // would throw ObjectDisposedException.
                if (!IsDisposed)
                {
                    Show();
                    Activate();
                }
            }
        }

        /// <summary>
        /// Only the selected and expanded keys are written; PreviewZoomPercent and the window fields
        /// keep the values the state was loaded with.
        /// </summary>
        private void SaveState()
        {
            if (_state == null)
            {
                return;
            }

            _state.SelectedPrimaryKey = _primaryKey;
            _state.SelectedSecondaryKey = _secondaryKey;
            // Only top-level nodes are scanned, since secondary nodes are added without children.
            _state.ExpandedPrimaryKeys = _categoryTreeView.Nodes.Cast<TreeNode>().Where(node => node.IsExpanded).Select(node => node.Name).ToList();
            // The state instance given to LoadData is changed in place before the adapter stores
            // it.
            _adapter.SaveState(_state);
        }

        private bool PromptNameAndCode(string title, string defaultName, string defaultCode, out string name, out string code)
        {
            // The prompt shares this dialog's font and is disposed when the using block ends.
            using (var form = new Form { Text = title, StartPosition = FormStartPosition.CenterParent, FormBorderStyle = FormBorderStyle.FixedDialog, MaximizeBox = false, MinimizeBox = false, ShowInTaskbar = false, ClientSize = new Size(340, 124), Font = Font })
            {
                var nameTextBox = new TextBox { Name = "nameTextBox", Text = defaultName ?? string.Empty, Location = new Point(88, 16), Size = new Size(232, 24) };
                var codeTextBox = new TextBox { Name = "codeTextBox", Text = defaultCode ?? string.Empty, Location = new Point(88, 48), Size = new Size(232, 24) };
                var okButton = new Button { Name = "okButton", Text = "确定", Location = new Point(156, 84), Size = new Size(80, 28), DialogResult = DialogResult.OK };
                var cancelButton = new Button { Name = "cancelButton", Text = "取消", Location = new Point(240, 84), Size = new Size(80, 28), DialogResult = DialogResult.Cancel };
                form.Controls.Add(new Label { Text = "图例名称", Location = new Point(16, 19), Size = new Size(70, 22) });
                form.Controls.Add(new Label { Text = "标准编码", Location = new Point(16, 51), Size = new Size(70, 22) });
                form.Controls.AddRange(new Control[] { nameTextBox, codeTextBox, okButton, cancelButton });
                form.AcceptButton = okButton;
                form.CancelButton = cancelButton;

                // A blank name counts as a cancel, since the host would store or ignore an unnamed legend.
                bool accepted = form.ShowDialog(this) == DialogResult.OK && !string.IsNullOrWhiteSpace(nameTextBox.Text);
                // The out values are set even on cancel; callers use them only when the method
                // returns true. The code may be empty.
                name = nameTextBox.Text.Trim();
                code = codeTextBox.Text.Trim();
                return accepted;
            }
        }
    }
}
