extern alias gstar;
extern alias zw;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.Geometry;
using Bribevo.Host.AutoCAD;
using Bribevo.Host.GstarCAD;
using Bribevo.Host.ZWCAD;

namespace Bribevo.Tests
{
    /// <summary>
    /// Runs a stand-in CAD host as a user does: a drawing written by the test, the host's plug-in
    /// loaded from its assembly, commands and answers typed, and the drawing saved with SAVEAS. The
    /// drawing file format is the same for every host, so the AutoCAD build writes and reads it.
    /// </summary>
    internal sealed class HostRun
    {
        private readonly string _directory = Path.Combine(Path.GetTempPath(), "bribevo-tests", Guid.NewGuid().ToString("N"));
        private readonly StringWriter _output = new StringWriter();
        private dynamic _session;

        /// <summary>
        /// Layers with one line each, and layers with nothing on them. The i-th line runs from
        /// (10i, 0) to (10i + 5, 5(i + 1)), so no two are parallel.
        /// </summary>
        public HostRun(string host, string[] usedLayers, params string[] emptyLayers)
            : this(host, (layers, space, handles) =>
            {
                foreach (var name in usedLayers.Concat(emptyLayers))
                {
                    layers.Add(new LayerTableRecord { Name = name, Color = Color.FromColorIndex(ColorMethod.ByAci, 3) });
                }

                for (var i = 0; i < usedLayers.Length; i++)
                {
                    var id = space.AppendEntity(new Line(new Point3d(i * 10, 0, 0), new Point3d(i * 10 + 5, 5 * (i + 1), 0)) { Layer = usedLayers[i] });
                    handles[usedLayers[i]] = id.Handle.ToString();
                }
            })
        {
        }

        /// <summary>
        /// A drawing the test draws into model space. Each run keeps its runtime data (stores,
        /// settings) in a folder of its own.
        /// </summary>
        public HostRun(string host, Action<LayerTable, BlockTableRecord, Dictionary<string, string>> draw)
        {
            Directory.CreateDirectory(_directory);
            Environment.SetEnvironmentVariable("PRINORO_RUNTIME_DATA_DIR", Path.Combine(_directory, "runtime-data"));
            var drawing = Path.Combine(_directory, "site.dwg");
            var database = new Database(true, false);
            using (var transaction = database.TransactionManager.StartTransaction())
            {
                draw((LayerTable)transaction.GetObject(database.LayerTableId, OpenMode.ForWrite), (BlockTableRecord)transaction.GetObject(database.CurrentSpaceId, OpenMode.ForWrite), Handles);
                transaction.Commit();
            }

            database.SaveAs(drawing, DwgVersion.Current);
            Start(host, drawing);
        }

        /// <summary>
        /// Opens a drawing file that an earlier run saved, as a new run of the program.
        /// </summary>
        public HostRun(string host, string existingDrawing)
        {
            Directory.CreateDirectory(_directory);
            Start(host, existingDrawing);
        }

        private void Start(string host, string drawing)
        {
            // Settings kept in the user's local application data stay in this run's folder too.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(_directory, "local-data"));
            switch (host)
            {
                case "GstarCAD":
                    _session = new gstar::CadHost.CadHostSession(_output, false);
                    _session.OpenDrawing(drawing);
                    _session.LoadPlugin(typeof(GcadCadPluginApplication).Assembly.Location);
                    break;
                case "ZWCAD":
                    _session = new zw::CadHost.CadHostSession(_output, false);
                    _session.OpenDrawing(drawing);
                    _session.LoadPlugin(typeof(ZwCadPluginApplication).Assembly.Location);
                    break;
                default:
                    _session = new CadHost.CadHostSession(_output, false);
                    _session.OpenDrawing(drawing);
                    _session.LoadPlugin(typeof(AutoCadPluginApplication).Assembly.Location);
                    break;
            }
        }

        /// <summary>
        /// The handle of the line drawn on each used layer.
        /// </summary>
        public Dictionary<string, string> Handles { get; } = new Dictionary<string, string>();

        public string Output => _output.ToString();

        public HostRun Type(params string[] lines)
        {
            _session.Type(lines);
            _session.RunPending();
            return this;
        }

        /// <summary>
        /// Adds answers without running them, for a prompt a dialog's button will ask.
        /// </summary>
        public void Queue(params string[] lines)
        {
            _session.Type(lines);
        }

        public string Save()
        {
            var path = Path.Combine(_directory, Guid.NewGuid().ToString("N") + ".dwg");
            Type("SAVEAS " + path);
            return path;
        }

        /// <summary>
        /// Saves with SAVEAS and reads the layers back from the file.
        /// </summary>
        public Dictionary<string, LayerTableRecord> SavedLayers()
        {
            var database = new Database(false, true);
            database.ReadDwgFile(Save(), FileShare.Read, false, null);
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

        /// <summary>
        /// Acts on the next modal dialog of the type once it shows (a timer ticks inside its
        /// message loop). Disposing the returned timer stops waiting.
        /// </summary>
        public static Timer WhenShown<T>(Action<T> act)
            where T : Form
        {
            return WhenShown(form => true, act);
        }

        public static Timer WhenShown<T>(Func<T, bool> match, Action<T> act)
            where T : Form
        {
            var timer = new Timer { Interval = 30 };
            timer.Tick += (sender, args) =>
            {
                var dialog = Application.OpenForms.OfType<T>().LastOrDefault(form => form.Visible && match(form));
                if (dialog != null)
                {
                    timer.Stop();
                    timer.Dispose();
                    act(dialog);
                }
            };
            timer.Start();
            return timer;
        }

        public static string TextOf(Control parent, string name)
        {
            return parent.Controls.Find(name, true).Single().Text;
        }

        public static void SetText(Control parent, string name, string text)
        {
            parent.Controls.Find(name, true).Single().Text = text;
        }

        public static void Choose(Control parent, string name, string itemText)
        {
            var combo = (ComboBox)parent.Controls.Find(name, true).Single();
            combo.SelectedIndex = combo.Items.Cast<object>().Select(item => item.ToString()).ToList().FindIndex(text => text.StartsWith(itemText));
        }

        public static IEnumerable<Control> Descendants(Control parent)
        {
            return parent.Controls.Cast<Control>().SelectMany(child => new[] { child }.Concat(Descendants(child)));
        }
    }
}
