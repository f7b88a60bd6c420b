/*
 * Lays out four numbered groups of step buttons on a two-column grid, most buttons with a state
 * label to their right, followed by a summary box and return and close buttons. Every step button
 * goes through RunStep, which runs the adapter step and then calls RefreshSummary. RefreshSummary
 * fills the summary box and feeds one TitleBlockDialogState to each selector registered in
 * _stateLabels. Each group is placed from the previous group's Bottom, so the groups must be
 * created in order, and the form height is taken from the last buttons. The constructor only
 * builds the layout, so the labels and the summary stay empty until RefreshSummary first runs.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Bribevo.Core.Ui
{
    /// <summary>
    /// Modeless title block panel. Each step button is named after the adapter method it calls;
    /// the panel hides while the step runs because steps prompt on the CAD command line, and
    /// _isExecutingAction blocks a second step from starting while one is already running.
    /// </summary>
    public abstract class TitleBlockDialogBase : Form
    {
        /// <summary>
        /// Column pitch: column 0 starts at x 12 and column 1 at 12 + 364 = 376.
        /// </summary>
        private const int CellWidth = 364;
        /// <summary>
        /// Row pitch inside a group: row 0 sits at y 24 below the group caption, and row 3 at 24 +
        /// 3 * 34 = 126.
        /// </summary>
        private const int RowHeight = 34;

        // Order indexes match the hosts' MapOrderMode: 0 by frame name, 1 top to bottom left to
        // right, 2 bottom to top right to left, 3 right to left top to bottom.
        private static readonly string[] OrderLabels = { "按图框名称", "从上到下 从左到右", "从下到上 从右到左", "从右到左 从上到下" };

        private readonly ITitleBlockDialogAdapter _adapter;
        /// <summary>
        /// Holds one entry per state label: the label and the selector that reads its text from the
        /// state. RefreshSummary walks this list, so a label not registered here is never updated.
        /// </summary>
        private readonly List<KeyValuePair<Label, Func<TitleBlockDialogState, string>>> _stateLabels =
            new List<KeyValuePair<Label, Func<TitleBlockDialogState, string>>>();
        /// <summary>
        /// BuildLayout creates these controls rather than field initialisers, so they are null
        /// until the constructor has run it.
        /// </summary>
        private ComboBox _orderComboBox;
        private NumericUpDown _startNumberUpDown;
        private TextBox _customTextBox;
        private TextBox _summaryTextBox;
        private bool _isExecutingAction;

        protected TitleBlockDialogBase(ITitleBlockDialogAdapter adapter)
        {
            _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));

            Text = "智慧图签 - " + _adapter.GetHostName();
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = true;
            ShowInTaskbar = false;
            ClientSize = new Size(760, 700);
            BackColor = Color.FromArgb(245, 246, 248);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            BuildLayout();
        }

        /// <summary>
        /// Re-reads the adapter's summary and dialog state into the panel. A null state shows
        /// every state label empty.
        /// </summary>
        public void RefreshSummary()
        {
            if (IsDisposed)
            {
                return;
            }

            // A null from BuildSummary shows an empty box rather than leaving the old text in
            // place.
            _summaryTextBox.Text = _adapter.BuildSummary() ?? string.Empty;
            TitleBlockDialogState state = _adapter.GetDialogState() ?? new TitleBlockDialogState();
            foreach (KeyValuePair<Label, Func<TitleBlockDialogState, string>> pair in _stateLabels)
            {
                // A selector that returns null also leaves its label empty.
                pair.Key.Text = pair.Value(state) ?? string.Empty;
            }
        }

        /// <summary>
        /// SelectedIndex is -1 when nothing is selected, and Math.Max maps that to order 0. With
        /// the four OrderLabels entries, the adapter receives 0 to 3.
        /// </summary>
        private int SelectedOrder => Math.Max(0, _orderComboBox.SelectedIndex);

        private void BuildLayout()
        {
            // The first group has one row. Placed at y 12, its height is RowY(1) + 2 = 60, so the
            // next group starts at 12 + 60 + 6 = 78.
            var recognitionGroup = CreateGroup("1. 图框识别", 12, 1);
            AddStepButton(recognitionGroup, 0, 0, nameof(ITitleBlockDialogAdapter.PickRecognitionReference), "选择参照图框", _adapter.PickRecognitionReference);
            AddStateLabel(recognitionGroup, 0, 0, nameof(TitleBlockDialogState.RecognitionReferenceText), s => s.RecognitionReferenceText);
            AddStepButton(recognitionGroup, 0, 1, nameof(ITitleBlockDialogAdapter.RecognizeFrames), "识别图框", _adapter.RecognizeFrames);

            var extractionGroup = CreateGroup("2. 图签提取", recognitionGroup.Bottom + 6, 3);
            AddStepButton(extractionGroup, 0, 0, nameof(ITitleBlockDialogAdapter.PickExtractionFrame), "选择提取图框", _adapter.PickExtractionFrame);
            AddStateLabel(extractionGroup, 0, 0, nameof(TitleBlockDialogState.FrameText), s => s.FrameText);
            AddStepButton(extractionGroup, 0, 1, nameof(ITitleBlockDialogAdapter.PickSingleName), "单体名称", _adapter.PickSingleName);
            AddStateLabel(extractionGroup, 0, 1, nameof(TitleBlockDialogState.SingleNameText), s => s.SingleNameText);
            AddStepButton(extractionGroup, 1, 0, nameof(ITitleBlockDialogAdapter.PickDrawingName), "图纸名称", _adapter.PickDrawingName);
            AddStateLabel(extractionGroup, 1, 0, nameof(TitleBlockDialogState.DrawingNameText), s => s.DrawingNameText);
            AddStepButton(extractionGroup, 1, 1, nameof(ITitleBlockDialogAdapter.PickDrawingNo), "图纸编号", _adapter.PickDrawingNo);
            AddStateLabel(extractionGroup, 1, 1, nameof(TitleBlockDialogState.DrawingNoText), s => s.DrawingNoText);
            AddStepButton(extractionGroup, 2, 0, nameof(ITitleBlockDialogAdapter.ConfirmExtraction), "确认提取", _adapter.ConfirmExtraction);

            // Four rows: row 0 holds the order and start-number inputs, which are placed by hand
            // at y 24, and rows 1 to 3 hold steps.
            var fillGroup = CreateGroup("3. 图号填充", extractionGroup.Bottom + 6, 4);
            fillGroup.Controls.Add(new Label { Text = "排序方式", Location = new Point(12, 27), Size = new Size(64, 22) });
            _orderComboBox = new ComboBox
            {
                Name = "orderComboBox",
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(80, 24),
                Size = new Size(180, 24)
            };
            _orderComboBox.Items.AddRange(OrderLabels);
            // Selecting index 0 here means SelectedOrder starts at 0 before the user touches the
            // box.
            _orderComboBox.SelectedIndex = 0;
            fillGroup.Controls.Add(_orderComboBox);
            fillGroup.Controls.Add(new Label { Text = "起始编号", Location = new Point(CellX(1), 27), Size = new Size(64, 22) });
            // The start number is bounded to 1 through 99999, and its decimal Value is cast to int
            // when the fill step runs.
            _startNumberUpDown = new NumericUpDown
            {
                Name = "startNumberUpDown",
                Minimum = 1,
                Maximum = 99999,
                Value = 1,
                Location = new Point(CellX(1) + 68, 24),
                Size = new Size(90, 24)
            };
            fillGroup.Controls.Add(_startNumberUpDown);

            AddStepButton(fillGroup, 1, 0, nameof(ITitleBlockDialogAdapter.PickDrawingNoSample), "选择图号样本", _adapter.PickDrawingNoSample);
            AddStateLabel(fillGroup, 1, 0, nameof(TitleBlockDialogState.DrawingNoSampleText), s => s.DrawingNoSampleText);
            // Order and start number are read when the step runs, not when the button is built.
            AddStepButton(fillGroup, 1, 1, nameof(ITitleBlockDialogAdapter.FillDrawingNumbers), "填充图号", () => _adapter.FillDrawingNumbers(SelectedOrder, (int)_startNumberUpDown.Value));
            AddStepButton(fillGroup, 2, 0, nameof(ITitleBlockDialogAdapter.PickFillRegion), "选择填充区域", _adapter.PickFillRegion);
            AddStateLabel(fillGroup, 2, 0, nameof(TitleBlockDialogState.FillRegionText), s => s.FillRegionText);
            AddStepButton(fillGroup, 2, 1, nameof(ITitleBlockDialogAdapter.PickFillBlock), "选择填充图块", _adapter.PickFillBlock);
            AddStateLabel(fillGroup, 2, 1, nameof(TitleBlockDialogState.FillBlockText), s => s.FillBlockText);
            _customTextBox = new TextBox
            {
                Name = "customTextBox",
                Location = new Point(12, RowY(3) + 2),
                Size = new Size(230, 24)
            };
            fillGroup.Controls.Add(_customTextBox);
            // The text box spans x 12 to 242 of row 3, so the button returned for row 3, column 0
            // is moved from x 12 to 248 to sit beside it. The text is read at click time.
            var fillTextButton = AddStepButton(fillGroup, 3, 0, nameof(ITitleBlockDialogAdapter.FillCustomText), "填充文字", () => _adapter.FillCustomText(SelectedOrder, _customTextBox.Text));
            fillTextButton.Left = 248;
            AddStepButton(fillGroup, 3, 1, nameof(ITitleBlockDialogAdapter.FillCustomBlock), "填充图块", () => _adapter.FillCustomBlock(SelectedOrder));

            // The seven catalog steps use indexes 0 to 6, which AddCatalogStep maps to rows 0 to
            // 3. Index 6 takes row 3, column 0, which leaves row 3, column 1 for the output step.
            var catalogGroup = CreateGroup("4. 图纸目录", fillGroup.Bottom + 6, 4);
            AddCatalogStep(catalogGroup, 0, nameof(ITitleBlockDialogAdapter.PickCatalogTextSample), "目录文字样本", _adapter.PickCatalogTextSample, nameof(TitleBlockDialogState.CatalogTextSampleText), s => s.CatalogTextSampleText);
            AddCatalogStep(catalogGroup, 1, nameof(ITitleBlockDialogAdapter.PickCatalogNumberSample), "目录编号样本", _adapter.PickCatalogNumberSample, nameof(TitleBlockDialogState.CatalogNumberSampleText), s => s.CatalogNumberSampleText);
            AddCatalogStep(catalogGroup, 2, nameof(ITitleBlockDialogAdapter.PickCatalogSingleRegion), "单体区域", _adapter.PickCatalogSingleRegion, nameof(TitleBlockDialogState.CatalogSingleRegionText), s => s.CatalogSingleRegionText);
            AddCatalogStep(catalogGroup, 3, nameof(ITitleBlockDialogAdapter.PickCatalogDrawingNameRegion), "图名区域", _adapter.PickCatalogDrawingNameRegion, nameof(TitleBlockDialogState.CatalogDrawingNameRegionText), s => s.CatalogDrawingNameRegionText);
            AddCatalogStep(catalogGroup, 4, nameof(ITitleBlockDialogAdapter.PickCatalogDrawingNameCell), "图名单元格", _adapter.PickCatalogDrawingNameCell, nameof(TitleBlockDialogState.CatalogDrawingNameCellText), s => s.CatalogDrawingNameCellText);
            AddCatalogStep(catalogGroup, 5, nameof(ITitleBlockDialogAdapter.PickCatalogDrawingNoRegion), "图号区域", _adapter.PickCatalogDrawingNoRegion, nameof(TitleBlockDialogState.CatalogDrawingNoRegionText), s => s.CatalogDrawingNoRegionText);
            AddCatalogStep(catalogGroup, 6, nameof(ITitleBlockDialogAdapter.PickCatalogDrawingNoCell), "图号单元格", _adapter.PickCatalogDrawingNoCell, nameof(TitleBlockDialogState.CatalogDrawingNoCellText), s => s.CatalogDrawingNoCellText);
            AddStepButton(catalogGroup, 3, 1, nameof(ITitleBlockDialogAdapter.OutputDirectoryCatalog), "输出目录", () => _adapter.OutputDirectoryCatalog(SelectedOrder));

            // Placed 8 px below the catalog group, so its position follows the heights of all four
            // groups above it.
            _summaryTextBox = new TextBox
            {
                Name = "summaryTextBox",
                Location = new Point(12, catalogGroup.Bottom + 8),
                Size = new Size(736, 92),
                Multiline = true,
                ReadOnly = true,
                ScrollBars = ScrollBars.Vertical,
                BackColor = Color.White
            };
            Controls.Add(_summaryTextBox);

            var returnButton = new Button
            {
                Name = "returnButton",
                Text = "返回主面板",
                Location = new Point(538, _summaryTextBox.Bottom + 8),
                Size = new Size(102, 30)
            };
            // The panel is hidden before the adapter call, and Close in finally still runs if
            // ReturnToMainModules throws.
            returnButton.Click += (_, __) =>
            {
                Hide();
                try
                {
                    _adapter.ReturnToMainModules();
                }
                finally
                {
                    Close();
                }
            };
            Controls.Add(returnButton);

            var closeButton = new Button
            {
                Name = "closeButton",
                Text = "关闭",
                Location = new Point(646, _summaryTextBox.Bottom + 8),
                Size = new Size(102, 30),
                DialogResult = DialogResult.Cancel
            };
            // A button's DialogResult closes a form by itself only when the form is shown modally,
            // so this modeless panel calls Close explicitly. Setting CancelButton makes Esc click
            // this button.
            closeButton.Click += (_, __) => Close();
            Controls.Add(closeButton);
            CancelButton = closeButton;

            // Replaces the 760 x 700 size set in the constructor with a height that ends 12 px
            // below the bottom buttons.
            ClientSize = new Size(760, closeButton.Bottom + 12);
        }

        private static int CellX(int column) => 12 + column * CellWidth;

        private static int RowY(int row) => 24 + row * RowHeight;

        /// <summary>
        /// Adds the group to the form and sizes it for the given number of rows at height
        /// RowY(rows) + 2; for example, 3 rows give 24 + 102 + 2 = 128.
        /// </summary>
        private GroupBox CreateGroup(string title, int y, int rows)
        {
            var group = new GroupBox
            {
                Text = title,
                Location = new Point(12, y),
                Size = new Size(736, RowY(rows) + 2)
            };
            Controls.Add(group);
            return group;
        }

        /// <summary>
        /// Places a 112 x 28 button at the cell's top-left corner and routes its click through
        /// RunStep. The button is returned so that a caller can move it.
        /// </summary>
        private Button AddStepButton(Control parent, int row, int column, string name, string text, Func<int> step)
        {
            var button = new Button
            {
                Name = name,
                Text = text,
                Location = new Point(CellX(column), RowY(row)),
                Size = new Size(112, 28)
            };
            button.Click += (_, __) => RunStep(step);
            parent.Controls.Add(button);
            return button;
        }

        /// <summary>
        /// Puts the label 118 px right of the cell start, 6 px after the 112 px button; its 232 px
        /// width ends at 350, 14 px short of the next column. The label's name is the state
        /// property name plus "Label", for example FrameTextLabel.
        /// </summary>
        private void AddStateLabel(Control parent, int row, int column, string stateName, Func<TitleBlockDialogState, string> selector)
        {
            var label = new Label
            {
                Name = stateName + "Label",
                Location = new Point(CellX(column) + 118, RowY(row) + 1),
                Size = new Size(232, 26),
                TextAlign = ContentAlignment.MiddleLeft,
                AutoEllipsis = true,
                BorderStyle = BorderStyle.FixedSingle,
                BackColor = Color.White,
                ForeColor = Color.FromArgb(88, 88, 88)
            };
            parent.Controls.Add(label);
            _stateLabels.Add(new KeyValuePair<Label, Func<TitleBlockDialogState, string>>(label, selector));
        }

        /// <summary>
        /// Index i goes to row i / 2 and column i % 2, with the button and the label in the same
        /// cell; for example, index 5 goes to row 2, column 1.
        /// </summary>
        private void AddCatalogStep(Control parent, int index, string name, string text, Func<int> step, string stateName, Func<TitleBlockDialogState, string> selector)
        {
            AddStepButton(parent, index / 2, index % 2, name, text, step);
            AddStateLabel(parent, index / 2, index % 2, stateName, selector);
        }

        /// <summary>
        /// Hides the panel while the step prompts on the command line, then shows it again and
        /// refreshes it. The busy flag is cleared before the refresh so a refresh that throws
        /// cannot leave the panel locked; the step's int result is not shown, the refreshed state
        /// is.
        /// </summary>
        private void RunStep(Func<int> step)
        {
            if (_isExecutingAction)
            {
                return;
            }

            _isExecutingAction = true;
            Hide();

            try
            {
                // A null step still hides and reshows the panel.
                step?.Invoke();
            }
            finally
            {
                _isExecutingAction = false;

                // The step may have disposed the form, and calling Show on a disposed form throws.
                if (!IsDisposed)
                {
                    Show();
                    // Activate returns focus to the panel after the step's prompts.
                    Activate();
                    RefreshSummary();
                }
            }
        }
    }
}
