/*
 * Defines the persisted state of a single-building fire-safety review and the data models for an
 * AI review request. NormalizeState repairs a loaded state in place: it replaces null lists and
 * objects, swaps blank text for defaults, clamps negative or zero numbers, and seeds default rules
 * and one calculation row when none exist. It also adjusts stored rules whose project type is
 * "办公", and resolves the AI provider to fill the endpoint and model. ResolveRuleBucket folds many
 * project types into four rule buckets. AiReviewProviders is a fixed table of five chat-completion
 * providers, each with an endpoint, a default model and a model hint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.Serialization;

namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartSingleBuildingService
    {
        /// <summary>
        /// Root of the saved state. DataContractSerializer creates objects without running
        /// constructors or property initializers, so a member missing from the stored data comes
        /// back null or zero. NormalizeState is what restores usable values after loading.
        /// </summary>
        [DataContract]
        public sealed class SingleBuildingState
        {
            [DataMember]
            public ProjectInfo ProjectInfo { get; set; } = new ProjectInfo();
            /// <summary>
            /// Rule rows the user can edit. When the list is empty, NormalizeState replaces it with
            /// the catalog defaults. When it holds entries, NormalizeState keeps them but rewrites
            /// the "办公" rules.
            /// </summary>
            [DataMember]
            public List<GcadCadSmartSingleBuildingRuleDefinition> RuleDefinitions { get; set; } = new List<GcadCadSmartSingleBuildingRuleDefinition>();
            /// <summary>
            /// Per-floor, per-compartment input rows for the evacuation calculation. NormalizeState
            /// guarantees at least one row.
            /// </summary>
            [DataMember]
            public List<EvacuationCalcRow> Rows { get; set; } = new List<EvacuationCalcRow>();
            [DataMember]
            public AiReviewSettings AiReview { get; set; } = new AiReviewSettings();
        }

        /// <summary>
        /// Connection and layer-mapping settings for the AI review. The initial provider name,
        /// endpoint and model equal the first entry of AiReviewProviders, so a fresh object
        /// resolves to that entry without changing anything.
        /// </summary>
        [DataContract]
        public sealed class AiReviewSettings
        {
            [DataMember]
            public string ProviderName { get; set; } = "通义千问";
            [DataMember]
            public string ApiKey { get; set; } = string.Empty;
            [DataMember]
            public string Endpoint { get; set; } = "https://dashscope.aliyuncs.com/compatible-mode/v1";
            [DataMember]
            public string Model { get; set; } = "qwen-max";
            /// <summary>
            /// Each layer list assigns drawing layer names to one role (building, door/window,
            /// wall, stair, text, column). NormalizeState only replaces null lists; it neither
            /// removes duplicates nor filters blank names.
            /// </summary>
            [DataMember]
            public List<string> BuildingLayers { get; set; } = new List<string>();
            [DataMember]
            public List<string> DoorWindowLayers { get; set; } = new List<string>();
            [DataMember]
            public List<string> WallLayers { get; set; } = new List<string>();
            [DataMember]
            public List<string> StairLayers { get; set; } = new List<string>();
            [DataMember]
            public List<string> TextLayers { get; set; } = new List<string>();
            [DataMember]
            public List<string> ColumnLayers { get; set; } = new List<string>();
            /// <summary>
            /// NormalizeState drops null entries from this list, so later code can read every item
            /// without a null check.
            /// </summary>
            [DataMember]
            public List<AiReviewSpecialDefinition> SpecialDefinitions { get; set; } = new List<AiReviewSpecialDefinition>();
        }

        /// <summary>
        /// Immutable description of one selectable AI provider. Instances live only in the static
        /// AiReviewProviders table; this type is not part of the saved contract.
        /// </summary>
        public sealed class AiReviewProvider
        {
            public AiReviewProvider(
                string key,
                string displayName,
                string endpoint,
                string defaultModel,
                string modelHint)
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
            /// <summary>
            /// Free-text list of suggested model names, separated by full-width bars. The code here
            /// never parses it.
            /// </summary>
            public string ModelHint { get; }
        }

        /// <summary>
        /// Project-level parameters that drive rule selection and limits. NormalizeState enforces
        /// these ranges: FloorCount is at least 1, height and standard-floor bounds are never
        /// negative, and a compartment limit of zero or less becomes 2500.
        /// </summary>
        [DataContract]
        public sealed class ProjectInfo
        {
            [DataMember]
            public string FireResistanceLevel { get; set; } = "一级";
            [DataMember]
            public string ProjectType { get; set; } = "办公";
            /// <summary>
            /// A separate project type for the occupant-density review. When it is blank it falls
            /// back to the already normalized ProjectType, not to a fixed string.
            /// </summary>
            [DataMember]
            public string DensityReviewProjectType { get; set; } = "办公";
            [DataMember]
            public string BuildingCategory { get; set; } = "民用建筑";
            [DataMember]
            public string FireClassification { get; set; } = "民用建筑";
            [DataMember]
            public int FloorCount { get; set; } = 1;
            [DataMember]
            public double BuildingHeightMeters { get; set; }
            /// <summary>
            /// Standard-floor range bounds. They are only clamped to be non-negative; nothing here
            /// checks that Start is less than or equal to End, or that either falls within
            /// FloorCount.
            /// </summary>
            [DataMember]
            public int StandardFloorStart { get; set; }
            [DataMember]
            public int StandardFloorEnd { get; set; }
            [DataMember]
            public bool HasAutoExtinguishingSystem { get; set; } = true;
            [DataMember]
            public double FireCompartmentAreaLimit { get; set; } = 2500;
            [DataMember]
            public string EvacuationScenario { get; set; } = "两个安全出口之间";
            /// <summary>
            /// Area values by floor. Only a null list is replaced; its length is not matched to
            /// FloorCount.
            /// </summary>
            [DataMember]
            public List<double> FloorAreas { get; set; } = new List<double>();
        }

        /// <summary>
        /// One user-entered calculation row. People and DesignWidthExpression are stored exactly as
        /// entered; the derived values are held in EvacuationCalcComputedRow.
        /// </summary>
        [DataContract]
        public sealed class EvacuationCalcRow
        {
            [DataMember]
            public string Floor { get; set; } = string.Empty;
            [DataMember]
            public string FireCompartmentNo { get; set; } = string.Empty;
            [DataMember]
            public string Function { get; set; } = string.Empty;
            [DataMember]
            public double ActualArea { get; set; }
            [DataMember]
            public int People { get; set; }
            /// <summary>
            /// Kept as a raw string expression. Evaluating it is left to the calculation code.
            /// </summary>
            [DataMember]
            public string DesignWidthExpression { get; set; } = string.Empty;
        }

        /// <summary>
        /// Result of the calculation for one input row. It pairs the input area and people count
        /// with the resolved density (area per person), a standard area, the width per hundred
        /// people and the required width, along with notes explaining the density choice.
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
        /// The rule values that apply to the current project: the clause reference, the compartment
        /// area limit, the distance limit, the density, and the width per hundred people. Notes
        /// start as an empty list, not null.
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
        /// Top-level object sent to the AI review. The property names mix PascalCase and snake_case
        /// exactly as written, so a rename changes the field name any name-based serializer
        /// produces. Every list and nested model property starts non-null, except ProjectInfo and
        /// the string properties.
        /// </summary>
        public sealed class AiReviewPayload
        {
            /// <summary>
            /// Lower-case property names on this and the nested models are used as written; keep
            /// them unchanged if the receiving side relies on these field names.
            /// </summary>
            public AiReviewMeta meta { get; set; } = new AiReviewMeta();
            public string DrawingName { get; set; }
            public string DrawingPath { get; set; }
            public string Host { get; set; }
            public ProjectInfo ProjectInfo { get; set; }
            public List<string> TargetLayers { get; set; } = new List<string>();
            public List<AiReviewLayerRole> LayerRoles { get; set; } = new List<AiReviewLayerRole>();
            public List<AiReviewLayerCount> LayerEntityCounts { get; set; } = new List<AiReviewLayerCount>();
            public List<AiReviewLocalCheck> LocalChecks { get; set; } = new List<AiReviewLocalCheck>();

            /// <summary>
            /// Structured building model with compartments, spaces, components, paths and check
            /// items. It is serialized alongside the flat LayerEntityCounts, LocalChecks and
            /// Entities lists.
            /// </summary>
            public AiReviewBuildingModel building_model { get; set; } = new AiReviewBuildingModel();
            public AiReviewDimensionJudgementSummary dimension_judgement_summary { get; set; } = new AiReviewDimensionJudgementSummary();
            public List<AiReviewLocalRuleFinding> local_rule_findings { get; set; } = new List<AiReviewLocalRuleFinding>();
            public List<AiReviewEnclosedRoom> enclosed_rooms { get; set; } = new List<AiReviewEnclosedRoom>();
            public List<AiReviewSpecialDefinition> special_definitions { get; set; } = new List<AiReviewSpecialDefinition>();
            public List<AiReviewEntity> Entities { get; set; } = new List<AiReviewEntity>();
        }

        public sealed class AiReviewMeta
        {
            public string rule_explain { get; set; }
        }

        /// <summary>
        /// Groups the project info, the resolved rule, the computed evacuation rows and the
        /// classified drawing components. Each component kind (doors, windows, stairs, walls) has
        /// its own list, alongside the general components list.
        /// </summary>
        public sealed class AiReviewBuildingModel
        {
            public string model_explain { get; set; }
            public ProjectInfo project_info { get; set; }
            public RuleResult rule_result { get; set; }
            public List<AiReviewFireCompartmentModel> fire_compartments { get; set; } = new List<AiReviewFireCompartmentModel>();
            public List<EvacuationCalcComputedRow> evacuation_calculation_rows { get; set; } = new List<EvacuationCalcComputedRow>();
            public List<AiReviewSpaceModel> spaces { get; set; } = new List<AiReviewSpaceModel>();
            public List<AiReviewComponentModel> components { get; set; } = new List<AiReviewComponentModel>();
            public List<AiReviewComponentModel> doors { get; set; } = new List<AiReviewComponentModel>();
            public List<AiReviewComponentModel> windows { get; set; } = new List<AiReviewComponentModel>();
            public List<AiReviewComponentModel> stairs { get; set; } = new List<AiReviewComponentModel>();
            public List<AiReviewComponentModel> walls { get; set; } = new List<AiReviewComponentModel>();
            public List<AiReviewFireWallModel> fire_walls { get; set; } = new List<AiReviewFireWallModel>();
            public List<AiReviewEvacuationPathModel> evacuation_paths { get; set; } = new List<AiReviewEvacuationPathModel>();
            public List<AiReviewSpecialDefinition> special_definitions { get; set; } = new List<AiReviewSpecialDefinition>();
            public List<AiReviewLocalCheck> local_checks { get; set; } = new List<AiReviewLocalCheck>();
            public List<AiReviewLocalRuleFinding> local_rule_findings { get; set; } = new List<AiReviewLocalRuleFinding>();
            public List<AiReviewCheckItem> check_items { get; set; } = new List<AiReviewCheckItem>();
            public List<string> unresolved_items { get; set; } = new List<string>();
        }

        /// <summary>
        /// One fire compartment, with its measured area next to the limit it must meet. status
        /// holds the comparison outcome as text.
        /// </summary>
        public sealed class AiReviewFireCompartmentModel
        {
            public string id { get; set; }
            public string floor { get; set; }
            public double actual_area_m2 { get; set; }
            public double required_limit_m2 { get; set; }
            public string status { get; set; }
            public string standard_code { get; set; }
            public string standard_content { get; set; }
            public string source { get; set; }
        }

        /// <summary>
        /// A room or space found in the drawing. Its related entities are linked by handle lists
        /// rather than by object references, so each handle must match an entity handle elsewhere
        /// in the payload.
        /// </summary>
        public sealed class AiReviewSpaceModel
        {
            public string room_id { get; set; }
            public string space_name { get; set; }
            public string source { get; set; }
            public AiReviewBounds bounds { get; set; }
            public List<string> geometry_state { get; set; } = new List<string>();
            public string topology_state { get; set; }
            public List<string> contained_handles { get; set; } = new List<string>();
            public List<string> door_handles { get; set; } = new List<string>();
            public List<string> stair_handles { get; set; } = new List<string>();
            public List<string> wall_handles { get; set; } = new List<string>();
            public List<string> text_handles { get; set; } = new List<string>();
            public string note { get; set; }
        }

        /// <summary>
        /// One classified drawing entity, identified by its handle and assigned a role based on its
        /// layer.
        /// </summary>
        public sealed class AiReviewComponentModel
        {
            public string handle { get; set; }
            public string role { get; set; }
            public string layer { get; set; }
            public string entity_type { get; set; }
            public string space_name { get; set; }
            public string room_id { get; set; }
            /// <summary>
            /// These two flags record whether the entity's space is confirmed and whether its
            /// dimensions may be judged. AiReviewDimensionJudgementSummary counts entities by how
            /// they stand on dimension judgement (allowed or blocked).
            /// </summary>
            public bool semantic_space_confirmed { get; set; }
            public bool dimension_judgement_allowed { get; set; }
            public AiReviewMeasuredMetrics measured_metrics { get; set; }
            public AiReviewBounds bounds { get; set; }
            public List<string> geometry_state { get; set; } = new List<string>();
            public double width { get; set; }
            public double height { get; set; }
            public double length { get; set; }
            public double area { get; set; }
            public string text { get; set; }
        }

        public sealed class AiReviewFireWallModel
        {
            public string id { get; set; }
            public string name { get; set; }
            public AiReviewBounds bounds { get; set; }
            public List<string> handles { get; set; } = new List<string>();
            public string source { get; set; }
            public string note { get; set; }
        }

        public sealed class AiReviewEvacuationPathModel
        {
            public string handle { get; set; }
            public string layer { get; set; }
            public string entity_type { get; set; }
            public double actual_distance_m { get; set; }
            public AiReviewBounds bounds { get; set; }
        }

        /// <summary>
        /// One review check result. The actual, required and measured values are kept as display
        /// strings, not numbers, so units and formatting travel with the value.
        /// </summary>
        public sealed class AiReviewCheckItem
        {
            public string check_id { get; set; }
            public string category { get; set; }
            public string status { get; set; }
            public string component_type { get; set; }
            public string space_name { get; set; }
            public string actual { get; set; }
            /// <summary>
            /// The @ prefix makes this a verbatim identifier, so the property is named "required".
            /// </summary>
            public string @required { get; set; }
            public string measured_value { get; set; }
            public string standard_code { get; set; }
            public string standard_content { get; set; }
            public string message { get; set; }
            public string objective_fact { get; set; }
            public string suggest { get; set; }
            public string source { get; set; }
            public List<string> handles { get; set; } = new List<string>();
        }

        /// <summary>
        /// Totals for critical entities whose dimensions may or may not be judged. The ratio is a
        /// percentage, where 100 means all blocked. role_counts breaks the same numbers down by
        /// layer role.
        /// </summary>
        public sealed class AiReviewDimensionJudgementSummary
        {
            public int critical_total { get; set; }
            public int critical_allowed { get; set; }
            public int critical_blocked { get; set; }
            public double critical_blocked_ratio_percent { get; set; }
            public bool global_manual_review_allowed { get; set; }
            public string rule { get; set; }
            public List<AiReviewDimensionJudgementRoleCount> role_counts { get; set; } = new List<AiReviewDimensionJudgementRoleCount>();
        }

        public sealed class AiReviewDimensionJudgementRoleCount
        {
            public string layer_role { get; set; }
            public int total { get; set; }
            public int allowed { get; set; }
            public int blocked { get; set; }
            public double blocked_ratio_percent { get; set; }
        }

        /// <summary>
        /// A finding produced by local rules before the AI review. is_mandatory_clause marks
        /// findings tied to a mandatory code clause.
        /// </summary>
        public sealed class AiReviewLocalRuleFinding
        {
            public string source { get; set; }
            public string status { get; set; }
            public string category { get; set; }
            public string handle { get; set; }
            public string component_type { get; set; }
            public string space_name { get; set; }
            public bool is_mandatory_clause { get; set; }
            public string objective_fact { get; set; }
            public string problem { get; set; }
            public string measured_value { get; set; }
            public string standard_code { get; set; }
            public string standard_content { get; set; }
            public string suggest { get; set; }
        }

        public sealed partial class AiReviewEnclosedRoom
        {
            /// <summary>
            /// Links an enclosed room to a space name by room_id, the same key used in
            /// AiReviewSpaceModel and AiReviewComponentModel.
            /// </summary>
            public string room_id { get; set; }
            public string space_name { get; set; }
        }

        /// <summary>
        /// Repairs a state after loading or before use, and returns the same instance it was given.
        /// Only a null argument produces a new object. Callers therefore see their own object
        /// mutated. The steps run in order because later defaults read values fixed by earlier
        /// ones, such as the density project type and the seeded row's Function.
        /// </summary>
        private static SingleBuildingState NormalizeState(SingleBuildingState state)
        {
            SingleBuildingState normalized = state ?? new SingleBuildingState();
            if (normalized.ProjectInfo == null)
            {
                normalized.ProjectInfo = new ProjectInfo();
            }

            // NormalizeChoice also trims values. For example, " 二级 " becomes "二级", while an empty
            // or whitespace value becomes "一级".
            normalized.ProjectInfo.FireResistanceLevel = NormalizeChoice(normalized.ProjectInfo.FireResistanceLevel, "一级");
            normalized.ProjectInfo.ProjectType = NormalizeChoice(normalized.ProjectInfo.ProjectType, "办公");
            // This must follow the ProjectType line. A blank density type then copies the trimmed
            // project type; for example, ProjectType "  商业" and a blank density type both end as
            // "商业".
            normalized.ProjectInfo.DensityReviewProjectType = NormalizeChoice(normalized.ProjectInfo.DensityReviewProjectType, normalized.ProjectInfo.ProjectType);
            normalized.ProjectInfo.BuildingCategory = NormalizeChoice(normalized.ProjectInfo.BuildingCategory, "民用建筑");
            normalized.ProjectInfo.FireClassification = NormalizeChoice(normalized.ProjectInfo.FireClassification, "民用建筑");
            normalized.ProjectInfo.EvacuationScenario = NormalizeChoice(normalized.ProjectInfo.EvacuationScenario, "两个安全出口之间");
            // A zero or negative floor count becomes 1, because every later calculation assumes at
            // least one floor. Larger values pass through unchanged.
            normalized.ProjectInfo.FloorCount = normalized.ProjectInfo.FloorCount <= 0 ? 1 : normalized.ProjectInfo.FloorCount;
            normalized.ProjectInfo.BuildingHeightMeters = normalized.ProjectInfo.BuildingHeightMeters < 0 ? 0 : normalized.ProjectInfo.BuildingHeightMeters;
            normalized.ProjectInfo.StandardFloorStart = normalized.ProjectInfo.StandardFloorStart < 0 ? 0 : normalized.ProjectInfo.StandardFloorStart;
            normalized.ProjectInfo.StandardFloorEnd = normalized.ProjectInfo.StandardFloorEnd < 0 ? 0 : normalized.ProjectInfo.StandardFloorEnd;
            if (normalized.ProjectInfo.FloorAreas == null)
            {
                normalized.ProjectInfo.FloorAreas = new List<double>();
            }

            // Zero or negative limits, including those from data that lacked the member, fall back
            // to 2500. A positive custom limit is kept unchanged.
            normalized.ProjectInfo.FireCompartmentAreaLimit = normalized.ProjectInfo.FireCompartmentAreaLimit <= 0 ? 2500 : normalized.ProjectInfo.FireCompartmentAreaLimit;
            if (normalized.RuleDefinitions == null)
            {
                normalized.RuleDefinitions = new List<GcadCadSmartSingleBuildingRuleDefinition>();
            }

            // Catalog defaults are used only when no rules exist. Once the user has saved any
            // rule, the catalog is not merged in again.
            if (normalized.RuleDefinitions.Count == 0)
            {
                normalized.RuleDefinitions = GcadCadSmartSingleBuildingRuleCatalog.GetDefaultRuleDefinitions();
            }
            else
            {
                // Null entries are skipped but stay in the list, so code that reads
                // RuleDefinitions still needs to handle null items.
                foreach (GcadCadSmartSingleBuildingRuleDefinition rule in normalized.RuleDefinitions)
                {
                    if (rule == null)
                    {
                        continue;
                    }

                    // Every stored rule with project type "办公" gets an occupant density of 9 m²
                    // per person, whatever value was saved.
                    if (string.Equals(rule.ProjectType, "办公", StringComparison.OrdinalIgnoreCase))
                    {
                        rule.OccupantAreaPerPerson = 9;
                        // Notes are replaced only when they still mention "20m²/人", so
                        // user-written notes without that text survive. Running NormalizeState
                        // again makes no further change, because the new text does not contain
                        // that marker.
                        if (!string.IsNullOrWhiteSpace(rule.Notes) &&
                            rule.Notes.IndexOf("20m²/人", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            rule.Notes = "办公建筑疏散人数按建筑面积除以 9m²/人计算；疏散距离数值采用 GB50016 量化补充。";
                        }
                    }
                }
            }
            if (normalized.Rows == null)
            {
                normalized.Rows = new List<EvacuationCalcRow>();
            }

            // Seeds one first-floor row with zero area. Its function copies the normalized project
            // type, so the calculation always has a row to show.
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

            if (normalized.AiReview == null)
            {
                normalized.AiReview = new AiReviewSettings();
            }

            // The stored provider name is replaced by the resolved provider's display name.
            // Endpoint and model fall back to that provider's values only when blank, so a custom
            // endpoint or model the user entered is kept.
            AiReviewProvider provider = ResolveAiProvider(normalized.AiReview.ProviderName);
            normalized.AiReview.ProviderName = provider.DisplayName;
            normalized.AiReview.Endpoint = NormalizeChoice(normalized.AiReview.Endpoint, provider.Endpoint);
            normalized.AiReview.Model = NormalizeChoice(normalized.AiReview.Model, provider.DefaultModel);
            if (normalized.AiReview.BuildingLayers == null)
            {
                normalized.AiReview.BuildingLayers = new List<string>();
            }

            if (normalized.AiReview.DoorWindowLayers == null)
            {
                normalized.AiReview.DoorWindowLayers = new List<string>();
            }

            if (normalized.AiReview.WallLayers == null)
            {
                normalized.AiReview.WallLayers = new List<string>();
            }

            if (normalized.AiReview.StairLayers == null)
            {
                normalized.AiReview.StairLayers = new List<string>();
            }

            if (normalized.AiReview.TextLayers == null)
            {
                normalized.AiReview.TextLayers = new List<string>();
            }

            if (normalized.AiReview.ColumnLayers == null)
            {
                normalized.AiReview.ColumnLayers = new List<string>();
            }

            if (normalized.AiReview.SpecialDefinitions == null)
            {
                normalized.AiReview.SpecialDefinitions = new List<AiReviewSpecialDefinition>();
            }

            // Builds a new list rather than filtering in place, which removes null entries. This
            // runs after the null check above, so Where never sees a null source.
            normalized.AiReview.SpecialDefinitions = normalized.AiReview.SpecialDefinitions
                .Where(item => item != null)
                .ToList();

            // The returned object is the same as the argument whenever the argument was not null.
            return normalized;
        }

        /// <summary>
        /// Returns the trimmed value, or the fallback when the value is null, empty or only
        /// whitespace. The fallback itself is returned as given, without trimming.
        /// </summary>
        private static string NormalizeChoice(string value, string fallback)
        {
            return string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        }

        /// <summary>
        /// Maps a project type and building category to one of four rule buckets: "办公", "餐饮", "商业"
        /// or "旅馆". Both inputs are normalized first, so null or blank values mean "民用建筑" and "办公".
        /// The ignore-case comparisons only matter for Latin letters.
        /// </summary>
        private static string ResolveRuleBucket(string projectType, string buildingCategory)
        {
            string category = NormalizeChoice(buildingCategory, "民用建筑");
            string project = NormalizeChoice(projectType, "办公");
            // The category check runs first. An industrial category therefore returns "办公" even
            // when the project type is "餐饮": ("餐饮", "工业建筑") gives "办公".
            if (string.Equals(category, "工业建筑", StringComparison.OrdinalIgnoreCase)
                || string.Equals(project, "厂房", StringComparison.OrdinalIgnoreCase)
                || string.Equals(project, "仓库", StringComparison.OrdinalIgnoreCase))
            {
                return "办公";
            }

            if (string.Equals(project, "餐饮", StringComparison.OrdinalIgnoreCase)
                || string.Equals(project, "歌舞娱乐放映游艺场所", StringComparison.OrdinalIgnoreCase))
            {
                return "餐饮";
            }

            if (string.Equals(project, "商业", StringComparison.OrdinalIgnoreCase)
                || string.Equals(project, "商店", StringComparison.OrdinalIgnoreCase)
                || string.Equals(project, "展览建筑", StringComparison.OrdinalIgnoreCase))
            {
                return "商业";
            }

            // All lodging, residential, childcare, elderly-care, medical and teaching types share
            // the "旅馆" bucket. For example, ("宿舍", "民用建筑") gives "旅馆".
            if (string.Equals(project, "旅馆", StringComparison.OrdinalIgnoreCase)
                || string.Equals(project, "宿舍", StringComparison.OrdinalIgnoreCase)
                || string.Equals(project, "住宅", StringComparison.OrdinalIgnoreCase)
                || string.Equals(project, "托儿所", StringComparison.OrdinalIgnoreCase)
                || string.Equals(project, "幼儿园", StringComparison.OrdinalIgnoreCase)
                || string.Equals(project, "老年人照料设施", StringComparison.OrdinalIgnoreCase)
                || string.Equals(project, "医疗建筑", StringComparison.OrdinalIgnoreCase)
                || string.Equals(project, "教学建筑", StringComparison.OrdinalIgnoreCase))
            {
                return "旅馆";
            }

            // Any project type not listed above, including one with an unexpected spelling, falls
            // back to "办公".
            return "办公";
        }

        /// <summary>
        /// Fixed table of five providers. Each entry holds a key, a display name, an endpoint, a
        /// default model and a model hint. The first entry's display name, endpoint and model equal
        /// the AiReviewSettings initial values.
        /// </summary>
        private static readonly IReadOnlyList<AiReviewProvider> AiReviewProviders = new List<AiReviewProvider>
        {
            new AiReviewProvider(
                "qwen",
                "通义千问",
                "https://dashscope.aliyuncs.com/compatible-mode/v1",
                "qwen-max",
                "qwen-max｜qwen-plus｜qwen-turbo｜qwen3.5-omni"),
            new AiReviewProvider(
                "deepseek",
                "DeepSeek",
                "https://api.deepseek.com/v1",
                "deepseek-chat",
                "deepseek-chat｜deepseek-reasoner"),
            new AiReviewProvider(
                "kimi",
                "Kimi",
                "https://api.moonshot.cn/v1",
                "moonshot-v1-128k",
                "moonshot-v1-8k｜moonshot-v1-32k｜moonshot-v1-128k"),
            new AiReviewProvider(
                "glm",
                "智谱GLM",
                "https://open.bigmodel.cn/api/paas/v4",
                "glm-4-plus",
                "glm-4-plus｜glm-4-flash"),
            new AiReviewProvider(
                "doubao",
                "豆包",
                "https://ark.cn-beijing.volces.com/api/v3",
                "doubao-pro-128k",
                "doubao-pro-128k｜doubao-lite")
        };
    }
}
