/*
 * A floating window for browsing material resources by category, where each material appears as a
 * card showing its image or a colour swatch. Enable, import, delete and apply actions go to the
 * service, and each call returns a fresh state that replaces `_state`. After most calls,
 * `RefreshPreview` rebuilds the cards for the current tab from that state. The selection is held
 * as `_selectedItem`, mirrored in the enable checkbox and set through `SelectItem`. `LoadState`
 * seeds the state; if no state was loaded, `RefreshPreview` falls back to a default one.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows.Forms;

namespace Bribevo.Host.AutoCAD
{
    internal sealed class AutoCadSmartColorPlanModelMaterialManagerDialog : Form
    {
        private readonly AutoCadSmartColorPlanModelService _service;
        private readonly TabControl _tabControl;
        private readonly FlowLayoutPanel _previewPanel;
        private readonly Label _statusLabel;
        /// <summary>
        /// Replaced wholesale by every service call; `RefreshPreview` also writes the current tab's
        /// category back into it.
        /// </summary>
        private AutoCadSmartColorPlanModelService.MaterialResourceManagerState _state;
        /// <summary>
        /// May point at an object from an earlier state, so cards match it by `Id` rather than by
        /// reference. It becomes null after a delete, or when a re-lookup finds no item.
        /// </summary>
        private AutoCadSmartColorPlanModelService.MaterialResourceItem _selectedItem;
        private readonly CheckBox _enableCurrentCheckBox;

        public AutoCadSmartColorPlanModelMaterialManagerDialog(AutoCadSmartColorPlanModelService service)
        {
            _service = service ?? throw new ArgumentNullException(nameof(service));
            Text = "素材资源管理器";
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.SizableToolWindow;
            ShowInTaskbar = false;
            // Together with `ShowWithoutActivation`, the window stays above other windows without
            // taking focus when it is shown modelessly.
            TopMost = true;
            MinimumSize = new Size(980, 680);
            ClientSize = new Size(1060, 760);
            BackColor = Color.White;
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point, 134);

            var rootLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                RowCount = 3,
                Padding = new Padding(10)
            };
            // Only the 42 px tab strip is visible, so the tab pages stay empty and serve purely as
            // a category selector. The preview panel takes all remaining height and the bottom bar
            // gets 46 px.
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 42));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            rootLayout.RowStyles.Add(new RowStyle(SizeType.Absolute, 46));
            Controls.Add(rootLayout);

            _tabControl = new TabControl
            {
                Dock = DockStyle.Fill
            };
            // Tab text must equal the category string, because `GetCurrentCategory` reads the tab
            // text back to filter items and import into that category.
            foreach (var category in AutoCadSmartColorPlanModelService.MaterialResourceCategories.All)
            {
                _tabControl.TabPages.Add(new TabPage(category));
            }

            // Attached after the tabs are added, so adding pages does not trigger a refresh before
            // any state exists.
            _tabControl.SelectedIndexChanged += (_, _) => RefreshPreview();
            rootLayout.Controls.Add(_tabControl, 0, 0);

            _previewPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                AutoScroll = true,
                WrapContents = true,
                FlowDirection = FlowDirection.LeftToRight,
                Padding = new Padding(6),
                BackColor = Color.WhiteSmoke
            };
            rootLayout.Controls.Add(_previewPanel, 0, 1);

            var bottomLayout = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                RowCount = 1
            };
            bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            // Buttons get a fixed 520 px; the status label takes whatever width remains.
            bottomLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 520));
            _statusLabel = new Label
            {
                Dock = DockStyle.Fill,
                TextAlign = ContentAlignment.MiddleLeft,
                ForeColor = Color.FromArgb(75, 75, 75),
                Text = "请选择顶部分类标签。"
            };
            bottomLayout.Controls.Add(_statusLabel, 0, 0);

            var buttonPanel = new FlowLayoutPanel
            {
                Dock = DockStyle.Fill,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false,
                Padding = new Padding(0, 4, 0, 0)
            };

            // Starts checked, matching the treatment of items with no enabled flag as enabled.
            // Toggling it with nothing selected does nothing.
            _enableCurrentCheckBox = new CheckBox
            {
                AutoSize = true,
                Text = "启用选中素材",
                Checked = true,
                Margin = new Padding(0, 6, 12, 0)
            };
            _enableCurrentCheckBox.CheckedChanged += OnEnableCurrentChanged;
            buttonPanel.Controls.Add(_enableCurrentCheckBox);
            buttonPanel.Controls.Add(CreateButton("导入自定义素材", (_, _) => OnImport()));
            buttonPanel.Controls.Add(CreateButton("删除自定义素材", (_, _) => OnDelete()));
            buttonPanel.Controls.Add(CreateButton("应用素材至选中材质", (_, _) => OnApply()));
            buttonPanel.Controls.Add(CreateButton("关闭", (_, _) => Close()));

            bottomLayout.Controls.Add(buttonPanel, 1, 0);
            rootLayout.Controls.Add(bottomLayout, 0, 2);
        }

        protected override bool ShowWithoutActivation => true;

        public void LoadState(AutoCadSmartColorPlanModelService.MaterialResourceManagerState state)
        {
            // An unknown or missing category falls back to the first tab. `Array.IndexOf` requires
            // an exact, case-sensitive match.
            _state = AutoCadSmartColorPlanModelService.MaterialResourceManagerState.Normalize(state);
            var index = Array.IndexOf(AutoCadSmartColorPlanModelService.MaterialResourceCategories.All, _state.SelectedCategory);
            if (index < 0)
            {
                index = 0;
            }

            // Setting the index refreshes only when it actually changes. The explicit call below
            // covers reloading onto the same tab.
            _tabControl.SelectedIndex = index;
            RefreshPreview();
        }

        private void RefreshPreview()
        {
            if (_state == null)
            {
                _state = AutoCadSmartColorPlanModelService.MaterialResourceManagerState.CreateDefault();
            }

            var category = GetCurrentCategory();
            _state.SelectedCategory = category;
            _previewPanel.SuspendLayout();
            // Cards are copied to a list first, because `Clear` empties the collection but does
            // not dispose the controls.
            var removedCards = _previewPanel.Controls.Cast<Control>().ToList();
            _previewPanel.Controls.Clear();
            // Removed cards may include the one whose click started this refresh, so their
            // disposal waits until the current message has been handled.
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(() => DisposeCards(removedCards)));
            }
            else
            {
                // Without a window handle there is no message to wait for, so cards can be
                // disposed at once.
                DisposeCards(removedCards);
            }

            // Items in other categories remain in the state and are simply not shown.
            var items = _state.Items.Where(item => string.Equals(item.Category, category, StringComparison.OrdinalIgnoreCase)).ToList();
            foreach (var item in items)
            {
                _previewPanel.Controls.Add(CreateCard(item));
            }

            _statusLabel.Text = $"当前分类：{category}，共 {items.Count} 个素材，内置素材不可删除。";
            // Resumed only after all cards are added, so the flow layout is computed once rather
            // than per card.
            _previewPanel.ResumeLayout();
        }

        private Control CreateCard(AutoCadSmartColorPlanModelService.MaterialResourceItem item)
        {
            // Each card is 150×170: a 120 px preview docked at the top and a 48 px caption docked
            // at the bottom. Clicks on the card, preview or caption all select the same item.
            var card = new Panel
            {
                Width = 150,
                Height = 170,
                Margin = new Padding(8),
                BackColor = Color.White,
                BorderStyle = BorderStyle.FixedSingle,
                Tag = item,
                Cursor = Cursors.Hand
            };

            var preview = CreatePreviewBox(item);
            preview.Click += (_, _) => SelectItem(item);
            card.Controls.Add(preview);

            var title = new Label
            {
                Dock = DockStyle.Bottom,
                Height = 48,
                TextAlign = ContentAlignment.MiddleCenter,
                Text = item.DisplayName + Environment.NewLine + (item.IsBuiltin ? "内置" : "自定义") + " / " + (item.IsEnabled.GetValueOrDefault(true) ? "启用" : "停用")
            };
            title.Click += (_, _) => SelectItem(item);
            card.Controls.Add(title);
            card.Click += (_, _) => SelectItem(item);

            // The highlight compares `Id`s, so it survives the state replacement that gives items
            // new objects.
            UpdateCardStyle(card, item.Id == _selectedItem?.Id);
            return card;
        }

        private Control CreatePreviewBox(AutoCadSmartColorPlanModelService.MaterialResourceItem item)
        {
            // An image is used only when the path is set and exists. Any failure while loading it,
            // such as a file that is not an image, falls through to the colour swatch.
            if (!string.IsNullOrWhiteSpace(item.SourcePath) && File.Exists(item.SourcePath))
            {
                try
                {
                    return new PictureBox
                    {
                        Dock = DockStyle.Top,
                        Height = 120,
                        SizeMode = PictureBoxSizeMode.Zoom,
                        Image = LoadImageWithoutLock(item.SourcePath),
                        BackColor = Color.White
                    };
                }
                catch
                {
                    // ignore
                }
            }

            return new Panel
            {
                Dock = DockStyle.Top,
                Height = 120,
                BackColor = ColorTranslator.FromHtml(string.IsNullOrWhiteSpace(item.PreviewColorHex) ? "#B0B0B0" : item.PreviewColorHex)
            };
        }

        private void SelectItem(AutoCadSmartColorPlanModelService.MaterialResourceItem item)
        {
            if (_state == null || item == null)
            {
                return;
            }

            _selectedItem = item;
            // The service is told of the selection before the UI updates.
            _service.SelectMaterial(item.Id);
            // The handler is detached so that syncing the checkbox to this item does not call
            // `SetMaterialEnabled` on it.
            _enableCurrentCheckBox.CheckedChanged -= OnEnableCurrentChanged;
            _enableCurrentCheckBox.Checked = item.IsEnabled.GetValueOrDefault(true);
            _enableCurrentCheckBox.CheckedChanged += OnEnableCurrentChanged;
            // Rebuilding moves the highlight. This refresh disposes the very card that was
            // clicked, which is why `RefreshPreview` defers disposal.
            RefreshPreview();
        }

        private void OnEnableCurrentChanged(object sender, EventArgs e)
        {
            OnToggleEnabled(_enableCurrentCheckBox.Checked);
        }

        private void OnToggleEnabled(bool enabled)
        {
            if (_selectedItem == null)
            {
                return;
            }

            _state = _service.SetMaterialEnabled(_selectedItem.Id, enabled);
            // The selection is re-found in the new state by `Id`, ignoring case. It becomes null
            // if the item is gone.
            _selectedItem = _state.Items.FirstOrDefault(item => string.Equals(item.Id, _selectedItem.Id, StringComparison.OrdinalIgnoreCase));
            RefreshPreview();
        }

        private void OnImport()
        {
            var category = GetCurrentCategory();
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = "导入自定义素材";
                dialog.Filter = "图片文件|*.png;*.jpg;*.jpeg;*.bmp;*.gif|所有文件|*.*";
                if (dialog.ShowDialog(this) != DialogResult.OK)
                {
                    return;
                }

                // The display name is the bare file name, e.g. `C:\tex\grass01.png` gives
                // "grass01".
                var name = System.IO.Path.GetFileNameWithoutExtension(dialog.FileName);
                _state = _service.ImportCustomMaterial(category, name, dialog.FileName);
                // `LastOrDefault` picks the newest custom item with this path, so importing the
                // same file twice selects the later entry.
                _selectedItem = _state.Items.LastOrDefault(item => !item.IsBuiltin && string.Equals(item.SourcePath, dialog.FileName, StringComparison.OrdinalIgnoreCase));
                RefreshPreview();
            }
        }

        private void OnDelete()
        {
            if (_selectedItem == null)
            {
                MessageBox.Show(this, "请先选择一个自定义素材。", "素材资源管理器", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // This guard keeps built-in materials from ever reaching `DeleteCustomMaterial`.
            if (_selectedItem.IsBuiltin)
            {
                MessageBox.Show(this, "内置素材禁止删除。", "素材资源管理器", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            _state = _service.DeleteCustomMaterial(_selectedItem.Id);
            // The checkbox is left at its last value; it has no effect until something is selected
            // again.
            _selectedItem = null;
            RefreshPreview();
        }

        private void OnApply()
        {
            if (_selectedItem == null)
            {
                MessageBox.Show(this, "请先选择一个素材。", "素材资源管理器", MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }

            // The returned state is kept, but no refresh follows, so the cards still show what
            // they showed before applying.
            _state = _service.ApplyMaterialToSelection(_selectedItem.Id);
            _statusLabel.Text = "已应用素材：" + _selectedItem.DisplayName;
        }

        private string GetCurrentCategory()
        {
            // The fallback category is used only when no tab is selected, for example when there
            // are no categories.
            return _tabControl.SelectedTab?.Text ?? "草皮";
        }

        private void UpdateCardStyle(Control card, bool selected)
        {
            card.BackColor = selected ? Color.FromArgb(229, 241, 255) : Color.White;
            if (card is Panel panel)
            {
                panel.BorderStyle = selected ? BorderStyle.Fixed3D : BorderStyle.FixedSingle;
            }
        }

        /// <summary>
        /// `FileShare.ReadWrite` lets the file open even while another process has it open for
        /// writing.
        /// </summary>
        private static Image LoadImageWithoutLock(string path)
        {
            using (var fileStream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var image = Image.FromStream(fileStream))
            {
                // `Image.FromStream` needs its stream for the image's whole lifetime. Copying into
                // a new `Bitmap` lets the stream close, so the file is not left locked.
                return new Bitmap(image);
            }
        }

        private static void DisposeCards(List<Control> cards)
        {
            foreach (var card in cards)
            {
                // `PictureBox` does not dispose an assigned image, so each image is detached and
                // disposed here before the card.
                foreach (var picture in card.Controls.OfType<PictureBox>().ToList())
                {
                    var image = picture.Image;
                    picture.Image = null;
                    image?.Dispose();
                }

                card.Dispose();
            }
        }

        /// <summary>
        /// Buttons grow with their text but never shrink below 110×32, with an 8 px gap to the next
        /// one.
        /// </summary>
        private static Button CreateButton(string text, EventHandler handler)
        {
            var button = new Button
            {
                Text = text,
                AutoSize = true,
                MinimumSize = new Size(110, 32),
                Margin = new Padding(0, 0, 8, 0)
            };
            button.Click += handler;
            return button;
        }
    }
}
