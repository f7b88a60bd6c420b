/*
 * Backs a staircase drafting panel: it keeps one shared dialog, loads and saves a stair profile
 * and an item list through a data store, and inserts stair drawings into the active CAD document.
 * Loading a profile falls back from the stored profile to the first stored item and then to a
 * built-in default, and each result passes through section defaults. Generating a detail saves the
 * profile and asks for a base point, using the stored next insert point as the default. When
 * several floors are defined, the profile is expanded into one section profile per floor before
 * rendering. The renderer's next base point is then stored, so the next insertion can continue
 * from it. Two diagnostic exports read the user's selection inside a document lock and a
 * transaction, and write UTF-8 text reports to the runtime data directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Web;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;
using GrxCAD.ApplicationServices;
using GrxCAD.Colors;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;
using GrxCAD.Runtime;
using Application = GrxCAD.ApplicationServices.Application;

namespace Bribevo.Host.GstarCAD
{
    /// <summary>
    /// 智慧楼梯服务。
    /// </summary>
    internal sealed partial class GcadCadSmartStairService
    {
        /// <summary>
        /// Static, so every service instance shares one dialog. It is built with the service that
        /// first created it and reused while it is not disposed.
        /// </summary>
        private static GcadCadSmartStairDialog _dialog;

        /// <summary>
        /// Supplies the point prompt and the message output used by the generators. A null
        /// constructor argument is replaced with a fresh environment.
        /// </summary>
        private readonly GcadCadHostEnvironment _environment;
        /// <summary>
        /// Persists the profile, the item list, templates and the next insert point that the
        /// methods below read and write.
        /// </summary>
        private readonly StairDataStore _store;

        public GcadCadSmartStairService(GcadCadHostEnvironment environment)
        {
            _environment = environment ?? new GcadCadHostEnvironment();
            _store = new StairDataStore();
        }

        public void ShowPanel()
        {
            // A closed form is disposed, so a new dialog is built only when the old one is gone.
            // Otherwise its state is kept.
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new GcadCadSmartStairDialog(this);
            }

            // Reloads the stored profile on every call, so a reused dialog shows what was last
            // saved rather than its own unsaved edits.
            _dialog.LoadProfile(LoadProfile());
            if (!_dialog.Visible)
            {
                _dialog.Show();
            }

            // Showing a form does not change its window state, so a minimized panel is restored
            // here before it is brought forward.
            if (_dialog.WindowState == FormWindowState.Minimized)
            {
                _dialog.WindowState = FormWindowState.Normal;
            }

            _dialog.BringToFront();
        }

        /// <summary>
        /// Fallback order is: stored profile, then a profile built from the first stored item, then
        /// the default. Every branch passes through EnforceSectionDefaults, so callers always get
        /// section defaults applied.
        /// </summary>
        public GcadCadSmartStairProfile LoadProfile()
        {
            var profile = _store.LoadProfile();
            if (profile != null)
            {
                return EnforceSectionDefaults(profile);
            }

            // The stored profile was just found to be null, so the first item here can only come
            // from the stored item list.
            var firstItem = LoadItems().FirstOrDefault();
            if (firstItem != null)
            {
                return EnforceSectionDefaults(CreateProfileFromItem(firstItem));
            }

            return EnforceSectionDefaults(GcadCadSmartStairProfile.CreateDefault());
        }

        public void SaveProfile(GcadCadSmartStairProfile profile)
        {
            var normalized = EnforceSectionDefaults(profile);
            // The timestamp uses local time and the current culture's formatting of the fixed
            // pattern.
            normalized.UpdatedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            _store.SaveProfile(normalized);
            // Replaces the whole item list with a single item derived from this profile, so any
            // other stored items are overwritten on each save.
            _store.SaveItems(new List<StairItem> { CreateItemFromProfile(normalized) });
        }

        public GcadCadSmartStairProfile ResetProfile()
        {
            // The default is persisted immediately, so a reset survives even if the caller never
            // saves again.
            var profile = EnforceSectionDefaults(GcadCadSmartStairProfile.CreateDefault());
            SaveProfile(profile);
            return profile;
        }

        public GcadCadSmartStairProfile LoadTemplate(string path)
        {
            // A missing or unreadable template yields the plain default. Unlike LoadProfile, this
            // result is not passed through EnforceSectionDefaults.
            return _store.LoadTemplate(path) ?? GcadCadSmartStairProfile.CreateDefault();
        }

        public void SaveTemplate(GcadCadSmartStairProfile profile, string path)
        {
            // Templates are stored after Normalize only, not after EnforceSectionDefaults.
            _store.SaveTemplate(GcadCadSmartStairProfile.Normalize(profile), path);
        }

        public void ExportProfile(GcadCadSmartStairProfile profile, string path)
        {
            var normalized = GcadCadSmartStairProfile.Normalize(profile);
            var ext = Path.GetExtension(path);
            // The extension check ignores case, so ".TXT" also produces the readable report. Every
            // other extension is written in template format by the store.
            if (string.Equals(ext, ".txt", StringComparison.OrdinalIgnoreCase))
            {
                var lines = new StringBuilder();
                lines.AppendLine("楼梯剖面详图参数导出");
                lines.AppendLine("更新时间: " + normalized.UpdatedTime);
                lines.AppendLine("详图比例: " + normalized.DetailScale);
                lines.AppendLine("图纸类型: " + normalized.DrawingType);
                lines.AppendLine("跑式: " + normalized.RunType);
                // Millimetre values are rounded to whole numbers with the invariant culture, so
                // the output does not depend on regional settings. For example, 2999.6 is written
                // as "3000".
                lines.AppendLine("总层高: " + normalized.TotalFloorHeight.ToString("0", CultureInfo.InvariantCulture) + " mm");
                lines.AppendLine("踏面数量: " + normalized.TreadCount.ToString(CultureInfo.InvariantCulture));
                lines.AppendLine("踢面总数: " + normalized.GetRiserCount().ToString(CultureInfo.InvariantCulture));
                lines.AppendLine("踏步高度 h: " + normalized.RiserHeight.ToString("0", CultureInfo.InvariantCulture) + " mm");
                lines.AppendLine("踏步宽度 b: " + normalized.TreadDepth.ToString("0", CultureInfo.InvariantCulture) + " mm");
                lines.AppendLine("梯段总高度 H: " + normalized.GetComputedTotalHeight().ToString("0", CultureInfo.InvariantCulture) + " mm");
                lines.AppendLine("梯段总长 L: " + normalized.GetComputedRunLength().ToString("0", CultureInfo.InvariantCulture) + " mm");
                lines.AppendLine("楼层平台进深: " + normalized.FloorPlatformDepth.ToString("0", CultureInfo.InvariantCulture) + " mm");
                lines.AppendLine("休息平台进深: " + normalized.RestPlatformDepth.ToString("0", CultureInfo.InvariantCulture) + " mm");
                lines.AppendLine("梯井净宽: " + normalized.WellWidth.ToString("0", CultureInfo.InvariantCulture) + " mm");
                lines.AppendLine("说明: " + normalized.NoteText);
                // WriteAllText overwrites any existing file at the path.
                File.WriteAllText(path, lines.ToString(), Encoding.UTF8);
                return;
            }

            // Non-text exports reuse the template writer, so an exported file can be opened again
            // with LoadTemplate.
            _store.SaveTemplate(normalized, path);
        }

        public string BuildPreviewSummary(GcadCadSmartStairProfile profile)
        {
            var normalized = GcadCadSmartStairProfile.Normalize(profile);
            // Produces one summary line. Each measurement is formatted with "0", so a riser height
            // of 157.4 appears as "h=157".
            return string.Format(
                CultureInfo.InvariantCulture,
                "{0} | h={1:0} b={2:0} | 踢面={3} | H={4:0}mm | L={5:0}mm",
                normalized.RunType,
                normalized.RiserHeight,
                normalized.TreadDepth,
                normalized.GetRiserCount(),
                normalized.GetComputedTotalHeight(),
                normalized.GetComputedRunLength());
        }

        /// <summary>
        /// Returns the renderer's Count. It returns 0 when the user cancels the base point prompt.
        /// </summary>
        public int GenerateDetail(GcadCadSmartStairProfile profile)
        {
            var normalized = EnforceSectionDefaults(profile);
            // The active level is saved before the fixed beam and slab sizes are assigned below.
            // Those sizes and the profile are then persisted before the prompt, so a cancelled
            // prompt still leaves them saved.
            normalized.SaveCurrentToActiveLevel();
            normalized.BeamWidth = 200;
            normalized.BeamHeight = 400;
            normalized.StairSlabThickness = 100;
            SaveProfile(normalized);

            // The stored next insert point is offered as the prompt's default, so consecutive runs
            // can continue where the last insertion ended.
            var savedBasePoint = _store.LoadNextInsertPoint();
            var basePoint = _environment.DraftingService.PromptForPoint("请选择楼梯平面插入基点", savedBasePoint);
            if (basePoint == null)
            {
                return 0;
            }

            var profiles = BuildSectionProfiles(normalized);
            // Several floor profiles are drawn as aligned stacked sections. A single floor draws
            // the normalized profile itself, not the cloned section profile in the list.
            var result = profiles.Count > 1
                ? StairPlanRenderer.InsertAlignedStackedSections(
                    profiles,
                    new Point3d(basePoint.X, basePoint.Y, 0))
                : StairPlanRenderer.InsertPlan(
                    normalized,
                    new Point3d(basePoint.X, basePoint.Y, 0));

            // The next base point and the report are updated only when something was inserted. The
            // Z value is dropped because the store keeps 2D points.
            if (result.Count > 0)
            {
                _store.SaveNextInsertPoint(new CadPoint(result.NextBasePoint.X, result.NextBasePoint.Y));
                _environment.MessageService.WriteMessage(
                    "智慧楼梯平面生成完成。" + Environment.NewLine +
                    "宽: " + Math.Round(result.TotalWidth).ToString("0", CultureInfo.InvariantCulture) + Environment.NewLine +
                    "高: " + Math.Round(result.TotalHeight).ToString("0", CultureInfo.InvariantCulture) + Environment.NewLine +
                    "建议下一基点: " + Math.Round(result.NextBasePoint.X).ToString("0", CultureInfo.InvariantCulture) + "," +
                    Math.Round(result.NextBasePoint.Y).ToString("0", CultureInfo.InvariantCulture));
            }

            return result.Count;
        }

        /// <summary>
        /// Expands one profile into per-floor copies: always a first floor, then second, standard,
        /// top and an optional machine room when more than one floor is defined.
        /// </summary>
        private static List<GcadCadSmartStairProfile> BuildSectionProfiles(GcadCadSmartStairProfile profile)
        {
            var normalized = EnforceSectionDefaults(profile);
            normalized.EnsureLevelParameters();
            normalized.SaveCurrentToActiveLevel();

            // Each floor takes its parameters from the first level in its preference list that has
            // stored values. If only First has values, then Second, Standard and Top all draw with
            // First's parameters.
            var firstSource = ResolveLevelSource(normalized, "First", "Second", "Standard", "Top", "Machine");
            var secondSource = ResolveLevelSource(normalized, "Second", "Standard", "First", "Top", "Machine");
            var standardSource = ResolveLevelSource(normalized, "Standard", "Second", "First", "Top", "Machine");
            var topSource = ResolveLevelSource(normalized, "Top", "Standard", "Second", "First", "Machine");

            var profiles = new List<GcadCadSmartStairProfile>
            {
                CreateSectionProfile(normalized, GcadCadSmartStairProfile.FloorFirst, firstSource)
            };

            // A profile with no other stored level and no standard range wider than one level is
            // drawn as a single first-floor section.
            if (!HasMultiFloorDefinition(normalized))
            {
                return profiles;
            }

            profiles.Add(CreateSectionProfile(normalized, GcadCadSmartStairProfile.FloorSecond, secondSource));

            // Standard floors start at level 3 or later, and the end is clamped up to the start. A
            // range of 2 to 5 becomes 3, 4 and 5, giving three identical standard sections. A
            // range of 6 to 4 becomes 6 to 6, giving one section. In the multi-floor branch at
            // least one standard section is therefore always added.
            var standardStart = Math.Max(3, normalized.StandardFloorStartLevel);
            var standardEnd = Math.Max(standardStart, normalized.StandardFloorEndLevel);
            for (var level = standardStart; level <= standardEnd; level++)
            {
                profiles.Add(CreateSectionProfile(normalized, GcadCadSmartStairProfile.FloorStandard, standardSource));
            }

            profiles.Add(CreateSectionProfile(normalized, GcadCadSmartStairProfile.FloorTop, topSource));

            // The machine room is added only when its own values are stored, and it never borrows
            // another level's parameters.
            if (HasStoredValues(normalized.MachineRoomFloorParameters))
            {
                profiles.Add(CreateSectionProfile(normalized, GcadCadSmartStairProfile.FloorMachine, GcadCadSmartStairProfile.FloorMachine));
            }

            return profiles;
        }

        private static bool HasMultiFloorDefinition(GcadCadSmartStairProfile profile)
        {
            if (profile == null)
            {
                return false;
            }

            // First-floor values alone never count as multi-floor. The range test uses the raw
            // levels, so start 3 and end 3 does not count, while start 3 and end 4 does.
            return HasStoredValues(profile.SecondFloorParameters) ||
                   HasStoredValues(profile.StandardFloorParameters) ||
                   HasStoredValues(profile.TopFloorParameters) ||
                   HasStoredValues(profile.MachineRoomFloorParameters) ||
                   profile.StandardFloorEndLevel > profile.StandardFloorStartLevel;
        }

        private static bool HasStoredValues(GcadCadSmartStairProfile.StairLevelParameters parameters)
        {
            // Null parameter sets are treated as empty.
            return parameters != null && parameters.HasStoredValues;
        }

        private static string ResolveLevelSource(GcadCadSmartStairProfile profile, params string[] preferredLevels)
        {
            // A null profile or null list falls back to FloorFirst. An empty list also ends at
            // FloorFirst through the check at the bottom.
            if (profile == null || preferredLevels == null)
            {
                return GcadCadSmartStairProfile.FloorFirst;
            }

            for (var i = 0; i < preferredLevels.Length; i++)
            {
                if (LevelHasStoredValues(profile, preferredLevels[i]))
                {
                    return preferredLevels[i];
                }
            }

            // When no candidate has stored values, the first candidate is used, which is the
            // floor's own level in every call above.
            return preferredLevels.Length > 0
                ? preferredLevels[0]
                : GcadCadSmartStairProfile.FloorFirst;
        }

        private static bool LevelHasStoredValues(GcadCadSmartStairProfile profile, string levelKey)
        {
            if (profile == null)
            {
                return false;
            }

            // A null key becomes empty and falls to the default case. The keys are compared
            // exactly, so a key differing only in case returns false.
            switch (levelKey ?? string.Empty)
            {
                case GcadCadSmartStairProfile.FloorFirst:
                    return HasStoredValues(profile.FirstFloorParameters);
                case GcadCadSmartStairProfile.FloorSecond:
                    return HasStoredValues(profile.SecondFloorParameters);
                case GcadCadSmartStairProfile.FloorStandard:
                    return HasStoredValues(profile.StandardFloorParameters);
                case GcadCadSmartStairProfile.FloorTop:
                    return HasStoredValues(profile.TopFloorParameters);
                case GcadCadSmartStairProfile.FloorMachine:
                    return HasStoredValues(profile.MachineRoomFloorParameters);
                default:
                    return false;
            }
        }

        private static GcadCadSmartStairProfile CreateSectionProfile(GcadCadSmartStairProfile source, string floorType, string parameterSource)
        {
            // Each section works on its own deep copy, so changing one floor's level or sizes
            // never affects the source or the other sections.
            var item = CloneProfile(source);
            item.SetActiveParameterLevel(parameterSource);
            item.FloorType = floorType;
            // These assignments come after SetActiveParameterLevel, so the fixed 200 by 400 beam
            // and 100 slab sizes win over whatever the chosen level loaded.
            item.BeamWidth = 200;
            item.BeamHeight = 400;
            item.StairSlabThickness = 100;
            item.PlatformSlabThickness = 100;
            return item;
        }

        private static GcadCadSmartStairProfile CloneProfile(GcadCadSmartStairProfile profile)
        {
            using (var stream = new MemoryStream())
            {
                // Copies by a JSON round trip, so only members in the data contract are carried
                // over. A null input or a result that is not a profile both yield a default
                // profile.
                var serializer = new DataContractJsonSerializer(typeof(GcadCadSmartStairProfile));
                serializer.WriteObject(stream, profile ?? GcadCadSmartStairProfile.CreateDefault());
                stream.Position = 0;
                return serializer.ReadObject(stream) as GcadCadSmartStairProfile ?? GcadCadSmartStairProfile.CreateDefault();
            }
        }

        /// <summary>
        /// Unlike GenerateDetail, this does not save the profile and draws one section from the
        /// normalized profile. It shares the same stored next insert point, so either generator
        /// continues from the other's last position.
        /// </summary>
        public int GenerateOpenSourceDetail(GcadCadSmartStairProfile profile)
        {
            var normalized = GcadCadSmartStairProfile.Normalize(profile);
            var savedBasePoint = _store.LoadNextInsertPoint();
            var basePoint = _environment.DraftingService.PromptForPoint("请选择开源楼梯剖面插入基点", savedBasePoint);
            if (basePoint == null)
            {
                return 0;
            }

            var result = OpenSourceSectionRenderer.InsertSection(
                normalized,
                new Point3d(basePoint.X, basePoint.Y, 0));

            if (result.Count > 0)
            {
                _store.SaveNextInsertPoint(new CadPoint(result.NextBasePoint.X, result.NextBasePoint.Y));
                _environment.MessageService.WriteMessage(
                    "开源楼梯剖面生成完成。" + Environment.NewLine +
                    "总进深: " + Math.Round(result.TotalWidth).ToString("0", CultureInfo.InvariantCulture) + Environment.NewLine +
                    "总高度: " + Math.Round(result.TotalHeight).ToString("0", CultureInfo.InvariantCulture));
            }

            return result.Count;
        }

        public string ExportSelectedStairGeometryReport()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null || document.Editor == null)
            {
                return "当前没有活动图纸，无法导出楼梯几何诊断。";
            }

            var options = new PromptSelectionOptions
            {
                MessageForAdding = "\n请选择需要诊断的楼梯对象，可框选整段楼梯: "
            };

            var selection = document.Editor.GetSelection(options);
            // A cancelled or empty selection returns a message without creating any file.
            if (selection.Status != PromptStatus.OK || selection.Value == null || selection.Value.Count <= 0)
            {
                return "未选择楼梯对象，已取消几何诊断。";
            }

            var runtimeDir = SmartPrintConfigurationCatalog.GetRuntimeDataDirectory();
            // The file name carries the time down to the second, so two exports within the same
            // second write to the same file.
            var outputPath = Path.Combine(runtimeDir,
                "smartstair-geometry-" + DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) + ".txt");

            var sb = new StringBuilder();
            var segments = new List<GeometrySegmentRecord>();
            var points = new List<GeometryPointRecord>();
            // Layer names are counted without regard to case, so "Stair" and "STAIR" add to one
            // total.
            var summaryByLayer = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // The document is locked and entities are opened for read. Committing only ends the
            // transaction and makes no drawing changes.
            using (document.LockDocument())
            {
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    sb.AppendLine("智慧楼梯几何诊断");
                    sb.AppendLine("时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                    sb.AppendLine("图纸: " + document.Name);
                    sb.AppendLine("选择数量: " + selection.Value.Count.ToString(CultureInfo.InvariantCulture));
                    sb.AppendLine();
                    sb.AppendLine("==== 实体树 ====");

                    var rootIndex = 0;
                    foreach (SelectedObject selectedObject in selection.Value)
                    {
                        if (selectedObject == null)
                        {
                            continue;
                        }

                        // Selected objects that are not entities are skipped without using up a
                        // tag number.
                        var entity = transaction.GetObject(selectedObject.ObjectId, OpenMode.ForRead, false) as Entity;
                        if (entity == null)
                        {
                            continue;
                        }

                        // Tags count only the entities actually reported: E01, E02, and so on. The
                        // "00" format still shows larger counts in full, such as E100.
                        rootIndex++;
                        // Each top-level entity starts with the identity transform at depth 0. All
                        // entities feed the same segment, point and layer collections, which the
                        // summary sections below read.
                        AppendEntityGeometryReport(
                            sb,
                            transaction,
                            entity,
                            Matrix3d.Identity,
                            0,
                            "E" + rootIndex.ToString("00", CultureInfo.InvariantCulture),
                            segments,
                            points,
                            summaryByLayer);
                    }

                    // The summary, segment list and point list are written after the entity tree,
                    // while still inside the transaction.
                    AppendSummarySection(sb, summaryByLayer, segments, points);
                    AppendSegmentSection(sb, segments);
                    AppendPointSection(sb, points);

                    transaction.Commit();
                }
            }

            // The output folder is created first, so a missing runtime directory does not make the
            // write fail.
            var outputDir = Path.GetDirectoryName(outputPath);
            if (!string.IsNullOrWhiteSpace(outputDir))
            {
                Directory.CreateDirectory(outputDir);
            }

            File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
            return "楼梯几何诊断已导出: " + outputPath;
        }

        public string ExportSelectedConcretePatternSample()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null || document.Editor == null)
            {
                return "当前没有活动图纸，无法采集混凝土图例。";
            }

            var options = new PromptSelectionOptions
            {
                MessageForAdding = "\n请框选混凝土图例或填充样例: "
            };

            var selection = document.Editor.GetSelection(options);
            if (selection.Status != PromptStatus.OK || selection.Value == null || selection.Value.Count <= 0)
            {
                return "未选择混凝土图例，已取消采集。";
            }

            var runtimeDir = SmartPrintConfigurationCatalog.GetRuntimeDataDirectory();
            var stamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            var outputPath = Path.Combine(runtimeDir,
                "smartstair-concrete-sample-" + stamp + ".txt");

            var sb = new StringBuilder();
            sb.AppendLine("智慧楼梯混凝土图例采集");
            sb.AppendLine("时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            sb.AppendLine("图纸: " + document.Name);
            sb.AppendLine("选择数量: " + selection.Value.Count.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine();

            using (document.LockDocument())
            {
                using (var transaction = document.Database.TransactionManager.StartTransaction())
                {
                    var index = 0;
                    foreach (SelectedObject selectedObject in selection.Value)
                    {
                        if (selectedObject == null)
                        {
                            continue;
                        }

                        var entity = transaction.GetObject(selectedObject.ObjectId, OpenMode.ForRead, false) as Entity;
                        if (entity == null)
                        {
                            continue;
                        }

                        index++;
                        sb.AppendLine("==== E" + index.ToString("00", CultureInfo.InvariantCulture) + " ====");
                        sb.AppendLine("Type: " + entity.GetType().Name);
                        sb.AppendLine("Layer: " + (entity.Layer ?? string.Empty));
                        sb.AppendLine("Handle: " + entity.Handle.ToString());
                        sb.AppendLine("ColorIndex: " + entity.ColorIndex.ToString(CultureInfo.InvariantCulture));

                        // Pattern details are written only for hatches. Other entities get just
                        // type, layer, handle, colour and extents.
                        var hatch = entity as Hatch;
                        if (hatch != null)
                        {
                            sb.AppendLine("PatternName: " + (hatch.PatternName ?? string.Empty));
                            sb.AppendLine("PatternType: " + hatch.PatternType.ToString());
                            // "0.###" keeps at most three decimals, so 1.23456 prints as "1.235"
                            // and 2 prints as "2".
                            sb.AppendLine("PatternScale: " + hatch.PatternScale.ToString("0.###", CultureInfo.InvariantCulture));
                            sb.AppendLine("PatternAngle: " + hatch.PatternAngle.ToString("0.###", CultureInfo.InvariantCulture));
                        }

                        try
                        {
                            // Reading GeometricExtents can throw for entities without extents. The
                            // catch records that the extents are unavailable and moves on to the
                            // next entity.
                            var extents = entity.GeometricExtents;
                            sb.AppendLine("ExtentsMin: " + FormatPoint(extents.MinPoint));
                            sb.AppendLine("ExtentsMax: " + FormatPoint(extents.MaxPoint));
                        }
                        catch
                        {
                            sb.AppendLine("Extents: Unavailable");
                        }

                        sb.AppendLine();
                    }

                    transaction.Commit();
                }
            }

            // The runtime directory is created before writing, so the first sample also works on a
            // fresh setup.
            Directory.CreateDirectory(runtimeDir);
            File.WriteAllText(outputPath, sb.ToString(), Encoding.UTF8);
            return "混凝土图例采集完成: " + outputPath;
        }

        public List<StairItem> LoadItems()
        {
            // When the store holds no items, a single item is rebuilt from the stored profile.
            // With neither present, the result is an empty list and never null.
            var items = _store.LoadItems();
            if (items.Count > 0)
            {
                return items;
            }

            var profile = _store.LoadProfile();
            if (profile == null)
            {
                return new List<StairItem>();
            }

            return new List<StairItem> { CreateItemFromProfile(profile) };
        }

        public void SaveItems(List<StairItem> items)
        {
            // Items pass through Normalize before being stored.
            _store.SaveItems(Normalize(items));
        }

        public void ClearNextInsertPoint()
        {
            // Storing null removes the default point, so the next generate prompt opens without a
            // suggested base point.
            _store.SaveNextInsertPoint(null);
        }

        public CadPoint GetNextInsertPoint()
        {
            return _store.LoadNextInsertPoint();
        }
    }
}
