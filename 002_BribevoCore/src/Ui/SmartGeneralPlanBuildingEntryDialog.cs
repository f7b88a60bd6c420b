/*
 * Collects one building's name, fire resistance level, fire hazard category, floor counts, floor
 * heights and the H1 and H2 heights in a fixed-size modal form, and returns them as a new
 * GeneralPlanBuildingEntryRecord in Result. The constructor lays out the controls, copies any
 * existing record into them with each value clamped to its box's range, and then writes the
 * floor-count hint. Editing the name may fill in a suggested category, and floor edits refresh the
 * hint. Result is set only when Confirm passes all its checks, which then sets DialogResult to OK
 * and closes; Cancel leaves Result unset.
 */
using System;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Forms;
using Bribevo.Core.GeneralPlan;

namespace Bribevo.Core.Ui
{
    public sealed class SmartGeneralPlanBuildingEntryDialog : Form
    {
        private readonly TextBox _buildingNameTextBox = new TextBox();
        private readonly ComboBox _fireResistanceLevelBox = new ComboBox();
        /// <summary>
        /// Total floors, at least 1; Confirm requires it to equal 1 plus the length of the
        /// standard-floor range.
        /// </summary>
        private readonly NumericUpDown _floorCountBox = CreateIntegerBox(1, 200, 1);
        /// <summary>
        /// Height boxes hold metres with two decimals and step by 0.1; their starting values apply
        /// only when no record is loaded.
        /// </summary>
        private readonly NumericUpDown _firstFloorHeightBox = CreateDecimalBox(0.0m, 1000.0m, 4.2m);
        /// <summary>
        /// Standard-floor start and end default to 0, which Confirm reads as a building with no
        /// standard floors.
        /// </summary>
        private readonly NumericUpDown _standardFloorStartBox = CreateIntegerBox(0, 200, 0);
        private readonly NumericUpDown _standardFloorEndBox = CreateIntegerBox(0, 200, 0);
        private readonly NumericUpDown _standardFloorHeightBox = CreateDecimalBox(0.0m, 1000.0m, 3.9m);
        private readonly NumericUpDown _roofHeightBox = CreateDecimalBox(0.0m, 1000.0m, 3.6m);
        private readonly ComboBox _fireCategoryBox = new ComboBox();
        private readonly NumericUpDown _h1Box = CreateDecimalBox(0.0m, 10000.0m, 0.0m);
        private readonly NumericUpDown _h2Box = CreateDecimalBox(0.0m, 10000.0m, 0.0m);
        /// <summary>
        /// Shows the live floor-count check written by UpdateHint.
        /// </summary>
        private readonly Label _hintLabel = new Label();

        /// <summary>
        /// existingRecord may be null, in which case the boxes keep their defaults; the hint is
        /// written last so it reflects any loaded floor values.
        /// </summary>
        public SmartGeneralPlanBuildingEntryDialog(GeneralPlanBuildingEntryRecord existingRecord)
        {
            Text = "示例工作室 - 建筑物录入";
            StartPosition = FormStartPosition.CenterParent;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            AutoScaleMode = AutoScaleMode.Font;
            AutoScroll = true;
            ClientSize = new Size(700, 760);
            Font = new Font("Microsoft YaHei UI", 9F, FontStyle.Regular, GraphicsUnit.Point);

            BuildLayout();
            LoadRecord(existingRecord);
            UpdateHint();
        }

        /// <summary>
        /// Null until Confirm succeeds, so callers should read it only after ShowDialog returns OK.
        /// </summary>
        public GeneralPlanBuildingEntryRecord Result { get; private set; }

