/*
 * Plain data holders for an AI review payload of a single building. A building model gathers lists
 * of fire compartments, evacuation rows, spaces, components (also split into doors, windows,
 * stairs and walls), fire walls, evacuation paths, special definitions, local checks, rule
 * findings and check items. The types hold no logic: each property is a public auto-property, and
 * every list property starts as an empty list, so a new object can be filled with Add calls
 * without a null check. Records point to one another through strings such as handle, room_id and
 * space_name rather than object references, so matching them is left to the code that reads them.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Acad = Autodesk.AutoCAD;
using Bribevo.Cad.Abstractions;

namespace Bribevo.Host.AutoCAD;

internal sealed partial class AutoCadSmartSingleBuildingService
{

    /// <summary>
    /// Totals for critical dimension judgements. total, allowed and blocked are independent
    /// integers, so nothing here keeps total equal to allowed plus blocked. The ratio is stored
    /// rather than computed and holds whatever a caller assigns.
    /// </summary>
    public sealed class AiReviewDimensionJudgementSummary
    {
        public int critical_total { get; set; }

        public int critical_allowed { get; set; }

        public int critical_blocked { get; set; }

        public double critical_blocked_ratio_percent { get; set; }

        public bool global_manual_review_allowed { get; set; }

        public string rule { get; set; }

        /// <summary>
        /// Starts empty rather than null, so per-role entries can be appended directly.
        /// </summary>
        public List<AiReviewDimensionJudgementRoleCount> role_counts { get; set; } = new List<AiReviewDimensionJudgementRoleCount>();
    }

    /// <summary>
    /// The same counts broken down by a layer_role string. The list is not keyed, so two entries
    /// with the same role can sit side by side.
    /// </summary>
    public sealed class AiReviewDimensionJudgementRoleCount
    {
        public string layer_role { get; set; }

        public int total { get; set; }

        public int allowed { get; set; }

        public int blocked { get; set; }

        public double blocked_ratio_percent { get; set; }
    }

    /// <summary>
    /// Every string field stays null until it is assigned.
    /// </summary>
    public sealed class AiReviewLocalRuleFinding
    {
        public string source { get; set; }

        public string status { get; set; }

        public string category { get; set; }

        public string handle { get; set; }

        public string component_type { get; set; }

        public string space_name { get; set; }

        /// <summary>
        /// Defaults to false, so a finding counts as non-mandatory unless a caller sets it.
        /// </summary>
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
        public string room_id { get; set; }

        public string space_name { get; set; }
    }

    public sealed partial class AiReviewBuildingModel
    {
        /// <summary>
        /// Each collection is independent. components and the door, window, stair and wall lists
        /// share one element type, so the same component object may be added to more than one of
        /// them.
        /// </summary>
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

        /// <summary>
        /// Plain strings with no structure, so any code that reads them must parse or display them
        /// as free text.
        /// </summary>
        public List<string> unresolved_items { get; set; } = new List<string>();
    }

    public sealed class AiReviewFireCompartmentModel
    {
        public string id { get; set; }

        public string floor { get; set; }

        /// <summary>
        /// Both areas default to 0. status is a separate string, and nothing here compares
        /// actual_area_m2 against required_limit_m2.
        /// </summary>
        public double actual_area_m2 { get; set; }

        public double required_limit_m2 { get; set; }

        public string status { get; set; }

        public string standard_code { get; set; }

        public string standard_content { get; set; }

        public string source { get; set; }
    }

    public sealed class AiReviewSpaceModel
    {
        public string room_id { get; set; }

        public string space_name { get; set; }

        public string source { get; set; }

        /// <summary>
        /// Plain string tags. Nothing here restricts their values or prevents duplicates.
        /// </summary>
        public List<string> geometry_state { get; set; } = new List<string>();

        /// <summary>
        /// Unlike the list fields, bounds has no initializer and stays null until assigned.
        /// </summary>
        public AiReviewBounds bounds { get; set; }

        public string topology_state { get; set; }

        /// <summary>
        /// These handle lists tie a space to its entities by handle string only. Each list starts
        /// empty.
        /// </summary>
        public List<string> contained_handles { get; set; } = new List<string>();

        public List<string> door_handles { get; set; } = new List<string>();

        public List<string> stair_handles { get; set; } = new List<string>();

        public List<string> wall_handles { get; set; } = new List<string>();

        public List<string> text_handles { get; set; } = new List<string>();

        public string note { get; set; }
    }

    public sealed class AiReviewComponentModel
    {
        public string handle { get; set; }

        public string role { get; set; }

        public string layer { get; set; }

        public string entity_type { get; set; }

        public string space_name { get; set; }

        public string room_id { get; set; }

        /// <summary>
        /// Both flags default to false, so a new component counts as unconfirmed and excluded from
        /// dimension judgement until a caller sets them to true.
        /// </summary>
        public bool semantic_space_confirmed { get; set; }

        public bool dimension_judgement_allowed { get; set; }

        /// <summary>
        /// Null until assigned, like bounds.
        /// </summary>
        public AiReviewMeasuredMetrics measured_metrics { get; set; }

        public List<string> geometry_state { get; set; } = new List<string>();

        public AiReviewBounds bounds { get; set; }

        /// <summary>
        /// The size values default to 0, so an unmeasured component cannot be told apart from one
        /// measured as zero.
        /// </summary>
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

        /// <summary>
        /// Handles of the entities that make up this fire wall. The list starts empty.
        /// </summary>
        public List<string> handles { get; set; } = new List<string>();

        public AiReviewBounds bounds { get; set; }

        public string source { get; set; }

        public string note { get; set; }
    }

    public sealed class AiReviewEvacuationPathModel
    {
        public string handle { get; set; }

        public string layer { get; set; }

        public string entity_type { get; set; }

        /// <summary>
        /// Defaults to 0 until a measured distance is stored.
        /// </summary>
        public double actual_distance_m { get; set; }

        public AiReviewBounds bounds { get; set; }
    }

    public sealed class AiReviewCheckItem
    {
        public string check_id { get; set; }

        public string category { get; set; }

        public string status { get; set; }

        public string component_type { get; set; }

        public string space_name { get; set; }

        public string actual { get; set; }

        /// <summary>
        /// The @ makes this a verbatim identifier, so the property is named required even though
        /// required is a contextual keyword in newer C#.
        /// </summary>
        public string @required { get; set; }

        public string measured_value { get; set; }

        public string standard_code { get; set; }

        public string standard_content { get; set; }

        public string message { get; set; }

        public string objective_fact { get; set; }

        public string suggest { get; set; }

        /// <summary>
        /// Starts empty, so a check item with no related entities carries an empty list instead of
        /// null.
        /// </summary>
        public List<string> handles { get; set; } = new List<string>();

        public string source { get; set; }
    }
}
