/*
 * Draws the vertical section of a stair into a CAD block table record: wall strips broken by
 * openings, floor elevation guides, platforms with edge beams, single- or double-run bodies,
 * handrail bands with bars, and door and window symbols. The helpers pass the shared space,
 * transaction, ids, basePoint and rotation down to AppendLine or AppendRectangle, so geometry here
 * is given in local coordinates with x across the section and y as elevation.
 * BuildSectionWallOpenings produces gap ranges that DrawWallWithOpenings consumes, using the same
 * side matching and size floors as DrawSectionDoor and DrawSectionWindow. Double-run handrails
 * first try a trimmed form and fall back to one band per run.
 */
using GrxCAD.DatabaseServices;
using GrxCAD.Geometry;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Bribevo.Cad.Abstractions;
using Bribevo.Core;

namespace Bribevo.Host.GstarCAD
{
    internal sealed partial class GcadCadSmartStairService
    {
        private static partial class StairPlanRenderer
        {
            /// <summary>
            /// Draws a wall strip between x = left and x = right as stacked rectangles on
            /// WallLayerName, leaving the elevation ranges in openings empty. Openings may arrive
            /// in any order, overlap, or reach past bottom and top; they are clamped and sorted
            /// before a single upward sweep that alternates wall pieces and gaps.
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
                var normalizedBottom = bottom;
                var normalizedTop = top;
                // currentStart is the lowest elevation not yet covered by a drawn wall piece or a
                // passed gap; it only moves upward during the sweep.
                var currentStart = normalizedBottom;

                // A null list counts as empty. Each opening is clamped to [bottom, top], and
                // ranges 0.001 or shorter are dropped, which also removes openings lying wholly
                // outside the wall because clamping inverts them. Sorting by lower end lets one
                // pass find every gap.
                foreach (var opening in (openings ?? Array.Empty<Tuple<double, double>>())
                    .Select(opening => Tuple.Create(
                        Math.Max(normalizedBottom, opening.Item1),
                        Math.Min(normalizedTop, opening.Item2)))
                    .Where(opening => opening.Item2 > opening.Item1 + 0.001)
                    .OrderBy(opening => opening.Item1))
                {
                    var openingBottom = Math.Max(normalizedBottom, opening.Item1);
                    var openingTop = Math.Min(normalizedTop, opening.Item2);
                    if (openingTop <= openingBottom + 0.001)
                    {
                        continue;
                    }

                    // A wall piece is drawn only when the next opening starts more than 0.001
                    // above currentStart, so openings that touch or overlap the previous one leave
                    // no sliver rectangle.
                    if (openingBottom > currentStart + 0.001)
                    {
                        AppendRectangle(
                            space,
                            transaction,
                            ids,
                            basePoint,
                            rotation,
                            left,
                            currentStart,
                            right,
                            openingBottom,
                            WallLayerName,
                            7);
                    }

                    // Max keeps currentStart from dropping when an opening lies inside an earlier
                    // one. Example with bottom 0, top 3000 and openings (0,300), (1000,2200),
                    // (2000,2500): no piece below 300, a piece 300..1000, currentStart becomes
                    // 2200 and then 2500, and the tail step draws 2500..3000.
                    currentStart = Math.Max(currentStart, openingTop);
                }

                // Closes the wall above the last opening; with no openings this draws one
                // rectangle from bottom to top, and when an opening reaches top nothing more is
                // drawn.
                if (normalizedTop > currentStart + 0.001)
                {
                    AppendRectangle(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        left,
                        currentStart,
                        right,
                        normalizedTop,
                        WallLayerName,
                        7);
                }
            }

            /// <summary>
            /// Collects the elevation ranges the section walls must leave open for beams, the door
            /// and the window, as (lower, upper) pairs for DrawWallWithOpenings. The list is
            /// unsorted and may hold overlapping or out-of-range pairs; the consumer clamps and
            /// sorts them.
            /// </summary>
            private static IReadOnlyList<Tuple<double, double>> BuildSectionWallOpenings(
                StairSectionGeometry geometry,
                GcadCadSmartStairProfile profile,
                double beamDepth,
                bool leftWall)
            {
                var openings = new List<Tuple<double, double>>();

                // The left wall gets a gap starting at elevation 0 and one at TotalHeight, the
                // right wall one at MiddleElevation, each beamDepth high. These are the elevations
                // at which DrawSectionPlatforms places the entry platforms, whose outer axis is on
                // the left, and the landing, whose outer axis is on the right.
                if (leftWall)
                {
                    openings.Add(Tuple.Create(0d, beamDepth));
                    openings.Add(Tuple.Create(geometry.TotalHeight, geometry.TotalHeight + beamDepth));
                }
                else
                {
                    openings.Add(Tuple.Create(geometry.MiddleElevation, geometry.MiddleElevation + beamDepth));
                }

                // The door gap uses the same floors as DrawSectionDoor, height at least 1200 and
                // offset at least 0, so the gap and the drawn door symbol cover the same
                // elevations.
                AppendSectionOpeningRange(
                    openings,
                    leftWall,
                    profile.SectionDoorSide,
                    Math.Max(1200d, profile.SectionDoorHeight),
                    Math.Max(0d, profile.SectionDoorOffset));
                // Window gap with the floors DrawSectionWindow uses: height at least 300 and
                // offset at least 0.
                AppendSectionOpeningRange(
                    openings,
                    leftWall,
                    profile.SectionWindowSide,
                    Math.Max(300d, profile.SectionWindowHeight),
                    Math.Max(0d, profile.SectionWindowOffset));

                return openings;
            }