        private void BuildLayout()
        {
            Controls.Add(new Label
            {
                Text = "建筑物录入",
                Location = new Point(18, 14),
                Size = new Size(180, 28),
                Font = new Font(Font.FontFamily, 13F, FontStyle.Bold)
            });
            Controls.Add(new Label
            {
                Text = "录入单体名称、耐火等级、火灾危险类别、层数、层高及 H1/H2，高度单位统一为米。",
                Location = new Point(18, 46),
                Size = new Size(620, 22),
                ForeColor = Color.FromArgb(88, 88, 88)
            });

            _fireResistanceLevelBox.DropDownStyle = ComboBoxStyle.DropDownList;
            _fireResistanceLevelBox.Items.AddRange(BuildFireResistanceLevels().Cast<object>().ToArray());
            // Index 1 is the second level in BuildFireResistanceLevels, the same level that
            // LoadRecord and Confirm fall back to when the text is blank.
            _fireResistanceLevelBox.SelectedIndex = 1;

            _fireCategoryBox.DropDownStyle = ComboBoxStyle.DropDownList;
            // No category is preselected, so the box starts blank until the user picks one or a
            // name suggestion fills it.
            _fireCategoryBox.Items.AddRange(BuildFireCategories().Cast<object>().ToArray());

            const int labelX = 24;
            const int inputX = 156;
            const int rowStart = 84;
            const int rowHeight = 42;
            int top = rowStart;

            // The name row advances only 36 instead of rowHeight because the naming-advice label
            // below it takes its own 34 pixels.
            AddField("单体名称", _buildingNameTextBox, labelX, inputX, top, 360);
            top += 36;
            Controls.Add(new Label
            {
                Text = "命名建议：10xx 车间厂房，20xx 仓库，30xx 公用工程，40xx 民用建筑。例：101甲类车间、201甲类仓库、301配电间、401研发楼。",
                Location = new Point(inputX, top - 2),
                Size = new Size(500, 34),
                ForeColor = Color.FromArgb(92, 92, 92)
            });
            top += 34;
            AddField("耐火等级", _fireResistanceLevelBox, labelX, inputX, top, 140);
            top += rowHeight;
            AddField("火灾危险类别", _fireCategoryBox, labelX, inputX, top, 240);
            top += rowHeight;
            AddField("总层数", _floorCountBox, labelX, inputX, top, 120);
            top += rowHeight;
            AddField("首层层高", _firstFloorHeightBox, labelX, inputX, top, 120, "米");
            top += rowHeight;

            // The standard-floor range row is laid out by hand because it holds two boxes joined
            // by labels, which AddField cannot place.
            Controls.Add(new Label
            {
                Text = "标准层范围",
                Location = new Point(labelX, top + 4),
                Size = new Size(118, 24)
            });
            _standardFloorStartBox.Location = new Point(inputX, top);
            _standardFloorStartBox.Size = new Size(70, 26);
            _standardFloorEndBox.Location = new Point(inputX + 116, top);
            _standardFloorEndBox.Size = new Size(70, 26);
            Controls.Add(_standardFloorStartBox);
            Controls.Add(new Label
            {
                Text = "层 到",
                Location = new Point(inputX + 76, top + 4),
                Size = new Size(40, 22)
            });
            Controls.Add(_standardFloorEndBox);
            Controls.Add(new Label
            {
                Text = "层",
                Location = new Point(inputX + 192, top + 4),
                Size = new Size(22, 22)
            });
            top += rowHeight;

            AddField("标准层层高", _standardFloorHeightBox, labelX, inputX, top, 120, "米");
            top += rowHeight;
            AddField("顶层屋顶高度", _roofHeightBox, labelX, inputX, top, 120, "米");
            // Roof height is stored in the record but never enters the floor count, which this
            // note states beside the box.
            Controls.Add(new Label
            {
                Text = "不参与层数计算",
                Location = new Point(inputX + 150, top + 4),
                Size = new Size(140, 22),
                ForeColor = Color.FromArgb(180, 76, 32)
            });
            top += rowHeight;

            AddField("H1 规划建筑高度", _h1Box, labelX, inputX, top, 120, "米");
            top += rowHeight;
            AddField("H2 消防建筑高度", _h2Box, labelX, inputX, top, 120, "米");
            top += rowHeight + 6;

            _hintLabel.Location = new Point(24, top);
            _hintLabel.Size = new Size(620, 52);
            _hintLabel.ForeColor = Color.FromArgb(70, 70, 70);
            Controls.Add(_hintLabel);

            // Only the name and the three floor-count boxes are watched: the category suggestion
            // depends on the name, and the hint depends only on total, start and end.
            _buildingNameTextBox.TextChanged += (_, __) => TryApplyCategorySuggestion();
            _floorCountBox.ValueChanged += (_, __) => UpdateHint();
            _standardFloorStartBox.ValueChanged += (_, __) => UpdateHint();
            _standardFloorEndBox.ValueChanged += (_, __) => UpdateHint();

            // Buttons sit 78 below the top of the 52-pixel hint label, which leaves a gap above
            // them.
            int buttonTop = top + 78;
            var okButton = new Button
            {
                Text = "确定",
                Location = new Point(470, buttonTop),
                Size = new Size(92, 32)
            };
            okButton.Click += (_, __) => Confirm();
            Controls.Add(okButton);

            // Cancel carries DialogResult.Cancel and never assigns Result.
            var cancelButton = new Button
            {
                Text = "取消",
                Location = new Point(578, buttonTop),
                Size = new Size(92, 32),
                DialogResult = DialogResult.Cancel
            };
            cancelButton.Click += (_, __) => Close();
            Controls.Add(cancelButton);
        }

