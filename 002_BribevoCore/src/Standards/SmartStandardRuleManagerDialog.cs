/*
 * Tool window for editing the standards rule library through SmartStandardRuleManagerService. One
 * tab edits category rule files as text, with a clause-append form and a rule preview. Three
 * grid-plus-editor tabs maintain database standards, their clauses, and their table assets with
 * cells. Choosing a category runs LoadDocuments, which shows one document and then refreshes the
 * standards grid; that refresh rebuilds the clause and table-asset standard combos, which reload
 * their own grids. _isInternalUpdate silences handlers while code fills controls, and _isDirty
 * tracks unsaved editor text. Category and document switches, appends, refreshes and closing first
 * go through EnsureChangesHandled.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Bribevo.Core.Standards;
public sealed class SmartStandardRuleManagerDialog : Form
{
    private readonly SmartStandardRuleManagerService _service;
    /// <summary>
    /// Controls of the rule-file tab: category picker, document list, read-only path summary,
    /// editor, rule preview and the four manual-append inputs. They are created once here, and the
    /// Build methods place and wire these same instances.
    /// </summary>
    private readonly ComboBox _categoryComboBox = new();
    private readonly ListBox _documentListBox = new();
    private readonly TextBox _pathTextBox = new();
    private readonly TextBox _editorTextBox = new();
    private readonly TextBox _rulePreviewTextBox = new();
    private readonly Label _documentTitleLabel = new();
    private readonly Label _editableStateLabel = new();
    private readonly Label _rulePreviewLabel = new();
    private readonly Button _saveButton = new();
    private readonly TextBox _appendClauseCodeTextBox = new();
    private readonly TextBox _appendClauseTitleTextBox = new();
    private readonly TextBox _appendClauseBodyTextBox = new();
    private readonly TextBox _appendClauseExplanationTextBox = new();
    private readonly Button _appendButton = new();

    /// <summary>
    /// Controls of the standard, clause and table-asset tabs. Each tab pairs a grid with editor
    /// fields. Users cannot add or delete grid rows directly. The editor fields are filled from the
    /// current grid row and read back when saving.
    /// </summary>
    private readonly DataGridView _standardGrid = new();
    private readonly TextBox _standardIdTextBox = new();
    private readonly TextBox _standardCodeTextBox = new();
    private readonly TextBox _standardNameTextBox = new();
    private readonly TextBox _standardSourceJsonNameTextBox = new();
    private readonly TextBox _standardSourceMarkdownNameTextBox = new();
    private readonly TextBox _standardSourceFolderPathTextBox = new();
    private readonly TextBox _standardSourceJsonPathTextBox = new();
    private readonly TextBox _standardSourceMarkdownPathTextBox = new();
    private readonly TextBox _standardSourceFingerprintTextBox = new();
    private readonly TextBox _standardSourceUpdatedAtTextBox = new();
    private readonly TextBox _standardImportedAtTextBox = new();
    private readonly TextBox _standardMarkdownTextBox = new();
    private readonly Label _standardMetaLabel = new();
    private readonly ComboBox _clauseStandardComboBox = new();
    private readonly TextBox _clauseSearchTextBox = new();
    private readonly CheckBox _clauseMandatoryOnlyCheckBox = new();
    private readonly DataGridView _clauseGrid = new();
    private readonly TextBox _clauseStandardIdTextBox = new();
    private readonly TextBox _clauseIdTextBox = new();
    private readonly TextBox _clauseSectionIdTextBox = new();
    private readonly TextBox _clauseSectionTitleTextBox = new();
    private readonly TextBox _clauseTitleTextBox = new();
    private readonly TextBox _clauseBodyTextBox = new();
    private readonly TextBox _clauseExplanationTextBox = new();
    private readonly TextBox _clauseSourceUrlTextBox = new();
    private readonly NumericUpDown _clauseSortOrderNumeric = new();
    private readonly NumericUpDown _clauseImageCountNumeric = new();
    private readonly CheckBox _clauseMandatoryCheckBox = new();
    private readonly ComboBox _tableStandardComboBox = new();
    private readonly TextBox _tableSearchTextBox = new();
    private readonly DataGridView _tableAssetGrid = new();
    private readonly TextBox _tableStandardIdTextBox = new();
    private readonly TextBox _tableKeyTextBox = new();
    private readonly TextBox _tableSectionKeyTextBox = new();
    private readonly TextBox _tableImageNameTextBox = new();
    private readonly TextBox _tableOcrLanguageTextBox = new();
    private readonly TextBox _tableSourceHashTextBox = new();
    private readonly TextBox _tableImportedAtTextBox = new();
    private readonly TextBox _tableOcrTextTextBox = new();
    private readonly TextBox _tableCsvTextTextBox = new();
    private readonly TextBox _tableJsonTextTextBox = new();
    private readonly DataGridView _tableCellGrid = new();
    /// <summary>
    /// Footer status line; SetMessage is the only writer after startup.
    /// </summary>
    private readonly Label _messageLabel = new();

    /// <summary>
    /// Document shown in the editor, or null when the chosen category yields no documents. Save,
    /// append and the unsaved-changes prompt all act on it.
    /// </summary>
    private SmartStandardRuleDocumentDefinition _currentDocument;
    /// <summary>
    /// Last lists fetched from the service. The grids bind to new lists built from these with
    /// ToList. The standards list also feeds both standard combo boxes.
    /// </summary>
    private IReadOnlyList<SmartStandardRuleDbStandardRecord> _currentDbStandards = Array.Empty<SmartStandardRuleDbStandardRecord>();
    private IReadOnlyList<SmartStandardRuleDbClauseRecord> _currentClauses = Array.Empty<SmartStandardRuleDbClauseRecord>();
    private IReadOnlyList<SmartStandardRuleDbTableAssetRecord> _currentTableAssets = Array.Empty<SmartStandardRuleDbTableAssetRecord>();
    /// <summary>
    /// Category whose documents and database standards are shown. LoadDocuments sets it, and a
    /// cancelled category switch uses it to find the combo entry to restore.
    /// </summary>
    private SmartStandardCategory _currentCategory;
    /// <summary>
    /// Set when the editor text changes outside an internal update for a non-database document.
    /// Loading, saving, a successful append and choosing No in the save prompt all clear it.
    /// </summary>
    private bool _isDirty;
    /// <summary>
    /// Set while code fills or reselects controls. While it is set, the category, document,
    /// clause-grid and table-grid refresh handlers return early, and the editor's TextChanged
    /// handler does not mark the document dirty. Each method that sets it clears it again once its
    /// own updates are done.
    /// </summary>
    private bool _isInternalUpdate;

    /// <summary>
    /// Needs a non-null service. The layout must exist before categories are loaded and selected,
    /// because those steps fill controls that BuildLayout creates and wires. The initial category's
    /// documents and standards are therefore loaded before the form first shows.
    /// </summary>
    public SmartStandardRuleManagerDialog(
        SmartStandardRuleManagerService service,
        SmartStandardCategory initialCategory)
    {
        _service = service ?? throw new ArgumentNullException(nameof(service));
        _currentCategory = initialCategory;
        Text = "华岳设计 - 智慧规范";
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = false;
        FormBorderStyle = FormBorderStyle.SizableToolWindow;
        MinimumSize = new Size(1380, 860);
        Size = new Size(1560, 980);
        Font = new Font("Microsoft YaHei UI", 9.0f);

        BuildLayout();
        LoadCategories();
        SelectCategory(initialCategory);
    }

    /// <summary>
    /// Closing is cancelled when the user picks Cancel in the unsaved-changes prompt. Yes saves
    /// first and No discards the edits, and either lets the form close.
    /// </summary>
    protected override void OnFormClosing(FormClosingEventArgs e)
    {
        if (!EnsureChangesHandled())
        {
            e.Cancel = true;
            return;
        }

        base.OnFormClosing(e);
    }
    /// <summary>
    /// The fill-docked tab control is added first, and the top and bottom panels after it. WinForms
    /// docks the most recently added controls first, so the toolbar and footer claim their edges
    /// and the tabs fill what remains. Layout is suspended while the three are added.
    /// </summary>
    private void BuildLayout()
    {
        SuspendLayout();
        Controls.Add(BuildMainTabs());
        Controls.Add(BuildTopPanel());
        Controls.Add(BuildFooterPanel());
        ResumeLayout(false);
    }

    /// <summary>
    /// Toolbar of six buttons in one row. Five come from CreateTopButton at slots 0, 1, 3, 4 and 5.
    /// The save button is a field so UpdateDocumentState can enable or disable it. Its hand-set X
    /// of 230 equals the slot-2 position, 10 + 2 × 110.
    /// </summary>
    private Control BuildTopPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 52,
            Padding = new Padding(10, 10, 10, 8)
        };

        var initButton = CreateTopButton("初始化规则库", 0);
        // Initializes the library through the service and shows its message before reloading. The
        // reload then asks about unsaved editor text, and a Cancel there skips only the reload,
        // not the initialization.
        initButton.Click += (_, _) =>
        {
            var result = _service.InitializeRuleLibrary();
            MessageBox.Show(this, result, "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Information);
            ReloadCurrentCategory();
        };

        var refreshButton = CreateTopButton("刷新", 1);
        refreshButton.Click += (_, _) => ReloadCurrentCategory();

        _saveButton.Text = "保存覆盖";
        _saveButton.Location = new Point(230, 10);
        _saveButton.Size = new Size(100, 30);
        // The toolbar save shows the service's result in a message box. The save-prompt path calls
        // the same method with showDialog false, so only the footer changes.
        _saveButton.Click += (_, _) => SaveCurrentDocument(showDialog: true);

        var openDirButton = CreateTopButton("打开规则目录", 3);
        openDirButton.Click += (_, _) =>
        {
            // Opens the service's runtime directory in Explorer. An exception from starting the
            // process is shown as a warning instead of propagating out of the click handler.
            var runtimeDir = _service.GetRuntimeDirectory();
            try
            {
                System.Diagnostics.Process.Start("explorer.exe", runtimeDir);
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, $"打开目录失败: {ex.Message}", "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        };

        var statusButton = CreateTopButton("查看状态", 4);
        statusButton.Click += (_, _) =>
        {
            // The status text is built at click time, and the dialog is disposed by the using
            // declaration once its modal loop ends.
            using var dlg = new Bribevo.Core.PersonalCenter.PersonalCenterTextDialog("华岳设计 - 智慧规范状态", _service.BuildStatusSummary());
            dlg.ShowDialog(this);
        };

        var closeButton = CreateTopButton("关闭", 5);
        closeButton.Click += (_, _) => Close();

        panel.Controls.Add(initButton);
        panel.Controls.Add(refreshButton);
        panel.Controls.Add(_saveButton);
        panel.Controls.Add(openDirButton);
        panel.Controls.Add(statusButton);
        panel.Controls.Add(closeButton);
        return panel;
    }

    /// <summary>
    /// The order of the four pages here fixes the tab order: rule files, standards, clauses, table
    /// assets.
    /// </summary>
    private Control BuildMainTabs()
    {
        var tabs = new TabControl
        {
            Dock = DockStyle.Fill,
            TabPages =
            {
                BuildDocumentTabPage(),
                BuildStandardTabPage(),
                BuildClauseTabPage(),
                BuildTableAssetTabPage()
            }
        };

        return tabs;
    }

    private TabPage BuildDocumentTabPage()
    {
        var page = new TabPage("规则文件");
        // The left list panel keeps its width on resize, and the editor side grows or shrinks
        // instead. The distances on this tab are set once the dialog shows: before that the splits
        // have no size yet and a distance would be clamped to it.
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1
        };
        Shown += (_, _) => split.SplitterDistance = 300;

        split.Panel1.Controls.Add(BuildDocumentLeftPanel());
        split.Panel2.Controls.Add(BuildDocumentRightPanel());

        page.Controls.Add(split);
        return page;
    }

    /// <summary>
    /// Category combo and document list. Top-docked controls are added in reverse of their visual
    /// order, because the last one added docks topmost. The fill-docked list is added first so it
    /// takes whatever height is left.
    /// </summary>
    private Control BuildDocumentLeftPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10)
        };

        var categoryLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 24,
            Text = "分类"
        };

        _categoryComboBox.Dock = DockStyle.Top;
        _categoryComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _categoryComboBox.Height = 30;
        // DropDownList lets the user pick only the entries LoadCategories adds; nothing can be
        // typed.
        _categoryComboBox.SelectedIndexChanged += CategoryComboBox_SelectedIndexChanged;

        var documentsLabel = new Label
        {
            Dock = DockStyle.Top,
            Height = 28,
            Padding = new Padding(0, 8, 0, 0),
            Text = "规则文件"
        };

        _documentListBox.Dock = DockStyle.Fill;
        _documentListBox.IntegralHeight = false;
        // IntegralHeight is off so the list fills its docked area exactly instead of shrinking to
        // a whole number of items.
        _documentListBox.SelectedIndexChanged += DocumentListBox_SelectedIndexChanged;

        panel.Controls.Add(_documentListBox);
        panel.Controls.Add(documentsLabel);
        panel.Controls.Add(_categoryComboBox);
        panel.Controls.Add(categoryLabel);
        return panel;
    }

    private Control BuildDocumentRightPanel()
    {
        // Panel2, which holds the manual-entry form, keeps its height when the window is resized,
        // and the editor absorbs the change. Its distance is set before that of the editor split
        // inside Panel1, so that one is set at Panel1's final height.
        SplitContainer split = null;
        // The handler is subscribed before the split is constructed. The lambda reads the captured
        // variable only when Shown fires, and by then it is assigned. Subscribing here, before
        // BuildEditorPanel runs inside the initializer below, puts this handler ahead of the
        // editor split's own Shown handler.
        Shown += (_, _) => split.SplitterDistance = 560;
        split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            FixedPanel = FixedPanel.Panel2,
            Panel1 =
            {
                Controls = { BuildEditorPanel() }
            },
            Panel2 =
            {
                Controls = { BuildAppendPanel() }
            }
        };

        return split;
    }

    /// <summary>
    /// Editor area. A header holds the title, the state label and the read-only path summary. Below
    /// it, a horizontal split places the raw editor above the rule preview. Header controls use
    /// absolute positions and sizes, so they do not follow the window width.
    /// </summary>
    private Control BuildEditorPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10, 10, 10, 8)
        };

        var top = new Panel
        {
            Dock = DockStyle.Top,
            Height = 96
        };

        _documentTitleLabel.Location = new Point(0, 0);
        _documentTitleLabel.Size = new Size(860, 24);
        _documentTitleLabel.Font = new Font("Microsoft YaHei UI", 10f, FontStyle.Bold);
        _documentTitleLabel.Text = "规则文件";

        _editableStateLabel.Location = new Point(880, 0);
        _editableStateLabel.Size = new Size(360, 24);
        _editableStateLabel.TextAlign = ContentAlignment.MiddleRight;

        var pathLabel = new Label
        {
            Location = new Point(0, 32),
            Size = new Size(80, 24),
            Text = "覆盖路径"
        };

        _pathTextBox.Location = new Point(0, 58);
        _pathTextBox.Size = new Size(1240, 34);
        _pathTextBox.Multiline = true;
        _pathTextBox.ReadOnly = true;
        _pathTextBox.ScrollBars = ScrollBars.Vertical;

        top.Controls.Add(_documentTitleLabel);
        top.Controls.Add(_editableStateLabel);
        top.Controls.Add(pathLabel);
        top.Controls.Add(_pathTextBox);

        _editorTextBox.Dock = DockStyle.Fill;
        _editorTextBox.Multiline = true;
        _editorTextBox.ScrollBars = ScrollBars.Both;
        _editorTextBox.WordWrap = false;
        _editorTextBox.Font = new Font("Consolas", 10f);
        // Only user typing counts as an edit. Programmatic loads run with _isInternalUpdate set,
        // and database documents are excluded here, so their text never marks the document dirty.
        _editorTextBox.TextChanged += (_, _) =>
        {
            if (_isInternalUpdate || _service.IsDatabaseDocument(_currentDocument))
            {
                return;
            }

            _isDirty = true;
            UpdateDocumentState();
        };

        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            FixedPanel = FixedPanel.Panel2
        };
        // Once shown, the editor gets 300 pixels of height. The preview side keeps its size when
        // the window is resized because Panel2 is fixed.
        Shown += (_, _) => split.SplitterDistance = 300;

        split.Panel1.Controls.Add(_editorTextBox);

        var previewPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(0, 6, 0, 0)
        };

        _rulePreviewLabel.Dock = DockStyle.Top;
        _rulePreviewLabel.Height = 24;
        _rulePreviewLabel.Font = new Font("Microsoft YaHei UI", 9f, FontStyle.Bold);
        _rulePreviewLabel.Text = "审图规则清单";

        // The preview is read-only. SetEditorState hides it and its label whenever the service
        // returns blank preview text.
        _rulePreviewTextBox.Dock = DockStyle.Fill;
        _rulePreviewTextBox.Multiline = true;
        _rulePreviewTextBox.ReadOnly = true;
        _rulePreviewTextBox.ScrollBars = ScrollBars.Vertical;
        _rulePreviewTextBox.WordWrap = true;
        _rulePreviewTextBox.Font = new Font("Microsoft YaHei UI", 9f);
        _rulePreviewTextBox.BackColor = Color.White;

        previewPanel.Controls.Add(_rulePreviewTextBox);
        previewPanel.Controls.Add(_rulePreviewLabel);
        split.Panel2.Controls.Add(previewPanel);

        panel.Controls.Add(split);
        panel.Controls.Add(top);
        return panel;
    }

    /// <summary>
    /// Manual clause form. Code and title sit on fixed 34-pixel rows, and body and explanation
    /// share the remaining height 48:52. A right-to-left button row spans both columns, so the
    /// append button, added first, sits at the far right with Clear to its left.
    /// </summary>
    private Control BuildAppendPanel()
    {
        var group = new GroupBox
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10),
            Text = "手工条文录入"
        };

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 5
        };

        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100f));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 48f));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 52f));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 42f));

        table.Controls.Add(CreateFieldLabel("条文编号"), 0, 0);
        table.Controls.Add(_appendClauseCodeTextBox, 1, 0);
        table.Controls.Add(CreateFieldLabel("条文标题"), 0, 1);
        table.Controls.Add(_appendClauseTitleTextBox, 1, 1);
        table.Controls.Add(CreateFieldLabel("条文内容"), 0, 2);
        _appendClauseBodyTextBox.Multiline = true;
        _appendClauseBodyTextBox.ScrollBars = ScrollBars.Vertical;
        table.Controls.Add(_appendClauseBodyTextBox, 1, 2);
        table.Controls.Add(CreateFieldLabel("审图说明"), 0, 3);
        _appendClauseExplanationTextBox.Multiline = true;
        _appendClauseExplanationTextBox.ScrollBars = ScrollBars.Vertical;
        table.Controls.Add(_appendClauseExplanationTextBox, 1, 3);

        var buttonPanel = new FlowLayoutPanel
        {
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            WrapContents = false
        };

        _appendButton.Text = "追加到当前文件";
        _appendButton.Size = new Size(130, 30);
        _appendButton.Click += (_, _) => AppendClause();
        buttonPanel.Controls.Add(_appendButton);

        var clearButton = new Button
        {
            Text = "清空",
            Size = new Size(80, 30)
        };
        clearButton.Click += (_, _) => ClearAppendInputs();
        buttonPanel.Controls.Add(clearButton);

        table.Controls.Add(buttonPanel, 0, 4);
        table.SetColumnSpan(buttonPanel, 2);

        group.Controls.Add(table);
        return group;
    }

    /// <summary>
    /// Standards list on the left, keeping its width when the window is resized, and the editor for
    /// one standard on the right.
    /// </summary>
    private TabPage BuildStandardTabPage()
    {
        var page = new TabPage("标准主表");
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1,
            SplitterDistance = 430
        };

        split.Panel1.Controls.Add(BuildStandardListPanel());
        split.Panel2.Controls.Add(BuildStandardEditorPanel());
        page.Controls.Add(split);
        return page;
    }

    /// <summary>
    /// These buttons act on the standards of the current category. New only clears the editor, and
    /// nothing is written until Save. Changing the grid selection reloads the editor from the
    /// service.
    /// </summary>
    private Control BuildStandardListPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10)
        };
        var buttonRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 40,
            WrapContents = false
        };
        var refreshButton = new Button { Text = "刷新标准", Size = new Size(90, 30) };
        refreshButton.Click += (_, _) => RefreshStandardGrid();
        var newButton = new Button { Text = "新建标准", Size = new Size(90, 30) };
        newButton.Click += (_, _) => ClearStandardEditor();
        var saveButton = new Button { Text = "保存标准", Size = new Size(90, 30) };
        saveButton.Click += (_, _) => SaveCurrentStandard();
        var deleteButton = new Button { Text = "删除标准", Size = new Size(90, 30) };
        deleteButton.Click += (_, _) => DeleteCurrentStandard();
        buttonRow.Controls.Add(refreshButton);
        buttonRow.Controls.Add(newButton);
        buttonRow.Controls.Add(saveButton);
        buttonRow.Controls.Add(deleteButton);

        _standardGrid.Dock = DockStyle.Fill;
        _standardGrid.AllowUserToAddRows = false;
        _standardGrid.AllowUserToDeleteRows = false;
        _standardGrid.AllowUserToResizeRows = false;
        _standardGrid.RowHeadersVisible = false;
        _standardGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _standardGrid.MultiSelect = false;
        _standardGrid.AutoGenerateColumns = false;
        _standardGrid.BackgroundColor = Color.White;
        _standardGrid.BorderStyle = BorderStyle.FixedSingle;
        // Columns bind by property name because AutoGenerateColumns is off. Only code, name and
        // the two counts are shown; the full record goes to the editor.
        _standardGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "代码", DataPropertyName = "StandardCode", Width = 130 });
        _standardGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "名称", DataPropertyName = "StandardName", Width = 180 });
        _standardGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "条文", DataPropertyName = "ClauseCount", Width = 50 });
        _standardGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "强条", DataPropertyName = "MandatoryCount", Width = 50 });
        _standardGrid.SelectionChanged += (_, _) => LoadSelectedStandard();

        panel.Controls.Add(_standardGrid);
        panel.Controls.Add(buttonRow);
        return panel;
    }

    /// <summary>
    /// Four-column form. Labels sit in columns 0 and 2 at fixed widths, and fields in columns 1 and
    /// 3 share the rest equally. There are five 34-pixel rows, a 68-pixel row for import time, a
    /// markdown row taking the remaining height and a 52-pixel row for the count summary.
    /// </summary>
    private Control BuildStandardEditorPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10)
        };
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 8
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 95f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 110f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        for (var i = 0; i < 5; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 68f));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 52f));

        var fields = new (Label Label, TextBox Control, int Row, int Col, int ColSpan)[]
        {
            (CreateFieldLabel("StandardId"), _standardIdTextBox, 0, 0, 1),
            (CreateFieldLabel("标准代码"), _standardCodeTextBox, 0, 2, 1),
            (CreateFieldLabel("标准名称"), _standardNameTextBox, 1, 0, 1),
            (CreateFieldLabel("JSON名"), _standardSourceJsonNameTextBox, 1, 2, 1),
            (CreateFieldLabel("Markdown名"), _standardSourceMarkdownNameTextBox, 2, 0, 1),
            (CreateFieldLabel("来源目录"), _standardSourceFolderPathTextBox, 2, 2, 1),
            (CreateFieldLabel("JSON路径"), _standardSourceJsonPathTextBox, 3, 0, 1),
            (CreateFieldLabel("Markdown路径"), _standardSourceMarkdownPathTextBox, 3, 2, 1),
            (CreateFieldLabel("来源指纹"), _standardSourceFingerprintTextBox, 4, 0, 1),
            (CreateFieldLabel("来源更新时间"), _standardSourceUpdatedAtTextBox, 4, 2, 1),
            (CreateFieldLabel("导入时间"), _standardImportedAtTextBox, 5, 0, 3)
        };
        // Each field goes one column to the right of its label. For example, the import-time entry
        // has column 0 and span 3, so its field starts at column 1 and covers columns 1 to 3, the
        // rest of row 5.
        foreach (var (label, control, row, col, colSpan) in fields)
        {
            table.Controls.Add(label, col, row);
            table.Controls.Add(control, col + 1, row);
            if (colSpan > 1)
            {
                table.SetColumnSpan(control, colSpan);
            }
        }

        _standardMarkdownTextBox.Multiline = true;
        _standardMarkdownTextBox.ScrollBars = ScrollBars.Both;
        _standardMarkdownTextBox.WordWrap = false;
        table.Controls.Add(_standardMarkdownTextBox, 0, 6);
        table.SetColumnSpan(_standardMarkdownTextBox, 4);

        _standardMetaLabel.Dock = DockStyle.Fill;
        _standardMetaLabel.TextAlign = ContentAlignment.MiddleLeft;
        _standardMetaLabel.ForeColor = Color.DimGray;
        table.Controls.Add(_standardMetaLabel, 0, 7);
        table.SetColumnSpan(_standardMetaLabel, 4);

        panel.Controls.Add(table);
        return panel;
    }

    /// <summary>
    /// Clause list on the left, at a fixed width, and the editor on the right. The clauses belong
    /// to the standard picked in this tab's own combo, not to the selection on the standards tab.
    /// </summary>
    private TabPage BuildClauseTabPage()
    {
        var page = new TabPage("条文库");
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1,
            SplitterDistance = 660
        };
        split.Panel1.Controls.Add(BuildClauseListPanel());
        split.Panel2.Controls.Add(BuildClauseEditorPanel());
        page.Controls.Add(split);
        return page;
    }

    private Control BuildClauseListPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10)
        };
        var filterPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 78
        };
        filterPanel.Controls.Add(new Label { Text = "标准", Location = new Point(0, 6), Size = new Size(40, 24) });
        _clauseStandardComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _clauseStandardComboBox.Location = new Point(46, 4);
        _clauseStandardComboBox.Size = new Size(250, 24);
        // Changing the standard refreshes the grid at once. The search text and the mandatory-only
        // filter take effect only on Query or on the next refresh.
        _clauseStandardComboBox.SelectedIndexChanged += (_, _) => RefreshClauseGrid();
        filterPanel.Controls.Add(_clauseStandardComboBox);
        filterPanel.Controls.Add(new Label { Text = "搜索", Location = new Point(314, 6), Size = new Size(40, 24) });
        _clauseSearchTextBox.Location = new Point(356, 4);
        _clauseSearchTextBox.Size = new Size(190, 24);
        filterPanel.Controls.Add(_clauseSearchTextBox);
        _clauseMandatoryOnlyCheckBox.Text = "仅强制条文";
        _clauseMandatoryOnlyCheckBox.Location = new Point(560, 6);
        _clauseMandatoryOnlyCheckBox.Size = new Size(95, 24);
        filterPanel.Controls.Add(_clauseMandatoryOnlyCheckBox);
        var searchButton = new Button { Text = "查询", Location = new Point(0, 40), Size = new Size(70, 30) };
        searchButton.Click += (_, _) => RefreshClauseGrid();
        var clauseNewButton = new Button { Text = "新建条文", Location = new Point(80, 40), Size = new Size(90, 30) };
        clauseNewButton.Click += (_, _) => ClearClauseEditor();
        var clauseSaveButton = new Button { Text = "保存条文", Location = new Point(180, 40), Size = new Size(90, 30) };
        clauseSaveButton.Click += (_, _) => SaveCurrentClause();
        var clauseDeleteButton = new Button { Text = "批量删除", Location = new Point(280, 40), Size = new Size(90, 30) };
        clauseDeleteButton.Click += (_, _) => DeleteSelectedClauses();
        var clauseLoadButton = new Button { Text = "载入选中", Location = new Point(380, 40), Size = new Size(90, 30) };
        clauseLoadButton.Click += (_, _) => LoadSelectedClause();
        filterPanel.Controls.Add(searchButton);
        filterPanel.Controls.Add(clauseNewButton);
        filterPanel.Controls.Add(clauseSaveButton);
        filterPanel.Controls.Add(clauseDeleteButton);
        filterPanel.Controls.Add(clauseLoadButton);

        _clauseGrid.Dock = DockStyle.Fill;
        _clauseGrid.AllowUserToAddRows = false;
        _clauseGrid.AllowUserToDeleteRows = false;
        _clauseGrid.AllowUserToResizeRows = false;
        _clauseGrid.RowHeadersVisible = false;
        _clauseGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _clauseGrid.MultiSelect = false;
        _clauseGrid.AutoGenerateColumns = false;
        _clauseGrid.BackgroundColor = Color.White;
        _clauseGrid.BorderStyle = BorderStyle.FixedSingle;
        // Column 0 binds each record's IsSelected flag, and batch delete reads those flags. The
        // grid itself allows only one selected row.
        _clauseGrid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "删", DataPropertyName = "IsSelected", Width = 36 });
        _clauseGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "条文号", DataPropertyName = "ClauseId", Width = 100 });
        _clauseGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "章节", DataPropertyName = "SectionId", Width = 90 });
        _clauseGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "标题", DataPropertyName = "ClauseTitle", Width = 230 });
        _clauseGrid.Columns.Add(new DataGridViewCheckBoxColumn { HeaderText = "强条", DataPropertyName = "IsMandatory", Width = 50 });
        _clauseGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "排序", DataPropertyName = "SortOrder", Width = 50 });
        // Moving the current row loads that clause into the editor; the Load Selected button
        // repeats the same load on demand.
        _clauseGrid.SelectionChanged += (_, _) => LoadSelectedClause();

        panel.Controls.Add(_clauseGrid);
        panel.Controls.Add(filterPanel);
        return panel;
    }

    private Control BuildClauseEditorPanel()
    {
        var group = new GroupBox
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10),
            Text = "条文编辑"
        };
        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 7
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        // Three fixed rows hold ids and titles. Body and explanation share the flexible height
        // 45:35. Two fixed rows follow, for link with image count and for sort order with the
        // mandatory box.
        for (var i = 0; i < 3; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 45f));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 35f));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));

        // Shown for reference only. SaveCurrentClause takes the standard id from the combo, not
        // from this box.
        _clauseStandardIdTextBox.ReadOnly = true;
        var pairs = new (Label Label, TextBox Control, int Row, int Col, int ColSpan)[]
        {
            (CreateFieldLabel("StandardId"), _clauseStandardIdTextBox, 0, 0, 1),
            (CreateFieldLabel("条文编号"), _clauseIdTextBox, 0, 2, 1),
            (CreateFieldLabel("章节编号"), _clauseSectionIdTextBox, 1, 0, 1),
            (CreateFieldLabel("章节标题"), _clauseSectionTitleTextBox, 1, 2, 1),
            (CreateFieldLabel("条文标题"), _clauseTitleTextBox, 2, 0, 3)
        };
        foreach (var (label, control, row, col, colSpan) in pairs)
        {
            table.Controls.Add(label, col, row);
            table.Controls.Add(control, col + 1, row);
            if (colSpan > 1) table.SetColumnSpan(control, colSpan);
        }

        _clauseBodyTextBox.Multiline = true;
        _clauseBodyTextBox.ScrollBars = ScrollBars.Vertical;
        _clauseExplanationTextBox.Multiline = true;
        _clauseExplanationTextBox.ScrollBars = ScrollBars.Vertical;
        table.Controls.Add(CreateFieldLabel("条文内容"), 0, 3);
        table.Controls.Add(_clauseBodyTextBox, 1, 3);
        table.SetColumnSpan(_clauseBodyTextBox, 3);
        table.Controls.Add(CreateFieldLabel("审图说明"), 0, 4);
        table.Controls.Add(_clauseExplanationTextBox, 1, 4);
        table.SetColumnSpan(_clauseExplanationTextBox, 3);
        table.Controls.Add(CreateFieldLabel("来源链接"), 0, 5);
        table.Controls.Add(_clauseSourceUrlTextBox, 1, 5);
        table.Controls.Add(CreateFieldLabel("图片数"), 2, 5);
        // Image count runs from 0 to 9999 and sort order from 0 to 999999, since the NumericUpDown
        // minimum stays at its default of 0. LoadSelectedClause clamps stored values into these
        // ranges.
        _clauseImageCountNumeric.Maximum = 9999;
        _clauseImageCountNumeric.Dock = DockStyle.Fill;
        table.Controls.Add(_clauseImageCountNumeric, 3, 5);
        table.Controls.Add(CreateFieldLabel("排序"), 0, 6);
        _clauseSortOrderNumeric.Maximum = 999999;
        _clauseSortOrderNumeric.Dock = DockStyle.Fill;
        table.Controls.Add(_clauseSortOrderNumeric, 1, 6);
        _clauseMandatoryCheckBox.Text = "强制条文";
        _clauseMandatoryCheckBox.Dock = DockStyle.Fill;
        table.Controls.Add(_clauseMandatoryCheckBox, 3, 6);

        group.Controls.Add(table);
        return group;
    }

    private TabPage BuildTableAssetTabPage()
    {
        var page = new TabPage("表格资产");
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            FixedPanel = FixedPanel.Panel1,
            SplitterDistance = 520
        };
        split.Panel1.Controls.Add(BuildTableAssetListPanel());
        split.Panel2.Controls.Add(BuildTableAssetEditorPanel());
        page.Controls.Add(split);
        return page;
    }

    /// <summary>
    /// Add Cell only appends a row to the cell grid. Cells, like the asset fields, are written
    /// together when Save Table runs.
    /// </summary>
    private Control BuildTableAssetListPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10)
        };
        var filterPanel = new Panel
        {
            Dock = DockStyle.Top,
            Height = 78
        };
        filterPanel.Controls.Add(new Label { Text = "标准", Location = new Point(0, 6), Size = new Size(40, 24) });
        _tableStandardComboBox.DropDownStyle = ComboBoxStyle.DropDownList;
        _tableStandardComboBox.Location = new Point(46, 4);
        _tableStandardComboBox.Size = new Size(240, 24);
        _tableStandardComboBox.SelectedIndexChanged += (_, _) => RefreshTableAssetGrid();
        filterPanel.Controls.Add(_tableStandardComboBox);
        filterPanel.Controls.Add(new Label { Text = "搜索", Location = new Point(300, 6), Size = new Size(40, 24) });
        _tableSearchTextBox.Location = new Point(342, 4);
        _tableSearchTextBox.Size = new Size(160, 24);
        filterPanel.Controls.Add(_tableSearchTextBox);
        var searchButton = new Button { Text = "查询", Location = new Point(0, 40), Size = new Size(70, 30) };
        searchButton.Click += (_, _) => RefreshTableAssetGrid();
        var tableNewButton = new Button { Text = "新建表格", Location = new Point(80, 40), Size = new Size(90, 30) };
        tableNewButton.Click += (_, _) => ClearTableAssetEditor();
        var tableSaveButton = new Button { Text = "保存表格", Location = new Point(180, 40), Size = new Size(90, 30) };
        tableSaveButton.Click += (_, _) => SaveCurrentTableAsset();
        var tableDeleteButton = new Button { Text = "删除表格", Location = new Point(280, 40), Size = new Size(90, 30) };
        tableDeleteButton.Click += (_, _) => DeleteCurrentTableAsset();
        var addRowButton = new Button { Text = "新增单元格", Location = new Point(380, 40), Size = new Size(100, 30) };
        addRowButton.Click += (_, _) => AddTableCellRow();
        filterPanel.Controls.Add(searchButton);
        filterPanel.Controls.Add(tableNewButton);
        filterPanel.Controls.Add(tableSaveButton);
        filterPanel.Controls.Add(tableDeleteButton);
        filterPanel.Controls.Add(addRowButton);

        _tableAssetGrid.Dock = DockStyle.Fill;
        _tableAssetGrid.AllowUserToAddRows = false;
        _tableAssetGrid.AllowUserToDeleteRows = false;
        _tableAssetGrid.AllowUserToResizeRows = false;
        _tableAssetGrid.RowHeadersVisible = false;
        _tableAssetGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        _tableAssetGrid.MultiSelect = false;
        _tableAssetGrid.AutoGenerateColumns = false;
        _tableAssetGrid.BackgroundColor = Color.White;
        _tableAssetGrid.BorderStyle = BorderStyle.FixedSingle;
        // Only the key, section, image name and cell count are listed; the texts and cells load
        // into the editor below.
        _tableAssetGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "TableKey", DataPropertyName = "TableKey", Width = 120 });
        _tableAssetGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "章节", DataPropertyName = "SectionKey", Width = 90 });
        _tableAssetGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "图像名", DataPropertyName = "ImageName", Width = 160 });
        _tableAssetGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "单元格", DataPropertyName = "CellCount", Width = 60 });
        _tableAssetGrid.SelectionChanged += (_, _) => LoadSelectedTableAsset();

        panel.Controls.Add(_tableAssetGrid);
        panel.Controls.Add(filterPanel);
        return panel;
    }

    /// <summary>
    /// Asset fields sit in the top panel and the cell grid in the bottom panel of a horizontal
    /// split. The OCR, CSV and JSON text rows share the flexible height 40:25:35.
    /// </summary>
    private Control BuildTableAssetEditorPanel()
    {
        var split = new SplitContainer
        {
            Dock = DockStyle.Fill,
            Orientation = Orientation.Horizontal,
            SplitterDistance = 420
        };

        var topPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10)
        };

        var table = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 4,
            RowCount = 7
        };
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 90f));
        table.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 50f));
        for (var i = 0; i < 3; i++) table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 40f));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 25f));
        table.RowStyles.Add(new RowStyle(SizeType.Percent, 35f));
        table.RowStyles.Add(new RowStyle(SizeType.Absolute, 34f));
        // Shown for reference only, like the clause tab's id. SaveCurrentTableAsset takes the
        // standard id from the combo.
        _tableStandardIdTextBox.ReadOnly = true;
        var tableFields = new (Label Label, TextBox Control, int Row, int Col, int ColSpan)[]
        {
            (CreateFieldLabel("StandardId"), _tableStandardIdTextBox, 0, 0, 1),
            (CreateFieldLabel("TableKey"), _tableKeyTextBox, 0, 2, 1),
            (CreateFieldLabel("章节键"), _tableSectionKeyTextBox, 1, 0, 1),
            (CreateFieldLabel("图像名"), _tableImageNameTextBox, 1, 2, 1),
            (CreateFieldLabel("OCR语言"), _tableOcrLanguageTextBox, 2, 0, 1),
            (CreateFieldLabel("图像Hash"), _tableSourceHashTextBox, 2, 2, 1)
        };
        foreach (var (label, control, row, col, colSpan) in tableFields)
        {
            table.Controls.Add(label, col, row);
            table.Controls.Add(control, col + 1, row);
            if (colSpan > 1) table.SetColumnSpan(control, colSpan);
        }

        _tableOcrTextTextBox.Multiline = true;
        _tableOcrTextTextBox.ScrollBars = ScrollBars.Vertical;
        table.Controls.Add(CreateFieldLabel("OCR文本"), 0, 3);
        table.Controls.Add(_tableOcrTextTextBox, 1, 3);
        table.SetColumnSpan(_tableOcrTextTextBox, 3);

        _tableCsvTextTextBox.Multiline = true;
        _tableCsvTextTextBox.ScrollBars = ScrollBars.Vertical;
        table.Controls.Add(CreateFieldLabel("CSV文本"), 0, 4);
        table.Controls.Add(_tableCsvTextTextBox, 1, 4);
        table.SetColumnSpan(_tableCsvTextTextBox, 3);

        _tableJsonTextTextBox.Multiline = true;
        _tableJsonTextTextBox.ScrollBars = ScrollBars.Both;
        _tableJsonTextTextBox.WordWrap = false;
        table.Controls.Add(CreateFieldLabel("TableJson"), 0, 5);
        table.Controls.Add(_tableJsonTextTextBox, 1, 5);
        table.SetColumnSpan(_tableJsonTextTextBox, 3);

        table.Controls.Add(CreateFieldLabel("导入时间"), 0, 6);
        table.Controls.Add(_tableImportedAtTextBox, 1, 6);
        table.SetColumnSpan(_tableImportedAtTextBox, 3);

        topPanel.Controls.Add(table);
        split.Panel1.Controls.Add(topPanel);

        var bottomPanel = new Panel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(10)
        };
        var buttonRow = new FlowLayoutPanel
        {
            Dock = DockStyle.Top,
            Height = 36,
            WrapContents = false
        };
        buttonRow.Controls.Add(new Label { Text = "表格单元格", Size = new Size(80, 28), TextAlign = ContentAlignment.MiddleLeft });
        var deleteRowButton = new Button { Text = "删除选中单元格", Size = new Size(120, 28) };
        deleteRowButton.Click += (_, _) => DeleteSelectedTableCellRows();
        buttonRow.Controls.Add(deleteRowButton);

        _tableCellGrid.Dock = DockStyle.Fill;
        _tableCellGrid.AllowUserToAddRows = false;
        _tableCellGrid.AllowUserToDeleteRows = false;
        _tableCellGrid.AllowUserToResizeRows = false;
        _tableCellGrid.RowHeadersVisible = false;
        _tableCellGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
        // Multi-select is on so DeleteSelectedTableCellRows can remove several cells in one
        // action.
        _tableCellGrid.MultiSelect = true;
        _tableCellGrid.AutoGenerateColumns = false;
        _tableCellGrid.BackgroundColor = Color.White;
        _tableCellGrid.BorderStyle = BorderStyle.FixedSingle;
        // Cell columns show the row and column index, the text, the box as left, top, width and
        // height, and a confidence value.
        _tableCellGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "行", DataPropertyName = "RowIndex", Width = 45 });
        _tableCellGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "列", DataPropertyName = "ColumnIndex", Width = 45 });
        _tableCellGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "文本", DataPropertyName = "CellText", Width = 300 });
        _tableCellGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "L", DataPropertyName = "LeftPos", Width = 45 });
        _tableCellGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "T", DataPropertyName = "TopPos", Width = 45 });
        _tableCellGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "W", DataPropertyName = "Width", Width = 45 });
        _tableCellGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "H", DataPropertyName = "Height", Width = 45 });
        _tableCellGrid.Columns.Add(new DataGridViewTextBoxColumn { HeaderText = "置信", DataPropertyName = "Confidence", Width = 55 });

        bottomPanel.Controls.Add(_tableCellGrid);
        bottomPanel.Controls.Add(buttonRow);
        split.Panel2.Controls.Add(bottomPanel);
        return split;
    }

    /// <summary>
    /// Footer line that carries status messages; it starts with the default text that SetMessage
    /// falls back to.
    /// </summary>
    private Control BuildFooterPanel()
    {
        var panel = new Panel
        {
            Dock = DockStyle.Bottom,
            Height = 34,
            Padding = new Padding(10, 4, 10, 6)
        };

        _messageLabel.Dock = DockStyle.Fill;
        _messageLabel.TextAlign = ContentAlignment.MiddleLeft;
        _messageLabel.ForeColor = Color.DimGray;
        _messageLabel.Text = "智慧规范现在统一维护规则文件、标准主表、条文库和表格资产。";
        panel.Controls.Add(_messageLabel);
        return panel;
    }

    /// <summary>
    /// Label that fills its table cell and is left-aligned, used beside every editor field.
    /// </summary>
    private static Label CreateFieldLabel(string text)
    {
        return new Label
        {
            Text = text,
            Dock = DockStyle.Fill,
            TextAlign = ContentAlignment.MiddleLeft
        };
    }

    /// <summary>
    /// Places toolbar buttons 110 pixels apart starting at x = 10. Slot 0 lands at 10, slot 1 at
    /// 120 and slot 5 at 560. Each button is 100 wide, leaving a 10-pixel gap.
    /// </summary>
    private Button CreateTopButton(string text, int index)
    {
        return new Button
        {
            Text = text,
            Location = new Point(10 + (index * 110), 10),
            Size = new Size(100, 30)
        };
    }

    /// <summary>
    /// Adds one item per enum value, in Enum.GetValues order. Values not named in
    /// GetCategoryTitle's switch still get an item, with the default title. The flag keeps the
    /// category handler quiet while the list is rebuilt.
    /// </summary>
    private void LoadCategories()
    {
        _isInternalUpdate = true;
        _categoryComboBox.Items.Clear();
        foreach (SmartStandardCategory category in Enum.GetValues(typeof(SmartStandardCategory)))
        {
            _categoryComboBox.Items.Add(new CategoryItem(category, GetCategoryTitle(category)));
        }

        _isInternalUpdate = false;
    }

    /// <summary>
    /// Selects the combo item for the category with the handler suppressed, then loads its
    /// documents directly. If no item matches, the Overview documents load and the combo selection
    /// is left unchanged.
    /// </summary>
    private void SelectCategory(SmartStandardCategory category)
    {
        for (var i = 0; i < _categoryComboBox.Items.Count; i++)
        {
            if (_categoryComboBox.Items[i] is CategoryItem item && item.Category == category)
            {
                _isInternalUpdate = true;
                _categoryComboBox.SelectedIndex = i;
                _isInternalUpdate = false;
                LoadDocuments(category, preferredFileName: null);
                return;
            }
        }

        LoadDocuments(SmartStandardCategory.Overview, preferredFileName: null);
    }

    /// <summary>
    /// Refills the document list for the category, picks a document to show and loads it, then
    /// refreshes the standards grid for the same category.
    /// </summary>
    private void LoadDocuments(SmartStandardCategory category, string? preferredFileName)
    {
        _currentCategory = category;
        var documents = _service.GetDocuments(category);

        _isInternalUpdate = true;
        _documentListBox.Items.Clear();
        foreach (var document in documents)
        {
            _documentListBox.Items.Add(document);
        }

        // A preferred file name, as passed by the reload methods, wins when it matches
        // case-insensitively, so a refresh stays on the same file.
        SmartStandardRuleDocumentDefinition? target = null;
        if (!string.IsNullOrWhiteSpace(preferredFileName))
        {
            target = documents.FirstOrDefault(item => string.Equals(item.FileName, preferredFileName, StringComparison.OrdinalIgnoreCase));
        }

        // Fallback order: Overview takes the first document. Other categories take their first
        // non-manual document of their own category, then any document of that category, then the
        // first document overall. Example: if a Pharma list holds a manual Pharma file followed by
        // a non-manual one, the second is shown.
        target ??= category == SmartStandardCategory.Overview
            ? documents.FirstOrDefault()
            : documents.FirstOrDefault(item => item.Category == category && !item.IsManualDocument)
                ?? documents.FirstOrDefault(item => item.Category == category)
                ?? documents.FirstOrDefault();

        // Selecting under the flag keeps DocumentListBox_SelectedIndexChanged from loading or
        // prompting; the target is loaded explicitly once the flag is cleared. With no documents,
        // the editor is blanked and its state reset.
        if (target is not null)
        {
            _documentListBox.SelectedItem = target;
        }
        else
        {
            _currentDocument = null;
            SetEditorState(null, string.Empty, string.Empty);
        }

        _isInternalUpdate = false;

        if (target is not null)
        {
            LoadDocument(target);
        }

        // The standards grid follows _currentCategory, set at the top of this method, and cascades
        // into the clause and table-asset combos.
        RefreshStandardGrid();
    }

    /// <summary>
    /// The current document is set before loading, so the editor state, preview and buttons refer
    /// to it. The service returns both the text and a path summary for the header.
    /// </summary>
    private void LoadDocument(SmartStandardRuleDocumentDefinition document)
    {
        _currentDocument = document;
        var content = _service.LoadDocumentContent(document, _currentCategory, out var pathSummary);
        SetEditorState(document, content, pathSummary);
    }

    /// <summary>
    /// Pushes a document into the editor. The service normalizes the content for display and builds
    /// the preview from that display text, not from the raw content. Controls are written with the
    /// flag set, so TextChanged does not mark the load as an edit. A null document gives the
    /// neutral title, an empty state label and a read-only editor.
    /// </summary>
    private void SetEditorState(SmartStandardRuleDocumentDefinition? document, string content, string pathSummary)
    {
        var isDatabaseDocument = _service.IsDatabaseDocument(document);
        var displayText = _service.NormalizeDocumentContentForDisplay(document, content);
        var preview = _service.BuildRuleClausePreview(document, _currentCategory, displayText);
        _isInternalUpdate = true;
        _documentTitleLabel.Text = document is null ? "规则文件" : document.DisplayName;
        _editableStateLabel.Text = document is null
            ? string.Empty
            : isDatabaseDocument
                ? "数据库规则总览"
            : document.IsEditable
                ? "可编辑，保存后覆盖规则库"
                : "只读预览";
        _pathTextBox.Text = pathSummary ?? string.Empty;
        // Editing is allowed only for a present, editable, non-database document.
        _editorTextBox.ReadOnly = document is null || !document.IsEditable || isDatabaseDocument;
        _editorTextBox.Text = displayText ?? string.Empty;
        // The caret goes to the start with nothing selected.
        _editorTextBox.SelectionStart = 0;
        _editorTextBox.SelectionLength = 0;
        _rulePreviewTextBox.Text = preview ?? string.Empty;
        _rulePreviewLabel.Text = isDatabaseDocument ? "审图规则条文与数据库摘要" : "审图规则条文清单";
        _rulePreviewLabel.Visible = !string.IsNullOrWhiteSpace(preview);
        _rulePreviewTextBox.Visible = !string.IsNullOrWhiteSpace(preview);
        _isDirty = false;
        _isInternalUpdate = false;
        // Recomputes the button states and the state label. With _isDirty cleared just above, no
        // unsaved suffix is added.
        UpdateDocumentState();
    }

    /// <summary>
    /// Handles a category change made by the user. It does nothing during internal updates or when
    /// no CategoryItem is selected. Otherwise the unsaved-changes prompt runs before the new
    /// category's documents load.
    /// </summary>
    private void CategoryComboBox_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_isInternalUpdate)
        {
            return;
        }

        if (_categoryComboBox.SelectedItem is not CategoryItem item)
        {
            return;
        }

        // The old entry is reselected with the flag set, so this handler is not re-entered and
        // the editor keeps its content.
        if (!EnsureChangesHandled())
        {
            _isInternalUpdate = true;
            // If _currentCategory has no entry in the combo, FindIndex returns -1 and the
            // selection is cleared rather than restored.
            _categoryComboBox.SelectedIndex = _categoryComboBox.Items.Cast<CategoryItem>().ToList().FindIndex(entry => entry.Category == _currentCategory);
            _isInternalUpdate = false;
            return;
        }

        LoadDocuments(item.Category, preferredFileName: null);
    }

    /// <summary>
    /// Handles a document picked by the user. The prompt runs only when a document is loaded and
    /// the new file name differs case-insensitively. Reselecting the same file name reloads it
    /// without asking. On Cancel, the previous document is reselected under the flag.
    /// </summary>
    private void DocumentListBox_SelectedIndexChanged(object? sender, EventArgs e)
    {
        if (_isInternalUpdate)
        {
            return;
        }

        if (_documentListBox.SelectedItem is not SmartStandardRuleDocumentDefinition document)
        {
            return;
        }

        if (_currentDocument is not null
            && !string.Equals(_currentDocument.FileName, document.FileName, StringComparison.OrdinalIgnoreCase)
            && !EnsureChangesHandled())
        {
            _isInternalUpdate = true;
            _documentListBox.SelectedItem = _currentDocument;
            _isInternalUpdate = false;
            return;
        }

        LoadDocument(document);
    }

    /// <summary>
    /// Writes the editor text back through the service. Every branch returns true, including the
    /// three guards that only post a footer message, so a Yes in EnsureChangesHandled always lets
    /// the pending action continue.
    /// </summary>
    private bool SaveCurrentDocument(bool showDialog)
    {
        if (_currentDocument is null)
        {
            SetMessage("当前没有可保存的规则文件。");
            return true;
        }

        if (_service.IsDatabaseDocument(_currentDocument))
        {
            SetMessage("rule_lib.db 请在“标准主表/条文库/表格资产”页签中维护。");
            return true;
        }

        if (!_currentDocument.IsEditable)
        {
            SetMessage("当前规则文件为只读预览，不能直接覆盖。");
            return true;
        }

        var result = _service.SaveDocumentContent(_currentDocument, _editorTextBox.Text);
        // The dirty flag is cleared only after the service call returns, so an exception leaves
        // the document marked unsaved.
        _isDirty = false;
        UpdateDocumentState();
        SetMessage("已保存并覆盖规则文件。");

        if (showDialog)
        {
            MessageBox.Show(this, result, "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }

        return true;
    }

    /// <summary>
    /// Sends the four manual inputs to the service to append to the current document. Pending
    /// editor edits are resolved through the prompt first, and Cancel aborts the append.
    /// </summary>
    private void AppendClause()
    {
        if (_currentDocument is null)
        {
            MessageBox.Show(this, "请先选择规则文件。", "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        if (!EnsureChangesHandled())
        {
            return;
        }

        var result = _service.AppendClause(
            _currentDocument,
            _appendClauseCodeTextBox.Text,
            _appendClauseTitleTextBox.Text,
            _appendClauseBodyTextBox.Text,
            _appendClauseExplanationTextBox.Text,
            out var updatedContent);

        // Non-blank updated content marks success. Assigning it to the editor outside an internal
        // update fires TextChanged and marks the document dirty, which is why the flag is cleared
        // on the next line. The list and editor are then reloaded and the inputs cleared.
        // Otherwise the inputs stay as typed. The service's message is shown in both cases.
        if (!string.IsNullOrWhiteSpace(updatedContent))
        {
            _editorTextBox.Text = updatedContent;
            _isDirty = false;
            UpdateDocumentState();
            ReloadCurrentDocument();
            ClearAppendInputs();
        }

        MessageBox.Show(this, result, "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Information);
    }

    private void ClearAppendInputs()
    {
        _appendClauseCodeTextBox.Clear();
        _appendClauseTitleTextBox.Clear();
        _appendClauseBodyTextBox.Clear();
        _appendClauseExplanationTextBox.Clear();
    }

    /// <summary>
    /// Returns true without asking when there is nothing to lose: no changes, no document, a
    /// read-only document or a database document. Otherwise Yes saves without a dialog, and Cancel
    /// returns false so the caller stops.
    /// </summary>
    private bool EnsureChangesHandled()
    {
        if (!_isDirty || _currentDocument is null || !_currentDocument.IsEditable || _service.IsDatabaseDocument(_currentDocument))
        {
            return true;
        }

        var result = MessageBox.Show(
            this,
            "当前规则文件有未保存修改，是否先保存再继续？",
            "智慧规范",
            MessageBoxButtons.YesNoCancel,
            MessageBoxIcon.Question);

        if (result == DialogResult.Cancel)
        {
            return false;
        }

        if (result == DialogResult.Yes)
        {
            return SaveCurrentDocument(showDialog: false);
        }

        // Choosing No drops the dirty flag but leaves the typed text in the editor until the
        // caller loads something else.
        _isDirty = false;
        UpdateDocumentState();
        return true;
    }

    /// <summary>
    /// Save needs an editable non-database document. Append needs only a non-database document, so
    /// it stays enabled for read-only files. The state label uses the same texts as SetEditorState,
    /// plus an unsaved suffix while dirty.
    /// </summary>
    private void UpdateDocumentState()
    {
        var isDatabaseDocument = _service.IsDatabaseDocument(_currentDocument);
        _saveButton.Enabled = _currentDocument is not null && _currentDocument.IsEditable && !isDatabaseDocument;
        _appendButton.Enabled = _currentDocument is not null && !_service.IsDatabaseDocument(_currentDocument);
        // With no document, the state label keeps the empty text that SetEditorState wrote.
        if (_currentDocument is null)
        {
            return;
        }

        var stateText = isDatabaseDocument
            ? "数据库规则总览"
            : _currentDocument.IsEditable ? "可编辑，保存后覆盖规则库" : "只读预览";

        if (_isDirty)
        {
            stateText += " | 未保存";
        }

        _editableStateLabel.Text = stateText;
    }

    /// <summary>
    /// Reloads the category's standards and rebinds the grid. If no row is current, the first row
    /// becomes current and the editor loads from it; an empty list clears the editor. Both standard
    /// combos are rebuilt last, which reloads the clause and table-asset grids.
    /// </summary>
    private void RefreshStandardGrid()
    {
        _currentDbStandards = _service.GetDatabaseStandards(_currentCategory);
        _standardGrid.DataSource = _currentDbStandards.ToList();
        if (_standardGrid.Rows.Count > 0)
        {
            if (_standardGrid.CurrentRow is null)
            {
                _standardGrid.CurrentCell = _standardGrid.Rows[0].Cells[0];
            }
            LoadSelectedStandard();
        }
        else
        {
            ClearStandardEditor();
        }

        RefreshClauseStandardCombo();
        RefreshTableStandardCombo();
    }

    /// <summary>
    /// The record from LoadDatabaseStandard is preferred. When that returns null, the grid row
    /// itself fills the editor. The summary label shows the three counts from whichever record is
    /// used.
    /// </summary>
    private void LoadSelectedStandard()
    {
        if (_standardGrid.CurrentRow?.DataBoundItem is not SmartStandardRuleDbStandardRecord row)
        {
            return;
        }

        var standard = _service.LoadDatabaseStandard(row.StandardId) ?? row;
        _standardIdTextBox.Text = standard.StandardId;
        _standardCodeTextBox.Text = standard.StandardCode;
        _standardNameTextBox.Text = standard.StandardName;
        _standardSourceJsonNameTextBox.Text = standard.SourceJsonName;
        _standardSourceMarkdownNameTextBox.Text = standard.SourceMarkdownName;
        _standardSourceFolderPathTextBox.Text = standard.SourceFolderPath;
        _standardSourceJsonPathTextBox.Text = standard.SourceJsonPath;
        _standardSourceMarkdownPathTextBox.Text = standard.SourceMarkdownPath;
        _standardSourceFingerprintTextBox.Text = standard.SourceFingerprint;
        _standardSourceUpdatedAtTextBox.Text = standard.SourceUpdatedAt;
        _standardImportedAtTextBox.Text = standard.ImportedAt;
        _standardMarkdownTextBox.Text = standard.MarkdownText;
        _standardMetaLabel.Text = $"条文数: {standard.ClauseCount} | 强条数: {standard.MandatoryCount} | 表格资产: {standard.ImageCount}";
    }

    /// <summary>
    /// Clears every field for a new entry. The hint asks for StandardId, code and name.
    /// </summary>
    private void ClearStandardEditor()
    {
        _standardIdTextBox.Clear();
        _standardCodeTextBox.Clear();
        _standardNameTextBox.Clear();
        _standardSourceJsonNameTextBox.Clear();
        _standardSourceMarkdownNameTextBox.Clear();
        _standardSourceFolderPathTextBox.Clear();
        _standardSourceJsonPathTextBox.Clear();
        _standardSourceMarkdownPathTextBox.Clear();
        _standardSourceFingerprintTextBox.Clear();
        _standardSourceUpdatedAtTextBox.Clear();
        _standardImportedAtTextBox.Clear();
        _standardMarkdownTextBox.Clear();
        _standardMetaLabel.Text = "新建标准时请填写 StandardId / 标准代码 / 标准名称。";
    }

    /// <summary>
    /// Builds the record from the editor fields only; the counts are not set here. The record goes
    /// to UpsertDatabaseStandard, and its message is shown before the grid and both combos reload.
    /// </summary>
    private void SaveCurrentStandard()
    {
        var record = new SmartStandardRuleDbStandardRecord
        {
            StandardId = _standardIdTextBox.Text,
            StandardCode = _standardCodeTextBox.Text,
            StandardName = _standardNameTextBox.Text,
            SourceJsonName = _standardSourceJsonNameTextBox.Text,
            SourceMarkdownName = _standardSourceMarkdownNameTextBox.Text,
            SourceFolderPath = _standardSourceFolderPathTextBox.Text,
            SourceJsonPath = _standardSourceJsonPathTextBox.Text,
            SourceMarkdownPath = _standardSourceMarkdownPathTextBox.Text,
            SourceFingerprint = _standardSourceFingerprintTextBox.Text,
            SourceUpdatedAt = _standardSourceUpdatedAtTextBox.Text,
            ImportedAt = _standardImportedAtTextBox.Text,
            MarkdownText = _standardMarkdownTextBox.Text
        };
        var result = _service.UpsertDatabaseStandard(record);
        MessageBox.Show(this, result, "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Information);
        RefreshStandardGrid();
    }

    /// <summary>
    /// Deletes the grid's current standard, not the id typed in the editor. A Yes/No confirmation
    /// comes first, and it warns that related clauses and table assets go with the standard.
    /// </summary>
    private void DeleteCurrentStandard()
    {
        if (_standardGrid.CurrentRow?.DataBoundItem is not SmartStandardRuleDbStandardRecord row)
        {
            MessageBox.Show(this, "请先选择标准。", "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var result = MessageBox.Show(this, "删除标准会同时删除关联条文和表格资产，是否继续？", "智慧规范", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (result != DialogResult.Yes)
        {
            return;
        }

        var message = _service.DeleteDatabaseStandard(row.StandardId);
        MessageBox.Show(this, message, "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Information);
        RefreshStandardGrid();
    }

    /// <summary>
    /// Rebuilds the clause tab's standard list from _currentDbStandards. It keeps the previously
    /// selected StandardId, compared case-insensitively, when that id is still present, and
    /// otherwise falls back to the first item. Example: with B selected and a new list A, C, the
    /// combo moves to A. The flag keeps RefreshClauseGrid from running mid-rebuild; it runs once at
    /// the end.
    /// </summary>
    private void RefreshClauseStandardCombo()
    {
        var selectedStandardId = (_clauseStandardComboBox.SelectedItem as SmartStandardRuleDbStandardRecord)?.StandardId ?? string.Empty;
        _isInternalUpdate = true;
        _clauseStandardComboBox.Items.Clear();
        foreach (var item in _currentDbStandards)
        {
            _clauseStandardComboBox.Items.Add(item);
        }

        if (_clauseStandardComboBox.Items.Count > 0)
        {
            var index = 0;
            for (var i = 0; i < _clauseStandardComboBox.Items.Count; i++)
            {
                if (_clauseStandardComboBox.Items[i] is SmartStandardRuleDbStandardRecord standard
                    && string.Equals(standard.StandardId, selectedStandardId, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    break;
                }
            }

            _clauseStandardComboBox.SelectedIndex = index;
        }

        _isInternalUpdate = false;
        RefreshClauseGrid();
    }

    /// <summary>
    /// Queries clauses for the combo's standard, using the search text and the mandatory-only
    /// filter. Without a selected standard, the grid is emptied and the editor cleared.
    /// </summary>
    private void RefreshClauseGrid()
    {
        if (_isInternalUpdate)
        {
            return;
        }

        if (_clauseStandardComboBox.SelectedItem is not SmartStandardRuleDbStandardRecord standard)
        {
            _currentClauses = Array.Empty<SmartStandardRuleDbClauseRecord>();
            _clauseGrid.DataSource = _currentClauses.ToList();
            ClearClauseEditor();
            return;
        }

        _currentClauses = _service.GetDatabaseClauses(
            standard.StandardId,
            _clauseSearchTextBox.Text,
            _clauseMandatoryOnlyCheckBox.Checked);
        _clauseGrid.DataSource = _currentClauses.ToList();

        if (_clauseGrid.Rows.Count > 0)
        {
            if (_clauseGrid.CurrentRow is null)
            {
                // Cell 1 is the clause-number column; column 0 holds the delete checkbox.
                _clauseGrid.CurrentCell = _clauseGrid.Rows[0].Cells[1];
            }

            LoadSelectedClause();
        }
        else
        {
            ClearClauseEditor();
        }
    }

    /// <summary>
    /// Fills the editor from the current row's record. Numeric values are clamped so that assigning
    /// Value cannot throw. For example, a SortOrder of 1,250,000 shows as 999,999, and a negative
    /// ImageCount shows as 0.
    /// </summary>
    private void LoadSelectedClause()
    {
        if (_clauseGrid.CurrentRow?.DataBoundItem is not SmartStandardRuleDbClauseRecord clause)
        {
            return;
        }

        _clauseStandardIdTextBox.Text = clause.StandardId;
        _clauseIdTextBox.Text = clause.ClauseId;
        _clauseSectionIdTextBox.Text = clause.SectionId;
        _clauseSectionTitleTextBox.Text = clause.SectionTitle;
        _clauseTitleTextBox.Text = clause.ClauseTitle;
        _clauseBodyTextBox.Text = clause.ClauseBody;
        _clauseExplanationTextBox.Text = clause.ClauseExplanation;
        _clauseSourceUrlTextBox.Text = clause.SourceUrl;
        _clauseSortOrderNumeric.Value = Math.Max(_clauseSortOrderNumeric.Minimum, Math.Min(_clauseSortOrderNumeric.Maximum, clause.SortOrder));
        _clauseImageCountNumeric.Value = Math.Max(_clauseImageCountNumeric.Minimum, Math.Min(_clauseImageCountNumeric.Maximum, clause.ImageCount));
        _clauseMandatoryCheckBox.Checked = clause.IsMandatory;
    }

    /// <summary>
    /// Shows the combo's standard id, because SaveCurrentClause files the clause under that
    /// standard. Zeroes the numerics, unticks mandatory and blanks the text fields.
    /// </summary>
    private void ClearClauseEditor()
    {
        var standard = _clauseStandardComboBox.SelectedItem as SmartStandardRuleDbStandardRecord;
        _clauseStandardIdTextBox.Text = standard?.StandardId ?? string.Empty;
        _clauseIdTextBox.Clear();
        _clauseSectionIdTextBox.Clear();
        _clauseSectionTitleTextBox.Clear();
        _clauseTitleTextBox.Clear();
        _clauseBodyTextBox.Clear();
        _clauseExplanationTextBox.Clear();
        _clauseSourceUrlTextBox.Clear();
        _clauseSortOrderNumeric.Value = 0;
        _clauseImageCountNumeric.Value = 0;
        _clauseMandatoryCheckBox.Checked = false;
    }

    /// <summary>
    /// Upserts the edited clause under the combo's standard.
    /// </summary>
    private void SaveCurrentClause()
    {
        if (_clauseStandardComboBox.SelectedItem is not SmartStandardRuleDbStandardRecord standard)
        {
            MessageBox.Show(this, "请先选择标准。", "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var record = new SmartStandardRuleDbClauseRecord
        {
            StandardId = standard.StandardId,
            ClauseId = _clauseIdTextBox.Text,
            SectionId = _clauseSectionIdTextBox.Text,
            SectionTitle = _clauseSectionTitleTextBox.Text,
            ClauseTitle = _clauseTitleTextBox.Text,
            ClauseBody = _clauseBodyTextBox.Text,
            ClauseExplanation = _clauseExplanationTextBox.Text,
            SourceUrl = _clauseSourceUrlTextBox.Text,
            SortOrder = Convert.ToInt32(_clauseSortOrderNumeric.Value),
            ImageCount = Convert.ToInt32(_clauseImageCountNumeric.Value),
            IsMandatory = _clauseMandatoryCheckBox.Checked
        };
        var result = _service.UpsertDatabaseClause(record);
        MessageBox.Show(this, result, "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Information);
        // The standards refresh comes first so the clause counts update. That refresh rebuilds the
        // clause combo and reloads this grid, and the next line reloads it once more.
        RefreshStandardGrid();
        RefreshClauseGrid();
    }

    /// <summary>
    /// Collects ids of clauses whose IsSelected box is ticked, skipping blank ids. With nothing
    /// ticked, it falls back to the grid's current row, so one clause can be removed without
    /// ticking it. Deletion needs a Yes confirmation and is limited to the combo's standard.
    /// </summary>
    private void DeleteSelectedClauses()
    {
        if (_clauseStandardComboBox.SelectedItem is not SmartStandardRuleDbStandardRecord standard)
        {
            MessageBox.Show(this, "请先选择标准。", "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var checkedIds = new List<string>();
        foreach (var item in _currentClauses)
        {
            if (item is not null && item.IsSelected && !string.IsNullOrWhiteSpace(item.ClauseId))
            {
                checkedIds.Add(item.ClauseId);
            }
        }

        if (checkedIds.Count == 0
            && _clauseGrid.CurrentRow?.DataBoundItem is SmartStandardRuleDbClauseRecord currentClause
            && !string.IsNullOrWhiteSpace(currentClause.ClauseId))
        {
            checkedIds.Add(currentClause.ClauseId);
        }

        if (checkedIds.Count == 0)
        {
            MessageBox.Show(this, "请先勾选或选中条文。", "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var confirm = MessageBox.Show(
            this,
            "确认删除选中的条文？",
            "智慧规范",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        var result = _service.DeleteDatabaseClauses(standard.StandardId, checkedIds);
        MessageBox.Show(this, result, "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Information);
        RefreshStandardGrid();
        RefreshClauseGrid();
    }

    /// <summary>
    /// Same rebuild as RefreshClauseStandardCombo, for the table-asset tab's combo. The previous
    /// StandardId is kept if present, otherwise the first item is chosen, and the grid refreshes
    /// once after the flag clears.
    /// </summary>
    private void RefreshTableStandardCombo()
    {
        var selectedStandardId = (_tableStandardComboBox.SelectedItem as SmartStandardRuleDbStandardRecord)?.StandardId ?? string.Empty;
        _isInternalUpdate = true;
        _tableStandardComboBox.Items.Clear();
        foreach (var item in _currentDbStandards)
        {
            _tableStandardComboBox.Items.Add(item);
        }

        if (_tableStandardComboBox.Items.Count > 0)
        {
            var index = 0;
            for (var i = 0; i < _tableStandardComboBox.Items.Count; i++)
            {
                if (_tableStandardComboBox.Items[i] is SmartStandardRuleDbStandardRecord standard
                    && string.Equals(standard.StandardId, selectedStandardId, StringComparison.OrdinalIgnoreCase))
                {
                    index = i;
                    break;
                }
            }

            _tableStandardComboBox.SelectedIndex = index;
        }

        _isInternalUpdate = false;
        RefreshTableAssetGrid();
    }

    /// <summary>
    /// Loads the selected standard's table assets filtered by the search text. No standard or no
    /// rows clears the editor and the cell grid. The first row becomes current when none is.
    /// </summary>
    private void RefreshTableAssetGrid()
    {
        if (_isInternalUpdate)
        {
            return;
        }

        if (_tableStandardComboBox.SelectedItem is not SmartStandardRuleDbStandardRecord standard)
        {
            _currentTableAssets = Array.Empty<SmartStandardRuleDbTableAssetRecord>();
            _tableAssetGrid.DataSource = _currentTableAssets.ToList();
            ClearTableAssetEditor();
            return;
        }

        _currentTableAssets = _service.GetDatabaseTableAssets(standard.StandardId, _tableSearchTextBox.Text);
        _tableAssetGrid.DataSource = _currentTableAssets.ToList();
        if (_tableAssetGrid.Rows.Count > 0)
        {
            if (_tableAssetGrid.CurrentRow is null)
            {
                _tableAssetGrid.CurrentCell = _tableAssetGrid.Rows[0].Cells[0];
            }

            LoadSelectedTableAsset();
        }
        else
        {
            ClearTableAssetEditor();
        }
    }

    /// <summary>
    /// Fills the asset fields and rebinds the cell grid to a new list of that asset's cells,
    /// fetched by StandardId and TableKey. Cell edits in the grid are written only by Save Table.
    /// </summary>
    private void LoadSelectedTableAsset()
    {
        if (_tableAssetGrid.CurrentRow?.DataBoundItem is not SmartStandardRuleDbTableAssetRecord tableAsset)
        {
            return;
        }

        _tableStandardIdTextBox.Text = tableAsset.StandardId;
        _tableKeyTextBox.Text = tableAsset.TableKey;
        _tableSectionKeyTextBox.Text = tableAsset.SectionKey;
        _tableImageNameTextBox.Text = tableAsset.ImageName;
        _tableOcrLanguageTextBox.Text = tableAsset.OcrLanguage;
        _tableSourceHashTextBox.Text = tableAsset.SourceImageHash;
        _tableImportedAtTextBox.Text = tableAsset.ImportedAt;
        _tableOcrTextTextBox.Text = tableAsset.OcrText;
        _tableCsvTextTextBox.Text = tableAsset.CsvText;
        _tableJsonTextTextBox.Text = tableAsset.TableJson;
        _tableCellGrid.DataSource = _service.GetDatabaseTableCells(tableAsset.StandardId, tableAsset.TableKey).ToList();
    }

    /// <summary>
    /// Keeps the combo's standard id and binds an empty cell list, so Add Cell starts again at row
    /// index 0.
    /// </summary>
    private void ClearTableAssetEditor()
    {
        var standard = _tableStandardComboBox.SelectedItem as SmartStandardRuleDbStandardRecord;
        _tableStandardIdTextBox.Text = standard?.StandardId ?? string.Empty;
        _tableKeyTextBox.Clear();
        _tableSectionKeyTextBox.Clear();
        _tableImageNameTextBox.Clear();
        _tableOcrLanguageTextBox.Clear();
        _tableSourceHashTextBox.Clear();
        _tableImportedAtTextBox.Clear();
        _tableOcrTextTextBox.Clear();
        _tableCsvTextTextBox.Clear();
        _tableJsonTextTextBox.Clear();
        _tableCellGrid.DataSource = new List<SmartStandardRuleDbTableCellRecord>();
    }

    /// <summary>
    /// Appends a blank cell to a new list built from the current cells and rebinds the grid. The
    /// row index is one past the highest in use: cells at rows 0, 0 and 2 give 3, and an empty grid
    /// gives 0. The column index starts at 0, and StandardId and TableKey are copied from the
    /// editor fields.
    /// </summary>
    private void AddTableCellRow()
    {
        var rows = GetCurrentTableCells().ToList();
        rows.Add(new SmartStandardRuleDbTableCellRecord
        {
            StandardId = _tableStandardIdTextBox.Text,
            TableKey = _tableKeyTextBox.Text,
            RowIndex = rows.Count == 0 ? 0 : rows.Max(item => item.RowIndex) + 1,
            ColumnIndex = 0
        });
        _tableCellGrid.DataSource = rows;
    }

    /// <summary>
    /// Removes the bound records of the selected rows from a new list and rebinds the grid. Nothing
    /// reaches the database until Save. Records are matched through List.Remove, which uses their
    /// Equals.
    /// </summary>
    private void DeleteSelectedTableCellRows()
    {
        var rows = GetCurrentTableCells().ToList();
        if (_tableCellGrid.SelectedRows.Count == 0)
        {
            return;
        }

        foreach (DataGridViewRow row in _tableCellGrid.SelectedRows)
        {
            if (row.DataBoundItem is SmartStandardRuleDbTableCellRecord cell)
            {
                rows.Remove(cell);
            }
        }

        _tableCellGrid.DataSource = rows;
    }

    /// <summary>
    /// Reads the cell grid's DataSource as cell records. Any other source, or none, yields an empty
    /// list.
    /// </summary>
    private IEnumerable<SmartStandardRuleDbTableCellRecord> GetCurrentTableCells()
    {
        return (_tableCellGrid.DataSource as IEnumerable<SmartStandardRuleDbTableCellRecord>)
            ?? new List<SmartStandardRuleDbTableCellRecord>();
    }

    /// <summary>
    /// Upserts the asset and its whole cell list in one call. The standard id comes from the combo
    /// and TableKey from the editor. Both are stamped onto every cell copy, so each cell carries
    /// the key shown in the editor.
    /// </summary>
    private void SaveCurrentTableAsset()
    {
        if (_tableStandardComboBox.SelectedItem is not SmartStandardRuleDbStandardRecord standard)
        {
            MessageBox.Show(this, "请先选择标准。", "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var tableAsset = new SmartStandardRuleDbTableAssetRecord
        {
            StandardId = standard.StandardId,
            TableKey = _tableKeyTextBox.Text,
            SectionKey = _tableSectionKeyTextBox.Text,
            ImageName = _tableImageNameTextBox.Text,
            OcrLanguage = _tableOcrLanguageTextBox.Text,
            SourceImageHash = _tableSourceHashTextBox.Text,
            ImportedAt = _tableImportedAtTextBox.Text,
            OcrText = _tableOcrTextTextBox.Text,
            CsvText = _tableCsvTextTextBox.Text,
            TableJson = _tableJsonTextTextBox.Text
        };
        var cells = GetCurrentTableCells()
            .Select(item => new SmartStandardRuleDbTableCellRecord
            {
                StandardId = standard.StandardId,
                TableKey = _tableKeyTextBox.Text,
                RowIndex = item.RowIndex,
                ColumnIndex = item.ColumnIndex,
                CellText = item.CellText,
                LeftPos = item.LeftPos,
                TopPos = item.TopPos,
                Width = item.Width,
                Height = item.Height,
                Confidence = item.Confidence
            })
            .ToList();

        // The standards grid reloads first so the counts update, which already refreshes this tab;
        // the asset grid is then reloaded once more.
        var result = _service.UpsertDatabaseTableAsset(tableAsset, cells);
        MessageBox.Show(this, result, "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Information);
        RefreshStandardGrid();
        RefreshTableAssetGrid();
    }

    /// <summary>
    /// Deletes the grid's current asset by its StandardId and TableKey, not by the values in the
    /// editor, after a Yes/No confirmation.
    /// </summary>
    private void DeleteCurrentTableAsset()
    {
        if (_tableAssetGrid.CurrentRow?.DataBoundItem is not SmartStandardRuleDbTableAssetRecord tableAsset)
        {
            MessageBox.Show(this, "请先选择表格资产。", "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        var confirm = MessageBox.Show(this, "确认删除当前表格资产及单元格？", "智慧规范", MessageBoxButtons.YesNo, MessageBoxIcon.Question);
        if (confirm != DialogResult.Yes)
        {
            return;
        }

        var result = _service.DeleteDatabaseTableAsset(tableAsset.StandardId, tableAsset.TableKey);
        MessageBox.Show(this, result, "智慧规范", MessageBoxButtons.OK, MessageBoxIcon.Information);
        RefreshStandardGrid();
        RefreshTableAssetGrid();
    }

    /// <summary>
    /// Reloads the category and keeps the current file selected. There is no unsaved-changes
    /// prompt, so callers must resolve or clear _isDirty first, as AppendClause does.
    /// </summary>
    private void ReloadCurrentDocument()
    {
        var preferredFileName = _currentDocument?.FileName;
        LoadDocuments(_currentCategory, preferredFileName);
        SetMessage("已刷新当前规则文件。");
    }

    /// <summary>
    /// Toolbar refresh: asks about unsaved edits first, then reloads the category with the same
    /// file preferred.
    /// </summary>
    private void ReloadCurrentCategory()
    {
        if (!EnsureChangesHandled())
        {
            return;
        }

        LoadDocuments(_currentCategory, _currentDocument?.FileName);
        SetMessage("已刷新智慧规范平台。");
    }

    /// <summary>
    /// A blank or whitespace message restores the default footer text shown at startup.
    /// </summary>
    private void SetMessage(string message)
    {
        _messageLabel.Text = string.IsNullOrWhiteSpace(message) ? "智慧规范现在统一维护规则文件、标准主表、条文库和表格资产。" : message;
    }

    /// <summary>
    /// Display titles for categories. Any value not listed, Overview included, gets the overview
    /// title.
    /// </summary>
    private static string GetCategoryTitle(SmartStandardCategory category)
    {
        return category switch
        {
            SmartStandardCategory.Common => "通用规范",
            SmartStandardCategory.FineChem => "精细化工",
            SmartStandardCategory.IndustryTrade => "工贸项目",
            SmartStandardCategory.Petrochem => "石化项目",
            SmartStandardCategory.Pharma => "医药项目",
            SmartStandardCategory.CoalChem => "煤化工",
            _ => "总览"
        };
    }

    /// <summary>
    /// Combo entry pairing a category with its title. ToString supplies the text the combo
    /// displays, and a null title becomes empty.
    /// </summary>
    private sealed class CategoryItem
    {
        public CategoryItem(SmartStandardCategory category, string title)
        {
            Category = category;
            Title = title ?? string.Empty;
        }

        public SmartStandardCategory Category { get; }

        public string Title { get; }

        public override string ToString()
        {
            return Title;
        }
    }
}
