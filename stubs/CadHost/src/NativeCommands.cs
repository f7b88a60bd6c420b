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
        private static readonly HashSet<string> Names = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "LAYER", "PLINE", "SAVEAS", "QSAVE", "SAVE" };

        public static bool Has(string name)
        {
            return Names.Contains(name);
        }

        public static void Run(CadHostSession session, string name)
        {
            var document = session.Document;
            switch (name)
            {
                case "LAYER":
                    ListLayers(session, document);
                    break;
                case "PLINE":
                    DrawPolyline(session, document);
                    break;
                case "SAVEAS":
                    SaveAs(session, document, null);
                    break;
                case "QSAVE":
                case "SAVE":
                    SaveAs(session, document, string.IsNullOrEmpty(document.Database.Filename) ? null : document.Database.Filename);
                    break;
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

            var database = document.Database;
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
                var polyline = new Polyline { Closed = closed };
                for (var i = 0; i < points.Count; i++)
                {
                    polyline.AddVertexAt(i, new Point2d(points[i].X, points[i].Y), 0, 0, 0);
                }

                polyline.SetDatabaseDefaults();
                var id = space.AppendEntity(polyline);
                transaction.Commit();
                session.Write("\nPolyline " + id.Handle + " on layer " + polyline.Layer + ".");
            }
        }

        private static void SaveAs(CadHostSession session, Document document, string path)
        {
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