        /// <summary>
        /// Each numeric value is clamped to its box's Minimum and Maximum because
        /// NumericUpDown.Value throws when assigned outside that range; integer counts are first
        /// raised to 1 or 0.
        /// </summary>
        private void LoadRecord(GeneralPlanBuildingEntryRecord record)
        {
            if (record == null)
            {
                return;
            }

            _buildingNameTextBox.Text = record.BuildingName ?? string.Empty;
            // A blank stored level falls back to the default level.
            _fireResistanceLevelBox.Text = string.IsNullOrWhiteSpace(record.FireResistanceLevel) ? "二级" : record.FireResistanceLevel;
            _floorCountBox.Value = Clamp(Math.Max(record.FloorCount, 1), _floorCountBox.Minimum, _floorCountBox.Maximum);
            _firstFloorHeightBox.Value = Clamp((decimal)record.FirstFloorHeight, _firstFloorHeightBox.Minimum, _firstFloorHeightBox.Maximum);
            _standardFloorStartBox.Value = Clamp(Math.Max(record.StandardFloorStart, 0), _standardFloorStartBox.Minimum, _standardFloorStartBox.Maximum);
            _standardFloorEndBox.Value = Clamp(Math.Max(record.StandardFloorEnd, 0), _standardFloorEndBox.Minimum, _standardFloorEndBox.Maximum);
            _standardFloorHeightBox.Value = Clamp((decimal)record.StandardFloorHeight, _standardFloorHeightBox.Minimum, _standardFloorHeightBox.Maximum);
            _roofHeightBox.Value = Clamp((decimal)record.RoofHeight, _roofHeightBox.Minimum, _roofHeightBox.Maximum);
            _fireCategoryBox.Text = record.FireCategory ?? string.Empty;
            _h1Box.Value = Clamp((decimal)record.H1, _h1Box.Minimum, _h1Box.Maximum);
            _h2Box.Value = Clamp((decimal)record.H2, _h2Box.Minimum, _h2Box.Maximum);

            // If the box still reads blank after the assignment, the default level is applied
            // again.
            if (string.IsNullOrWhiteSpace(_fireResistanceLevelBox.Text))
            {
                _fireResistanceLevelBox.Text = "二级";
            }
        }

