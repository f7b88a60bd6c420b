/*
 * Draws one or more stair section views into the active AutoCAD drawing, with each section stacked
 * above the previous one. InsertAlignedStackedSections first normalizes every profile and builds
 * its section geometry. It then opens one locked document transaction, makes sure the layers and
 * the dimension style exist, and draws each section at its own base point. Every section gets
 * walls with openings, axis lines and dimensions, followed by either the single-run platforms and
 * run or the double-run bodies, handrails and opening symbols. All drawing helpers take
 * coordinates local to a section's base point, together with that section's rotation matrix, and
 * add each created id to one shared ObjectIdCollection, which can finally become a group.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using UtilityException = Autodesk.AutoCAD.Runtime.Exception;
using UtilityErrorStatus = Autodesk.AutoCAD.Runtime.ErrorStatus;

namespace Bribevo.Host.AutoCAD
{
    /// <summary>
    /// 智能楼梯服务。
    /// </summary>
    internal sealed partial class AutoCadSmartStairService
    {
        /// <summary>
        /// 楼梯平面渲染。
        /// </summary>
        private static partial class StairPlanRenderer
        {
            /// <summary>
            /// Returns the id of the first arrow block found in the block table, or ObjectId.Null
            /// if none is present or the inputs are missing. Candidates are tried in a fixed order:
            /// the preferred name as given, an underscore-prefixed upper-case form of it,
            /// "_ARCHTICK", then PreferredDimArrowName.
            /// </summary>
            private static ObjectId ResolveDimArrowBlockId(Database database, Transaction transaction, string preferredArrowName)
            {
                // Without a database or transaction nothing can be looked up, so the null id tells
                // the caller that no arrow block is available.
                if (database == null || transaction == null)
                {
                    return ObjectId.Null;
                }

                // The `as` cast yields null instead of throwing when the object is not a
                // BlockTable, and that case also falls back to the null id.
                var blockTable = transaction.GetObject(database.BlockTableId, OpenMode.ForRead, false) as BlockTable;
                if (blockTable == null)
                {
                    return ObjectId.Null;
                }

                // Blank names are dropped, and duplicates are removed ignoring case while the
                // first occurrence keeps its place. For example, "archtick" gives "archtick", then
                // "_ARCHTICK"; the literal "_ARCHTICK" is then dropped as a duplicate, and
                // PreferredDimArrowName comes last.
                var arrowCandidateNames = new[]
                {
                    preferredArrowName ?? string.Empty,
                    "_" + (preferredArrowName ?? string.Empty).ToUpperInvariant(),
                    "_ARCHTICK",
                    PreferredDimArrowName
                }.Where(name => !string.IsNullOrWhiteSpace(name))
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .ToArray();

                // The first candidate present in the block table wins, so the order of the array
                // above sets the priority.
                foreach (var candidate in arrowCandidateNames)
                {
                    if (blockTable.Has(candidate))
                    {
                        return blockTable[candidate];
                    }
                }

                return ObjectId.Null;
            }

            /// <summary>
            /// Wraps every entity created in this insertion into one selectable, named group, so
            /// the stacked sections can be picked as a unit. Failures are swallowed and leave the
            /// entities ungrouped.
            /// </summary>
            private static void CreateStairGroup(Transaction transaction, Database database, ObjectIdCollection ids)
            {
                // With a null or empty id set no group is created, so an empty group never lands
                // in the dictionary.
                if (ids == null || ids.Count == 0)
                {
                    return;
                }

                try
                {
                    // The group dictionary is opened for write because a new entry is added under
                    // a new key.
                    var groupDictionary = transaction.GetObject(database.GroupDictionaryId, OpenMode.ForWrite, false) as DBDictionary;
                    if (groupDictionary == null)
                    {
                        return;
                    }

                    // The key ends in local time from year to millisecond, which gives each
                    // insertion its own dictionary entry.
                    var key = "BRIBEVO_STAIR_" + DateTime.Now.ToString("yyyyMMddHHmmssfff", CultureInfo.InvariantCulture);
                    // The second constructor argument makes the group selectable, so picking one
                    // member selects the whole stair.
                    var group = new Group("智慧楼梯", true);
                    groupDictionary.SetAt(key, group);
                    // The group is stored in the dictionary and registered with the transaction
                    // before ids are appended, because members can only be added to a group that
                    // already belongs to the database.
                    transaction.AddNewlyCreatedDBObject(group, true);
                    group.Append(ids);
                }
                catch
                {
                    // 组创建失败不影响基础图元插入。
                }
            }

            /// <summary>
            /// Returns true for any non-null profile, so only a missing profile turns the section
            /// renderer off.
            /// </summary>
            private static bool ShouldUseSectionRenderer(AutoCadSmartStairProfile profile)
            {
                return profile != null;
            }

            /// <summary>
            /// Inserts all profiles as sections with their landing starts on one vertical line and
            /// stacks them upward from basePoint, all in a single transaction. The result holds the
            /// section count, the overall width, the stacked height and a point below basePoint for
            /// the next insertion.
            /// </summary>
            public static InsertPlanResult InsertAlignedStackedSections(IReadOnlyList<AutoCadSmartStairProfile> profiles, Point3d basePoint)
            {
                // Without an active document or with no profiles, an empty result at the unchanged
                // basePoint is returned and nothing is drawn.
                Document document = Autodesk.AutoCAD.ApplicationServices.Core.Application.DocumentManager.MdiActiveDocument;
                if (document == null || profiles == null || profiles.Count == 0)
                {
                    return new InsertPlanResult(0, 0d, 0d, basePoint);
                }

                // The first pass runs before any transaction. entryBaselineX is the largest
                // LandingStartX, and each section is later shifted right by that baseline minus
                // its own LandingStartX. Example: with LandingStartX values 3000 and 3600 the
                // baseline is 3600, so the first section moves 600 right and the second does not
                // move.
                var normalizedProfiles = new List<AutoCadSmartStairProfile>();
                var geometries = new List<StairSectionGeometry>();
                double entryBaselineX = 0d;
                double maxTotalWidth = 0d;
                double maxPlacedWidth = 0d;
                foreach (var item in profiles)
                {
                    var normalized = AutoCadSmartStairProfile.Normalize(item);
                    var geometry = StairSectionGeometry.Create(normalized);
                    normalizedProfiles.Add(normalized);
                    geometries.Add(geometry);
                    entryBaselineX = Math.Max(entryBaselineX, geometry.LandingStartX);
                    maxTotalWidth = Math.Max(maxTotalWidth, geometry.TotalWidthWithAnnotation);
                }

                // currentBaseY is each section's local floor level above basePoint.Y, and it grows
                // by every drawn section's TotalHeight.
                double currentBaseY = 0d;
                var insertedIds = new ObjectIdCollection();
                var floorElevations = new List<double> { 0d };
                // The document lock covers every database write. If anything throws inside the
                // using block, the transaction is disposed without Commit, so all entities, layers
                // and styles from this call are rolled back together.
                using (document.LockDocument())
                using (Transaction transaction = document.Database.TransactionManager.StartTransaction())
                {
                    // If the current space cannot be opened, the call returns an empty result
                    // before anything is created.
                    var space = transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) as BlockTableRecord;
                    if (space == null)
                    {
                        return new InsertPlanResult(0, 0d, 0d, basePoint);
                    }

                    // Layers and the dimension style are set up once, before any section is drawn,
                    // so that every helper can put entities on these layers by name.
                    EnsureLayer(document.Database, transaction, PlanLayerName, 142);
                    EnsureLayer(document.Database, transaction, TextLayerName, 8);
                    EnsureLayer(document.Database, transaction, WallLayerName, 7);
                    EnsureLayer(document.Database, transaction, AxisLayerName, 1);
                    EnsureLayer(document.Database, transaction, DimLayerName, 3);
                    EnsureLayer(document.Database, transaction, HandrailLayerName, 3);
                    EnsureLayer(document.Database, transaction, HandrailCapLayerName, 7);
                    EnsureLayer(document.Database, transaction, SectionOpeningLayerName, 4);
                    EnsureDimensionStyle(document.Database, transaction);

                    // normalizedProfiles and geometries were filled in step, so the same index
                    // pairs each profile with its own geometry.
                    for (int index = 0; index < normalizedProfiles.Count; index++)
                    {
                        var profile = normalizedProfiles[index];
                        var geometry = geometries[index];
                        // Shifting by baseline minus LandingStartX puts every section's landing
                        // start at basePoint.X + entryBaselineX.
                        double currentBaseX = entryBaselineX - geometry.LandingStartX;
                        Point3d currentBasePoint = new Point3d(basePoint.X + currentBaseX, basePoint.Y + currentBaseY, 0d);
                        // RotationAngle is in degrees and is converted to radians. Each section
                        // turns about its own base point around Z, so rotating one section does
                        // not move the others.
                        var rotation = Matrix3d.Rotation(profile.RotationAngle * Math.PI / 180d, Vector3d.ZAxis, currentBasePoint);
                        // maxPlacedWidth tracks the right edge of the shifted sections, so a
                        // section pushed right by the baseline also widens the reported width.
                        maxPlacedWidth = Math.Max(maxPlacedWidth, currentBaseX + geometry.TotalWidth);

                        // Walls, openings in the walls, axes and dimensions are drawn for every
                        // run type before the run-specific geometry.
                        DrawSectionLevels(space, transaction, insertedIds, currentBasePoint, rotation, geometry, profile);
                        // A run type containing "单跑" takes the single-run path, which draws the
                        // floor, landing and top platforms separately. The double-run path draws
                        // its own top cap and run bodies instead.
                        if (profile.GetEffectiveRunType().Contains("单跑"))
                        {
                            DrawSectionPlatforms(space, transaction, insertedIds, currentBasePoint, rotation, geometry, profile);
                            DrawSingleRunSection(space, transaction, insertedIds, currentBasePoint, rotation, geometry, profile);
                        }
                        else
                        {
                            DrawDoubleRunSection(space, transaction, insertedIds, currentBasePoint, rotation, geometry, profile);
                        }

                        // The next section starts right on top of this one. floorElevations
                        // records each stacked floor level, starting from 0.
                        currentBaseY += geometry.TotalHeight;
                        floorElevations.Add(currentBaseY);
                    }

                    // Grouping depends only on the first profile's AsBlock flag, and the group
                    // covers the ids of all sections.
                    if (normalizedProfiles[0].AsBlock)
                    {
                        CreateStairGroup(transaction, document.Database, insertedIds);
                    }

                    // Only the Commit makes the entities, layers and group persist.
                    transaction.Commit();
                }

                // The reported width is the larger of the widest annotated section and the placed
                // right edge plus a 1200 margin. Example: maxPlacedWidth 5000 and maxTotalWidth
                // 5800 give 6200. The next insertion point lies totalHeight plus NextInsertGap
                // below basePoint.
                double totalHeight = Math.Max(0d, currentBaseY);
                return new InsertPlanResult(
                    normalizedProfiles.Count,
                    Math.Max(maxTotalWidth, maxPlacedWidth + 1200d),
                    totalHeight,
                    new Point3d(basePoint.X, basePoint.Y - totalHeight - NextInsertGap, 0d));
            }
            /// <summary>
            /// This overload has no profile parameter and draws nothing. The insertion loop passes
            /// a profile, so it calls the seven-argument overload below.
            /// </summary>
            private static void DrawSectionLevels(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, StairSectionGeometry geometry)
            {
            }

            /// <summary>
            /// Draws the two side walls with their openings, the vertical wall axes, the horizontal
            /// floor axes and then the dimensions. Each wall is a 200-wide band centred on an axis
            /// 100 outside the stair. Example: TotalWidth 4000 gives a left wall from -200 to 0
            /// with its axis at -100, and a right wall from 4000 to 4200 with its axis at 4100.
            /// </summary>
            private static void DrawSectionLevels(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, StairSectionGeometry geometry, AutoCadSmartStairProfile profile)
            {
                // The floor construction depth is the deeper of slab and beam, and the walls are
                // extended by that amount below 0 and above TotalHeight.
                double beamDepth = Math.Max(profile.StairSlabThickness, profile.BeamHeight);
                double leftWallX = -100d;
                double rightWallX = geometry.TotalWidth + 100d;
                double leftFaceX = leftWallX - 100d;
                double leftAxisX = leftWallX + 100d;
                double rightFaceX = rightWallX - 100d;
                double rightAxisX = rightWallX + 100d;
                double wallBottomY = -beamDepth;
                double wallTopY = geometry.TotalHeight + beamDepth;

                // The left wall band runs from leftFaceX (-200) to leftAxisX (0). Its openings
                // skip the floor and top beam zones and any left-side door or window.
                DrawWallWithOpenings(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    leftFaceX,
                    leftAxisX,
                    wallBottomY,
                    wallTopY,
                    BuildSectionWallOpenings(geometry, profile, beamDepth, true));
                // The right wall band runs from rightFaceX (TotalWidth) to rightAxisX (TotalWidth
                // + 200), with a gap at the middle landing and any right-side door or window.
                DrawWallWithOpenings(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    rightFaceX,
                    rightAxisX,
                    wallBottomY,
                    wallTopY,
                    BuildSectionWallOpenings(geometry, profile, beamDepth, false));
                DrawAxisLine(space, transaction, ids, basePoint, rotation, leftWallX, wallBottomY, wallTopY);
                DrawAxisLine(space, transaction, ids, basePoint, rotation, rightWallX, wallBottomY, wallTopY);
                // This value equals beamDepth above, so each horizontal axis line sits one beam
                // depth above its floor level.
                double axisToBeamOuterEdgeX = Math.Max(profile.BeamHeight, profile.StairSlabThickness);
                var axisElevations = new List<double>
                {
                    axisToBeamOuterEdgeX,
                    geometry.TotalHeight + axisToBeamOuterEdgeX
                };
                // The middle landing axis is added only when MiddleElevation lies strictly between
                // the floor and the top, so a zero or full-height middle adds no extra line.
                if (geometry.MiddleElevation > 0d && geometry.MiddleElevation < geometry.TotalHeight)
                {
                    axisElevations.Add(geometry.MiddleElevation + axisToBeamOuterEdgeX);
                }

                // Distinct plus sorting draws every axis elevation once, bottom to top, across the
                // full span from -200 to TotalWidth + 200.
                foreach (var floorElevation in axisElevations.Distinct().OrderBy(value => value))
                {
                    AppendLine(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        leftFaceX,
                        floorElevation,
                        rightAxisX,
                        floorElevation,
                        AxisLayerName,
                        1);
                }
                // Dimensions are drawn last and receive the two wall axis positions.
                DrawSectionDimensions(space, transaction, ids, basePoint, rotation, geometry, profile, leftWallX, rightWallX);
            }

            /// <summary>
            /// Fills the vertical range from bottom to top with wall rectangles spanning left to
            /// right, leaving gaps where openings are. Openings are normalized to (low, high), kept
            /// only if they overlap the range, and processed from the lowest start upward.
            /// </summary>
            private static void DrawWallWithOpenings(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double left,
                double right,
                double bottom,
                double top,
                IReadOnlyList<Tuple<double, double>> openings)
            {
                // currentBottom marks the top of the wall already covered by a rectangle or an
                // opening. Because it only moves upward, overlapping openings merge into one gap.
                double currentBottom = bottom;
                // A null opening list counts as empty, and the whole wall is then one rectangle.
                foreach (Tuple<double, double> opening in (openings ?? Array.Empty<Tuple<double, double>>())
                    .Select(item => Tuple.Create(Math.Min(item.Item1, item.Item2), Math.Max(item.Item1, item.Item2)))
                    .Where(item => item.Item2 > bottom && item.Item1 < top)
                    .OrderBy(item => item.Item1))
                {
                    // Openings are clipped to the wall range. The 0.001 tolerance skips openings
                    // that clip to nothing and avoids drawing sliver rectangles.
                    var openingStart = Math.Max(bottom, opening.Item1);
                    var openingEnd = Math.Min(top, opening.Item2);
                    if (openingEnd <= openingStart + 0.001d)
                    {
                        continue;
                    }

                    if (openingStart > currentBottom + 0.001d)
                    {
                        AppendRectangle(space, transaction, ids, basePoint, rotation, left, currentBottom, right, openingStart, WallLayerName, 7);
                    }

                    // Example: bottom -300, top 3300, openings (0,300) and (3000,3300). This draws
                    // rectangles from -300 to 0 and from 300 to 3000. At the end currentBottom is
                    // 3300, so no final piece is added.
                    currentBottom = Math.Max(currentBottom, openingEnd);
                }

                // Closes the wall above the last opening. When there were no openings, this is the
                // single full-height rectangle.
                if (top > currentBottom + 0.001d)
                {
                    AppendRectangle(space, transaction, ids, basePoint, rotation, left, currentBottom, right, top, WallLayerName, 7);
                }
            }

            /// <summary>
            /// Collects the vertical gaps for one section wall. The left wall opens at the floor
            /// and top beam zones, from 0 to beamDepth and from TotalHeight to TotalHeight +
            /// beamDepth. The right wall opens at the middle landing beam zone.
            /// </summary>
            private static IReadOnlyList<Tuple<double, double>> BuildSectionWallOpenings(StairSectionGeometry geometry, AutoCadSmartStairProfile profile, double beamDepth, bool leftWall)
            {
                var openings = new List<Tuple<double, double>>();
                if (leftWall)
                {
                    openings.Add(Tuple.Create(0d, beamDepth));
                    openings.Add(Tuple.Create(geometry.TotalHeight, geometry.TotalHeight + beamDepth));
                }
                else
                {
                    openings.Add(Tuple.Create(geometry.MiddleElevation, geometry.MiddleElevation + beamDepth));
                }

                // Door and window heights are clamped to at least 1200 and 300, and offsets to at
                // least 0. DrawSectionDoor and DrawSectionWindow apply the same clamps, so their
                // symbols fill exactly these gaps.
                AppendSectionOpeningRange(openings, leftWall, profile.SectionDoorSide, Math.Max(1200d, profile.SectionDoorHeight), Math.Max(0d, profile.SectionDoorOffset));
                AppendSectionOpeningRange(openings, leftWall, profile.SectionWindowSide, Math.Max(300d, profile.SectionWindowHeight), Math.Max(0d, profile.SectionWindowOffset));
                return openings;
            }

            /// <summary>
            /// Adds one opening range to the list when side names the wall being built. Only "Left"
            /// or "Right" match, ignoring case and surrounding spaces, and any other value adds
            /// nothing.
            /// </summary>
            private static void AppendSectionOpeningRange(
                ICollection<Tuple<double, double>> openings,
                bool leftWall,
                string side,
                double height,
                double offset)
            {
                if (openings == null || string.IsNullOrWhiteSpace(side))
                {
                    return;
                }

                bool openingOnLeft = side.Trim().Equals("Left", StringComparison.OrdinalIgnoreCase);
                bool openingOnRight = side.Trim().Equals("Right", StringComparison.OrdinalIgnoreCase);
                // The left wall accepts only Left openings and the right wall only Right openings.
                if ((leftWall && !openingOnLeft) || (!leftWall && !openingOnRight))
                {
                    return;
                }

                // The range starts at the offset clamped to 0 and is at least 1 high. Example:
                // offset 900 and height 2100 add (900, 3000).
                double start = Math.Max(0d, offset);
                double end = start + Math.Max(1d, height);
                openings.Add(Tuple.Create(start, end));
            }

            /// <summary>
            /// Draws one vertical axis segment at x from y1 to y2 on the axis layer.
            /// </summary>
            private static void DrawAxisLine(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, double x, double y1, double y2)
            {
                AppendLine(space, transaction, ids, basePoint, rotation, x, y1, x, y2, AxisLayerName, 1);
            }

            /// <summary>
            /// Draws a vertical guide at guideX from the lowest to the highest elevation, plus a
            /// 440-wide horizontal tick centred on the guide at every listed elevation. A null or
            /// empty list draws nothing.
            /// </summary>
            private static void DrawFloorHeightGuides(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double guideX,
                IReadOnlyList<double> floorElevations)
            {
                if (floorElevations == null || floorElevations.Count == 0)
                {
                    return;
                }

                var lowestElevation = floorElevations.Min();
                var highestElevation = floorElevations.Max();
                AppendLine(space, transaction, ids, basePoint, rotation, guideX, lowestElevation, guideX, highestElevation, TextLayerName, 3);
                for (int index = 0; index < floorElevations.Count; index++)
                {
                    var elevation = floorElevations[index];
                    AppendLine(space, transaction, ids, basePoint, rotation, guideX - 220d, elevation, guideX + 220d, elevation, TextLayerName, 3);
                }
            }

            /// <summary>
            /// Draws the single-run platforms: the entry platform at floor level and the top
            /// platform at TotalHeight, both tied into the left wall, and the landing at
            /// MiddleElevation, tied into the right wall. A NaN axis value marks a side that is not
            /// tied into a wall.
            /// </summary>
            private static void DrawSectionPlatforms(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, StairSectionGeometry geometry, AutoCadSmartStairProfile profile)
            {
                double axisOffset = 100d;
                double leftOuterAxisX = -axisOffset;
                double rightOuterAxisX = geometry.TotalWidth + axisOffset;
                // The outer axis offset of 100 matches the wall axes in DrawSectionLevels, so the
                // anchored beams reach the wall faces at -200 and TotalWidth + 200.
                DrawPlatformWithBeam(space, transaction, ids, basePoint, rotation, 0d, 0d, geometry.EntryPlatformWidth, profile, leftOuterAxisX, double.NaN);
                DrawPlatformWithBeam(space, transaction, ids, basePoint, rotation, geometry.LandingStartX, geometry.MiddleElevation, geometry.LandingPlatformWidth, profile, double.NaN, rightOuterAxisX);
                DrawPlatformWithBeam(space, transaction, ids, basePoint, rotation, 0d, geometry.TotalHeight, geometry.EntryPlatformWidth, profile, leftOuterAxisX, double.NaN);
            }

            /// <summary>
            /// Draws a platform slab and the beams at both ends, plus a short axis stub on each
            /// side tied into a wall. On an anchored side the slab and beam run into the wall to
            /// the axis ± 100 (the wall's outer face). On a free side the beam is one beamWidth
            /// wide inside the platform's own width.
            /// </summary>
            private static void DrawPlatformWithBeam(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double startX,
                double elevation,
                double width,
                AutoCadSmartStairProfile profile,
                double leftOuterAxisX,
                double rightOuterAxisX)
            {
                // The slab is at least 60 thick, the beam is at least as deep as the slab, and the
                // beam is at least ArrowSize wide.
                double slabTopThickness = Math.Max(60d, profile.StairSlabThickness);
                double beamDepth = Math.Max(slabTopThickness, profile.BeamHeight);
                double beamWidth = Math.Max(ArrowSize, profile.BeamWidth);
                bool leftAnchored = !double.IsNaN(leftOuterAxisX);
                bool rightAnchored = !double.IsNaN(rightOuterAxisX);
                // Example with a left anchor: startX 0, width 1200, left axis -100, slab 100, beam
                // depth 400. The top line runs from -200 to 1200. The left beam spans -200 to 0
                // and drops to -400. The free right beam spans 1200 - beamWidth to 1200.
                double leftEdgeX = leftAnchored ? leftOuterAxisX - 100d : startX;
                double rightEdgeX = rightAnchored ? rightOuterAxisX + 100d : startX + width;
                double topLeftX = leftAnchored ? leftEdgeX : startX;
                double topRightEndX = leftAnchored ? startX : startX + beamWidth;
                double topRight2X = rightAnchored ? rightEdgeX : startX + width;
                double topRight1X = rightAnchored ? startX + width : startX + width - beamWidth;
                double topStrokeStartX = leftAnchored ? topLeftX : startX;
                double topStrokeEndX = rightAnchored ? topRight2X : startX + width;

                // The top stroke runs from the wall face on anchored sides, or from the platform
                // edges on free sides.
                AppendLine(space, transaction, ids, basePoint, rotation, topStrokeStartX, elevation, topStrokeEndX, elevation, PlanLayerName, 9);
                // The slab underside across the platform width itself. Anchored sides add their
                // own underside pieces over the wall part below.
                AppendLine(space, transaction, ids, basePoint, rotation, startX, elevation - slabTopThickness, startX + width, elevation - slabTopThickness, PlanLayerName, 9);
                if (leftAnchored)
                {
                    AppendLine(space, transaction, ids, basePoint, rotation, topLeftX, elevation - slabTopThickness, topRightEndX, elevation - slabTopThickness, PlanLayerName, 9);
                }

                if (rightAnchored)
                {
                    AppendLine(space, transaction, ids, basePoint, rotation, topRight1X, elevation - slabTopThickness, topRight2X, elevation - slabTopThickness, PlanLayerName, 9);
                }
                // The left beam outline: down the outer edge, along the beam bottom, then back up
                // to the slab underside.
                AppendLine(space, transaction, ids, basePoint, rotation, topLeftX, elevation, topLeftX, elevation - beamDepth, PlanLayerName, 9);
                AppendLine(space, transaction, ids, basePoint, rotation, topLeftX, elevation - beamDepth, topRightEndX, elevation - beamDepth, PlanLayerName, 9);
                AppendLine(space, transaction, ids, basePoint, rotation, topRightEndX, elevation - beamDepth, topRightEndX, elevation - slabTopThickness, PlanLayerName, 9);
                // The mirrored outline for the right beam.
                AppendLine(space, transaction, ids, basePoint, rotation, topRight2X, elevation, topRight2X, elevation - beamDepth, PlanLayerName, 9);
                AppendLine(space, transaction, ids, basePoint, rotation, topRight2X, elevation - beamDepth, topRight1X, elevation - beamDepth, PlanLayerName, 9);
                AppendLine(space, transaction, ids, basePoint, rotation, topRight1X, elevation - beamDepth, topRight1X, elevation - slabTopThickness, PlanLayerName, 9);
                // The axis stubs are only beamDepth long, so they mark the wall axis through the
                // beam zone only.
                if (!double.IsNaN(leftOuterAxisX))
                {
                    AppendLine(space, transaction, ids, basePoint, rotation, leftOuterAxisX, elevation, leftOuterAxisX, elevation - beamDepth, AxisLayerName, 1);
                }
                if (!double.IsNaN(rightOuterAxisX))
                {
                    AppendLine(space, transaction, ids, basePoint, rotation, rightOuterAxisX, elevation, rightOuterAxisX, elevation - beamDepth, AxisLayerName, 1);
                }
            }

            /// <summary>
            /// Draws a double-run section in a fixed order: top platform cap, upper run, lower run,
            /// handrails, then door and window symbols. No separate DrawSectionPlatforms call is
            /// made on this path.
            /// </summary>
            private static void DrawDoubleRunSection(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, StairSectionGeometry geometry, AutoCadSmartStairProfile profile)
            {
                DrawTopPlatformCap(space, transaction, ids, basePoint, rotation, geometry, profile, 2);
                DrawUpperRunClosedBody(space, transaction, ids, basePoint, rotation, geometry, profile, 2);
                DrawLowerRunClosedBody(space, transaction, ids, basePoint, rotation, geometry, profile, 9);
                DrawSectionHandrailsV2(space, transaction, ids, basePoint, rotation, geometry, profile);
                DrawSectionOpenings(space, transaction, ids, basePoint, rotation, geometry, profile);
            }

            /// <summary>
            /// Draws a single run using the left run's values when HasUsableLeftRun is true,
            /// otherwise the right run's. The run climbs from the end of the entry platform at
            /// height 0 to EntryPlatformWidth + PrimaryRunLength at totalRise.
            /// </summary>
            private static void DrawSingleRunSection(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, StairSectionGeometry geometry, AutoCadSmartStairProfile profile)
            {
                int steps = profile.HasUsableLeftRun() ? profile.LeftStepCount : profile.RightStepCount;
                double tread = profile.HasUsableLeftRun() ? profile.LeftTreadWidth : profile.RightTreadWidth;
                double riser = profile.HasUsableLeftRun() ? profile.LeftRiserHeight : profile.RightRiserHeight;
                double totalRise = profile.HasUsableLeftRun() ? profile.LeftRunHeight : profile.RightRunHeight;
                DrawAscendingRun(space, transaction, ids, basePoint, rotation, geometry.EntryPlatformWidth, 0d, geometry.EntryPlatformWidth + geometry.PrimaryRunLength, totalRise, steps, tread, riser, profile, profile.StairSlabThickness, 9);
                // The platform at the head of the run sits at totalRise and is tied into the right
                // wall axis at TotalWidth + 100, with its left side free.
                DrawPlatformWithBeam(space, transaction, ids, basePoint, rotation, geometry.EntryPlatformWidth + geometry.PrimaryRunLength, totalRise, geometry.LandingPlatformWidth, profile, double.NaN, geometry.TotalWidth + 100d);
                DrawSectionHandrailsV2(space, transaction, ids, basePoint, rotation, geometry, profile);
                DrawSectionOpenings(space, transaction, ids, basePoint, rotation, geometry, profile);
            }

            /// <summary>
            /// Draws handrails for the lower run, and for the upper run when a usable right run
            /// exists. This check reads the right-run step count, tread and height, not the run
            /// type string. The handrail height is at least 700.
            /// </summary>
            private static void DrawSectionHandrailsV2(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, StairSectionGeometry geometry, AutoCadSmartStairProfile profile)
            {
                double handrailHeight = Math.Max(700d, profile.HandrailHeight);
                double floorBeamDepth = Math.Max(profile.StairSlabThickness, profile.BeamHeight);
                bool singleRun = profile.RightStepCount <= 0
                    || profile.RightTreadWidth <= 0d
                    || profile.RightRunHeight <= 0d;
                int lowerSteps = profile.HasUsableLeftRun() ? profile.LeftStepCount : profile.RightStepCount;
                double lowerTread = profile.HasUsableLeftRun() ? profile.LeftTreadWidth : profile.RightTreadWidth;
                double lowerRiser = profile.HasUsableLeftRun() ? profile.LeftRiserHeight : profile.RightRiserHeight;
                // In a double-run section the lower run starts one floor beam depth plus one riser
                // in. In a single run it starts one riser in. Example: beam depth 400 and riser
                // 150 give 550 for a double run and 150 for a single run.
                double lowerRunStartX = (singleRun ? 0d : floorBeamDepth) + lowerRiser;
                // For a double run the lower surface sits one riser below the middle landing
                // raised by the beam depth. Example: middle 1500, beam 400, riser 150 gives 1750.
                // A single run subtracts only the riser and never goes below 0.
                double lowerRunLowerSurfaceY = singleRun
                    ? Math.Max(0d, geometry.MiddleElevation - lowerRiser)
                    : geometry.MiddleElevation + floorBeamDepth - lowerRiser;

                if (!singleRun)
                {
                    // Upper-run reference values follow the same pattern at the top floor.
                    // Example: TotalHeight 3000, beam 400, riser 150 give 3250, and upperElevation
                    // becomes middle plus beam depth.
                    double upperRunLowerSurfaceY = geometry.TotalHeight + floorBeamDepth - profile.RightRiserHeight;
                    double upperElevation = geometry.MiddleElevation + floorBeamDepth;
                    double computedLowerSlopeX;
                    double computedLowerStepRenderHeight;
                    double computedLowerVerticalThickness;
                    double computedLowerTreadCapHeight;
                    double computedLowerHandrailTopY;
                    double computedLowerHandrailOffset;
                    // Band data for the lower run is computed first. The boolean argument is true
                    // here and false for the upper run.
                    bool computedLowerSuccess = TryBuildHandrailBandData(
                        geometry.EntryPlatformWidth,
                        lowerRunStartX,
                        geometry.LandingStartX,
                        lowerRunLowerSurfaceY,
                        lowerSteps,
                        lowerTread,
                        lowerRiser,
                        handrailHeight,
                        ConcretePatternScale,
                        30d,
                        true,
                        out computedLowerSlopeX,
                        out computedLowerStepRenderHeight,
                        out computedLowerVerticalThickness,
                        out computedLowerTreadCapHeight,
                        out computedLowerHandrailTopY,
                        out computedLowerHandrailOffset);

                    double computedUpperSlopeX;
                    double computedUpperStepRenderHeight;
                    double computedUpperVerticalThickness;
                    double computedUpperTreadCapHeight;
                    double computedUpperHandrailTopY;
                    double computedUpperHandrailOffset;
                    bool computedUpperSuccess = TryBuildHandrailBandData(
                        geometry.EntryPlatformWidth,
                        upperRunLowerSurfaceY,
                        geometry.LandingStartX,
                        upperElevation,
                        profile.RightStepCount,
                        profile.RightTreadWidth,
                        profile.RightRiserHeight,
                        handrailHeight,
                        ConcretePatternScale,
                        30d,
                        false,
                        out computedUpperSlopeX,
                        out computedUpperStepRenderHeight,
                        out computedUpperVerticalThickness,
                        out computedUpperTreadCapHeight,
                        out computedUpperHandrailTopY,
                        out computedUpperHandrailOffset);
                    // The trimmed combined drawing is tried only when band data exists for both
                    // runs. It returns early only if the combined draw reports success.
                    if (computedLowerSuccess && computedUpperSuccess)
                    {
                        if (TryDrawRectTrimmedDualRunHandrails(
                            space,
                            transaction,
                            ids,
                            basePoint,
                            rotation,
                            geometry.EntryPlatformWidth,
                            lowerRunStartX,
                            lowerSteps,
                            lowerTread,
                            lowerRiser,
                            geometry.EntryPlatformWidth,
                            upperRunLowerSurfaceY,
                            profile.RightStepCount,
                            profile.RightTreadWidth,
                            profile.RightRiserHeight,
                            30d,
                            computedLowerSlopeX,
                            computedLowerStepRenderHeight,
                            computedLowerVerticalThickness,
                            computedLowerTreadCapHeight,
                            computedLowerHandrailTopY,
                            computedLowerHandrailOffset,
                            computedUpperSlopeX,
                            computedUpperStepRenderHeight,
                            computedUpperVerticalThickness,
                            computedUpperTreadCapHeight,
                            computedUpperHandrailTopY,
                            computedUpperHandrailOffset))
                        {
                            return;
                        }
                    }

                    // This is the fallback when band data or the combined draw fails. Each run's
                    // handrail is drawn on its own with the same inputs, then the method returns.
                    DrawLowerRunHandrailV2(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        geometry.EntryPlatformWidth,
                        lowerRunStartX,
                        geometry.LandingStartX,
                        lowerRunLowerSurfaceY,
                        lowerSteps,
                        lowerTread,
                        lowerRiser,
                        handrailHeight,
                        ConcretePatternScale,
                        30d);
                    DrawUpperRunHandrailV2(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        geometry.EntryPlatformWidth,
                        upperRunLowerSurfaceY,
                        geometry.LandingStartX,
                        upperElevation,
                        profile.RightStepCount,
                        profile.RightTreadWidth,
                        profile.RightRiserHeight,
                        handrailHeight,
                        ConcretePatternScale,
                        30d);
                    return;
                }

                // Single-run path: only the lower-run handrail is drawn.
                DrawLowerRunHandrailV2(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    geometry.EntryPlatformWidth,
                    lowerRunStartX,
                    geometry.LandingStartX,
                    lowerRunLowerSurfaceY,
                    lowerSteps,
                    lowerTread,
                    lowerRiser,
                    handrailHeight,
                    ConcretePatternScale,
                    30d);
            }

            /// <summary>
            /// Draws the door symbol, then the window symbol. Each one does nothing unless its side
            /// is Left or Right.
            /// </summary>
            private static void DrawSectionOpenings(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, StairSectionGeometry geometry, AutoCadSmartStairProfile profile)
            {
                DrawSectionDoor(space, transaction, ids, basePoint, rotation, geometry, profile);
                DrawSectionWindow(space, transaction, ids, basePoint, rotation, geometry, profile);
            }

            /// <summary>
            /// Draws the door symbol inside the wall band named by SectionDoorSide, using the same
            /// side and clamp rules as the wall gap. Example: Right, TotalWidth 4000, offset 0,
            /// height 900. The height is raised to 1200, so the symbol spans X 4000 to 4200 and Y 0
            /// to 1200.
            /// </summary>
            private static void DrawSectionDoor(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, StairSectionGeometry geometry, AutoCadSmartStairProfile profile)
            {
                string side = (profile.SectionDoorSide ?? string.Empty).Trim();
                if (!side.Equals("Left", StringComparison.OrdinalIgnoreCase)
                    && !side.Equals("Right", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                bool leftWall = side.Equals("Left", StringComparison.OrdinalIgnoreCase);
                double doorHeight = Math.Max(1200d, profile.SectionDoorHeight);
                double doorOffset = Math.Max(0d, profile.SectionDoorOffset);
                // A left door spans the left wall band from -200 to 0. A right door spans
                // TotalWidth to TotalWidth + 200.
                double doorInsideEdgeX = leftWall ? -200d : geometry.TotalWidth;
                double doorOutsideEdgeX = leftWall ? 0d : geometry.TotalWidth + 100d + 100d;
                double doorBottomY = doorOffset;
                double doorTopY = doorBottomY + doorHeight;

                DrawSectionOpeningSymbol(space, transaction, ids, basePoint, rotation, doorInsideEdgeX, doorOutsideEdgeX, doorBottomY, doorTopY);
            }

            /// <summary>
            /// Draws the window symbol in the wall band named by SectionWindowSide, with height at
            /// least 300 and offset at least 0, so it fills the matching gap from
            /// BuildSectionWallOpenings.
            /// </summary>
            private static void DrawSectionWindow(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, StairSectionGeometry geometry, AutoCadSmartStairProfile profile)
            {
                // The window is drawn only when its side is Left or Right, matching the walls that
                // get a window opening.
                string side = (profile.SectionWindowSide ?? string.Empty).Trim();
                if (!side.Equals("Left", StringComparison.OrdinalIgnoreCase)
                    && !side.Equals("Right", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                bool toLeft = side.Equals("Left", StringComparison.OrdinalIgnoreCase);
                double windowHeight = Math.Max(300d, profile.SectionWindowHeight);
                double windowOffset = Math.Max(0d, profile.SectionWindowOffset);
                // The X ranges match the door's: -200 to 0 on the left wall, TotalWidth to
                // TotalWidth + 200 on the right.
                double windowInsideEdgeX = toLeft ? -200d : geometry.TotalWidth;
                double windowOutsideEdgeX = toLeft ? 0d : geometry.TotalWidth + 100d + 100d;
                double windowBottomY = windowOffset;
                double windowTopY = windowBottomY + windowHeight;

                DrawSectionOpeningSymbol(space, transaction, ids, basePoint, rotation, windowInsideEdgeX, windowOutsideEdgeX, windowBottomY, windowTopY);
            }
        }
    }
}
