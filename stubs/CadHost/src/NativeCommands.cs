// Stand-in for the CAD host's own commands that the plug-ins send or a user types: carried out
// plainly; any other name is reported as unknown.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CadHost
{
    internal static class NativeCommands
    {
        private static readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "LAYER", "PLINE", "SAVEAS", "QSAVE", "SAVE", "RECTANG", "RECTANGLE", "CIRCLE", "REVCLOUD" };

        public static bool Has(string name)
        {
            return Names.Contains(name);
        }

        /// <summary>
        /// False when the command was cancelled.
        /// </summary>
        public static bool Run(CadHostSession session, string name)
        {
            var document = session.Document;
            switch (name)
            {
                case "LAYER":
                    ListLayers(session, document);
                    return true;
                case "PLINE":
                    DrawPolyline(session, document);
                    return true;
                case "RECTANG":
                case "RECTANGLE":
                    // Only two corners are asked for; the real RECTANG also offers options such as
                    // Chamfer, Fillet, Width, Area, Dimensions and Rotation, which this stub
                    // lacks.
                    return DrawRectangle(document);
                case "CIRCLE":
                    return DrawCircle(document);
                case "REVCLOUD":
                    return RevisionCloud(session, document);
                case "SAVEAS":
                    SaveAs(session, document, null);
                    return true;
                default:
                    SaveAs(session, document, string.IsNullOrEmpty(document.Database.Filename) ? null : document.Database.Filename);
                    return true;
            }
        }

        private static bool DrawRectangle(Document document)
        {
            var first = document.Editor.GetPoint(new PromptPointOptions("\nSpecify first corner point:"));
            if (first.Status != PromptStatus.OK)
            {
                return false;
            }

            var other = document.Editor.GetCorner(new PromptCornerOptions("\nSpecify other corner point:", first.Value));
            if (other.Status != PromptStatus.OK)
            {
                return false;
            }

            var rectangle = new Polyline { Closed = true };
            rectangle.AddVertexAt(0, new Point2d(first.Value.X, first.Value.Y), 0, 0, 0);
            rectangle.AddVertexAt(1, new Point2d(other.Value.X, first.Value.Y), 0, 0, 0);
            rectangle.AddVertexAt(2, new Point2d(other.Value.X, other.Value.Y), 0, 0, 0);
            rectangle.AddVertexAt(3, new Point2d(first.Value.X, other.Value.Y), 0, 0, 0);
            Append(document, rectangle);
            return true;
        }

        private static bool DrawCircle(Document document)
        {
            var center = document.Editor.GetPoint(new PromptPointOptions("\nSpecify center point for circle:"));
            if (center.Status != PromptStatus.OK)
            {
                return false;
            }

            // The radius must be typed as a positive number; the real CIRCLE also takes a picked
            // radius point, a Diameter option and the 3P, 2P and Ttr methods.
            var radius = document.Editor.GetString(new PromptStringOptions("\nSpecify radius of circle:"));
            if (radius.Status != PromptStatus.OK || !double.TryParse(radius.StringResult, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) || value <= 0)
            {
                return false;
            }

            Append(document, new Circle(center.Value, Vector3d.ZAxis, value));
            return true;
        }

        /// <summary>
        /// Object mode: the picked closed polyline or circle becomes a cloud of arcs whose chords
        /// lie between the minimum and maximum arc length, bulging outwards; the object is erased.
        /// Options: Arc min max, Style Normal, Object handle, then Yes/No for reversing.
        /// </summary>
        private static bool RevisionCloud(CadHostSession session, Document document)
        {
            double minArc = 15, maxArc = 15;
            while (true)
            {
                var input = session.Prompt("Specify start point or [Arc length/Object/Style] <Object>:");
                if (input == null)
                {
                    return false;
                }

                var keyword = input.TrimStart('_').ToUpperInvariant();
                // Any answer other than an Arc, Style or Object keyword or Enter just asks again,
                // so this stub never draws a cloud freehand from a start point as the real
                // REVCLOUD does.
                if (keyword.StartsWith("A"))
                {
                    minArc = ReadNumber(session, "Specify minimum length of arc:", minArc);
                    maxArc = ReadNumber(session, "Specify maximum length of arc:", maxArc);
                }
                else if (keyword.StartsWith("S"))
                {
                    // The style answer is ignored, so Calligraphy arcs are never drawn.
                    session.Prompt("Select arc style [Normal/Calligraphy]:");
                }
                else if (keyword.StartsWith("O") || keyword.Length == 0)
                {
                    break;
                }
            }

            var picked = document.Editor.GetEntity(new PromptEntityOptions("\nSelect object:"));
            if (picked.Status != PromptStatus.OK)
            {
                return false;
            }

            // The answer is ignored; the arcs always bulge outwards.
            session.Prompt("Reverse direction [Yes/No] <No>:");
            var source = (Entity)document.Database.Lookup(picked.ObjectId.Value);
            List<Point2d> outline;
            if (source is Circle circle)
            {
                var count = Math.Max(3, (int)Math.Ceiling(2 * Math.PI * circle.Radius / ((minArc + maxArc) / 2)));
                outline = Enumerable.Range(0, count).Select(i => new Point2d(circle.Center.X + circle.Radius * Math.Cos(2 * Math.PI * i / count), circle.Center.Y + circle.Radius * Math.Sin(2 * Math.PI * i / count))).ToList();
            }
            else if (source is Polyline polyline && polyline.Closed && polyline.NumberOfVertices >= 3)
            {
                outline = Subdivide(Enumerable.Range(0, polyline.NumberOfVertices).Select(polyline.GetPoint2dAt).ToList(), (minArc + maxArc) / 2);
            }
            else
            {
                session.Write("\nThe object must be a closed polyline or a circle.");
                return false;
            }

            var area = 0d;
            for (var i = 0; i < outline.Count; i++)
            {
                area += outline[i].X * outline[(i + 1) % outline.Count].Y - outline[(i + 1) % outline.Count].X * outline[i].Y;
            }

            var cloud = new Polyline { Closed = true, Layer = source.Layer };
            for (var i = 0; i < outline.Count; i++)
            {
                cloud.AddVertexAt(i, outline[i], area > 0 ? -0.5 : 0.5, 0, 0);
            }

            source.Erase();
            Append(document, cloud);
            return true;
        }

        private static List<Point2d> Subdivide(List<Point2d> corners, double arcLength)
        {
            var points = new List<Point2d>();
            for (var i = 0; i < corners.Count; i++)
            {
                var a = corners[i];
                var b = corners[(i + 1) % corners.Count];
                var steps = Math.Max(1, (int)Math.Round(a.GetDistanceTo(b) / Math.Max(arcLength, 1e-9)));
                for (var step = 0; step < steps; step++)
                {
                    points.Add(new Point2d(a.X + (b.X - a.X) * step / steps, a.Y + (b.Y - a.Y) * step / steps));
                }
            }

            return points;
        }

        private static double ReadNumber(CadHostSession session, string prompt, double fallback)
        {
            var text = session.Prompt(prompt);
            return double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value) && value > 0 ? value : fallback;
        }

        /// <summary>
        /// Adds the entity to model space on the current layer (unless it names one) and reports
        /// its handle.
        /// </summary>
        private static void Append(Document document, Entity entity)
        {
            var database = document.Database;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
                entity.SetDatabaseDefaults();
                var id = space.AppendEntity(entity);
                transaction.Commit();
                document.Editor.WriteMessage("\n" + entity.GetType().Name + " " + id.Handle + " on layer " + entity.Layer + ".");
            }
        }

        /// <summary>
        /// The layer manager, shown as a list on the command line.
        /// </summary>
        private static void ListLayers(CadHostSession session, Document document)
        {
            var database = document.Database;
            var table = (LayerTable)database.Lookup(database.LayerTableId.Value);
            foreach (LayerTableRecord layer in table.Records())
            {
                session.Write("\n" + layer.Name + "\tcolor=" + layer.Color.ColorIndex
                    + (layer.IsOff ? "\toff" : "\ton")
                    + (layer.IsFrozen ? "\tfrozen" : string.Empty)
                    + (layer.IsLocked ? "\tlocked" : string.Empty)
                    + (layer.ObjectId == database.Clayer ? "\tcurrent" : string.Empty));
            }
        }

        /// <summary>
        /// Points until Enter; "C" closes. The polyline goes on the current layer.
        /// </summary>
        private static void DrawPolyline(CadHostSession session, Document document)
        {
            var points = new List<Point3d>();
            var closed = false;
            while (true)
            {
                // Only points and Close are offered; the real PLINE also has Arc, Halfwidth,
                // Length, Undo and Width.
                var options = new PromptPointOptions(points.Count == 0 ? "\nSpecify start point:" : "\nSpecify next point:") { AllowNone = points.Count > 0 };
                if (points.Count >= 2)
                {
                    options.Keywords.Add("Close", "C");
                }

                var result = document.Editor.GetPoint(options);
                if (result.Status == PromptStatus.OK)
                {
                    points.Add(result.Value);
                    continue;
                }

                closed = result.Status == PromptStatus.Keyword;
                // Cancelling discards the points picked so far, whereas cancelling the real PLINE
                // keeps the segments already drawn.
                if (result.Status == PromptStatus.Cancel)
                {
                    return;
                }

                break;
            }

            if (points.Count < 2)
            {
                return;
            }

            var polyline = new Polyline { Closed = closed };
            for (var i = 0; i < points.Count; i++)
            {
                polyline.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
            }

            Append(document, polyline);
        }

        private static void SaveAs(CadHostSession session, Document document, string path)
        {
            // The name is typed at the command line and the file is always saved in the current
            // format, unlike the real SAVEAS file dialog with its format choice.
            path = path ?? document.Editor.GetString(new PromptStringOptions("\nFile name:") { AllowSpaces = true }).StringResult;
            if (string.IsNullOrWhiteSpace(path))
            {
                session.Write("\nNot saved.");
                return;
            }

            document.Database.SaveAs(path, DwgVersion.Current);
            document.Renamed();
            session.Write("\nSaved " + document.Database.Filename);
        }
    }
}