        /// <summary>
        /// The checks run in a fixed order, and the first failure shows a warning and returns with
        /// the dialog still open; Result is built only when every check passes.
        /// </summary>
        private void Confirm()
        {
            string name = (_buildingNameTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                MessageBox.Show(this, "请先输入单体名称。", "建筑物录入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _buildingNameTextBox.Focus();
                return;
            }

            int floorCount = decimal.ToInt32(_floorCountBox.Value);
            int start = decimal.ToInt32(_standardFloorStartBox.Value);
            int end = decimal.ToInt32(_standardFloorEndBox.Value);
            // A start greater than end would give a negative range length in the count below.
            if (start > end)
            {
                MessageBox.Show(this, "标准层起始层不能大于终止层。", "建筑物录入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                _standardFloorStartBox.Focus();
                return;
            }

            // 0 to 0 is the only way to say there are no standard floors, so a range with one zero
            // and one nonzero end is rejected.
            if ((start == 0 && end > 0) || (start > 0 && end == 0))
            {
                MessageBox.Show(this, "标准层范围请成对填写；没有标准层时请保持 0 到 0。", "建筑物录入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // The first floor is always counted on its own, so a range touching floor 1 would
            // count it twice; together with the pairing check above, a valid range starts at 2 or
            // more.
            if (start == 1 || end == 1)
            {
                MessageBox.Show(this, "首层单独统计，标准层范围请从 2 层开始；单层建筑请填写 0 到 0。", "建筑物录入", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Example: start 2 and end 5 give 4 standard floors and 1 + 4 = 5, so the total box
            // must read 5; a 0 to 0 range requires a total of 1.
            int standardFloorCount = start == 0 && end == 0 ? 0 : end - start + 1;
            int calculatedFloorCount = 1 + standardFloorCount;
            if (calculatedFloorCount != floorCount)
            {
                MessageBox.Show(
                    this,
                    "层数不匹配。当前规则为：总层数 = 首层 1 层 + 标准层范围层数，屋顶不参与层数计算。\n当前计算结果为 " +
                    calculatedFloorCount.ToString(CultureInfo.InvariantCulture) + " 层。",
                    "建筑物录入",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Warning);
                return;
            }

            // Heights are converted from decimal to double for the record; the level falls back to
            // the default when blank, and the category is trimmed but may be empty.
            Result = new GeneralPlanBuildingEntryRecord
            {
                BuildingName = name,
                FireResistanceLevel = string.IsNullOrWhiteSpace(_fireResistanceLevelBox.Text) ? "二级" : _fireResistanceLevelBox.Text.Trim(),
                FloorCount = floorCount,
                FirstFloorHeight = decimal.ToDouble(_firstFloorHeightBox.Value),
                StandardFloorStart = start,
                StandardFloorEnd = end,
                StandardFloorHeight = decimal.ToDouble(_standardFloorHeightBox.Value),
                RoofHeight = decimal.ToDouble(_roofHeightBox.Value),
                FireCategory = (_fireCategoryBox.Text ?? string.Empty).Trim(),
                H1 = decimal.ToDouble(_h1Box.Value),
                H2 = decimal.ToDouble(_h2Box.Value)
            };
            // DialogResult is set before Close so that a ShowDialog caller sees OK.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Uses the same count rule as Confirm, but an inverted range counts as 0 standard floors
        /// instead of going negative, because the hint updates while values are still being edited.
        /// Example: total 6 with range 2 to 5 shows 1 + 4 = 5 against an input of 6.
        /// </summary>
        private void UpdateHint()
        {
            int total = decimal.ToInt32(_floorCountBox.Value);
            int start = decimal.ToInt32(_standardFloorStartBox.Value);
            int end = decimal.ToInt32(_standardFloorEndBox.Value);
            int standardFloorCount = start == 0 && end == 0 ? 0 : (end >= start ? end - start + 1 : 0);
            int calculated = 1 + standardFloorCount;
            _hintLabel.Text = "层数校验：首层 1 层 + 标准层 " + standardFloorCount.ToString(CultureInfo.InvariantCulture) +
                              " 层 = " + calculated.ToString(CultureInfo.InvariantCulture) + " 层；当前总层数输入为 " +
                              total.ToString(CultureInfo.InvariantCulture) + " 层。";
        }

        /// <summary>
        /// Fills the category only when the box is blank or holds text that is not one of its
        /// items, so a category already picked from the list is never overwritten by later name
        /// edits. Every non-empty suggestion is an item of BuildFireCategories.
        /// </summary>
        private void TryApplyCategorySuggestion()
        {
            string name = (_buildingNameTextBox.Text ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(name))
            {
                return;
            }

            string suggestion = ResolveSuggestedCategory(name);
            if (!string.IsNullOrWhiteSpace(suggestion) &&
                (string.IsNullOrWhiteSpace(_fireCategoryBox.Text) || !_fireCategoryBox.Items.Contains(_fireCategoryBox.Text)))
            {
                _fireCategoryBox.Text = suggestion;
            }
        }

        /// <summary>
        /// Takes the hazard grade as the first of the five grade characters found followed by the
        /// class character. It then picks the category by name prefix or keyword in a fixed order:
        /// prefix 10, prefix 20, the liquid-tank keyword and the yard keyword, all of which need a
        /// grade, and finally prefix 40, which does not. Example: "201甲类仓库" finds grade 甲 and
        /// prefix 20, giving "甲类仓库". The method returns an empty string when nothing matches.
        /// </summary>
        private static string ResolveSuggestedCategory(string buildingName)
        {
            string text = buildingName ?? string.Empty;
            string fireGrade = new[] { "甲", "乙", "丙", "丁", "戊" }.FirstOrDefault(item => text.Contains(item + "类"));

            if (text.StartsWith("10", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(fireGrade))
            {
                return fireGrade + "类车间";
            }

            if (text.StartsWith("20", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(fireGrade))
            {
                return fireGrade + "类仓库";
            }

            if (text.Contains("液体罐") && !string.IsNullOrWhiteSpace(fireGrade))
            {
                return fireGrade + "类液体罐";
            }

            if (text.Contains("堆场") && !string.IsNullOrWhiteSpace(fireGrade))
            {
                return fireGrade + "类固体堆场";
            }

            // Names with prefix 40 default to the multi-storey civil category unless they contain
            // the high-rise or single-storey keyword, with high-rise checked first.
            if (text.StartsWith("40", StringComparison.OrdinalIgnoreCase))
            {
                if (text.Contains("高层"))
                {
                    return "高层民用建筑";
                }

                if (text.Contains("单层"))
                {
                    return "单层民用建筑";
                }

                return "多层民用建筑";
            }

            return string.Empty;
        }

        /// <summary>
        /// Adds a label, the input and an optional unit label on one row. The label sits 4 pixels
        /// lower than the 26-pixel input so their text lines up, and the unit label goes 8 pixels
        /// past the input's right edge.
        /// </summary>
        private void AddField(string labelText, Control input, int labelX, int inputX, int y, int width, string unitText = null)
        {
            Controls.Add(new Label
            {
                Text = labelText,
                Location = new Point(labelX, y + 4),
                Size = new Size(122, 24)
            });

            input.Location = new Point(inputX, y);
            input.Size = new Size(width, 26);
            Controls.Add(input);

            if (!string.IsNullOrWhiteSpace(unitText))
            {
                Controls.Add(new Label
                {
                    Text = unitText,
                    Location = new Point(inputX + width + 8, y + 4),
                    Size = new Size(36, 22)
                });
            }
        }

        /// <summary>
        /// Bounds are assigned before Value so the starting value is checked against the intended
        /// range rather than the control's defaults; value must lie within min and max, or
        /// NumericUpDown throws.
        /// </summary>
        private static NumericUpDown CreateDecimalBox(decimal min, decimal max, decimal value)
        {
            return new NumericUpDown
            {
                DecimalPlaces = 2,
                Minimum = min,
                Maximum = max,
                Increment = 0.1m,
                Value = value
            };
        }

        private static NumericUpDown CreateIntegerBox(int min, int max, int value)
        {
            return new NumericUpDown
            {
                DecimalPlaces = 0,
                Minimum = min,
                Maximum = max,
                Value = value
            };
        }

        /// <summary>
        /// Limits value to the inclusive range, so values loaded from a record never fall outside a
        /// box's range.
        /// </summary>
        private static decimal Clamp(decimal value, decimal min, decimal max)
        {
            if (value < min)
            {
                return min;
            }

            if (value > max)
            {
                return max;
            }

            return value;
        }

        /// <summary>
        /// The order matters because the constructor selects index 1 as the default.
        /// </summary>
        private static IReadOnlyList<string> BuildFireResistanceLevels()
        {
            return new[] { "一级", "二级", "三级", "四级" };
        }

        private static IReadOnlyList<string> BuildFireCategories()
        {
            return new[]
            {
                "甲类车间",
                "乙类车间",
                "丙类车间",
                "丁类车间",
                "戊类车间",
                "甲类仓库",
                "乙类仓库",
                "丙类仓库",
                "丁类仓库",
                "戊类仓库",
                "甲类液体罐",
                "乙类液体罐",
                "丙类液体罐",
                "丁类液体罐",
                "戊类液体罐",
                "甲类固体堆场",
                "乙类固体堆场",
                "丙类固体堆场",
                "丁类固体堆场",
                "戊类固体堆场",
                "单层民用建筑",
                "多层民用建筑",
                "高层民用建筑"
            };
        }
    }
}
