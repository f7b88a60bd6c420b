/*
 * Supplies the table-drawing helpers, the saved-state types and the state normalization used
 * across the single-building service. Table text is first broken into lines by WrapTableText.
 * CalculateRowHeight then sizes each row from those line counts, and AppendCell and
 * AppendCenteredText add the cell border and its centered MText to model space inside the caller's
 * transaction. NormalizeState repairs a loaded SingleBuildingState so later code can rely on
 * non-null lists, positive counts, a filled rule list and filled provider settings. The AI review
 * helpers write the request JSON and the reply text to time-stamped files under the local
 * application data folder.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Colors;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartSingleBuildingService
    {
        /// <summary>
        /// Fixed list of AI review providers. Each entry gives a key, a display name, a base
        /// endpoint, a default model and a hint string whose model names are separated by a
        /// full-width vertical bar.
        /// </summary>
        private static readonly IReadOnlyList<AiReviewProvider> AiReviewProviders = new List<AiReviewProvider>
        {
            new AiReviewProvider("qwen", "通义千问", "https://dashscope.aliyuncs.com/compatible-mode/v1", "qwen-max", "qwen-max｜qwen-plus｜qwen-turbo｜qwen3.5-omni"),
            new AiReviewProvider("deepseek", "DeepSeek", "https://api.deepseek.com/v1", "deepseek-chat", "deepseek-chat｜deepseek-reasoner"),
            new AiReviewProvider("kimi", "Kimi", "https://api.moonshot.cn/v1", "moonshot-v1-128k", "moonshot-v1-8k｜moonshot-v1-32k｜moonshot-v1-128k"),
            new AiReviewProvider("glm", "智谱GLM", "https://open.bigmodel.cn/api/paas/v4", "glm-4-plus", "glm-4-plus｜glm-4-flash"),
            new AiReviewProvider("doubao", "豆包", "https://ark.cn-beijing.volces.com/api/v3", "doubao-pro-128k", "doubao-pro-128k｜doubao-lite")
        };
        /// <summary>
        /// Saves the outgoing review JSON and returns its full path. The folder is created first
        /// because File.WriteAllText does not create directories, and CreateDirectory does nothing
        /// when the folder already exists. The file name carries the local time to the second,
        /// formatted with the invariant culture so the digits stay ASCII whatever the UI culture. A
        /// null JSON string is written as an empty file.
        /// </summary>
        private static string WriteAiReviewJson(string json)
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLor", "ai-review");
            System.IO.Directory.CreateDirectory(dir);
            var path = System.IO.Path.Combine(dir, "ai-review-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".json");
            System.IO.File.WriteAllText(path, json ?? string.Empty, Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Same pattern as WriteAiReviewJson, used for the reply text. The distinct prefix and the
        /// .txt extension keep a request and its result from the same second under different names.
        /// </summary>
        private static string WriteAiReviewResult(string result)
        {
            var dir = System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLor", "ai-review");
            System.IO.Directory.CreateDirectory(dir);
            var path = System.IO.Path.Combine(dir, "ai-review-result-" + DateTime.Now.ToString("yyyyMMdd-HHmmss", System.Globalization.CultureInfo.InvariantCulture) + ".txt");
            System.IO.File.WriteAllText(path, result ?? string.Empty, Encoding.UTF8);
            return path;
        }

        /// <summary>
        /// Shortens text for display. Null becomes empty, and text of at most length characters is
        /// returned unchanged. Longer text keeps its first length characters plus three dots, so
        /// the result can be length + 3 characters long. Example: ("abcdef", 3) gives "abc...".
        /// </summary>
        private static string Truncate(string value, int length)
        {
            if (string.IsNullOrEmpty(value) || value.Length <= length)
            {
                return value ?? string.Empty;
            }

            return value.Substring(0, length) + "...";
        }

        /// <summary>
        /// Creates or confirms the six layers that drawing output uses, each with an ACI color
        /// index: 3 and 2 for the two evacuation layers, 7 for both table layers, and 1 for both AI
        /// review layers. Call this before appending entities that name these layers, because
        /// AppendCell and AppendCenteredText only assign layer names and do not create layers.
        /// </summary>
        private void EnsureLayers()
        {
            _environment.LayerService.EnsureLayer(new Bribevo.Cad.Abstractions.CadLayerDefinition(EvacuationLayerName, 3));
            _environment.LayerService.EnsureLayer(new Bribevo.Cad.Abstractions.CadLayerDefinition(EvacuationTextLayerName, 2));
            _environment.LayerService.EnsureLayer(new Bribevo.Cad.Abstractions.CadLayerDefinition(TableLayerName, 7));
            _environment.LayerService.EnsureLayer(new Bribevo.Cad.Abstractions.CadLayerDefinition(TableTextLayerName, 7));
            _environment.LayerService.EnsureLayer(new Bribevo.Cad.Abstractions.CadLayerDefinition(AiReviewDefinitionLayerName, 1));
            _environment.LayerService.EnsureLayer(new Bribevo.Cad.Abstractions.CadLayerDefinition(AiReviewMarkerLayerName, 1));
        }

        /// <summary>
        /// Draws one table cell border as a closed, four-vertex lightweight polyline running
        /// top-left, top-right, bottom-right, bottom-left. Bulge and widths are zero, so every edge
        /// is a straight, thin line. The caller owns the open transaction and a model space record
        /// opened for write. AddNewlyCreatedDBObject registers the new entity with that
        /// transaction, so it is committed or rolled back with it.
        /// </summary>
        private static void AppendCell(BlockTableRecord modelSpace, Transaction transaction, double left, double bottom, double right, double top, string layerName, short colorIndex)
        {
            var polyline = new Polyline();
            polyline.AddVertexAt(0, new Point2d(left, top), 0.0, 0.0, 0.0);
            polyline.AddVertexAt(1, new Point2d(right, top), 0.0, 0.0, 0.0);
            polyline.AddVertexAt(2, new Point2d(right, bottom), 0.0, 0.0, 0.0);
            polyline.AddVertexAt(3, new Point2d(left, bottom), 0.0, 0.0, 0.0);
            polyline.Closed = true;
            polyline.Layer = layerName;
            polyline.Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, colorIndex);
            modelSpace.AppendEntity(polyline);
            transaction.AddNewlyCreatedDBObject(polyline, true);
        }

        /// <summary>
        /// Places one cell's text as MText at the cell center with middle-center attachment, so it
        /// stays centered whatever its line count. The wrap width is the cell width less 80 units,
        /// but never below 100: a 300-wide cell gives 220, and a 150-wide cell gives 100. Line
        /// breaks become the MText paragraph code \P. Environment.NewLine is replaced first, so a
        /// CR LF pair yields one break rather than leaving a stray CR. Unlike AppendCell, the layer
        /// and color 7 are fixed here.
        /// </summary>
        private static void AppendCenteredText(BlockTableRecord modelSpace, Transaction transaction, string text, double left, double bottom, double width, double height, double textHeight)
        {
            var mtext = new MText
            {
                Layer = TableTextLayerName,
                Color = Autodesk.AutoCAD.Colors.Color.FromColorIndex(Autodesk.AutoCAD.Colors.ColorMethod.ByAci, 7),
                Location = new Point3d(left + width * 0.5, bottom + height * 0.5, 0.0),
                Attachment = AttachmentPoint.MiddleCenter,
                TextHeight = textHeight,
                Width = Math.Max(width - 80.0, 100.0),
                Contents = (text ?? string.Empty).Replace(Environment.NewLine, "\\P").Replace("\n", "\\P")
            };

            modelSpace.AppendEntity(mtext);
            transaction.AddNewlyCreatedDBObject(mtext, true);
        }

        /// <summary>
        /// Sizes a row from its tallest cell. The largest line count among the values (at least 1)
        /// is multiplied by a line pitch of 1.65 text heights, and 220 units of padding are added.
        /// The result never falls below minimumHeight. Example: a text height of 250 and a
        /// three-line cell give 3 × 412.5 + 220 = 1457.5. Line counts come only from existing
        /// breaks, so long text adds height only after WrapTableText has inserted breaks.
        /// </summary>
        private static double CalculateRowHeight(IReadOnlyList<string> values, IReadOnlyList<double> columnWidths, double textHeight, double minimumHeight)
        {
            var maxLines = 1;
            for (var columnIndex = 0; columnIndex < values.Count; columnIndex++)
            {
                var lines = CountWrappedLines(values[columnIndex]);
                if (lines > maxLines)
                {
                    maxLines = lines;
                }
            }

            var lineHeight = textHeight * 1.65;
            return Math.Max(minimumHeight, (maxLines * lineHeight) + 220.0);
        }

        /// <summary>
        /// Counts lines by turning MText \P codes into \n and splitting on \n, so "a\Pb\nc" counts
        /// 3. Blank or null text counts as one line. Empty segments also count, so a trailing break
        /// adds a line.
        /// </summary>
        private static int CountWrappedLines(string text)
        {
            if (string.IsNullOrWhiteSpace(text))
            {
                return 1;
            }

            return text.Replace("\\P", "\n").Split(new[] { '\n' }, StringSplitOptions.None).Length;
        }

        /// <summary>
        /// Inserts \n breaks so the text fits a cell of the given width, estimating widths in
        /// text-height units instead of measuring glyphs. The usable width is the cell width less
        /// 160 (at least 100), divided by 0.95 text heights, with a floor of 2 units. Example:
        /// width 2000 and height 250 give 1840 / 237.5 ≈ 7.75 units, so about 11 ASCII letters at
        /// 0.7 each, or 7 CJK characters at 1.0, fit on a line. Existing breaks and empty
        /// paragraphs are kept, and blank input returns an empty string.
        /// </summary>
        private static string WrapTableText(string text, double width, double textHeight)
        {
            var source = (text ?? string.Empty).Replace("\\P", "\n").Replace(Environment.NewLine, "\n");
            if (string.IsNullOrWhiteSpace(source))
            {
                return string.Empty;
            }

            var availableWidth = Math.Max(width - 160.0, 100.0);
            var approxCharsPerLine = Math.Max(2.0, availableWidth / (textHeight * 0.95));
            var result = new List<string>();

            foreach (var paragraph in source.Split(new[] { '\n' }, StringSplitOptions.None))
            {
                var value = paragraph ?? string.Empty;
                if (value.Length == 0)
                {
                    result.Add(string.Empty);
                    continue;
                }

                // A break happens before any character that would overflow the line, but only when
                // the line already holds something. A single character wider than the limit
                // therefore still gets its own line.
                var current = new List<char>();
                double currentWidth = 0.0;
                foreach (var character in value)
                {
                    var charWidth = GetTextWidthUnits(character);
                    if (current.Count > 0 && currentWidth + charWidth > approxCharsPerLine)
                    {
                        result.Add(new string(current.ToArray()));
                        current.Clear();
                        currentWidth = 0.0;
                    }

                    current.Add(character);
                    currentWidth += charWidth;

                    // After a hyphen, a slash or either style of opening parenthesis, the line
                    // ends early once it is at least 80% full, so breaks tend to fall at these
                    // points. With the 7.75-unit limit above, that means from 6.2 units on. The
                    // opening parenthesis ends its line rather than starting the next one.
                    if (character == '-'
                        || character == '/'
                        || character == '（'
                        || character == '(')
                    {
                        if (currentWidth >= approxCharsPerLine * 0.8)
                        {
                            result.Add(new string(current.ToArray()));
                            current.Clear();
                            currentWidth = 0.0;
                        }
                    }
                }

                if (current.Count > 0)
                {
                    result.Add(new string(current.ToArray()));
                }
            }

            return string.Join("\n", result);
        }

        /// <summary>
        /// Rough character width in text heights. ASCII counts 0.7, the narrow i, l and 1 count
        /// 0.45, and the wide W and M count 0.95. Every character above 127, such as a CJK
        /// ideograph, counts a full 1.0.
        /// </summary>
        private static double GetTextWidthUnits(char character)
        {
            if (character <= 127)
            {
                if (character == 'i' || character == 'l' || character == '1')
                {
                    return 0.45;
                }

                if (character == 'W' || character == 'M')
                {
                    return 0.95;
                }

                return 0.7;
            }

            return 1.0;
        }

        /// <summary>
        /// Makes a deserialized state usable. A null state or null members are replaced, blank
        /// choice strings get fixed defaults, numbers are clamped, and the AI settings are filled.
        /// The object is changed in place and returned, so callers holding the original see the
        /// changes. Examples: FloorCount 0 becomes 1, a negative height or negative standard-floor
        /// bounds become 0, and a compartment limit of 0 or less becomes 2500.
        /// </summary>
        private static SingleBuildingState NormalizeState(SingleBuildingState state)
        {
            var normalized = state ?? new SingleBuildingState();
            normalized.ProjectInfo ??= new ProjectInfo();
            normalized.ProjectInfo.FireResistanceLevel = NormalizeChoice(normalized.ProjectInfo.FireResistanceLevel, "一级");
            normalized.ProjectInfo.ProjectType = NormalizeChoice(normalized.ProjectInfo.ProjectType, "办公");
            // This runs after ProjectType is normalized, so a blank density type takes the already
            // trimmed or defaulted project type.
            normalized.ProjectInfo.DensityReviewProjectType = NormalizeChoice(normalized.ProjectInfo.DensityReviewProjectType, normalized.ProjectInfo.ProjectType);
            normalized.ProjectInfo.BuildingCategory = NormalizeChoice(normalized.ProjectInfo.BuildingCategory, "民用建筑");
            normalized.ProjectInfo.FireClassification = NormalizeChoice(normalized.ProjectInfo.FireClassification, "民用建筑");
            normalized.ProjectInfo.EvacuationScenario = NormalizeChoice(normalized.ProjectInfo.EvacuationScenario, "两个安全出口之间");
            normalized.ProjectInfo.FloorCount = normalized.ProjectInfo.FloorCount <= 0 ? 1 : normalized.ProjectInfo.FloorCount;
            normalized.ProjectInfo.BuildingHeightMeters = normalized.ProjectInfo.BuildingHeightMeters < 0 ? 0 : normalized.ProjectInfo.BuildingHeightMeters;
            normalized.ProjectInfo.StandardFloorStart = normalized.ProjectInfo.StandardFloorStart < 0 ? 0 : normalized.ProjectInfo.StandardFloorStart;
            normalized.ProjectInfo.StandardFloorEnd = normalized.ProjectInfo.StandardFloorEnd < 0 ? 0 : normalized.ProjectInfo.StandardFloorEnd;
            normalized.ProjectInfo.FloorAreas ??= new List<double>();
            normalized.ProjectInfo.FireCompartmentAreaLimit = normalized.ProjectInfo.FireCompartmentAreaLimit <= 0 ? 2500.0 : normalized.ProjectInfo.FireCompartmentAreaLimit;
            normalized.RuleDefinitions ??= new List<AutoCadSmartSingleBuildingRuleDefinition>();
            // An empty rule list is replaced by the default catalogue. A non-empty list is kept,
            // but each rule whose ProjectType equals the same fixed string used as the ProjectType
            // default (ignoring case) is set to 9 per person. That rule's note is rewritten when
            // it contains the 20m²/人 text, so saved rules carrying that ratio are brought in line.
            // Null entries are skipped.
            if (normalized.RuleDefinitions.Count == 0)
            {
                normalized.RuleDefinitions = AutoCadSmartSingleBuildingRuleCatalog.GetDefaultRuleDefinitions();
            }
            else
            {
                foreach (var definition in normalized.RuleDefinitions)
                {
                    if (definition == null || !string.Equals(definition.ProjectType, "办公", StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    definition.OccupantAreaPerPerson = 9.0;
                    if (!string.IsNullOrWhiteSpace(definition.Notes)
                        && definition.Notes.IndexOf("20m²/人", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        definition.Notes = "办公建筑疏散人数按建筑面积除以 9m²/人计算；疏散距离数值采用 GB50016 量化补充。";
                    }
                }
            }

            normalized.Rows ??= new List<EvacuationCalcRow>();
            // A state with no rows gets one placeholder row with zero area, whose function is the
            // normalized project type, so the table has at least one data row.
            if (normalized.Rows.Count == 0)
            {
                normalized.Rows.Add(new EvacuationCalcRow
                {
                    Floor = "一层",
                    FireCompartmentNo = "防火分区1-1",
                    Function = normalized.ProjectInfo.ProjectType,
                    ActualArea = 0
                });
            }
            normalized.AiReview ??= new AiReviewSettings();
            // ProviderName is always replaced by the resolved provider's display name. A non-blank
            // endpoint or model is kept after trimming; only blank ones take the provider's
            // endpoint and default model.
            var aiProvider = ResolveAiProvider(normalized.AiReview.ProviderName);
            normalized.AiReview.ProviderName = aiProvider.DisplayName;
            normalized.AiReview.Endpoint = NormalizeChoice(normalized.AiReview.Endpoint, aiProvider.Endpoint);
            normalized.AiReview.Model = NormalizeChoice(normalized.AiReview.Model, aiProvider.DefaultModel);
            normalized.AiReview.BuildingLayers ??= new List<string>();
            normalized.AiReview.DoorWindowLayers ??= new List<string>();
            normalized.AiReview.WallLayers ??= new List<string>();
            normalized.AiReview.StairLayers ??= new List<string>();
            normalized.AiReview.TextLayers ??= new List<string>();
            normalized.AiReview.ColumnLayers ??= new List<string>();
            // Null entries are dropped from the special definitions and the result is a new list,
            // so later loops over it need no null checks.
            normalized.AiReview.SpecialDefinitions ??= new List<AiReviewSpecialDefinition>();
            normalized.AiReview.SpecialDefinitions = normalized.AiReview.SpecialDefinitions
                .Where(item => item != null)
                .ToList();
            return normalized;
        }

        /// <summary>
        /// Returns the trimmed value, or fallback when the value is null, empty or whitespace. The
        /// fallback itself is returned as given, without trimming.
        /// </summary>
        private static string NormalizeChoice(string value, string fallback)
        {
            if (!string.IsNullOrWhiteSpace(value))
            {
                return value.Trim();
            }

            return fallback;
        }

        /// <summary>
        /// Maps a project type and building category onto one of four rule buckets, using exact
        /// case-insensitive matches after blanks are defaulted. The first branch sends its category
        /// and two type strings to the same "办公" bucket that any unlisted type also falls through
        /// to, so unknown input still yields a bucket. Example: "商店" returns "商业", and a blank type
        /// defaults to "办公", matches nothing else and returns "办公".
        /// </summary>
        private static string ResolveRuleBucket(string projectType, string buildingCategory)
        {
            var category = NormalizeChoice(buildingCategory, "民用建筑");
            var typeText = NormalizeChoice(projectType, "办公");

            if (string.Equals(category, "工业建筑", StringComparison.OrdinalIgnoreCase) || string.Equals(typeText, "厂房", StringComparison.OrdinalIgnoreCase) || string.Equals(typeText, "仓库", StringComparison.OrdinalIgnoreCase))
            {
                return "办公";
            }

            if (string.Equals(typeText, "餐饮", StringComparison.OrdinalIgnoreCase) || string.Equals(typeText, "歌舞娱乐放映游艺场所", StringComparison.OrdinalIgnoreCase))
            {
                return "餐饮";
            }

            if (string.Equals(typeText, "商业", StringComparison.OrdinalIgnoreCase) || string.Equals(typeText, "商店", StringComparison.OrdinalIgnoreCase) || string.Equals(typeText, "展览建筑", StringComparison.OrdinalIgnoreCase))
            {
                return "商业";
            }

            if (string.Equals(typeText, "旅馆", StringComparison.OrdinalIgnoreCase) || string.Equals(typeText, "宿舍", StringComparison.OrdinalIgnoreCase) || string.Equals(typeText, "住宅", StringComparison.OrdinalIgnoreCase) || string.Equals(typeText, "托儿所", StringComparison.OrdinalIgnoreCase) || string.Equals(typeText, "幼儿园", StringComparison.OrdinalIgnoreCase) || string.Equals(typeText, "老年人照料设施", StringComparison.OrdinalIgnoreCase) || string.Equals(typeText, "医疗建筑", StringComparison.OrdinalIgnoreCase) || string.Equals(typeText, "教学建筑", StringComparison.OrdinalIgnoreCase))
            {
                return "旅馆";
            }

            return "办公";
        }

        /// <summary>
        /// Root of the saved single-building data. DataContract and DataMember mark the members
        /// that data contract serializers read and write. The initializers give a newly constructed
        /// instance non-null members, but deserialization does not run them, so a loaded instance
        /// can hold nulls that NormalizeState repairs.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public sealed class SingleBuildingState
        {
            [System.Runtime.Serialization.DataMember]
            public ProjectInfo ProjectInfo { get; set; } = new ProjectInfo();
            [System.Runtime.Serialization.DataMember]
            public List<AutoCadSmartSingleBuildingRuleDefinition> RuleDefinitions { get; set; } = new List<AutoCadSmartSingleBuildingRuleDefinition>();
            [System.Runtime.Serialization.DataMember]
            public List<EvacuationCalcRow> Rows { get; set; } = new List<EvacuationCalcRow>();
            [System.Runtime.Serialization.DataMember]
            public AiReviewSettings AiReview { get; set; } = new AiReviewSettings();
        }

        /// <summary>
        /// AI review settings: provider, key, endpoint, model, and the layer lists grouped by role,
        /// plus special definitions. The defaults match the first entry in AiReviewProviders.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public sealed class AiReviewSettings
        {
            [System.Runtime.Serialization.DataMember]
            public string ProviderName { get; set; } = "通义千问";
            [System.Runtime.Serialization.DataMember]
            public string ApiKey { get; set; } = string.Empty;
            [System.Runtime.Serialization.DataMember]
            public string Endpoint { get; set; } = "https://dashscope.aliyuncs.com/compatible-mode/v1";
            [System.Runtime.Serialization.DataMember]
            public string Model { get; set; } = "qwen-max";
            [System.Runtime.Serialization.DataMember]
            public List<string> BuildingLayers { get; set; } = new List<string>();
            [System.Runtime.Serialization.DataMember]
            public List<string> DoorWindowLayers { get; set; } = new List<string>();
            [System.Runtime.Serialization.DataMember]
            public List<string> WallLayers { get; set; } = new List<string>();
            [System.Runtime.Serialization.DataMember]
            public List<string> StairLayers { get; set; } = new List<string>();
            [System.Runtime.Serialization.DataMember]
            public List<string> TextLayers { get; set; } = new List<string>();
            [System.Runtime.Serialization.DataMember]
            public List<string> ColumnLayers { get; set; } = new List<string>();
            [System.Runtime.Serialization.DataMember]
            public List<AiReviewSpecialDefinition> SpecialDefinitions { get; set; } = new List<AiReviewSpecialDefinition>();
        }

        /// <summary>
        /// Immutable description of one AI review provider, set once through the constructor. It
        /// carries no serialization attributes.
        /// </summary>
        public sealed class AiReviewProvider
        {
            public AiReviewProvider(string key, string displayName, string endpoint, string defaultModel, string modelHint)
            {
                Key = key;
                DisplayName = displayName;
                Endpoint = endpoint;
                DefaultModel = defaultModel;
                ModelHint = modelHint;
            }

            public string Key { get; }
            public string DisplayName { get; }
            public string Endpoint { get; }
            public string DefaultModel { get; }
            public string ModelHint { get; }
        }

        /// <summary>
        /// Project-level inputs for the rule lookup and the calculations. FloorCount starts at 1,
        /// the automatic extinguishing flag at true and the compartment limit at 2500.
        /// NormalizeState restores FloorCount and the limit when they are zero or negative, but
        /// leaves the flag as loaded.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public sealed class ProjectInfo
        {
            [System.Runtime.Serialization.DataMember]
            public string FireResistanceLevel { get; set; } = "一级";
            [System.Runtime.Serialization.DataMember]
            public string ProjectType { get; set; } = "办公";
            [System.Runtime.Serialization.DataMember]
            public string DensityReviewProjectType { get; set; } = "办公";
            [System.Runtime.Serialization.DataMember]
            public string BuildingCategory { get; set; } = "民用建筑";
            [System.Runtime.Serialization.DataMember]
            public string FireClassification { get; set; } = "民用建筑";
            [System.Runtime.Serialization.DataMember]
            public int FloorCount { get; set; } = 1;
            [System.Runtime.Serialization.DataMember]
            public double BuildingHeightMeters { get; set; }
            [System.Runtime.Serialization.DataMember]
            public int StandardFloorStart { get; set; }
            [System.Runtime.Serialization.DataMember]
            public int StandardFloorEnd { get; set; }
            [System.Runtime.Serialization.DataMember]
            public bool HasAutoExtinguishingSystem { get; set; } = true;
            [System.Runtime.Serialization.DataMember]
            public double FireCompartmentAreaLimit { get; set; } = 2500.0;
            [System.Runtime.Serialization.DataMember]
            public string EvacuationScenario { get; set; } = "两个安全出口之间";
            [System.Runtime.Serialization.DataMember]
            public List<double> FloorAreas { get; set; } = new List<double>();
        }

        /// <summary>
        /// One saved row of the evacuation calculation. The placeholder row that NormalizeState
        /// adds leaves People at 0 and DesignWidthExpression empty.
        /// </summary>
        [System.Runtime.Serialization.DataContract]
        public sealed class EvacuationCalcRow
        {
            [System.Runtime.Serialization.DataMember]
            public string Floor { get; set; } = string.Empty;
            [System.Runtime.Serialization.DataMember]
            public string FireCompartmentNo { get; set; } = string.Empty;
            [System.Runtime.Serialization.DataMember]
            public string Function { get; set; } = string.Empty;
            [System.Runtime.Serialization.DataMember]
            public double ActualArea { get; set; }
            [System.Runtime.Serialization.DataMember]
            public int People { get; set; }
            [System.Runtime.Serialization.DataMember]
            public string DesignWidthExpression { get; set; } = string.Empty;
        }

        /// <summary>
        /// Calculation output row, not marked for serialization. Alongside the row's data it
        /// carries the per-person area and the width-per-hundred rate used. Its string properties
        /// start as null.
        /// </summary>
        public sealed class EvacuationCalcComputedRow
        {
            public string Floor { get; set; }
            public string FireCompartmentNo { get; set; }
            public string ProjectType { get; set; }
            public double OccupantAreaPerPerson { get; set; }
            public double ActualArea { get; set; }
            public double StandardArea { get; set; }
            public int People { get; set; }
            public double WidthPerHundred { get; set; }
            public double RequiredWidth { get; set; }
            public string DesignWidthExpression { get; set; }
            public string DensityNotes { get; set; }
        }

        /// <summary>
        /// Rule lookup result. It echoes the project inputs next to the clause, limits and rates
        /// found. Only Notes is initialized, so the other strings start as null.
        /// </summary>
        public sealed class RuleResult
        {
            public string ClauseNumber { get; set; }
            public string ClauseTitle { get; set; }
            public double FireCompartmentAreaLimit { get; set; }
            public double DistanceLimit { get; set; }
            public string ProjectType { get; set; }
            public string BuildingCategory { get; set; }
            public string FireClassification { get; set; }
            public int FloorCount { get; set; }
            public bool HasAutoExtinguishingSystem { get; set; }
            public double OccupantAreaPerPerson { get; set; }
            public double WidthPerHundred { get; set; }
            public List<string> Notes { get; set; } = new List<string>();
        }

        /// <summary>
        /// Data gathered for an AI review request. The members mix PascalCase and snake_case names;
        /// a serializer that uses property names will emit these exact spellings, so renaming them
        /// changes the output.
        /// </summary>
        public sealed class AiReviewPayload
        {
            public string DrawingName { get; set; }
            public string DrawingPath { get; set; }
            public string Host { get; set; }
            public ProjectInfo ProjectInfo { get; set; }
            public AiReviewMeta meta { get; set; } = new AiReviewMeta();
            public List<string> TargetLayers { get; set; } = new List<string>();
            public List<AiReviewLayerRole> LayerRoles { get; set; } = new List<AiReviewLayerRole>();
            public List<AiReviewLayerCount> LayerEntityCounts { get; set; } = new List<AiReviewLayerCount>();
            public List<AiReviewLocalCheck> LocalChecks { get; set; } = new List<AiReviewLocalCheck>();
            public AiReviewBuildingModel building_model { get; set; } = new AiReviewBuildingModel();
            public AiReviewDimensionJudgementSummary dimension_judgement_summary { get; set; } = new AiReviewDimensionJudgementSummary();
            public List<AiReviewLocalRuleFinding> local_rule_findings { get; set; } = new List<AiReviewLocalRuleFinding>();
            public List<AiReviewEnclosedRoom> enclosed_rooms { get; set; } = new List<AiReviewEnclosedRoom>();
            public List<AiReviewSpecialDefinition> special_definitions { get; set; } = new List<AiReviewSpecialDefinition>();
            public List<AiReviewEntity> Entities { get; set; } = new List<AiReviewEntity>();
        }

        /// <summary>
        /// Holds the rule explanation text that the payload carries under its meta member.
        /// </summary>
        public sealed class AiReviewMeta
        {
            public string rule_explain { get; set; }
        }

        public sealed partial class AiReviewBuildingModel
        {
            /// <summary>
            /// Explanatory text for the building model, sent together with the project inputs and
            /// the rule lookup result.
            /// </summary>
            public string model_explain { get; set; }
            public ProjectInfo project_info { get; set; }
            public RuleResult rule_result { get; set; }
        }
    }
}