            /// <summary>
            /// Adds one range to openings when side names the wall being built and leaves the list
            /// unchanged otherwise. The range starts at offset and extends height upward.
            /// </summary>
            private static void AppendSectionOpeningRange(
                ICollection<Tuple<double, double>> openings,
                bool leftWall,
                string side,
                double height,
                double offset)
            {
                // A null list or a blank side adds nothing, matching DrawSectionDoor and
                // DrawSectionWindow, which draw no symbol for such a side.
                if (openings == null || string.IsNullOrWhiteSpace(side))
                {
                    return;
                }

                // Side is compared trimmed and case-insensitively, so " right " matches the right
                // wall; any other value matches neither wall and adds no gap.
                var isLeftTarget = side.Trim().Equals("Left", StringComparison.OrdinalIgnoreCase);
                var isRightTarget = side.Trim().Equals("Right", StringComparison.OrdinalIgnoreCase);
                // Example: side "Left" while building the right wall returns here, so each opening
                // lands in at most one wall's list.
                if ((leftWall && !isLeftTarget) || (!leftWall && !isRightTarget))
                {
                    return;
                }

                // Offset is floored at 0 and height at 1 here as well, so a caller passing raw
                // profile values still gets a range that starts at or above the base and has
                // positive length.
                var start = Math.Max(0d, offset);
                var end = start + Math.Max(1d, height);
                openings.Add(Tuple.Create(start, end));
            }

            /// <summary>
            /// Draws one vertical line at x from y1 to y2 on AxisLayerName.
            /// </summary>
            private static void DrawAxisLine(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double x,
                double y1,
                double y2)
            {
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    x,
                    y1,
                    x,
                    y2,
                    AxisLayerName,
                    1);
            }

            /// <summary>
            /// Draws a vertical guide at guideX spanning the lowest to the highest floor elevation,
            /// plus a horizontal tick at each elevation, all on TextLayerName.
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
                // With no elevations nothing is drawn; a single elevation yields a zero-length
                // guide plus one tick.
                if (floorElevations == null || floorElevations.Count == 0)
                {
                    return;
                }

