// The AI review's models, the settings store and the evacuation rule catalog; GstarCAD builds
// this file too, under its define.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Web.Script.Serialization;

#if GSTARCAD
namespace Bribevo.Host.GstarCAD;

internal sealed partial class GcadCadSmartSingleBuildingService
#else
namespace Bribevo.Host.AutoCAD;

internal sealed partial class AutoCadSmartSingleBuildingService
#endif
{

    /// <summary>
    /// This class, AiReviewBounds and AiReviewPoint are DataContract types, so
    /// DataContractJsonSerializer writes only the members marked DataMember, using their PascalCase
    /// names. The snake_case classes below carry no contract and are serialized by property name,
    /// so renaming any of their properties changes the JSON they exchange.
    /// </summary>
    [DataContract]
    public sealed class AiReviewSpecialDefinition
    {
        [DataMember]
        public string DefinitionType { get; set; }

        [DataMember]
        public string Name { get; set; }

        [DataMember]
        public string CaptureMode { get; set; }

        [DataMember]
        public string CreatedAt { get; set; }

        [DataMember]
        public AiReviewBounds Bounds { get; set; }

        [DataMember]
        public string Note { get; set; }

        /// <summary>
        /// List properties are initialized so that a freshly constructed object serializes as empty
        /// arrays rather than null. DataContractJsonSerializer does not run these initializers when
        /// it reads, though, so a list missing from loaded JSON stays null.
        /// </summary>
        [DataMember]
        public List<string> Handles { get; set; } = new List<string>();

        [DataMember]
        public List<string> Layers { get; set; } = new List<string>();

        [DataMember]
        public List<string> EntityTypes { get; set; } = new List<string>();

        [DataMember]
        public List<AiReviewPoint> BoundaryPoints { get; set; } = new List<AiReviewPoint>();

        [DataMember]
        public List<string> GeometryState { get; set; } = new List<string>();
    }

    public sealed partial class AiReviewEnclosedRoom
    {
        public string source { get; set; }

        public AiReviewBounds bounds { get; set; }

        public List<string> geometry_state { get; set; } = new List<string>();

        public string topology_state { get; set; }

        public List<string> seed_handles { get; set; } = new List<string>();

        public List<string> contained_handles { get; set; } = new List<string>();

        public List<string> door_handles { get; set; } = new List<string>();

        public List<string> stair_handles { get; set; } = new List<string>();

        public List<string> wall_handles { get; set; } = new List<string>();

        public List<string> text_handles { get; set; } = new List<string>();

        public string note { get; set; }
    }

    /// <summary>
    /// These are axis-aligned extents in drawing units. Consumers expect MinX ≤ MaxX and MinY ≤
    /// MaxY.
    /// </summary>
    [DataContract]
    public sealed class AiReviewBounds
    {
        [DataMember]
        public double MinX { get; set; }

        [DataMember]
        public double MinY { get; set; }

        [DataMember]
        public double MaxX { get; set; }

        [DataMember]
        public double MaxY { get; set; }
    }

    public sealed class AiReviewLayerRole
    {
        public string Role { get; set; }

        public List<string> Layers { get; set; } = new List<string>();
    }

    public sealed class AiReviewLayerCount
    {
        public string Layer { get; set; }

        public int Count { get; set; }
    }

    public sealed class AiReviewLocalCheck
    {
        public string Name { get; set; }

        public string Level { get; set; }

        public string Message { get; set; }
    }

    public sealed class AiReviewIssueRow
    {
        public string RowType { get; set; }

        public string Handle { get; set; }

        public string ComponentType { get; set; }

        public string SpaceName { get; set; }

        public string ObjectiveFact { get; set; }

        public string Problem { get; set; }

        public string MeasuredValue { get; set; }

        public string ClauseNumber { get; set; }

        public string StandardName { get; set; }

        public string Suggest { get; set; }
    }

    public sealed class AiReviewEntity
    {
        public string Handle { get; set; }

        public string Layer { get; set; }

        public string Type { get; set; }

        public short ColorIndex { get; set; }

        public string layer_role { get; set; }

        public string space_name { get; set; }

        public string space_source { get; set; }

        public string room_id { get; set; }

        public bool semantic_space_confirmed { get; set; }

        public bool dimension_judgement_allowed { get; set; }

        public string Text { get; set; }

        public double TextHeight { get; set; }

        /// <summary>
        /// ScriptIgnore keeps the raw extents and the point list out of JavaScriptSerializer
        /// output. Only the derived width, height, length, area and metrics are sent, which keeps
        /// the entity payload small.
        /// </summary>
        [ScriptIgnore]
        public double MinX { get; set; }

        [ScriptIgnore]
        public double MinY { get; set; }

        [ScriptIgnore]
        public double MaxX { get; set; }

        [ScriptIgnore]
        public double MaxY { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public double Length { get; set; }

        public double Area { get; set; }

        public bool IsClosed { get; set; }

        public List<string> space_geometry_state { get; set; } = new List<string>();

        public List<string> geometry_state { get; set; } = new List<string>();

        /// <summary>
        /// Initialized non-null so that per-entity metrics can be assigned without a null check.
        /// Unset metrics serialize as 0, so a zero width cannot be told apart from a width that was
        /// never measured.
        /// </summary>
        public AiReviewMeasuredMetrics measured_metrics { get; set; } = new AiReviewMeasuredMetrics();

        [ScriptIgnore]
        public List<AiReviewPoint> Points { get; set; } = new List<AiReviewPoint>();
    }

    /// <summary>
    /// All widths and depths here are in millimetres, unlike the metre-based rule limits. For
    /// example, a 1400 mm door must be compared with 1.40 m.
    /// </summary>
    public sealed class AiReviewMeasuredMetrics
    {
        public double door_clear_width_mm { get; set; }

        public double window_clear_width_mm { get; set; }

        public double stair_flight_clear_width_mm { get; set; }

        public double stair_platform_depth_mm { get; set; }

        public double wall_segment_clear_distance_mm { get; set; }

        public double passage_width_mm { get; set; }

        public string dimension_reliability { get; set; }
    }

    [DataContract]
    public sealed class AiReviewPoint
    {
        [DataMember]
        public double X { get; set; }

        [DataMember]
        public double Y { get; set; }
    }

    /// <summary>
    /// Persists per-user settings as one JSON file under the local application data folder. Each
    /// call to Save overwrites the whole file, and the last writer wins.
    /// </summary>
    private sealed class SingleBuildingStateStore
    {
#if GSTARCAD
        private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLor", "smart-singlebuilding-gstarcad.json");
#else
        private readonly string _path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PelraLor", "smart-singlebuilding-autocad.json");
#endif

        /// <summary>
        /// Returns null when no settings file exists yet, so callers must handle a first run. A
        /// file that is unreadable or malformed is not caught here and surfaces as a serializer
        /// exception.
        /// </summary>
        public SingleBuildingState Load()
        {
            if (!File.Exists(_path)) return null;
            using (var stream = File.OpenRead(_path))
            {
                return new DataContractJsonSerializer(typeof(SingleBuildingState)).ReadObject(stream) as SingleBuildingState;
            }
        }

        /// <summary>
        /// Directory.CreateDirectory does nothing when the folder already exists, so calling it on
        /// every save is harmless. It must run before File.Create, which fails if the folder is
        /// missing.
        /// </summary>
        public void Save(SingleBuildingState state)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(_path));
            // File.Create truncates the existing file before writing. If serialization fails
            // partway, the previous settings are lost.
            using (var stream = File.Create(_path))
            {
                // A null state is written as a fresh default object, so the file never holds a
                // JSON null that Load would then read back as null.
                new DataContractJsonSerializer(typeof(SingleBuildingState)).WriteObject(stream, state ?? new SingleBuildingState());
            }
        }
    }

    /// <summary>
    /// Limits for one building type. Compartment areas are in square metres, direct and bag
    /// (dead-end corridor) distances are in metres, OccupantAreaPerPerson is in square metres per
    /// person, and WidthPerHundred is metres of exit width per 100 occupants. A value of 0 in
    /// OccupantAreaPerPerson or WidthPerHundred means the type is not sized by that formula, so any
    /// division by these fields must check for zero first.
    /// </summary>
    private sealed class EvacuationRule
    {
        public string ProjectType { get; set; }
        public string ClauseNumber { get; set; }
        public string ClauseTitle { get; set; }
        public double CompartmentAreaLimitWithSprinkler { get; set; }
        public double CompartmentAreaLimitWithoutSprinkler { get; set; }
        public double DirectDistanceWithSprinkler { get; set; }
        public double DirectDistanceWithoutSprinkler { get; set; }
        public double BagDistanceWithSprinkler { get; set; }
        public double BagDistanceWithoutSprinkler { get; set; }
        /// <summary>
        /// Occupants are the floor area divided by this value. For example, 900 m² of office at 9
        /// m² per person gives 100 people. At the catering value of 1.3, the same 900 m² gives
        /// about 692 people.
        /// </summary>
        public double OccupantAreaPerPerson { get; set; }
        /// <summary>
        /// Required exit width is occupants / 100 × this value. For example, 692 catering occupants
        /// at 1.3 need 6.92 × 1.3 ≈ 9.0 m. Residential entries set this to 0 because their notes
        /// exclude the per-hundred width formula.
        /// </summary>
        public double WidthPerHundred { get; set; }
        public IReadOnlyList<string> Notes { get; set; }
    }

    private static class EvacuationRuleCatalog
    {
        /// <summary>
        /// Rules are keyed by project type with an ordinal, case-insensitive comparer. Each entry's
        /// ProjectType repeats its key, and the two must stay identical because callers may read
        /// either one.
        /// </summary>
        private static readonly IReadOnlyDictionary<string, EvacuationRule> Rules = new Dictionary<string, EvacuationRule>(StringComparer.OrdinalIgnoreCase)
        {
            ["办公"] = new EvacuationRule
            {
                ProjectType = "办公",
                ClauseNumber = "GB 55037-2022 7.1.3、7.1.4、7.4.7；GB 50016-2014(2018版) 5.5",
                ClauseTitle = "办公建筑疏散距离、净宽和出口条件校核",
                CompartmentAreaLimitWithSprinkler = 2500,
                CompartmentAreaLimitWithoutSprinkler = 1500,
                DirectDistanceWithSprinkler = 40,
                DirectDistanceWithoutSprinkler = 35,
                BagDistanceWithSprinkler = 22,
                BagDistanceWithoutSprinkler = 20,
                OccupantAreaPerPerson = 9,
                WidthPerHundred = 1,
                Notes = new[] { "房间内任一点至房间疏散门的疏散距离，不应大于袋形走道两侧或尽端房间疏散门至最近安全出口的最大允许疏散距离。", "疏散距离应沿疏散走道、通道测量，不得穿越房间、防火分区、楼梯间以外空间。", "办公项目按公共建筑百人疏散宽度和最小净宽要求复核。" }
            },
            ["餐饮"] = new EvacuationRule
            {
                ProjectType = "餐饮",
                ClauseNumber = "GB 55037-2022 7.1.3、7.1.4、7.4.7；GB 50016-2014(2018版) 5.5",
                ClauseTitle = "餐饮及人员密集场所疏散距离、净宽和出口条件校核",
                CompartmentAreaLimitWithSprinkler = 2500,
                CompartmentAreaLimitWithoutSprinkler = 1500,
                DirectDistanceWithSprinkler = 30,
                DirectDistanceWithoutSprinkler = 25,
                BagDistanceWithSprinkler = 22,
                BagDistanceWithoutSprinkler = 20,
                OccupantAreaPerPerson = 1.3,
                WidthPerHundred = 1.3,
                Notes = new[] { "餐饮、歌舞娱乐等人员密集场所应从严校核疏散门净宽和安全出口数量。", "控制疏散门至最近安全出口的距离时，应同时考虑袋形走道和两个安全出口之间两种场景。", "人员密集公共场所疏散门净宽度按不小于 1.40m 从严控制。" }
            },
            ["商业"] = new EvacuationRule
            {
                ProjectType = "商业",
                ClauseNumber = "GB 55037-2022 7.1.3、7.1.4、7.4.7；GB 50016-2014(2018版) 5.5",
                ClauseTitle = "商业建筑疏散距离、净宽和出口条件校核",
                CompartmentAreaLimitWithSprinkler = 4000,
                CompartmentAreaLimitWithoutSprinkler = 2000,
                DirectDistanceWithSprinkler = 37.5,
                DirectDistanceWithoutSprinkler = 30,
                BagDistanceWithSprinkler = 20,
                BagDistanceWithoutSprinkler = 15,
                OccupantAreaPerPerson = 4,
                WidthPerHundred = 1,
                Notes = new[] { "商业建筑营业厅应按营业厅建筑的人员密度、疏散距离和净宽要求进行核算。", "首层外门总净宽应按疏散人数最多一层的人数计算；仅服务本层的外门方可按本层人数计算。" }
            },
            ["旅馆"] = new EvacuationRule
            {
                ProjectType = "旅馆",
                ClauseNumber = "GB 55037-2022 7.1.3、7.1.4、7.4.4、7.4.7；GB 50016-2014(2018版) 5.5",
                ClauseTitle = "旅馆宿舍类建筑疏散距离、净宽和楼梯形式校核",
                CompartmentAreaLimitWithSprinkler = 2500,
                CompartmentAreaLimitWithoutSprinkler = 1500,
                DirectDistanceWithSprinkler = 35,
                DirectDistanceWithoutSprinkler = 30,
                BagDistanceWithSprinkler = 20,
                BagDistanceWithoutSprinkler = 15,
                OccupantAreaPerPerson = 8,
                WidthPerHundred = 1,
                Notes = new[] { "旅馆、宿舍客房层应重点核算袋形走道尽端房间至最近安全出口的距离。", "多层旅馆建筑、宿舍建筑的室内疏散楼梯应按封闭楼梯间要求复核。" }
            },
            ["特殊公共"] = new EvacuationRule
            {
                ProjectType = "特殊公共",
                ClauseNumber = "GB 55037-2022 7.4.1、7.4.2、7.4.4、7.6；GB 50016-2014(2018版) 5.5",
                ClauseTitle = "医疗、教学、托幼、养老类建筑疏散条件校核",
                CompartmentAreaLimitWithSprinkler = 2500,
                CompartmentAreaLimitWithoutSprinkler = 1500,
                DirectDistanceWithSprinkler = 35,
                DirectDistanceWithoutSprinkler = 30,
                BagDistanceWithSprinkler = 20,
                BagDistanceWithoutSprinkler = 15,
                OccupantAreaPerPerson = 8,
                WidthPerHundred = 1,
                Notes = new[] { "托儿所、幼儿园、老年人照料设施、医疗建筑、教学建筑应重点校核单安全出口和单疏散门适用条件。", "位于走道尽端的儿童活动场所、老年人活动场所、治疗室、病房和教学用房，疏散门数量不应少于 2 个。", "高层病房楼和满足条件的老年人照料设施还应复核避难间设置要求。 " }
            },
            ["观演建筑"] = new EvacuationRule
            {
                ProjectType = "观演建筑",
                ClauseNumber = "GB 55037-2022 7.4.6；7.1.4",
                ClauseTitle = "剧场、电影院、礼堂、体育馆及多功能厅疏散门和人数校核",
                CompartmentAreaLimitWithSprinkler = 2500,
                CompartmentAreaLimitWithoutSprinkler = 1500,
                DirectDistanceWithSprinkler = 30,
                DirectDistanceWithoutSprinkler = 25,
                BagDistanceWithSprinkler = 18.75,
                BagDistanceWithoutSprinkler = 15,
                OccupantAreaPerPerson = 0,
                WidthPerHundred = 1,
                Notes = new[] { "剧场、电影院、礼堂和体育馆观众厅或多功能厅的疏散门不应少于 2 个。", "容纳人数大于 2000 人时，其超过 2000 人的部分，每个疏散门平均疏散人数不应大于 400 人。", "有固定座位场所的疏散人数宜按座位数×1.1取值；当前无座位参数时请直接录入人数。" }
            },
            ["住宅"] = new EvacuationRule
            {
                ProjectType = "住宅",
                ClauseNumber = "GB 55037-2022 7.1.4、7.5.1~7.5.4；GB 50016-2014(2018版) 5.5.29/5.5.30",
                ClauseTitle = "住宅建筑最小净宽、户门至最近安全出口直线距离和安全出口数量校核",
                CompartmentAreaLimitWithSprinkler = 2500,
                CompartmentAreaLimitWithoutSprinkler = 1500,
                DirectDistanceWithSprinkler = 12.5,
                DirectDistanceWithoutSprinkler = 10,
                BagDistanceWithSprinkler = 18.75,
                BagDistanceWithoutSprinkler = 15,
                OccupantAreaPerPerson = 0,
                WidthPerHundred = 0,
                Notes = new[] { "住宅建筑不套用百人疏散宽度公式，仅校核最小净宽、户门至最近安全出口直线距离和安全出口数量。", "住宅疏散距离应按表5.5.29分“位于两个安全出口之间”和“袋形走道两侧或尽端”两类场景控制。", "敞开式外廊户门可在表值基础上增加5m；敞开楼梯间场景应按条文进行减值复核。" }
            }
        };

        /// <summary>
        /// Blank, whitespace-only or unknown project types all fall back to the office rule, so
        /// this never returns null and never throws for a missing key. Keys are trimmed and matched
        /// case-insensitively. For example, " 办公 " resolves to the office entry, and an unlisted
        /// type such as "工业" also resolves to it.
        /// </summary>
        public static EvacuationRule Resolve(string projectType)
        {
            // Trimming happens before lookup, so padded input from a settings file or a form field
            // still matches a catalog key.
            var key = string.IsNullOrWhiteSpace(projectType) ? "办公" : projectType.Trim();
            if (Rules.TryGetValue(key, out var rule))
            {
                return rule;
            }

            // Indexing directly is safe only while the catalog keeps an "办公" entry. Removing or
            // renaming that key turns every fallback into a KeyNotFoundException.
            return Rules["办公"];
        }
    }
}
