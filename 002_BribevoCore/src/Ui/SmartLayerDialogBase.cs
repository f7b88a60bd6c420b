/*
 * Builds a layer panel whose button groups come from the adapter's action list. A keyword box
 * drives a suggestion list, a drawing-target label and a summary box. Each keyword edit re-queries
 * the adapter for suggestions and previews. Picking a suggestion writes it back into the keyword
 * box, which triggers the same refresh. Buttons pass their action and the trimmed keyword to
 * ExecuteAction through RunAction. The form height depends on how many groups and rows there are,
 * so it is set at the end of BuildLayout.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Bribevo.Core.Layers;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Modeless layer panel. Every action receives the keyword currently in the box; the panel
    /// hides while the action runs because most actions prompt on the CAD command line.
    /// </summary>
    public abstract class SmartLayerDialogBase : Form
    {
        /// <summary>
        /// Buttons per row in every action group; both the row count and the button positions
        /// derive from it.
        /// </summary>
        private const int ButtonsPerRow = 4;

        private readonly ISmartLayerDialogAdapter _adapter;
        private TextBox _keywordTextBox;
        private ListBox _suggestionListBox;
        private Label _drawingTargetLabel;
        private TextBox _summaryTextBox;
        private bool _isExecutingAction;
        /// <summary>
        /// Set while RefreshSuggestions clears and refills the list. Selection events raised by
        /// that refill are therefore not copied into the keyword box.
        /// </summary>
        private bool _isRefreshingSuggestions;

        protected SmartLayerDialogBase(ISmartLayerDialogAdapter adapter)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));

            Text = "智慧图层 - " + _adapter.GetHostName();
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ShowInTaskbar = false;
            BackColor = Color.FromArgb(245, 246, 248);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            // BuildLayout must run first, because both refresh methods read the keyword box and
            // write to controls it creates. The first queries run with an empty keyword.
            BuildLayout();
            RefreshSuggestions();
            RefreshPreview();
        }

        private void BuildLayout()
        {
            Controls.Add(new Label
            {
                Text = "图层关键词",
                Location = new Point(18, 18),
                Size = new Size(80, 22)
            });

            _keywordTextBox = new TextBox
            {
                Name = "keywordTextBox",
                Location = new Point(100, 15),
                Size = new Size(200, 24)
            };
            _keywordTextBox.TextChanged += (_, __) =>
            {
                RefreshSuggestions();
                RefreshPreview();
            };
            Controls.Add(_keywordTextBox);

            _suggestionListBox = new ListBox
            {
                Name = "suggestionListBox",
                Location = new Point(18, 48),
                Size = new Size(282, 184),
                IntegralHeight = false
            };
            _suggestionListBox.SelectedIndexChanged += (_, __) =>
            {
                // Refilling the list after the keyword changes also raises this event; only a
                // selection the user made is copied into the keyword box.
                if (!_isRefreshingSuggestions && _suggestionListBox.SelectedItem is string name)
                {
                    // Writing the keyword raises TextChanged. That refills the list under the
                    // refresh flag, which clears the selection just made.
                    _keywordTextBox.Text = name;
                }
            };
            Controls.Add(_suggestionListBox);

            _drawingTargetLabel = new Label
            {
                Name = "drawingTargetLabel",
                Location = new Point(316, 18),
                Size = new Size(306, 22),
                ForeColor = Color.FromArgb(34, 34, 34)
            };
            Controls.Add(_drawingTargetLabel);

            _summaryTextBox = new TextBox
            {
                Name = "summaryTextBox",
                Location = new Point(316, 48),
                Size = new Size(306, 184),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White
            };
            Controls.Add(_summaryTextBox);

            int y = 244;
            var actions = _adapter.GetActions() ?? Array.Empty<SmartLayerActionDefinition>();
            // Null entries are dropped, and a null Category joins the group with the empty name.
            // GroupBy keeps the groups in the order in which their first action appears.
            var groups = actions
                .Where(action => action != null)
                .GroupBy(action => action.Category ?? string.Empty)
                .ToList();
            for (int groupIndex = 0; groupIndex < groups.Count; groupIndex++)
            {
                var groupActions = groups[groupIndex].ToList();
                // This is ceiling division. Five actions give (5 + 3) / 4 = 2 rows and a group
                // height of 30 + 72 = 102.
                int rows = (groupActions.Count + ButtonsPerRow - 1) / ButtonsPerRow;
                var group = new GroupBox
                {
                    Name = "actionGroup" + groupIndex,
                    Text = groups[groupIndex].Key,
                    Location = new Point(18, y),
                    Size = new Size(604, 30 + rows * 36)
                };

                for (int index = 0; index < groupActions.Count; index++)
                {
                    var action = groupActions[index];
                    // The column is index % 4 and the row is index / 4. Index 5 sits at (14 + 146,
                    // 22 + 36) = (160, 58).
                    var button = new Button
                    {
                        Name = action.CommandName,
                        Text = action.Text,
                        Location = new Point(14 + (index % ButtonsPerRow) * 146, 22 + (index / ButtonsPerRow) * 36),
                        Size = new Size(136, 30)
                    };
                    // action is declared inside the loop, so each handler keeps its own
                    // definition.
                    button.Click += (_, __) => RunAction(action.Action);
                    group.Controls.Add(button);
                }

                Controls.Add(group);
                // Groups stack downward with an 8-pixel gap, and y ends just below the last group.
                y += group.Height + 8;
            }

            var closeButton = new Button
            {
                Name = "closeButton",
                Text = "关闭",
                Location = new Point(520, y + 4),
                Size = new Size(102, 30),
                DialogResult = DialogResult.Cancel
            };
            closeButton.Click += (_, __) => Close();
            Controls.Add(closeButton);
            CancelButton = closeButton;

            // The height follows the stacked groups. With no actions, y stays 244, the close
            // button sits at 248 and the client height is 290.
            ClientSize = new Size(640, y + 46);
        }

        private void RefreshSuggestions()
        {
            _isRefreshingSuggestions = true;
            try
            {
                _suggestionListBox.BeginUpdate();
                _suggestionListBox.Items.Clear();
                // A null result from the adapter leaves the list empty.
                foreach (var name in _adapter.FindSuggestedLayerNames(CurrentKeyword) ?? Array.Empty<string>())
                {
                    _suggestionListBox.Items.Add(name);
                }
            }
            finally
            {
                _suggestionListBox.EndUpdate();
                _isRefreshingSuggestions = false;
            }
        }

        private void RefreshPreview()
        {
            var target = _adapter.PreviewLayerDrawingTarget(CurrentKeyword);
            // A blank target is shown as a placeholder, and a null summary becomes empty text.
            _drawingTargetLabel.Text = "绘图目标图层：" + (string.IsNullOrWhiteSpace(target) ? "(待输入)" : target);
            _summaryTextBox.Text = _adapter.BuildPanelSummary(CurrentKeyword) ?? string.Empty;
        }

        /// <summary>
        /// Every adapter call goes through this trimmed value, so leading and trailing spaces never
        /// reach the adapter.
        /// </summary>
        private string CurrentKeyword => _keywordTextBox.Text.Trim();

        /// <summary>
        /// Same pattern as SmartGeneralPlanDialogBase.RunActionInPlace: the finally block shows the
        /// panel again and clears the busy flag even if the action throws.
        /// </summary>
        private void RunAction(SmartLayerAction action)
        {
            // Calling this again while an action is running returns without doing anything.
            if (_isExecutingAction)
            {
                return;
            }

            _isExecutingAction = true;
            Hide();

            try
            {
                _adapter.ExecuteAction(action, CurrentKeyword);
                // This runs only if ExecuteAction returns normally. On an exception the panel is
                // still shown again, and the exception continues to the caller.
                RefreshPreview();
            }
            finally
            {
                // Unlike the industry hub, this panel is shown again whatever its visibility was
                // before the action, as long as the action did not dispose it.
                if (!IsDisposed)
                {
                    Show();
                    Activate();
                }

                _isExecutingAction = false;
            }
        }
    }
}
