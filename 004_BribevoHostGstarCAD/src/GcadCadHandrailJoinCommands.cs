/*
 * Adds a command that extends or trims two picked LINE entities so they meet where their infinite
 * extensions cross. Each pick is first checked to be a Line in a short read transaction, then both
 * lines are opened for write in one transaction. For each line, the endpoint closer to the
 * crossing is moved onto it. The work is done in the XY plane, and the moved endpoint keeps its
 * own Z. Nothing changes unless both picks are distinct lines on unlocked layers and the lines are
 * not parallel.
 */
using GrxCAD.ApplicationServices;
using GrxCAD.DatabaseServices;
using GrxCAD.EditorInput;
using GrxCAD.Geometry;
using GrxCAD.Runtime;

namespace Bribevo.Host.GstarCAD
{
    public sealed class GcadCadHandrailJoinCommands
    {
        /// <summary>
        /// Both command names run the same method.
        /// </summary>
        [CommandMethod("BRIBEVO_GCAD_STAIR_RAIL_JOIN")]
        [CommandMethod("BRIBEVO_STAIR_RAIL_JOIN")]
        public void JoinSelectedHandrailLines()
        {
            var document = Application.DocumentManager.MdiActiveDocument;
            var editor = document?.Editor;
            if (document == null || editor == null)
            {
                return;
            }

            var firstLineId = PromptForLineEntity(editor, "\n请选择第一根扶手直线: ");
            if (firstLineId.IsNull)
            {
                return;
            }

            var secondLineId = PromptForLineEntity(editor, "\n请选择第二根扶手直线: ");
            if (secondLineId.IsNull)
            {
                return;
            }

            if (firstLineId == secondLineId)
            {
                editor.WriteMessage("\n两次选择的是同一根直线，命令已终止。");
                return;
            }

            using (document.LockDocument())
            using (var transaction = document.Database.TransactionManager.StartTransaction())
            {
                Line firstLine;
                Line secondLine;
                // Picking accepts objects on locked layers, so the lock only shows up here when
                // the line is opened for write; that case ends the command with a message, and
                // other exceptions propagate.
                try
                {
                    firstLine = transaction.GetObject(firstLineId, OpenMode.ForWrite, false) as Line;
                    secondLine = transaction.GetObject(secondLineId, OpenMode.ForWrite, false) as Line;
                }
                catch (CadException ex) when (ex.ErrorStatus == ErrorStatus.OnLockedLayer)
                {
                    editor.WriteMessage("\n所选直线位于锁定图层上，命令已终止。");
                    return;
                }

                if (firstLine == null || secondLine == null)
                {
                    editor.WriteMessage("\n所选对象不是 LINE 实体，命令已终止。");
                    return;
                }

                var firstEnds = GetLineEnds(firstLine);
                var firstStart = firstEnds.Item1;
                var firstEnd = firstEnds.Item2;
                var secondEnds = GetLineEnds(secondLine);
                var secondStart = secondEnds.Item1;
                var secondEnd = secondEnds.Item2;

                // Without an intersection the transaction is disposed without Commit, so neither
                // line is modified.
                if (!TryIntersectInfiniteLines(firstStart, firstEnd, secondStart, secondEnd, out var intersection))
                {
                    editor.WriteMessage("\n两条直线无限延长后无交点或平行，命令已终止。");
                    return;
                }

                // Each line moves only one endpoint, so a line is extended when the crossing lies
                // beyond it and shortened when the crossing lies inside it.
                UpdateNearestEndpoint(firstLine, firstStart, firstEnd, intersection);
                UpdateNearestEndpoint(secondLine, secondStart, secondEnd, intersection);
                transaction.Commit();
            }

            editor.WriteMessage("\n扶手直线已按交点自动连接。");
        }

        /// <summary>
        /// Returns ObjectId.Null on cancel or when the picked entity is not a Line. The type check
        /// uses the working database, and the id is only returned after that check passes.
        /// </summary>
        private static ObjectId PromptForLineEntity(Editor editor, string promptMessage)
        {
            var options = new PromptEntityOptions(promptMessage)
            {
                AllowObjectOnLockedLayer = true
            };

            var result = editor.GetEntity(options);
            if (result.Status != PromptStatus.OK)
            {
                return ObjectId.Null;
            }

            using (var transaction = HostApplicationServices.WorkingDatabase.TransactionManager.StartTransaction())
            {
                var entity = transaction.GetObject(result.ObjectId, OpenMode.ForRead, false) as Entity;
                if (!(entity is Line))
                {
                    editor.WriteMessage("\n所选对象不是 LINE 实体，命令已终止。");
                    return ObjectId.Null;
                }

                transaction.Commit();
                return result.ObjectId;
            }
        }

        /// <summary>
        /// Drops Z so the intersection is computed in plan only.
        /// </summary>
        private static (Point2d Start, Point2d End) GetLineEnds(Line line)
        {
            return (
                new Point2d(line.StartPoint.X, line.StartPoint.Y),
                new Point2d(line.EndPoint.X, line.EndPoint.Y));
        }

        /// <summary>
        /// Each line is written as a*x + b*y = c through its two points and solved by Cramer's
        /// rule. Example: (0,0)-(2,0) gives a1=0, b1=-2, c1=0, and (1,-1)-(1,1) gives a2=2, b2=0,
        /// c2=2. Then det=4, x=(0*0-(-2)*2)/4=1 and y=(0*2-2*0)/4=0, so the crossing is (1,0). A
        /// zero-length line also gives det 0 and returns false.
        /// </summary>
        private static bool TryIntersectInfiniteLines(Point2d p1, Point2d p2, Point2d p3, Point2d p4, out Point2d intersection)
        {
            intersection = Point2d.Origin;

            var a1 = p2.Y - p1.Y;
            var b1 = p1.X - p2.X;
            var c1 = a1 * p1.X + b1 * p1.Y;

            var a2 = p4.Y - p3.Y;
            var b2 = p3.X - p4.X;
            var c2 = a2 * p3.X + b2 * p3.Y;

            var determinant = a1 * b2 - a2 * b1;
            if (System.Math.Abs(determinant) < 1e-9)
            {
                return false;
            }

            var x = (b2 * c1 - b1 * c2) / determinant;
            var y = (a1 * c2 - a2 * c1) / determinant;
            intersection = new Point2d(x, y);
            return true;
        }

        /// <summary>
        /// Ties go to the start point. For (0,0)-(2,0), a crossing at (3,0) is 3 from the start and
        /// 1 from the end, so the end moves and the line is extended. A crossing at (1,0) is 1 from
        /// each end, so the start moves and the line becomes (1,0)-(2,0).
        /// </summary>
        private static void UpdateNearestEndpoint(Line line, Point2d start, Point2d end, Point2d intersection)
        {
            var distanceToStart = start.GetDistanceTo(intersection);
            var distanceToEnd = end.GetDistanceTo(intersection);
            if (distanceToStart <= distanceToEnd)
            {
                line.StartPoint = new Point3d(intersection.X, intersection.Y, line.StartPoint.Z);
                return;
            }

            line.EndPoint = new Point3d(intersection.X, intersection.Y, line.EndPoint.Z);
        }
    }
}