                // Min and Max make the order of floorElevations irrelevant to the guide.
                var minElevation = floorElevations.Min();
                var maxElevation = floorElevations.Max();
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    guideX,
                    minElevation,
                    guideX,
                    maxElevation,
                    TextLayerName,
                    3);

                // Each tick runs 220 to each side of the guide, 440 long. Example: guideX 5000 and
                // elevation 3000 give a line from (4780, 3000) to (5220, 3000). Duplicate
                // elevations draw coincident ticks.
                for (var i = 0; i < floorElevations.Count; i++)
                {
                    var y = floorElevations[i];
                    AppendLine(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        guideX - 220d,
                        y,
                        guideX + 220d,
                        y,
                        TextLayerName,
                        3);
                }
            }

            /// <summary>
            /// Draws the three platform levels of a double-run section: the entry platform at
            /// elevation 0, the landing at MiddleElevation starting at LandingStartX, and the entry
            /// platform again at TotalHeight. Entry platforms get an outer axis on the left, the
            /// landing on the right; NaN marks the side with none.
            /// </summary>
            private static void DrawSectionPlatforms(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                GcadCadSmartStairProfile profile)
            {
                // Outer axes sit 100 outside the stair on each side, at -100 on the left and
                // TotalWidth + 100 on the right. Although these locals end in Y, they are passed
                // as the x positions of the axis lines.
                var outerAxisDepth = 100d;
                var leftOuterAxisY = -outerAxisDepth;
                var rightOuterAxisY = geometry.TotalWidth + outerAxisDepth;

                // The ground entry platform starts at x 0, elevation 0, with its beam outside on
                // the left around the axis at -100.
                DrawPlatformWithBeam(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    0d,
                    0d,
                    geometry.EntryPlatformWidth,
                    profile,
                    leftOuterAxisY,
                    double.NaN);

                // The landing uses the right outer axis, so its beam is drawn outside its far edge
                // at LandingStartX + LandingPlatformWidth; see DrawPlatformWithBeam.
                DrawPlatformWithBeam(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    geometry.LandingStartX,
                    geometry.MiddleElevation,
                    geometry.LandingPlatformWidth,
                    profile,
                    double.NaN,
                    rightOuterAxisY);

                // The top floor repeats the entry platform shape at TotalHeight, matching the
                // second left-wall gap in BuildSectionWallOpenings.
                DrawPlatformWithBeam(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    0d,
                    geometry.TotalHeight,
                    geometry.EntryPlatformWidth,
                    profile,
                    leftOuterAxisY,
                    double.NaN);
            }

            /// <summary>
            /// Draws a platform slab of the given width at elevation with a beam at each end. A NaN
            /// axis means that side has no outer axis and its beam is drawn inside the platform,
            /// endLoss wide. A real axis value moves that beam outside the platform, spanning from
            /// 100 beyond the axis back to the platform edge, and adds a vertical axis line through
            /// it.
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
                GcadCadSmartStairProfile profile,
                double leftOuterAxisX,
                double rightOuterAxisX)
            {
                // Slab thickness is at least 60 and beam depth at least the slab thickness, so a
                // beam outline never ends above the slab underside. endLoss, the width of an
                // inside beam, is at least ArrowSize.
                var slabThickness = Math.Max(60d, profile.StairSlabThickness);
                var beamDepth = Math.Max(slabThickness, profile.BeamHeight);
                var endLoss = Math.Max(ArrowSize, profile.BeamWidth);

                // Visibility is decided only by NaN; any finite axis value, including 0, places
                // that beam outside.
                var leftOuterVisible = !double.IsNaN(leftOuterAxisX);
                var rightOuterVisible = !double.IsNaN(rightOuterAxisX);

                // Example: startX 0, width 1500, left axis -100, right NaN, endLoss 200 give
                // leftInnerLineX -200, leftDiagonalEndX 0, rightInnerLineX 1300 and
                // rightDiagonalEndX 1500. The left beam spans -200..0 centred on its axis; the
                // right beam spans 1300..1500 inside the platform.
                var leftLineX = leftOuterVisible ? leftOuterAxisX - 100d : startX;
                var rightLineX = rightOuterVisible
                    ? rightOuterAxisX + 100d
                    : startX + width;

                // On the left, with an outer axis the inner line is the beam's outer face and the
                // diagonal end is the platform edge; without one the inner line is the platform
                // edge and the diagonal end the beam's inner face. On the right the two variables
                // swap these roles.
                var leftInnerLineX = leftOuterVisible ? leftLineX : startX;
                var leftDiagonalEndX = leftOuterVisible ? startX : startX + endLoss;
                var rightInnerLineX = rightOuterVisible
                    ? startX + width
                    : startX + width - endLoss;
                var rightDiagonalEndX = rightOuterVisible ? rightLineX : startX + width;

                // The top surface runs across both beams, from the left beam's outer line to the
                // right beam's outer line.
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    leftInnerLineX,
                    elevation,
                    rightDiagonalEndX,
                    elevation,
                    PlanLayerName,
                    9);

                // The slab underside covers only the platform width; beam parts outside it get
                // their own underside segments below.
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    startX,
                    elevation - slabThickness,
                    startX + width,
                    elevation - slabThickness,
                    PlanLayerName,
                    9);
                // An outside beam adds the underside segment between its outer face and the
                // platform edge at slab depth.
                if (leftOuterVisible)
                {
                    AppendLine(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        leftInnerLineX,
                        elevation - slabThickness,
                        leftDiagonalEndX,
                        elevation - slabThickness,
                        PlanLayerName,
                        9);
                }

                if (rightOuterVisible)
                {
                    AppendLine(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        rightInnerLineX,
                        elevation - slabThickness,
                        rightDiagonalEndX,
                        elevation - slabThickness,
                        PlanLayerName,
                        9);
                }

                // Left beam outline: down its outer side to beamDepth, across the beam bottom,
                // then up the inner side to the slab underside; the top stays open where the
                // surface line closes it.
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    leftInnerLineX,
                    elevation,
                    leftInnerLineX,
                    elevation - beamDepth,
                    PlanLayerName,
                    9);
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    leftInnerLineX,
                    elevation - beamDepth,
                    leftDiagonalEndX,
                    elevation - beamDepth,
                    PlanLayerName,
                    9);
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    leftDiagonalEndX,
                    elevation - beamDepth,
                    leftDiagonalEndX,
                    elevation - slabThickness,
                    PlanLayerName,
                    9);

                // Right beam outline mirrors the left: down at rightDiagonalEndX, across the
                // bottom to rightInnerLineX, then up to the slab underside.
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    rightDiagonalEndX,
                    elevation,
                    rightDiagonalEndX,
                    elevation - beamDepth,
                    PlanLayerName,
                    9);
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    rightDiagonalEndX,
                    elevation - beamDepth,
                    rightInnerLineX,
                    elevation - beamDepth,
                    PlanLayerName,
                    9);
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    rightInnerLineX,
                    elevation - beamDepth,
                    rightInnerLineX,
                    elevation - slabThickness,
                    PlanLayerName,
                    9);

                // Each outer axis is drawn as a vertical line from the top surface down to the
                // beam bottom on AxisLayerName.
                if (!double.IsNaN(leftOuterAxisX))
                {
                    AppendLine(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        leftOuterAxisX,
                        elevation,
                        leftOuterAxisX,
                        elevation - beamDepth,
                        AxisLayerName,
                        1);
                }

                if (!double.IsNaN(rightOuterAxisX))
                {
                    AppendLine(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        rightOuterAxisX,
                        elevation,
                        rightOuterAxisX,
                        elevation - beamDepth,
                        AxisLayerName,
                        1);
                }
            }

            /// <summary>
            /// Draws a two-run section in this order: top platform cap, upper run body, lower run
            /// body, then handrails, then the door and window symbols.
            /// </summary>
            private static void DrawDoubleRunSection(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                GcadCadSmartStairProfile profile)
            {
                DrawTopPlatformCap(space, transaction, ids, basePoint, rotation, geometry, profile, 2);
                DrawUpperRunClosedBody(space, transaction, ids, basePoint, rotation, geometry, profile, 2);
                DrawLowerRunClosedBody(space, transaction, ids, basePoint, rotation, geometry, profile, 9);
                DrawSectionHandrailsV2(space, transaction, ids, basePoint, rotation, geometry, profile);
                DrawSectionOpenings(space, transaction, ids, basePoint, rotation, geometry, profile);
            }

            /// <summary>
            /// Draws a one-run section: the usable run ascends from the end of the entry platform,
            /// a platform with beam sits at the top of the run, then handrails and openings follow.
            /// </summary>
            private static void DrawSingleRunSection(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                GcadCadSmartStairProfile profile)
            {
                // The left run's values are used when HasUsableLeftRun is true, otherwise the
                // right run's, so all four values come from the same side.
                var stepCount = profile.HasUsableLeftRun() ? profile.LeftStepCount : profile.RightStepCount;
                var treadWidth = profile.HasUsableLeftRun() ? profile.LeftTreadWidth : profile.RightTreadWidth;
                var riserHeight = profile.HasUsableLeftRun() ? profile.LeftRiserHeight : profile.RightRiserHeight;
                var runHeight = profile.HasUsableLeftRun() ? profile.LeftRunHeight : profile.RightRunHeight;

                // The run starts at x = EntryPlatformWidth, elevation 0, and ends PrimaryRunLength
                // further along at runHeight.
                DrawAscendingRun(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    geometry.EntryPlatformWidth,
                    0d,
                    geometry.EntryPlatformWidth + geometry.PrimaryRunLength,
                    runHeight,
                    stepCount,
                    treadWidth,
                    riserHeight,
                    profile,
                    profile.StairSlabThickness,
                    9);

                // The top platform starts where the run ends, at elevation runHeight, with its
                // beam outside at TotalWidth + 100, the same right axis DrawSectionPlatforms uses
                // for the landing.
                DrawPlatformWithBeam(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    geometry.EntryPlatformWidth + geometry.PrimaryRunLength,
                    runHeight,
                    geometry.LandingPlatformWidth,
                    profile,
                    double.NaN,
                    geometry.TotalWidth + 100d);

                DrawSectionHandrailsV2(space, transaction, ids, basePoint, rotation, geometry, profile);
                DrawSectionOpenings(space, transaction, ids, basePoint, rotation, geometry, profile);
            }

            /// <summary>
            /// Draws handrail bands and bars for the section. With two usable runs it first tries
            /// the trimmed dual-run form and returns if that succeeds; otherwise, or with one run,
            /// it draws each run's band separately through DrawLowerRunHandrailV2 and
            /// DrawUpperRunHandrailV2.
            /// </summary>
            private static void DrawSectionHandrailsV2(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                GcadCadSmartStairProfile profile)
            {
                // Handrail height is at least 700.
                var handrailHeight = Math.Max(700d, profile.HandrailHeight);
                // Here slabThickness is the larger of slab thickness and beam height, without the
                // floor of 60 used in DrawPlatformWithBeam; it offsets the double-run start
                // elevations below.
                var slabThickness = Math.Max(profile.StairSlabThickness, profile.BeamHeight);
                // True when any of the right run's step count, tread width or run height is not
                // positive; in that case only one handrail is drawn.
                var singleRunOnRight = profile.RightStepCount <= 0 ||
                    profile.RightTreadWidth <= 0d ||
                    profile.RightRunHeight <= 0d;

                // The lower run takes the left run's values when HasUsableLeftRun is true, else
                // the right run's, the same choice DrawSingleRunSection makes.
                var lowerStepCount = profile.HasUsableLeftRun() ? profile.LeftStepCount : profile.RightStepCount;
                var lowerTreadWidth = profile.HasUsableLeftRun() ? profile.LeftTreadWidth : profile.RightTreadWidth;
                var lowerRiserHeight = profile.HasUsableLeftRun() ? profile.LeftRiserHeight : profile.RightRiserHeight;
                // Example: riser 150 and slabThickness 400 give lowerStairStartY 550 for two runs
                // and 150 for one run.
                var lowerStairStartY = (singleRunOnRight ? 0d : slabThickness) + lowerRiserHeight;
                var lowerStairStartX = singleRunOnRight
                    ? Math.Max(0d, geometry.MiddleElevation - lowerRiserHeight)
                    : geometry.MiddleElevation + slabThickness - lowerRiserHeight;

                if (!singleRunOnRight)
                {
                    // The upper run starts one riser below TotalHeight + slabThickness and is
                    // always taken from the right run's values.
                    var upperStairStartY = geometry.TotalHeight + slabThickness - profile.RightRiserHeight;
                    var upperStairStartX = geometry.MiddleElevation + slabThickness;

                    // The non-short-circuit & runs both band computations even if the first fails;
                    // the trimmed path is tried only when both return true.
                    if (TryBuildHandrailBandData(
                        geometry.EntryPlatformWidth,
                        lowerStairStartY,
                        geometry.LandingStartX,
                        lowerStairStartX,
                        lowerStepCount,
                        lowerTreadWidth,
                        lowerRiserHeight,
                        handrailHeight,
                        ConcretePatternScale,
                        30d,
                        true,
                        out var lowerBandStartX,
                        out var lowerBandEndX,
                        out var lowerTopStartY,
                        out var lowerTopEndY,
                        out var lowerBottomStartY,
                        out var lowerBottomEndY)
                        & TryBuildHandrailBandData(
                            geometry.EntryPlatformWidth,
                            upperStairStartY,
                            geometry.LandingStartX,
                            upperStairStartX,
                            profile.RightStepCount,
                            profile.RightTreadWidth,
                            profile.RightRiserHeight,
                            handrailHeight,
                            ConcretePatternScale,
                            30d,
                            false,
                            out var upperBandStartX,
                            out var upperBandEndX,
                            out var upperTopStartY,
                            out var upperTopEndY,
                            out var upperBottomStartY,
                            out var upperBottomEndY))
                    {
                        // On success the trim rectangles, band lines and bars are already drawn,
                        // so returning here keeps the fallback below from adding a second set.
                        if (TryDrawRectTrimmedDualRunHandrails(
                            space,
                            transaction,
                            ids,
                            basePoint,
                            rotation,
                            geometry.EntryPlatformWidth,
                            lowerStairStartY,
                            lowerStepCount,
                            lowerTreadWidth,
                            lowerRiserHeight,
                            geometry.EntryPlatformWidth,
                            upperStairStartY,
                            profile.RightStepCount,
                            profile.RightTreadWidth,
                            profile.RightRiserHeight,
                            30d,
                            lowerBandStartX,
                            lowerBandEndX,
                            lowerTopStartY,
                            lowerTopEndY,
                            lowerBottomStartY,
                            lowerBottomEndY,
                            upperBandStartX,
                            upperBandEndX,
                            upperTopStartY,
                            upperTopEndY,
                            upperBottomStartY,
                            upperBottomEndY))
                        {
                            return;
                        }
                    }

                    // Fallback: each run gets its own untrimmed band and bars.
                    DrawLowerRunHandrailV2(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        geometry.EntryPlatformWidth,
                        lowerStairStartY,
                        geometry.LandingStartX,
                        lowerStairStartX,
                        lowerStepCount,
                        lowerTreadWidth,
                        lowerRiserHeight,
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
                        upperStairStartY,
                        geometry.LandingStartX,
                        upperStairStartX,
                        profile.RightStepCount,
                        profile.RightTreadWidth,
                        profile.RightRiserHeight,
                        handrailHeight,
                        ConcretePatternScale,
                        30d);
                    // Returning skips the single-run call below, which would draw the lower
                    // handrail again.
                    return;
                }

                // Single usable run: only the lower-run handrail is drawn.
                DrawLowerRunHandrailV2(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    geometry.EntryPlatformWidth,
                    lowerStairStartY,
                    geometry.LandingStartX,
                    lowerStairStartX,
                    lowerStepCount,
                    lowerTreadWidth,
                    lowerRiserHeight,
                    handrailHeight,
                    ConcretePatternScale,
                    30d);
            }

            /// <summary>
            /// Draws the door symbol, then the window symbol; each returns on its own when its side
            /// names neither wall.
            /// </summary>
            private static void DrawSectionOpenings(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                GcadCadSmartStairProfile profile)
            {
                DrawSectionDoor(space, transaction, ids, basePoint, rotation, geometry, profile);
                DrawSectionWindow(space, transaction, ids, basePoint, rotation, geometry, profile);
            }

            /// <summary>
            /// Draws the door symbol in the left or right wall band when SectionDoorSide names a
            /// side, from SectionDoorOffset up by SectionDoorHeight, with the same floors
            /// BuildSectionWallOpenings applies.
            /// </summary>
            private static void DrawSectionDoor(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                GcadCadSmartStairProfile profile)
            {
                // A null side becomes empty and then fails both comparisons, so no door is drawn.
                var side = (profile.SectionDoorSide ?? string.Empty).Trim();
                if (!side.Equals("Left", StringComparison.OrdinalIgnoreCase) &&
                    !side.Equals("Right", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var leftWall = side.Equals("Left", StringComparison.OrdinalIgnoreCase);
                var height = Math.Max(1200d, profile.SectionDoorHeight);
                var offset = Math.Max(0d, profile.SectionDoorOffset);

                // The left wall band spans x -200..0 and the right one TotalWidth..TotalWidth +
                // 200, each 200 wide; DrawSectionOpeningSymbol derives its inset from that width.
                var wallLeft = leftWall
                    ? -200d
                    : geometry.TotalWidth;
                var wallRight = leftWall
                    ? 0d
                    : geometry.TotalWidth + 100d + 100d;
                // Example: offset -50 and height 1000 become bottom 0 and top 1200.
                var bottom = offset;
                var top = bottom + height;

                DrawSectionOpeningSymbol(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    wallLeft,
                    wallRight,
                    bottom,
                    top);
            }

            /// <summary>
            /// Window counterpart of DrawSectionDoor, with a height floor of 300 instead of 1200
            /// and the same wall bands.
            /// </summary>
            private static void DrawSectionWindow(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                StairSectionGeometry geometry,
                GcadCadSmartStairProfile profile)
            {
                // A null or unknown window side draws no window. This matches
                // AppendSectionOpeningRange, so no symbol appears without its wall gap.
                var side = (profile.SectionWindowSide ?? string.Empty).Trim();
                if (!side.Equals("Left", StringComparison.OrdinalIgnoreCase) &&
                    !side.Equals("Right", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                var leftWall = side.Equals("Left", StringComparison.OrdinalIgnoreCase);
                // Example: height 0 and offset 900 draw the window from 900 to 1200.
                var height = Math.Max(300d, profile.SectionWindowHeight);
                var offset = Math.Max(0d, profile.SectionWindowOffset);

                var wallLeft = leftWall
                    ? -200d
                    : geometry.TotalWidth;
                var wallRight = leftWall
                    ? 0d
                    : geometry.TotalWidth + 100d + 100d;
                var bottom = offset;
                var top = bottom + height;

                DrawSectionOpeningSymbol(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    wallLeft,
                    wallRight,
                    bottom,
                    top);
            }

            /// <summary>
            /// Draws an opening symbol in a wall band: full-width lines at bottom and top and two
            /// vertical lines inset from the wall faces, on SectionOpeningLayerName.
            /// </summary>
            private static void DrawSectionOpeningSymbol(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double wallLeft,
                double wallRight,
                double bottom,
                double top)
            {
                // Nothing is drawn when the elevation range or the band width is 0.001 or less,
                // which includes inverted inputs.
                if (top <= bottom + 0.001 || wallRight <= wallLeft + 0.001)
                {
                    return;
                }

                var wallWidth = wallRight - wallLeft;
                // The inset is 32 percent of the band width clamped to 30..60. Example: a 200-wide
                // band gives 64, clamped to 60, so the verticals sit 60 inside each face; a
                // 100-wide band gives 32.
                var tickDepth = Math.Max(30d, Math.Min(60d, wallWidth * 0.32));
                var innerLeft = wallLeft + tickDepth;
                var innerRight = wallRight - tickDepth;
                // When the insets would meet or cross, as in a 50-wide band where both are 30, the
                // verticals fall back to the wall faces.
                if (innerRight <= innerLeft + 1d)
                {
                    innerLeft = wallLeft;
                    innerRight = wallRight;
                }

                // Top line, two verticals, bottom line; the symbol's outer sides are left open.
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    wallLeft,
                    top,
                    wallRight,
                    top,
                    SectionOpeningLayerName,
                    4);
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    innerLeft,
                    bottom,
                    innerLeft,
                    top,
                    SectionOpeningLayerName,
                    4);
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    innerRight,
                    bottom,
                    innerRight,
                    top,
                    SectionOpeningLayerName,
                    4);
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    wallLeft,
                    bottom,
                    wallRight,
                    bottom,
                    SectionOpeningLayerName,
                    4);
            }

            /// <summary>
            /// Draws the lower run's handrail: a straight band rising with the steps plus bars from
            /// DrawStepMountedBarsV2 in the ascending mode. The band spans the first stepCount - 1
            /// treads, widened by half of balusterPairGap at both ends.
            /// </summary>
            private static void DrawLowerRunHandrailV2(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double startX,
                double startY,
                double endX,
                double endY,
                int stepCount,
                double treadWidth,
                double riserHeight,
                double handrailHeight,
                double handrailGap,
                double balusterPairGap)
            {
                // No handrail for a run without steps or treads, or when endX lies within 0.001 of
                // startX.
                if (stepCount <= 0 || treadWidth <= 0d || Math.Abs(endX - startX) < 0.001)
                {
                    return;
                }

                // Example: stepCount 10, tread 280, gap 30 give a visible count of 9, inset 33.6
                // and a band from startX + 18.6 to startX + 2288.6.
                var visibleStepCount = Math.Max(1, stepCount - 1);
                // The inset is 12 percent of the tread, kept within 18..36.
                var handrailStartInset = Math.Max(18d, Math.Min(36d, treadWidth * 0.12));
                var handrailStartX = startX + handrailStartInset - balusterPairGap * 0.5;
                var handrailEndX = startX + (visibleStepCount - 1) * treadWidth +
                    handrailStartInset + balusterPairGap * 0.5;
                // With one step the two ends differ only by balusterPairGap, so a zero or negative
                // gap leaves no band and returns here.
                if (handrailEndX <= handrailStartX)
                {
                    return;
                }

                // Two samples handrailHeight above the first and last visible step positions are
                // passed with each band end to InterpolateLinear to get the top y at the widened
                // ends.
                var sampleStartX = startX + handrailStartInset;
                var sampleEndX = startX + (visibleStepCount - 1) * treadWidth + handrailStartInset;
                var sampleTopStartY = startY + handrailHeight;
                var sampleTopEndY = startY + (visibleStepCount - 1) * riserHeight + handrailHeight;
                var lowerTopStartY = InterpolateLinear(sampleStartX, sampleTopStartY, sampleEndX, sampleTopEndY, handrailStartX);
                var lowerTopEndY = InterpolateLinear(sampleStartX, sampleTopStartY, sampleEndX, sampleTopEndY, handrailEndX);
                // The bottom line lies handrailGap below the top at both ends.
                var lowerBottomStartY = lowerTopStartY - handrailGap;
                var lowerBottomEndY = lowerTopEndY - handrailGap;
                DrawHandrailBandV2(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    handrailStartX,
                    lowerTopStartY,
                    handrailEndX,
                    lowerTopEndY,
                    lowerBottomStartY,
                    lowerBottomEndY);
                // Bars are spread between the band ends and receive the bottom line's end
                // elevations; true selects the ascending form used for the lower run.
                DrawStepMountedBarsV2(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    handrailStartX,
                    handrailEndX,
                    startX,
                    startY,
                    treadWidth,
                    riserHeight,
                    stepCount,
                    lowerBottomStartY,
                    lowerBottomEndY,
                    balusterPairGap,
                    true);
            }

            /// <summary>
            /// Mirror of DrawLowerRunHandrailV2 for the upper run: same guard, inset and band
            /// extent, but the sampled rail drops by riserHeight per visible step as x increases,
            /// and DrawStepMountedBarsV2 gets false.
            /// </summary>
            private static void DrawUpperRunHandrailV2(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double startX,
                double startY,
                double endX,
                double endY,
                int stepCount,
                double treadWidth,
                double riserHeight,
                double handrailHeight,
                double handrailGap,
                double balusterPairGap)
            {
                if (stepCount <= 0 || treadWidth <= 0d || Math.Abs(endX - startX) < 0.001)
                {
                    return;
                }

                var visibleStepCount = Math.Max(1, stepCount - 1);
                var handrailStartInset = Math.Max(18d, Math.Min(36d, treadWidth * 0.12));
                var handrailStartX = startX + handrailStartInset - balusterPairGap * 0.5;
                var handrailEndX = startX + (visibleStepCount - 1) * treadWidth +
                    handrailStartInset + balusterPairGap * 0.5;
                if (handrailEndX <= handrailStartX)
                {
                    return;
                }

                var sampleStartX = startX + handrailStartInset;
                var sampleEndX = startX + (visibleStepCount - 1) * treadWidth + handrailStartInset;
                var sampleTopStartY = startY + handrailHeight;
                // Example: startY 3000, riser 150, 9 visible steps and handrailHeight 900 put the
                // samples at 3900 and 3900 - 8 * 150 = 2700.
                var sampleTopEndY = startY - (visibleStepCount - 1) * riserHeight + handrailHeight;
                var upperTopStartY = InterpolateLinear(sampleStartX, sampleTopStartY, sampleEndX, sampleTopEndY, handrailStartX);
                var upperTopEndY = InterpolateLinear(sampleStartX, sampleTopStartY, sampleEndX, sampleTopEndY, handrailEndX);
                var upperBottomStartY = upperTopStartY - handrailGap;
                var upperBottomEndY = upperTopEndY - handrailGap;
                DrawHandrailBandV2(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    handrailStartX,
                    upperTopStartY,
                    handrailEndX,
                    upperTopEndY,
                    upperBottomStartY,
                    upperBottomEndY);
                DrawStepMountedBarsV2(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    handrailStartX,
                    handrailEndX,
                    startX,
                    startY,
                    treadWidth,
                    riserHeight,
                    stepCount,
                    upperBottomStartY,
                    upperBottomEndY,
                    balusterPairGap,
                    false);
            }

            /// <summary>
            /// Draws the top and bottom lines of a handrail band on PlanLayerName; the ends are
            /// left open.
            /// </summary>
            private static void DrawHandrailBandV2(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double startX,
                double topStartY,
                double endX,
                double topEndY,
                double bottomStartY,
                double bottomEndY)
            {
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    startX,
                    topStartY,
                    endX,
                    topEndY,
                    PlanLayerName,
                    3);
                AppendLine(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    startX,
                    bottomStartY,
                    endX,
                    bottomEndY,
                    PlanLayerName,
                    3);
            }

            /// <summary>
            /// Draws both runs' handrails clipped by up to two trim rectangles and returns true, or
            /// returns false when neither rectangle applies or a line cannot be trimmed. The
            /// floor-side rectangle trims the four band lines in mode true, then the section
            /// rectangle trims the results in mode false, and each accepted rectangle is drawn.
            /// Afterwards it draws the four lines and places bars between the ends of the trimmed
            /// bottom lines.
            /// </summary>
            private static bool TryDrawRectTrimmedDualRunHandrails(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                double lowerStairStartX,
                double lowerStairStartY,
                int lowerStepCount,
                double lowerTreadWidth,
                double lowerRiserHeight,
                double upperStairStartX,
                double upperStairStartY,
                int upperStepCount,
                double upperTreadWidth,
                double upperRiserHeight,
                double balusterPairGap,
                double lowerBandStartX,
                double lowerBandEndX,
                double lowerTopStartY,
                double lowerTopEndY,
                double lowerBottomStartY,
                double lowerBottomEndY,
                double upperBandStartX,
                double upperBandEndX,
                double upperTopStartY,
                double upperTopEndY,
                double upperBottomStartY,
                double upperBottomEndY)
            {
                // Band ends as points for the top and bottom line of each run; these locals are
                // replaced by the trimmed ends below.
                var lowerTop = new Point2d(lowerBandStartX, lowerTopStartY);
                var lowerTopEnd = new Point2d(lowerBandEndX, lowerTopEndY);
                var lowerBottom = new Point2d(lowerBandStartX, lowerBottomStartY);
                var lowerBottomEnd = new Point2d(lowerBandEndX, lowerBottomEndY);
                var upperTop = new Point2d(upperBandStartX, upperTopStartY);
                var upperTopEnd = new Point2d(upperBandEndX, upperTopEndY);
                var upperBottom = new Point2d(upperBandStartX, upperBottomStartY);
                var upperBottomEnd = new Point2d(upperBandEndX, upperBottomEndY);
                // Set once a trim rectangle is applied; if none applies nothing has been drawn,
                // and false sends the caller to its untrimmed fallback.
                var hasSectionTrim = false;

                // The floor-side rectangle is accepted only if its trim x lies more than 0.5
                // inside every band line and within 260 of each line's start, as checked by
                // IsTrimNearLineStart.
                if (TryBuildHandrailTrimRectangleAtFloorSide(
                    lowerTop,
                    lowerTopEnd,
                    lowerBottom,
                    lowerBottomEnd,
                    upperTop,
                    upperTopEnd,
                    upperBottom,
                    upperBottomEnd,
                    out var stairHandrailRectLeft,
                    out var stairHandrailTrimX,
                    out var stairHandrailRectTop,
                    out var stairHandrailRectBottom,
                    out _)
                    && IsTrimNearLineStart(lowerTop, lowerTopEnd, stairHandrailTrimX, 260d)
                    && IsTrimNearLineStart(lowerBottom, lowerBottomEnd, stairHandrailTrimX, 260d)
                    && IsTrimNearLineStart(upperTop, upperTopEnd, stairHandrailTrimX, 260d)
                    && IsTrimNearLineStart(upperBottom, upperBottomEnd, stairHandrailTrimX, 260d))
                {
                    // Every line must trim; the first failure returns false at once.
                    if (!TryTrimLineAtVerticalX(lowerTop, lowerTopEnd, true, stairHandrailTrimX, out lowerTop, out lowerTopEnd)
                        || !TryTrimLineAtVerticalX(lowerBottom, lowerBottomEnd, true, stairHandrailTrimX, out lowerBottom, out lowerBottomEnd)
                        || !TryTrimLineAtVerticalX(upperTop, upperTopEnd, true, stairHandrailTrimX, out upperTop, out upperTopEnd)
                        || !TryTrimLineAtVerticalX(upperBottom, upperBottomEnd, true, stairHandrailTrimX, out upperBottom, out upperBottomEnd))
                    {
                        return false;
                    }

                    // The rectangle runs from stairHandrailRectLeft to the trim x between its top
                    // and bottom elevations.
                    AppendRectangle(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        stairHandrailRectLeft,
                        stairHandrailRectTop,
                        stairHandrailTrimX,
                        stairHandrailRectBottom,
                        PlanLayerName,
                        7);
                    hasSectionTrim = true;
                }

                // The section rectangle is built from the band values passed in, while its trim is
                // applied to the points after any floor-side trim.
                if (TryBuildHandrailTrimRectangle(
                    lowerBandStartX,
                    lowerBandEndX,
                    lowerTopStartY,
                    lowerTopEndY,
                    lowerBottomStartY,
                    lowerBottomEndY,
                    upperBandStartX,
                    upperBandEndX,
                    upperTopStartY,
                    upperTopEndY,
                    upperBottomStartY,
                    upperBottomEndY,
                    out var sectionTrimX,
                    out var sectionRectRight,
                    out var sectionRectTop,
                    out var sectionRectBottom,
                    out _))
                {
                    // Mode false is used here, against true for the floor-side trim.
                    if (!TryTrimLineAtVerticalX(lowerTop, lowerTopEnd, false, sectionTrimX, out lowerTop, out lowerTopEnd)
                        || !TryTrimLineAtVerticalX(lowerBottom, lowerBottomEnd, false, sectionTrimX, out lowerBottom, out lowerBottomEnd)
                        || !TryTrimLineAtVerticalX(upperTop, upperTopEnd, false, sectionTrimX, out upperTop, out upperTopEnd)
                        || !TryTrimLineAtVerticalX(upperBottom, upperBottomEnd, false, sectionTrimX, out upperBottom, out upperBottomEnd))
                    {
                        return false;
                    }

                    AppendRectangle(
                        space,
                        transaction,
                        ids,
                        basePoint,
                        rotation,
                        sectionTrimX,
                        sectionRectTop,
                        sectionRectRight,
                        sectionRectBottom,
                        PlanLayerName,
                        7);
                    hasSectionTrim = true;
                }

                if (!hasSectionTrim)
                {
                    return false;
                }

                // The four band lines are drawn with whatever trims were applied.
                AppendLine(space, transaction, ids, basePoint, rotation, lowerTop.X, lowerTop.Y, lowerTopEnd.X, lowerTopEnd.Y, PlanLayerName, 3);
                AppendLine(space, transaction, ids, basePoint, rotation, lowerBottom.X, lowerBottom.Y, lowerBottomEnd.X, lowerBottomEnd.Y, PlanLayerName, 3);
                AppendLine(space, transaction, ids, basePoint, rotation, upperTop.X, upperTop.Y, upperTopEnd.X, upperTopEnd.Y, PlanLayerName, 3);
                AppendLine(space, transaction, ids, basePoint, rotation, upperBottom.X, upperBottom.Y, upperBottomEnd.X, upperBottomEnd.Y, PlanLayerName, 3);

                // Bars take their span and end elevations from the bottom lines after
                // NormalizeLineByX; the lower run uses true and the upper false, as in the
                // untrimmed handrail methods.
                NormalizeLineByX(lowerBottom, lowerBottomEnd, out var normalizedLowerBottom, out var normalizedLowerBottomEnd);
                NormalizeLineByX(upperBottom, upperBottomEnd, out var normalizedUpperBottom, out var normalizedUpperBottomEnd);
                DrawStepMountedBarsV2(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    normalizedLowerBottom.X,
                    normalizedLowerBottomEnd.X,
                    lowerStairStartX,
                    lowerStairStartY,
                    lowerTreadWidth,
                    lowerRiserHeight,
                    lowerStepCount,
                    normalizedLowerBottom.Y,
                    normalizedLowerBottomEnd.Y,
                    balusterPairGap,
                    true);
                DrawStepMountedBarsV2(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    normalizedUpperBottom.X,
                    normalizedUpperBottomEnd.X,
                    upperStairStartX,
                    upperStairStartY,
                    upperTreadWidth,
                    upperRiserHeight,
                    upperStepCount,
                    normalizedUpperBottom.Y,
                    normalizedUpperBottomEnd.Y,
                    balusterPairGap,
                    false);

                return true;
            }

            /// <summary>
            /// Returns true when trimX lies more than 0.5 inside both ends of the line's x-span and
            /// at most maxDistanceFromStart, floored at 1, from start.X. Example: a line from x
            /// 1000 to 3000 with limit 260 accepts 1200, rejects 1300, and rejects 1000.3 as too
            /// close to an end.
            /// </summary>
            private static bool IsTrimNearLineStart(Point2d start, Point2d end, double trimX, double maxDistanceFromStart)
            {
                var minX = Math.Min(start.X, end.X);
                var maxX = Math.Max(start.X, end.X);
                if (trimX <= minX + 0.5 || trimX >= maxX - 0.5)
                {
                    return false;
                }

                // Distance is measured from start.X rather than the smaller x, so the line's
                // direction matters.
                return Math.Abs(trimX - start.X) <= Math.Max(1d, maxDistanceFromStart);
            }

            /// <summary>
            /// Draws a 10-wide rectangle closing one end of a handrail band between its top and
            /// bottom points there. At the start it extends left from the larger of the two x
            /// values; at the end it extends right from the smaller.
            /// </summary>
            private static void DrawHandrailOuterEndCap(
                BlockTableRecord space,
                Transaction transaction,
                ObjectIdCollection ids,
                Point3d basePoint,
                Matrix3d rotation,
                Point2d topStart,
                Point2d topEnd,
                Point2d bottomStart,
                Point2d bottomEnd,
                bool capAtStart)
            {
                var top = capAtStart ? topStart : topEnd;
                var bottom = capAtStart ? bottomStart : bottomEnd;
                var capWidth = 10d;
                double left;
                double right;

                if (capAtStart)
                {
                    right = Math.Max(top.X, bottom.X);
                    left = right - capWidth;
                }
                else
                {
                    left = Math.Min(top.X, bottom.X);
                    right = left + capWidth;
                }

                var upperY = Math.Max(top.Y, bottom.Y);
                var lowerY = Math.Min(top.Y, bottom.Y);
                // No cap when the band is 1 or less tall at that end. Example: start points (100,
                // 900) and (100, 870) give a rectangle over x 90..100 and y 870..900.
                if (upperY <= lowerY + 1d || right <= left + 0.5)
                {
                    return;
                }

                AppendRectangle(
                    space,
                    transaction,
                    ids,
                    basePoint,
                    rotation,
                    left,
                    lowerY,
                    right,
                    upperY,
                    PlanLayerName,
                    7);
            }
        }
    }
}
