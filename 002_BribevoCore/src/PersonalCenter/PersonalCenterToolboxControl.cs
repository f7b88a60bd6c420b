/*
 * Builds a vertical WinForms toolbox from the layout that PersonalCenterRuntimeService supplies.
 * Each section is a panel with a colored accent bar and a header button that runs its primary
 * command. When the section has sub-actions, a toggle button shows or hides a stack of
 * sub-buttons. ReloadLayout discards and rebuilds every section; it runs on construction, on
 * resize of the control or its inner flow panel, and after each toggle. Expansion state survives
 * rebuilds in a dictionary keyed by section title. The dialog hosts one such control in a tool
 * window.
 */
using Bribevo.Core.Toolbox;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Bribevo.Core.PersonalCenter
{
    public sealed class PersonalCenterToolboxControl : UserControl
    {
        /// <summary>
        /// Serves as both the control's minimum width and the floor for each section's width.
        /// </summary>
        private const int MinSectionWidth = 112;
        private const int HeaderHeight = 22;
        private const int SubButtonHeight = 22;
        private readonly PersonalCenterRuntimeService _service;
        private readonly FlowLayoutPanel _root;
        /// <summary>
        /// Titles are compared case-insensitively, so two sections whose titles differ only in case
        /// share one expansion state.
        /// </summary>
        private readonly Dictionary<string, bool> _expandedStates = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public PersonalCenterToolboxControl(PersonalCenterRuntimeService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            Dock = DockStyle.Fill;
            BackColor = Color.FromArgb(239, 239, 239);
            Font = new Font("Microsoft YaHei UI", 8.0f);
            MinimumSize = new Size(MinSectionWidth, 420);

            _root = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                FlowDirection = FlowDirection.TopDown,
                WrapContents = false,
                Padding = new Padding(0),
                Margin = new Padding(0),
                BackColor = Color.FromArgb(239, 239, 239),
            };

            Controls.Add(_root);
            // Every resize re-queries the service for the layout and rebuilds all sections at the
            // new width.
            Resize += (sender, args) => ReloadLayout();
            _root.Resize += (sender, args) => ReloadLayout();
            ReloadLayout();
        }

        public void ReloadLayout()
        {
            ToolboxLayoutDefinition layout = _service.GetToolboxLayout();
            // Titles seen for the first time start collapsed. Entries for titles that no longer
            // appear are kept.
            EnsureDefaultExpandedStates(layout.Sections);
            _root.SuspendLayout();
            // Clear removes the old section panels, which are then disposed.
            Control[] oldSections = _root.Controls.Cast<Control>().ToArray();
            _root.Controls.Clear();
            foreach (Control oldSection in oldSections)
            {
                oldSection.Dispose();
            }
            foreach (ToolboxSectionDefinition section in layout.Sections)
            {
                _root.Controls.Add(BuildSection(section));
            }
            _root.ResumeLayout();
        }

        private void EnsureDefaultExpandedStates(IReadOnlyList<ToolboxSectionDefinition> sections)
        {
            foreach (ToolboxSectionDefinition section in sections)
            {
                if (!_expandedStates.ContainsKey(section.Title))
                {
                    _expandedStates[section.Title] = false;
                }
            }
        }

        private Control BuildSection(ToolboxSectionDefinition section)
        {
            bool hasSubActions = section.SubActions != null && section.SubActions.Count > 0;
            // A section without sub-actions is never treated as expanded, whatever its stored
            // state.
            bool expanded = hasSubActions && _expandedStates.TryGetValue(section.Title, out bool isExpanded) && isExpanded;
            int sectionWidth = GetSectionWidth();
            int accentWidth = 2;
            int expandWidth = hasSubActions ? 16 : 0;
            // For example, a section width of 200 with a toggle leaves 200 - 2 - 16 = 182 pixels
            // for the header, and never less than 54.
            int buttonWidth = Math.Max(54, sectionWidth - accentWidth - expandWidth);

            Panel panel = new Panel
            {
                Width = sectionWidth,
                Height = CalculateSectionHeight(section, expanded),
                Margin = new Padding(0),
                Padding = new Padding(0),
                BackColor = Color.FromArgb(239, 239, 239),
            };

            Color accentColor = ParseColor(section.AccentColorHex);
            Panel accentBar = new Panel
            {
                Location = new Point(0, 0),
                Size = new Size(accentWidth, HeaderHeight),
                BackColor = accentColor,
            };
            panel.Controls.Add(accentBar);

            Button header = new Button
            {
                Text = section.Title,
                Location = new Point(accentWidth, 0),
                Size = new Size(buttonWidth, HeaderHeight),
                FlatStyle = FlatStyle.Flat,
                BackColor = Color.FromArgb(226, 231, 239),
                ForeColor = Color.FromArgb(45, 45, 45),
                TextAlign = ContentAlignment.MiddleLeft,
                Padding = new Padding(4, 0, 0, 0),
                Margin = new Padding(0),
                UseVisualStyleBackColor = false,
            };
            header.FlatAppearance.BorderColor = Color.FromArgb(180, 185, 190);
            header.FlatAppearance.MouseDownBackColor = Color.FromArgb(210, 220, 232);
            header.FlatAppearance.MouseOverBackColor = Color.FromArgb(218, 226, 236);
            // The lambda captures this section, so each header runs its own PrimaryCommand through
            // the service.
            header.Click += (sender, args) => _service.ExecuteCommand(section.PrimaryCommand);
            panel.Controls.Add(header);

            if (hasSubActions)
            {
                Button expandButton = new Button
                {
                    Text = expanded ? "▼" : "▶",
                    Location = new Point(accentWidth + buttonWidth, 0),
                    Size = new Size(expandWidth, HeaderHeight),
                    FlatStyle = FlatStyle.Flat,
                    BackColor = Color.FromArgb(226, 231, 239),
                    ForeColor = Color.FromArgb(65, 65, 65),
                    Margin = new Padding(0),
                    UseVisualStyleBackColor = false,
                };
                expandButton.FlatAppearance.BorderColor = Color.FromArgb(180, 185, 190);
                expandButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(210, 220, 232);
                expandButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(218, 226, 236);
                expandButton.Click += (sender, args) =>
                {
                    _expandedStates[section.Title] = !_expandedStates[section.Title];
                    // The rebuild is queued with BeginInvoke rather than run inline. ReloadLayout
                    // disposes the panel that holds this button, which must not happen while its
                    // click handler is still running.
                    BeginInvoke(new Action(ReloadLayout));
                };
                panel.Controls.Add(expandButton);

                if (expanded)
                {
                    int offsetY = HeaderHeight;
                    // Sub-buttons are indented 6 pixels and stacked directly below the header,
                    // each 22 pixels tall.
                    int subButtonWidth = Math.Max(62, sectionWidth - 6);
                    foreach (ToolboxActionDefinition action in section.SubActions.Where(item => item != null))
                    {
                        Button subButton = new Button
                        {
                            Text = action.Text,
                            Location = new Point(6, offsetY),
                            Size = new Size(subButtonWidth, SubButtonHeight),
                            FlatStyle = FlatStyle.Flat,
                            BackColor = Color.FromArgb(244, 246, 248),
                            ForeColor = Color.FromArgb(45, 45, 45),
                            TextAlign = ContentAlignment.MiddleLeft,
                            Padding = new Padding(8, 0, 0, 0),
                            Margin = new Padding(0),
                            UseVisualStyleBackColor = false,
                        };
                        subButton.FlatAppearance.BorderColor = Color.FromArgb(205, 208, 212);
                        subButton.FlatAppearance.MouseDownBackColor = Color.FromArgb(225, 230, 236);
                        subButton.FlatAppearance.MouseOverBackColor = Color.FromArgb(232, 236, 241);
                        subButton.Click += (sender, args) => _service.ExecuteCommand(action.CommandName);
                        panel.Controls.Add(subButton);
                        offsetY += SubButtonHeight;
                    }
                }
            }

            return panel;
        }

        private int GetSectionWidth()
        {
            // Falls back to the control's own width when the flow panel has no width yet. Two
            // pixels are taken off; for example, 150 gives 148, while 100 gives 98, which is
            // raised to 112.
            int availableWidth = _root.ClientSize.Width;
            if (availableWidth <= 0)
            {
                availableWidth = ClientSize.Width;
            }

            availableWidth -= 2;
            return Math.Max(MinSectionWidth, availableWidth);
        }

        /// <summary>
        /// For example, an expanded section with three sub-actions is 22 + 3 * 22 = 88 pixels tall.
        /// Collapsed sections are 22 pixels tall.
        /// </summary>
        private static int CalculateSectionHeight(ToolboxSectionDefinition section, bool expanded)
        {
            if (section.SubActions == null || section.SubActions.Count == 0 || !expanded)
            {
                return HeaderHeight;
            }

            return HeaderHeight + (section.SubActions.Count * SubButtonHeight);
        }

        private static Color ParseColor(string? colorHex)
        {
            try
            {
                // ColorTranslator.FromHtml accepts forms such as "#RRGGBB" and color names. Blank
                // or unparseable input gives a neutral grey.
                return string.IsNullOrWhiteSpace(colorHex) ? Color.FromArgb(110, 110, 110) : ColorTranslator.FromHtml(colorHex);
            }
            catch
            {
                return Color.FromArgb(110, 110, 110);
            }
        }
    }

    /// <summary>
    /// A resizable tool window that shows the toolbox outside the taskbar. Its caption reads the
    /// layout title once, at construction.
    /// </summary>
    public sealed class PersonalCenterToolboxDialog : Form
    {
        private readonly PersonalCenterRuntimeService _service;

        public PersonalCenterToolboxDialog(PersonalCenterRuntimeService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            Text = $"{_service.GetToolboxLayout().Title} - 兼容工具箱";
            StartPosition = FormStartPosition.Manual;
            ShowInTaskbar = false;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            MinimumSize = new Size(220, 540);
            Size = new Size(240, 760);
            Font = new Font("Microsoft YaHei UI", 8f);
            Controls.Add(new PersonalCenterToolboxControl(_service));
        }
    }
}
