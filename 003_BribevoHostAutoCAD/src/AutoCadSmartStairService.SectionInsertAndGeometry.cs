/*
 * Draws a stair section into the active AutoCAD drawing and holds the helpers and geometry types
 * the section and plan renderers share. InsertSection normalizes the profile, derives the section
 * geometry from it, then locks the document and opens one transaction. Inside that transaction it
 * creates the layers, draws level lines, platforms, runs and a caption, and optionally groups the
 * new entities. Every drawing helper receives the same base point, rotation matrix and id
 * collection, so all entities end up rotated as one and can be grouped together. The result
 * reports the drawn size and a base point below the section for the next insert.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Autodesk.AutoCAD.ApplicationServices;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;
using Bribevo.Cad.Abstractions;
using Application = Autodesk.AutoCAD.ApplicationServices.Core.Application;

namespace Bribevo.Host.AutoCAD;

internal sealed partial class AutoCadSmartStairService
{
    private static partial class OpenSourceSectionRenderer
    {
        /// <summary>
        /// Layer names and ACI colour indexes passed to EnsureLayer and to the drawing helpers; the
        /// layers are created inside the insert transaction before anything is drawn on them.
        /// </summary>
        private const string PlanLayerName = "jz-楼梯";
        private const string TextLayerName = "jz-楼梯标注";
        private const short PlanColor = 142;
        private const short TextColor = 8;
        private const short LowerRunColor = 7;
        private const short UpperRunColor = 2;
        /// <summary>
        /// Vertical gap, in drawing units, left between this section and the next insert point
        /// returned by InsertSection.
        /// </summary>
        private const double NextInsertGap = 1500;

        public static InsertSectionResult InsertSection(AutoCadSmartStairProfile profile, Point3d basePoint)
        {
            // With no active document nothing is drawn, and the result has count 0 and hands back
            // the caller's base point unchanged.
            var document = Application.DocumentManager.MdiActiveDocument;
            if (document == null)
            {
                return new InsertSectionResult(0, 0, 0, basePoint);
            }

            // Normalization runs before the geometry is built, so all derived widths and heights
            // use the cleaned profile values.
            profile = AutoCadSmartStairProfile.Normalize(profile);
            var geometry = OpenSourceSectionGeometry.Create(profile);
            var ids = new ObjectIdCollection();
            // The document lock is held for the whole transaction so that the database may be
            // modified; both are released when the using blocks end.
            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                // If the current space cannot be opened as a block table record, the method
                // returns before Commit, so the transaction is disposed and nothing is added.
                if (transaction.GetObject(document.Database.CurrentSpaceId, OpenMode.ForWrite) is not BlockTableRecord space)
                {
                    return new InsertSectionResult(0, 0, 0, basePoint);
                }

                EnsureLayer(document.Database, transaction, PlanLayerName, PlanColor);
                EnsureLayer(document.Database, transaction, TextLayerName, TextColor);
                // The angle is in degrees and is converted to radians, e.g. 90 becomes π/2, and
                // the rotation turns about the Z axis through the base point so the section pivots
                // around its insertion point.
                var rotation = Matrix3d.Rotation(profile.OpenSourceRotationAngle * Math.PI / 180.0, Vector3d.ZAxis, basePoint);
                DrawBaseLevels(space, transaction, ids, basePoint, rotation, geometry);
                // Three platforms are drawn: the entry platform at elevation 0, the landing at
                // LandingStartX on the middle elevation, and a top platform at x 0 on the total
                // height.
                DrawPlatformWithBeam(space, transaction, ids, basePoint, rotation, 0, 0.0, geometry.EntryPlatformWidth, profile, LowerRunColor);
                DrawPlatformWithBeam(space, transaction, ids, basePoint, rotation, geometry.LandingStartX, geometry.MiddleElevation, geometry.LandingPlatformWidth, profile, LowerRunColor);
                DrawPlatformWithBeam(space, transaction, ids, basePoint, rotation, 0, geometry.TotalHeight, geometry.EntryPlatformWidth, profile, LowerRunColor);
                // The lower run climbs from the end of the entry platform at elevation 0 to the
                // landing start at the middle elevation.
                DrawAscendingRun(space, transaction, ids, basePoint, rotation, geometry.EntryPlatformWidth, 0, geometry.LandingStartX, geometry.MiddleElevation, profile.OpenSourceLowerStepCount, profile.OpenSourceLowerTreadWidth, profile.GetOpenSourceRiserHeight(), profile.OpenSourceSlabThickness, LowerRunColor);
                // The upper run is drawn only when the run type does not contain "单跑"; it goes
                // from the top platform down to the landing.
                if (!profile.OpenSourceRunType.Contains("单跑"))
                {
                    DrawDescendingRun(space, transaction, ids, basePoint, rotation, geometry.EntryPlatformWidth, geometry.TotalHeight, geometry.LandingStartX, geometry.MiddleElevation, profile.OpenSourceUpperStepCount, profile.OpenSourceUpperTreadWidth, profile.GetOpenSourceRiserHeight(), profile.OpenSourceSlabThickness, UpperRunColor);
                }

                DrawCaption(space, transaction, ids, basePoint, rotation, geometry);
                // Grouping happens after all entities are drawn, because it uses the ids collected
                // by every helper.
                if (profile.AsBlock)
                {
                    CreateStairGroup(transaction, document.Database, ids);
                }
                transaction.Commit();
            }

            // The next base point keeps the X of this one and moves down by the annotated height
            // plus the gap, with Z set to 0; e.g. base Y 0 and annotated height 3900 give Y −5400.
            return new InsertSectionResult(1, geometry.TotalWidthWithAnnotation, geometry.TotalHeightWithAnnotation, new Point3d(basePoint.X, basePoint.Y - geometry.TotalHeightWithAnnotation - NextInsertGap, 0));
        }

        /// <summary>
        /// Draws two level lines, at elevation 0 and at the total height, each reaching from 400
        /// left of the origin to 1200 beyond the total width, on the text layer.
        /// </summary>
        private static void DrawBaseLevels(
            BlockTableRecord space,
            Transaction transaction,
            ObjectIdCollection ids,
            Point3d basePoint,
            Matrix3d rotation,
            OpenSourceSectionGeometry geometry)
        {
            AppendLine(space, transaction, ids, basePoint, rotation, -400, 0.0, geometry.TotalWidth + 1200, 0.0, TextLayerName, TextColor);
            AppendLine(space, transaction, ids, basePoint, rotation, -400, geometry.TotalHeight, geometry.TotalWidth + 1200, geometry.TotalHeight, TextLayerName, TextColor);
        }
    }

    private static partial class StairPlanRenderer
    {
        /// <summary>
        /// Offsets the 2D points by the base point's X and Y, with Z forced to 0, and builds the
        /// dimension there in unrotated coordinates; the rotation is applied last, before the
        /// entity is appended and its id recorded for grouping.
        /// </summary>
        private static void AppendAlignedDimension(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, Point2d start, Point2d end, Point2d dimLinePoint, string textOverride)
        {
            // The dimension style is looked up or created on every call, so each dimension uses
            // the same style.
            var dimStyleId = EnsureDimensionStyle(space.Database, transaction);
            var dimension = new AlignedDimension(
                new Point3d(basePoint.X + start.X, basePoint.Y + start.Y, 0),
                new Point3d(basePoint.X + end.X, basePoint.Y + end.Y, 0),
                new Point3d(basePoint.X + dimLinePoint.X, basePoint.Y + dimLinePoint.Y, 0),
                string.Empty,
                dimStyleId);
            dimension.SetDatabaseDefaults();
            dimension.Layer = DimLayerName;
            dimension.Color = Color.FromColorIndex(ColorMethod.ByAci, DimColor);
            // An empty override leaves the measured value as the dimension text; any non-blank
            // text replaces it.
            if (!string.IsNullOrWhiteSpace(textOverride))
            {
                dimension.DimensionText = textOverride;
            }
            // Dimension and extension lines take ByBlock colour while the text gets ACI 7, and
            // text fill is switched off.
            dimension.Dimtfill = 0;
            dimension.Dimclrd = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            dimension.Dimclre = Color.FromColorIndex(ColorMethod.ByBlock, 0);
            dimension.Dimclrt = Color.FromColorIndex(ColorMethod.ByAci, 7);
            dimension.TransformBy(rotation);
            space.AppendEntity(dimension);
            transaction.AddNewlyCreatedDBObject(dimension, true);
            ids.Add(dimension.ObjectId);
        }

        /// <summary>
        /// Places the section's labelled dimensions: widths above the top level and the landing, a
        /// second entry-width dimension near ground level, and vertical height dimensions plus
        /// elevation texts to the right of the total width.
        /// </summary>
        private static void DrawSectionDimensions(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, StairSectionGeometry geometry, AutoCadSmartStairProfile profile)
        {
            // Each text here is a non-blank override, so these dimensions show the label instead
            // of the measured length.
            DrawHorizontalDimension(space, transaction, ids, basePoint, rotation, 0, geometry.EntryPlatformWidth, geometry.TotalHeight + 380, "入户平台宽");
            DrawHorizontalDimension(space, transaction, ids, basePoint, rotation, geometry.EntryPlatformWidth, geometry.LandingStartX, geometry.TotalHeight + 380, "梯段宽");
            DrawHorizontalDimension(space, transaction, ids, basePoint, rotation, geometry.LandingStartX, geometry.LandingStartX + geometry.LandingPlatformWidth, geometry.MiddleElevation + 420, "休息平台宽");
            DrawHorizontalDimension(space, transaction, ids, basePoint, rotation, 0, geometry.EntryPlatformWidth, 520, "入户平台宽");
            // Two vertical dimensions span the full height, at 520 and 700 right of the total
            // width, both labelled with the top elevation in metres.
            DrawVerticalDimension(space, transaction, ids, basePoint, rotation, geometry.TotalWidth + 520, 0, geometry.TotalHeight, FormatElevationValue(geometry.TotalHeight));
            DrawVerticalDimension(space, transaction, ids, basePoint, rotation, geometry.TotalWidth + 700, 0, geometry.TotalHeight, FormatElevationValue(geometry.TotalHeight));
            AppendText(space, transaction, ids, basePoint, rotation, FormatElevationValue(geometry.TotalHeight), geometry.TotalWidth + 1120, geometry.TotalHeight + 40, 160, TextLayerName, 3, false);
            // The ground label sits at height 40 and the top label at total height plus 40, so
            // both texts line up just above their level lines.
            AppendText(space, transaction, ids, basePoint, rotation, "±0.000(1F)", geometry.TotalWidth + 1040, 40, 160, TextLayerName, 3, false);
        }

        /// <summary>
        /// The measured points lie 220 below y and the dimension line at y, centred between x1 and
        /// x2; e.g. y = TotalHeight + 380 puts the points at TotalHeight + 160.
        /// </summary>
        private static void DrawHorizontalDimension(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, double x1, double x2, double y, string text)
        {
            AppendAlignedDimension(space, transaction, ids, basePoint, rotation, new Point2d(x1, y - 220), new Point2d(x2, y - 220), new Point2d((x1 + x2) * 0.5, y), text);
        }

        /// <summary>
        /// The dimension line is offset ArrowSize to the right of x, at mid height between y1 and
        /// y2.
        /// </summary>
        private static void DrawVerticalDimension(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, double x, double y1, double y2, string text)
        {
            AppendAlignedDimension(space, transaction, ids, basePoint, rotation, new Point2d(x, y1), new Point2d(x, y2), new Point2d(x + ArrowSize, (y1 + y2) * 0.5), text);
        }

        private static void DrawSectionCaption(BlockTableRecord space, Transaction transaction, ObjectIdCollection ids, Point3d basePoint, Matrix3d rotation, StairSectionGeometry geometry, AutoCadSmartStairProfile profile)
        {
            AppendText(space, transaction, ids, basePoint, rotation, "楼梯剖面", geometry.TotalWidth * 0.5, geometry.TotalHeight + 680, 180, TextLayerName, 8, true);
        }

        /// <summary>
        /// Converts millimetres to metres with three decimals and invariant culture, so 3000 gives
        /// "3.000" and −450 gives "-0.450" whatever the machine locale.
        /// </summary>
        private static string FormatElevationValue(double millimeters)
        {
            return (millimeters / 1000).ToString("0.000", CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Immutable result of a plan insert: entity count, drawn width and height, and where the
        /// next insert should start.
        /// </summary>
        public sealed class InsertPlanResult
        {
            public InsertPlanResult(int count, double totalWidth, double totalHeight, Point3d nextBasePoint)
            {
                Count = count;
                TotalWidth = totalWidth;
                TotalHeight = totalHeight;
                NextBasePoint = nextBasePoint;
            }

            public int Count { get; }

            public double TotalWidth { get; }

            public double TotalHeight { get; }

            public Point3d NextBasePoint { get; }
        }

        /// <summary>
        /// Section dimensions derived from the profile; all values are set only by Create.
        /// </summary>
        private sealed class StairSectionGeometry
        {
            public double EntryPlatformWidth { get; private set; }
            public double LandingPlatformWidth { get; private set; }
            public double LandingStartX { get; private set; }
            public double PrimaryRunLength { get; private set; }
            public double MiddleElevation { get; private set; }
            public double TotalHeight { get; private set; }
            public double TotalWidth { get; private set; }
            public double TotalWidthWithAnnotation { get; private set; }
            public double TotalHeightWithAnnotation { get; private set; }

            /// <summary>
            /// A run's length is (steps − 1) × tread, clamped at 0, e.g. 10 steps of 260 give 2340,
            /// and the longer run sets the landing start. Landing width is at least 600. For a
            /// single-run type, the middle elevation and the total height are both the larger run
            /// height. Otherwise the middle elevation is the left run height and the total height
            /// is the sum, e.g. 1500 + 1500 gives a middle of 1500 and a total of 3000.
            /// </summary>
            public static StairSectionGeometry Create(AutoCadSmartStairProfile profile)
            {
                var entryPlatformWidth = Math.Max(0, profile.FloorPlatformWidth);
                var lowerRunLength = Math.Max(0, Math.Max(0, profile.LeftStepCount - 1) * profile.LeftTreadWidth);
                var upperRunLength = Math.Max(0, Math.Max(0, profile.RightStepCount - 1) * profile.RightTreadWidth);
                var primaryRunLength = Math.Max(lowerRunLength, upperRunLength);
                var landingPlatformWidth = Math.Max(600, profile.LandingPlatformWidth);
                var middleElevation = profile.GetEffectiveRunType().Contains("单跑")
                    ? Math.Max(profile.LeftRunHeight, profile.RightRunHeight)
                    : profile.LeftRunHeight;
                var totalHeight = profile.GetEffectiveRunType().Contains("单跑")
                    ? Math.Max(profile.LeftRunHeight, profile.RightRunHeight)
                    : profile.LeftRunHeight + profile.RightRunHeight;
                return new StairSectionGeometry
                {
                    EntryPlatformWidth = entryPlatformWidth,
                    LandingPlatformWidth = landingPlatformWidth,
                    LandingStartX = entryPlatformWidth + primaryRunLength,
                    PrimaryRunLength = primaryRunLength,
                    MiddleElevation = middleElevation,
                    TotalHeight = totalHeight,
                    TotalWidth = entryPlatformWidth + primaryRunLength + landingPlatformWidth,
                    TotalWidthWithAnnotation = entryPlatformWidth + primaryRunLength + landingPlatformWidth + NextInsertGap,
                    TotalHeightWithAnnotation = totalHeight + 900,
                };
            }
        }

        private sealed class StairPlanGeometry
        {
            public double WallThickness { get; private set; }
            public double ClearWidth { get; private set; }
            public double ClearHeight { get; private set; }
            public double OuterWidth { get; private set; }
            public double OuterHeight { get; private set; }
            public double FlightWidth { get; private set; }
            public double LeftFlightX { get; private set; }
            public double RightFlightX { get; private set; }
            public double BodyHeight { get; private set; }

            /// <summary>
            /// The first flight is capped at the total step count and floored at 1, and the second
            /// takes the remainder, also floored at 1. Single-run and "剪刀" types use total steps ×
            /// tread depth for the body height. Any other type, including a null RunType read as
            /// empty, uses the longer flight, e.g. 20 steps, first 10, tread 260 give 2600.
            /// </summary>
            public static StairPlanGeometry Create(AutoCadSmartStairProfile profile)
            {
                var firstFlight = Math.Max(1.0, Math.Min(profile.FirstRunStepCount, profile.TotalStepCount));
                var secondFlight = Math.Max(1.0, profile.TotalStepCount - firstFlight);
                var bodyHeight = (profile.RunType ?? string.Empty).Contains("单跑")
                    ? profile.TotalStepCount * profile.TreadDepth
                    : (profile.RunType ?? string.Empty).Contains("剪刀")
                        ? profile.TotalStepCount * profile.TreadDepth
                        : Math.Max(firstFlight, secondFlight) * profile.TreadDepth;
                // Width left after two flights and the well is split evenly to centre them, e.g.
                // 2600 − (2 × 1200 + 100) gives 50 per side; a negative remainder is clamped to 0.
                var innerOffset = Math.Max(0, (profile.TotalStairWidth - (profile.FlightWidth * 2 + profile.WellWidth)) * 0.5);
                return new StairPlanGeometry
                {
                    WallThickness = profile.WallThickness,
                    ClearWidth = profile.TotalStairWidth,
                    ClearHeight = bodyHeight + profile.RestPlatformDepth,
                    OuterWidth = profile.TotalStairWidth + profile.WallThickness * 2,
                    OuterHeight = bodyHeight + profile.RestPlatformDepth + profile.WallThickness * 2,
                    FlightWidth = profile.FlightWidth,
                    LeftFlightX = profile.WallThickness + innerOffset,
                    RightFlightX = profile.WallThickness + innerOffset + profile.FlightWidth + profile.WellWidth,
                    BodyHeight = bodyHeight,
                };
            }
        }

        /// <summary>
        /// Pattern names kept in a fixed order; AR-CONC and ANSI31 are standard AutoCAD hatch
        /// pattern names.
        /// </summary>
        private static readonly string[] ConcretePatternFallbacks = new[] { "钢筋混凝土", "AR-CONC", "AR_CONC", "ANSI31" };
    }
}
