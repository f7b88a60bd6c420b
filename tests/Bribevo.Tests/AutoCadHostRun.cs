using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Host.AutoCAD;
using CadHost;

namespace Bribevo.Tests
{
    /// <summary>
    /// Runs the stand-in AutoCAD as a user does: a drawing written by the test, the plug-in loaded
    /// from its assembly, commands and answers typed, and the drawing saved with SAVEAS.
    /// </summary>
    internal sealed class AutoCadHostRun
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "bribevo-tests", Guid.NewGuid().ToString("N"));
        private readonly StringWriter _output = new StringWriter();

        /// <summary>
        /// Layers with one line each, and layers with nothing on them.
        /// </summary>
        public AutoCadHostRun(string[] usedLayers, params string[] emptyLayers)
        {
            Directory.CreateDirectory(_directory);
            var drawing = Path.Combine(_directory, "site.dwg");
            var database = new Database(true, false);
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var layers = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForWrite);
                var space = (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite);
                foreach (var name in usedLayers.Concat(emptyLayers))
                {
                    layers.Add(new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, 3) });
                }

                for (var i = 0; i < usedLayers.Length; i++)
                {
                    var id = space.AppendEntity(new Line(new Point3d(i * 10, 0, 0), new Point3d(i * 10 + 5, 5, 0)) { Layer = usedLayers[i] });
                    Handles[usedLayers[i]] = id.Handle.ToString();
                }

                transaction.Commit();
            }

            database.SaveAs(drawing, DwgVersion.Current);
            Session = new CadHostSession(_output);
            Session.OpenDrawing(drawing);
            Session.LoadPlugin(typeof(AutoCadPluginApplication).Assembly.Location);
        }

        public CadHostSession Session { get; }

        /// <summary>
        /// The handle of the line drawn on each used layer.
        /// </summary>
        public Dictionary<string, string> Handles { get; } = new Dictionary<string, string>();

        public string Output => _output.ToString();

        public AutoCadHostRun Type(params string[] lines)
        {
            Session.Type(lines);
            Session.RunPending();
            return this;
        }

        /// <summary>
        /// Saves with SAVEAS and reads the layers back from the file.
        /// </summary>
        public Dictionary<string, LayerTableRecord> SavedLayers()
        {
            var path = Path.Combine(_directory, "saved.dwg");
            Type("SAVEAS " + path);
            var database = new Database(false, true);
            database.ReadDwgFile(path, FileShare.Read, false, null);
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                var table = (LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForRead);
                return table.Cast<ObjectId>()
                    .Select(id => (LayerTableRecord)transaction.GetObject(id, OpenMode.ForRead))
                    .ToDictionary(layer => layer.Name, StringComparer.OrdinalIgnoreCase);
            }
        }

        public static T OpenForm<T>()
            where T : Form
        {
            return Application.OpenForms.OfType<T>().Last(form => form.Visible);
        }

        public static void Click(Control parent, string name)
        {
            ((Button)parent.Controls.Find(name, true).Single()).PerformClick();
        }
    }
}
