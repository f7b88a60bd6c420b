/*
 * Drives the smart stair panel: it stores and loads a stair profile through a data store, writes
 * text exports, and inserts stair drawings in AutoCAD at a point the user picks. One static dialog
 * is reused across service instances, and it gets its profile from LoadProfile, which tries the
 * stored profile, then the first stored item, then built-in defaults. GenerateDetail saves the
 * profile, asks for a base point with the stored next insert point as the default, and splits the
 * profile into one or more per-floor section profiles before inserting them. After a successful
 * insert, the renderer's suggested next base point is stored for the following call. Two
 * diagnostic commands read the user's selection under a document lock and a transaction, then
 * write timestamped UTF-8 text reports to the runtime data directory.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Windows.Forms;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Cad.Abstractions;
using Bribevo.Core.Printing;

namespace Bribevo.Host.AutoCAD
{
    internal sealed partial class AutoCadSmartStairService
    {
        /// <summary>
        /// Static, so every service instance shares one dialog window; it is created again only
        /// when it is null or has been disposed.
        /// </summary>
        private static AutoCadSmartStairDialog _dialog;
        private readonly AutoCadHostEnvironment _environment;
        private readonly StairDataStore _store;

        public AutoCadSmartStairService(AutoCadHostEnvironment environment)
        {
            // A null environment is replaced by a new default one, so the later calls to
            // DraftingService and MessageService have an environment to go through.
            _environment = environment ?? new AutoCadHostEnvironment();
            _store = new StairDataStore();
        }

        public void ShowPanel()
        {
            // The live window is reused, so running the command again brings back the same panel
            // rather than opening a second one.
            if (_dialog == null || _dialog.IsDisposed)
            {
                _dialog = new AutoCadSmartStairDialog(this);
            }

            // The profile is reloaded from storage on every show, even when the window already
            // exists, so unsaved edits in the dialog are replaced by the stored state.
            _dialog.LoadProfile(LoadProfile());
            if (!_dialog.Visible)
            {
                _dialog.Show();
            }

            // BringToFront does not restore a minimized form, so the window state is reset to
            // Normal first.
            if (_dialog.WindowState == FormWindowState.Minimized)
            {
                _dialog.WindowState = FormWindowState.Normal;
            }

            _dialog.BringToFront();
        }

        /// <summary>
        /// Whichever source supplies the profile (stored profile, first stored item or defaults),
        /// it passes through EnforceSectionDefaults, so the dialog always gets the same
        /// post-processing.
        /// </summary>
        public AutoCadSmartStairProfile LoadProfile()
        {
            AutoCadSmartStairProfile profile = _store.LoadProfile();
            if (profile != null)
            {
                return EnforceSectionDefaults(profile);
            }

            // This line runs only when the stored profile is null. LoadItems' own fallback to the
            // stored profile then gives an empty list, so a profile can come from here only when
            // stored items exist.
            StairItem item = LoadItems().FirstOrDefault();
            if (item != null)
            {
                return EnforceSectionDefaults(CreateProfileFromItem(item));
            }

            return EnforceSectionDefaults(AutoCadSmartStairProfile.CreateDefault());
        }

        public void SaveProfile(AutoCadSmartStairProfile profile)
        {
            // EnforceSectionDefaults is applied before stamping and storing, and the same profile
            // is also saved as a one-element item list, which LoadItems later returns.
            AutoCadSmartStairProfile normalized = EnforceSectionDefaults(profile);
            normalized.UpdatedTime = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            _store.SaveProfile(normalized);
            _store.SaveItems(new List<StairItem> { CreateItemFromProfile(normalized) });
        }

        public AutoCadSmartStairProfile ResetProfile()
        {
            // Reset saves the defaults through SaveProfile, so both the profile and the item list
            // are written, and it returns them so the caller can refresh the dialog.
            AutoCadSmartStairProfile defaults = EnforceSectionDefaults(AutoCadSmartStairProfile.CreateDefault());
            SaveProfile(defaults);
            return defaults;
        }

        public AutoCadSmartStairProfile LoadTemplate(string path)
        {
            // When the store gives back null for the path, defaults are returned. Unlike
            // LoadProfile, no EnforceSectionDefaults is applied on this path.
            return _store.LoadTemplate(path) ?? AutoCadSmartStairProfile.CreateDefault();
        }

        public void SaveTemplate(AutoCadSmartStairProfile profile, string path)
        {
            // Templates go through AutoCadSmartStairProfile.Normalize only, not
            // EnforceSectionDefaults.
            _store.SaveTemplate(AutoCadSmartStairProfile.Normalize(profile), path);
        }

        public void ExportProfile(AutoCadSmartStairProfile profile, string path)
        {
            AutoCadSmartStairProfile normalized = AutoCadSmartStairProfile.Normalize(profile);
            // Only a .txt extension, in any letter case, gets the readable report; every other
            // extension, including none, is written in the store's template format.
            string extension = Path.GetExtension(path);
            if (string.Equals(extension, ".txt", StringComparison.OrdinalIgnoreCase))
            {
                var builder = new StringBuilder();
                builder.AppendLine("楼梯剖面详图参数导出");
                builder.AppendLine("更新时间: " + normalized.UpdatedTime);
                builder.AppendLine("详图比例: " + normalized.DetailScale);
                builder.AppendLine("图纸类型: " + normalized.DrawingType);
                builder.AppendLine("跑式: " + normalized.RunType);
                // Lengths use the invariant "0" format, so a floor height of 2975.6 is written as
                // "2976 mm", with no digit grouping and no decimals.
                builder.AppendLine("总层高: " + normalized.TotalFloorHeight.ToString("0", CultureInfo.InvariantCulture) + " mm");
                builder.AppendLine("踏面数量: " + normalized.TreadCount.ToString(CultureInfo.InvariantCulture));
                // Riser count, total height H and run length L are computed by the profile's
                // methods, not read from stored fields, so they always match the current h, b and
                // tread count.
                builder.AppendLine("踢面总数: " + normalized.GetRiserCount().ToString(CultureInfo.InvariantCulture));
                builder.AppendLine("踏步高度 h: " + normalized.RiserHeight.ToString("0", CultureInfo.InvariantCulture) + " mm");
                builder.AppendLine("踏步宽度 b: " + normalized.TreadDepth.ToString("0", CultureInfo.InvariantCulture) + " mm");
                builder.AppendLine("梯段总高度 H: " + normalized.GetComputedTotalHeight().ToString("0", CultureInfo.InvariantCulture) + " mm");
                builder.AppendLine("梯段总长 L: " + normalized.GetComputedRunLength().ToString("0", CultureInfo.InvariantCulture) + " mm");
                builder.AppendLine("楼层平台进深: " + normalized.FloorPlatformDepth.ToString("0", CultureInfo.InvariantCulture) + " mm");
                builder.AppendLine("休息平台进深: " + normalized.RestPlatformDepth.ToString("0", CultureInfo.InvariantCulture) + " mm");
                builder.AppendLine("梯井净宽: " + normalized.WellWidth.ToString("0", CultureInfo.InvariantCulture) + " mm");
                builder.AppendLine("说明: " + normalized.NoteText);
                // Encoding.UTF8 writes a byte order mark at the start of the file along with the
                // UTF-8 text.
                File.WriteAllText(path, builder.ToString(), Encoding.UTF8);
                return;
            }

            _store.SaveTemplate(normalized, path);
        }

        public string BuildPreviewSummary(AutoCadSmartStairProfile profile)
        {
            AutoCadSmartStairProfile normalized = AutoCadSmartStairProfile.Normalize(profile);
            // Numbers are rounded to whole millimetres with the invariant culture; for example, a
            // riser height of 150.4 and a tread depth of 280 appear as "h=150 b=280".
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

        public int GenerateDetail(AutoCadSmartStairProfile profile)
        {
            AutoCadSmartStairProfile normalized = EnforceSectionDefaults(profile);
            // SaveCurrentToActiveLevel runs before the three fixed dimensions below are set, and
            // SaveProfile runs after, so the saved profile carries 200, 400 and 100 whatever the
            // dialog sent for those fields.
            normalized.SaveCurrentToActiveLevel();
            normalized.BeamWidth = 200d;
            normalized.BeamHeight = 400d;
            normalized.StairSlabThickness = 100d;
            // The profile is saved before the point prompt, so edited settings are kept even if
            // the user then cancels the pick.
            SaveProfile(normalized);
            CadPoint previousBasePoint = _store.LoadNextInsertPoint();
            // The stored next insert point is offered as the default; it is null after
            // ClearNextInsertPoint.
            CadPoint picked = _environment.DraftingService.PromptForPoint("请选择楼梯平面插入基点", previousBasePoint);
            // A null point means the pick was cancelled. Nothing is drawn, the stored next point
            // is left as it was, and 0 is returned.
            if (picked == null)
            {
                return 0;
            }

            // With more than one section, the stacked renderer gets the cloned section profiles.
            // With a single section, InsertPlan gets the normalized profile itself, not
            // sectionProfiles[0], so the clone's FloorType, active level and 100 mm platform slab
            // override do not reach it.
            List<AutoCadSmartStairProfile> sectionProfiles = BuildSectionProfiles(normalized);
            StairPlanRenderer.InsertPlanResult result = sectionProfiles.Count > 1
                ? StairPlanRenderer.InsertAlignedStackedSections(sectionProfiles, new Point3d(picked.X, picked.Y, 0d))
                : StairPlanRenderer.InsertPlan(normalized, new Point3d(picked.X, picked.Y, 0d));
            // A zero count leaves the stored next insert point unchanged and prints no summary.
            if (result.Count > 0)
            {
                _store.SaveNextInsertPoint(new CadPoint(result.NextBasePoint.X, result.NextBasePoint.Y));
                _environment.MessageService.WriteMessage(
                    "智慧楼梯平面生成完成。" + Environment.NewLine +
                    "宽: " + Math.Round(result.TotalWidth).ToString("0", CultureInfo.InvariantCulture) + Environment.NewLine +
                    "高: " + Math.Round(result.TotalHeight).ToString("0", CultureInfo.InvariantCulture) + Environment.NewLine +
                    "建议下一基点: " +
                    Math.Round(result.NextBasePoint.X).ToString("0", CultureInfo.InvariantCulture) + "," +
                    Math.Round(result.NextBasePoint.Y).ToString("0", CultureInfo.InvariantCulture));
            }

            return result.Count;
        }

        /// <summary>
        /// Always adds a "First" section. When a multi-floor definition exists, it then adds
        /// "Second", one "Standard" section per level in the standard range, "Top", and "Machine"
        /// when the machine-room level has stored values. For example, standard levels 3 to 6 with
        /// no machine data give 1+1+4+1 = 7 sections.
        /// </summary>
        private static List<AutoCadSmartStairProfile> BuildSectionProfiles(
            AutoCadSmartStairProfile profile)
        {
            var result = new List<AutoCadSmartStairProfile>();
            AutoCadSmartStairProfile normalized = EnforceSectionDefaults(profile);
            normalized.EnsureLevelParameters();
            normalized.SaveCurrentToActiveLevel();

            // Each floor borrows its parameters from the first level in its preference list that
            // has stored values; if none has any, the floor's own key is used.
            string firstSource = ResolveLevelSource(
                normalized,
                "First",
                "Second",
                "Standard",
                "Top",
                "Machine");
            string secondSource = ResolveLevelSource(
                normalized,
                "Second",
                "Standard",
                "First",
                "Top",
                "Machine");
            string standardSource = ResolveLevelSource(
                normalized,
                "Standard",
                "Second",
                "First",
                "Top",
                "Machine");
            string topSource = ResolveLevelSource(
                normalized,
                "Top",
                "Standard",
                "Second",
                "First",
                "Machine");

            result.Add(CreateSectionProfile(normalized, "First", firstSource));

            if (!HasMultiFloorDefinition(normalized))
            {
                return result;
            }

            result.Add(CreateSectionProfile(normalized, "Second", secondSource));

            // The range starts no lower than 3, and the end is raised to at least the start. A
            // start of 1 and an end of 2 therefore become 3 to 3, giving exactly one standard
            // section whenever the multi-floor branch runs.
            int standardStart = Math.Max(3, normalized.StandardFloorStartLevel);
            int standardEnd = Math.Max(standardStart, normalized.StandardFloorEndLevel);
            for (int level = standardStart; level <= standardEnd; level++)
            {
                // Each standard level gets an identical profile; the level number is not written
                // into it, so the renderer can tell the copies apart only by their order in the
                // list.
                result.Add(CreateSectionProfile(normalized, "Standard", standardSource));
            }

            result.Add(CreateSectionProfile(normalized, "Top", topSource));
            if (HasStoredValues(normalized.MachineRoomFloorParameters))
            {
                // The machine-room section always uses its own parameters, with no fallback chain.
                result.Add(CreateSectionProfile(normalized, "Machine", "Machine"));
            }

            return result;
        }

        /// <summary>
        /// First-floor values are not checked here. A profile counts as multi-floor when any other
        /// level has stored values or when the standard end level is above the start level.
        /// </summary>
        private static bool HasMultiFloorDefinition(AutoCadSmartStairProfile profile)
        {
            if (profile == null)
            {
                return false;
            }

            return HasStoredValues(profile.SecondFloorParameters) ||
                   HasStoredValues(profile.StandardFloorParameters) ||
                   HasStoredValues(profile.TopFloorParameters) ||
                   HasStoredValues(profile.MachineRoomFloorParameters) ||
                   profile.StandardFloorEndLevel > profile.StandardFloorStartLevel;
        }

        private static bool HasStoredValues(AutoCadSmartStairProfile.StairLevelParameters parameters)
        {
            return parameters != null && parameters.HasStoredValues;
        }

        /// <summary>
        /// Returns the first key in preference order whose level has stored values. If none has
        /// any, it returns preferredLevels[0]; a null profile, a null list or an empty list gives
        /// "First".
        /// </summary>
        private static string ResolveLevelSource(
            AutoCadSmartStairProfile profile,
            params string[] preferredLevels)
        {
            if (profile == null || preferredLevels == null)
            {
                return "First";
            }

            for (int i = 0; i < preferredLevels.Length; i++)
            {
                string candidate = preferredLevels[i];
                if (LevelHasStoredValues(profile, candidate))
                {
                    return candidate;
                }
            }

            return preferredLevels.Length > 0 ? preferredLevels[0] : "First";
        }

        private static bool LevelHasStoredValues(AutoCadSmartStairProfile profile, string levelKey)
        {
            if (profile == null)
            {
                return false;
            }

            // Keys are matched exactly and case-sensitively; null and unknown keys count as having
            // no stored values.
            switch (levelKey ?? string.Empty)
            {
                case "First":
                    return HasStoredValues(profile.FirstFloorParameters);
                case "Second":
                    return HasStoredValues(profile.SecondFloorParameters);
                case "Standard":
                    return HasStoredValues(profile.StandardFloorParameters);
                case "Top":
                    return HasStoredValues(profile.TopFloorParameters);
                case "Machine":
                    return HasStoredValues(profile.MachineRoomFloorParameters);
                default:
                    return false;
            }
        }

        private static AutoCadSmartStairProfile CreateSectionProfile(
            AutoCadSmartStairProfile source,
            string floorType,
            string parameterSource)
        {
            // Each section is a separate deep copy, so setting its active level and fixed
            // dimensions changes neither the source profile nor the other sections.
            AutoCadSmartStairProfile sectionProfile = CloneProfile(source);
            sectionProfile.SetActiveParameterLevel(parameterSource);
            sectionProfile.FloorType = floorType;
            sectionProfile.BeamWidth = 200d;
            sectionProfile.BeamHeight = 400d;
            sectionProfile.StairSlabThickness = 100d;
            sectionProfile.PlatformSlabThickness = 100d;
            return sectionProfile;
        }

        /// <summary>
        /// Makes a deep copy by a DataContractJsonSerializer round trip, so only members the
        /// serializer writes are copied. A null input or a result that is not this type gives a
        /// default profile.
        /// </summary>
        private static AutoCadSmartStairProfile CloneProfile(AutoCadSmartStairProfile profile)
        {
            using (var stream = new MemoryStream())
            {
                var serializer = new DataContractJsonSerializer(typeof(AutoCadSmartStairProfile));
                serializer.WriteObject(stream, profile ?? AutoCadSmartStairProfile.CreateDefault());
                // The stream is rewound after writing; otherwise ReadObject would start at the end
                // of the data.
                stream.Position = 0L;
                return serializer.ReadObject(stream) as AutoCadSmartStairProfile ?? AutoCadSmartStairProfile.CreateDefault();
            }
        }

        public int GenerateOpenSourceDetail(AutoCadSmartStairProfile profile)
        {
            // This path uses Normalize only: it does not save the profile, does not force beam or
            // slab sizes, and always inserts exactly one section.
            AutoCadSmartStairProfile normalized = AutoCadSmartStairProfile.Normalize(profile);
            CadPoint previousBasePoint = _store.LoadNextInsertPoint();
            CadPoint picked = _environment.DraftingService.PromptForPoint("请选择开源楼梯剖面插入基点", previousBasePoint);
            if (picked == null)
            {
                return 0;
            }

            OpenSourceSectionRenderer.InsertSectionResult result = OpenSourceSectionRenderer.InsertSection(
                normalized,
                new Point3d(picked.X, picked.Y, 0d));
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

        /// <summary>
        /// Each selected entity is passed to AppendEntityGeometryReport with the identity transform
        /// and depth 0. That call fills the segment records, point records and role counts, which
        /// then feed the summary, segment and point sections in that order.
        /// </summary>
        public string ExportSelectedStairGeometryReport()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document?.Editor == null)
            {
                return "当前没有活动图纸，无法导出楼梯几何诊断。";
            }

            PromptSelectionOptions options = new PromptSelectionOptions
            {
                MessageForAdding = "\n请选择需要诊断的楼梯对象，可框选整段楼梯: "
            };
            PromptSelectionResult selection = document.Editor.GetSelection(options);
            // A cancelled or empty selection returns a message and writes no file.
            if (selection.Status != PromptStatus.OK || selection.Value == null || selection.Value.Count <= 0)
            {
                return "未选择楼梯对象，已取消几何诊断。";
            }

            string reportPath = Path.Combine(
                SmartPrintConfigurationCatalog.GetRuntimeDataDirectory(),
                "smartstair-geometry-" +
                DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture) +
                ".txt");
            StringBuilder builder = new StringBuilder();
            var segmentRecords = new List<GeometrySegmentRecord>();
            var pointRecords = new List<GeometryPointRecord>();
            // Role keys are compared ignoring case, so roles that differ only in letter case share
            // one count.
            var roleCounts = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);

            // The dialog is modeless (shown with Show), so database access from its commands needs
            // an explicit document lock.
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                builder.AppendLine("智慧楼梯几何诊断");
                builder.AppendLine("时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
                builder.AppendLine("图纸: " + document.Name);
                builder.AppendLine("选择数量: " + selection.Value.Count.ToString(CultureInfo.InvariantCulture));
                builder.AppendLine();
                builder.AppendLine("==== 实体树 ====");

                int rootIndex = 0;
                foreach (SelectedObject item in selection.Value)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    // Erased objects are not opened, and non-entities are skipped before the index
                    // is incremented, so the keys E01, E02 and so on stay consecutive over the
                    // entities actually reported.
                    Entity entity = transaction.GetObject(item.ObjectId, OpenMode.ForRead, false) as Entity;
                    if (entity == null)
                    {
                        continue;
                    }

                    rootIndex++;
                    string entityKey = "E" + rootIndex.ToString("00", CultureInfo.InvariantCulture);
                    AppendEntityGeometryReport(
                        builder,
                        transaction,
                        entity,
                        Matrix3d.Identity,
                        0,
                        entityKey,
                        segmentRecords,
                        pointRecords,
                        roleCounts);
                }

                AppendSummarySection(builder, roleCounts, segmentRecords, pointRecords);
                AppendSegmentSection(builder, segmentRecords);
                AppendPointSection(builder, pointRecords);
                // Committing ends the transaction; nothing was opened for write, so the drawing is
                // not changed.
                transaction.Commit();
            }

            // The directory is created only when the report path has a non-blank directory part,
            // and the file is written after the lock has been released.
            string directory = Path.GetDirectoryName(reportPath);
            if (!string.IsNullOrWhiteSpace(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(reportPath, builder.ToString(), Encoding.UTF8);
            return "楼梯几何诊断已导出: " + reportPath;
        }

        public string ExportSelectedConcretePatternSample()
        {
            Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
            if (document?.Editor == null)
            {
                return "当前没有活动图纸，无法采集混凝土图例。";
            }

            PromptSelectionOptions options = new PromptSelectionOptions
            {
                MessageForAdding = "\n请框选混凝土图例或填充样例: "
            };
            PromptSelectionResult selection = document.Editor.GetSelection(options);
            if (selection.Status != PromptStatus.OK || selection.Value == null || selection.Value.Count <= 0)
            {
                return "未选择混凝土图例，已取消采集。";
            }

            string runtimeDataDirectory = SmartPrintConfigurationCatalog.GetRuntimeDataDirectory();
            string timestamp = DateTime.Now.ToString("yyyyMMdd_HHmmss", CultureInfo.InvariantCulture);
            string reportPath = Path.Combine(runtimeDataDirectory, "smartstair-concrete-sample-" + timestamp + ".txt");
            StringBuilder builder = new StringBuilder();
            builder.AppendLine("智慧楼梯混凝土图例采集");
            builder.AppendLine("时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture));
            builder.AppendLine("图纸: " + document.Name);
            builder.AppendLine("选择数量: " + selection.Value.Count.ToString(CultureInfo.InvariantCulture));
            builder.AppendLine();

            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                int index = 0;
                foreach (SelectedObject item in selection.Value)
                {
                    if (item == null)
                    {
                        continue;
                    }

                    Entity entity = transaction.GetObject(item.ObjectId, OpenMode.ForRead, false) as Entity;
                    if (entity == null)
                    {
                        continue;
                    }

                    index++;
                    builder.AppendLine("==== E" + index.ToString("00", CultureInfo.InvariantCulture) + " ====");
                    builder.AppendLine("Type: " + entity.GetType().Name);
                    builder.AppendLine("Layer: " + (entity.Layer ?? string.Empty));
                    builder.AppendLine("Handle: " + entity.Handle.ToString());
                    builder.AppendLine("ColorIndex: " + entity.ColorIndex.ToString(CultureInfo.InvariantCulture));

                    Hatch hatch = entity as Hatch;
                    if (hatch != null)
                    {
                        builder.AppendLine("PatternName: " + (hatch.PatternName ?? string.Empty));
                        builder.AppendLine("PatternType: " + hatch.PatternType);
                        // Scale and angle show at most three decimals; the angle is written as the
                        // raw stored value, without unit conversion.
                        builder.AppendLine("PatternScale: " + hatch.PatternScale.ToString("0.###", CultureInfo.InvariantCulture));
                        builder.AppendLine("PatternAngle: " + hatch.PatternAngle.ToString("0.###", CultureInfo.InvariantCulture));
                    }

                    try
                    {
                        // GeometricExtents can throw for some entities; the catch writes
                        // "Unavailable" and the loop continues with the next selected object.
                        Extents3d extents = entity.GeometricExtents;
                        builder.AppendLine("ExtentsMin: " + FormatPoint(extents.MinPoint));
                        builder.AppendLine("ExtentsMax: " + FormatPoint(extents.MaxPoint));
                    }
                    catch
                    {
                        builder.AppendLine("Extents: Unavailable");
                    }

                    builder.AppendLine();
                }

                transaction.Commit();
            }

            // Here the directory is created unconditionally, and the text written is only the
            // header and per-entity blocks built above.
            Directory.CreateDirectory(runtimeDataDirectory);
            File.WriteAllText(reportPath, builder.ToString(), Encoding.UTF8);
            return "混凝土图例采集完成: " + reportPath;
        }

        /// <summary>
        /// When the stored item list is empty, this falls back to a single item built from the
        /// stored profile, and to an empty list when no profile exists either. Unlike LoadProfile,
        /// this path does not apply EnforceSectionDefaults.
        /// </summary>
        public List<StairItem> LoadItems()
        {
            List<StairItem> items = _store.LoadItems();
            if (items.Count > 0)
            {
                return items;
            }

            AutoCadSmartStairProfile profile = _store.LoadProfile();
            return profile != null ? new List<StairItem> { CreateItemFromProfile(profile) } : new List<StairItem>();
        }

        public void SaveItems(List<StairItem> items)
        {
            // The list passes through this class's own Normalize overload for item lists before it
            // is stored.
            _store.SaveItems(Normalize(items));
        }

        public void ClearNextInsertPoint()
        {
            // Storing null removes the default point, so the next base-point prompt has no
            // suggestion.
            _store.SaveNextInsertPoint(null);
        }

        public CadPoint GetNextInsertPoint()
        {
            return _store.LoadNextInsertPoint();
        }
    }
}
