// Stand-in for the CAD host's editor: prompts print to the command line and take their answers
// from the next command-line input (README lists the forms of input).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

#if AUTOCAD
namespace Autodesk.AutoCAD.EditorInput
#elif GSTARCAD
namespace GrxCAD.EditorInput
#elif ZWCAD
namespace ZwSoft.ZwCAD.EditorInput
#endif
{
    public enum PromptStatus
    {
        Cancel = -5002,
        None = 5000,
        Error = -5001,
        Keyword = -5005,
        Modeless = 5027,
        Other = 5028,
        OK = 5100
    }

    public class Keyword
    {
        internal Keyword(string globalName, string localName)
        {
            GlobalName = globalName;
            LocalName = localName;
        }

        public string GlobalName { get; }

        public string LocalName { get; }
    }

    public sealed class KeywordCollection : List<Keyword>
    {
        public string Default { get; set; }

        public void Add(string globalName)
        {
            Add(globalName, globalName);
        }

        public void Add(string globalName, string localName)
        {
            Add(new Keyword(globalName, localName));
        }

        public void Add(string globalName, string localName, string displayName)
        {
            Add(new Keyword(globalName, localName));
        }

        internal string Match(string input)
        {
            return this.FirstOrDefault(item => string.Equals(item.GlobalName, input, StringComparison.OrdinalIgnoreCase)
                || string.Equals(item.LocalName, input, StringComparison.OrdinalIgnoreCase))?.GlobalName;
        }
    }

    public abstract class PromptOptions
    {
        protected PromptOptions(string message)
        {
            Message = message;
        }

        public string Message { get; set; }

        public bool AppendKeywordsToMessage { get; set; } = true;

        public KeywordCollection Keywords { get; } = new KeywordCollection();

        public void SetMessageAndKeywords(string messageAndKeywords, string globalKeywords)
        {
            Message = messageAndKeywords;
            foreach (var keyword in (globalKeywords ?? string.Empty).Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                Keywords.Add(keyword);
            }
        }
    }

    public sealed class PromptPointOptions : PromptOptions
    {
        public PromptPointOptions(string message)
            : base(message)
        {
        }

        public bool AllowNone { get; set; }

        public bool UseBasePoint { get; set; }

        public Point3d BasePoint { get; set; }
    }

    public sealed class PromptCornerOptions : PromptOptions
    {
        public PromptCornerOptions(string message, Point3d basePoint)
            : base(message)
        {
            BasePoint = basePoint;
        }

        public Point3d BasePoint { get; set; }

        public bool AllowNone { get; set; }
    }

    public sealed class PromptEntityOptions : PromptOptions
    {
        private readonly List<Type> _allowedClasses = new List<Type>();

        public PromptEntityOptions(string message)
            : base(message)
        {
        }

        public bool AllowNone { get; set; }

        public bool AllowObjectOnLockedLayer { get; set; }

        public void SetRejectMessage(string message)
        {
            RejectMessage = message;
        }

        /// <summary>
        /// Throws until a reject message is set, as the host does.
        /// </summary>
        public void AddAllowedClass(Type type, bool exactMatch)
        {
            if (RejectMessage == null)
            {
                throw new HostException(ErrorStatus.InvalidInput, "SetRejectMessage first");
            }

            _allowedClasses.Add(type);
        }

        internal string RejectMessage { get; private set; }

        internal bool Allows(DBObject dbObject)
        {
            return _allowedClasses.Count == 0 || _allowedClasses.Any(type => type.IsInstanceOfType(dbObject));
        }
    }

    public sealed class PromptStringOptions : PromptOptions
    {
        public PromptStringOptions(string message)
            : base(message)
        {
        }

        public bool AllowSpaces { get; set; }

        public string DefaultValue { get; set; }

        public bool UseDefaultValue { get; set; }
    }

    /// <summary>
    /// A selection filter of entity type names (DXF code 0), any of which admits an entity; the
    /// OR brackets around them are accepted.
    /// </summary>
    public sealed class SelectionFilter
    {
        private static readonly Dictionary<string, string> DxfNames = new Dictionary<string, string>
        {
            ["Line"] = "LINE",
            ["Polyline"] = "LWPOLYLINE",
            ["Circle"] = "CIRCLE",
            ["Arc"] = "ARC",
            ["Ellipse"] = "ELLIPSE",
            ["DBText"] = "TEXT",
            ["MText"] = "MTEXT",
            ["AttributeReference"] = "ATTRIB",
            ["BlockReference"] = "INSERT",
            ["AlignedDimension"] = "DIMENSION",
            ["MLeader"] = "MULTILEADER",
            ["Hatch"] = "HATCH",
            ["Table"] = "ACAD_TABLE"
        };

        private readonly List<string> _typeNames;

        public SelectionFilter(TypedValue[] values)
        {
            _typeNames = (values ?? new TypedValue[0]).Where(value => value.TypeCode == (short)DxfCode.Start).Select(value => Convert.ToString(value.Value)).ToList();
        }

        internal bool Admits(Entity entity)
        {
            return entity != null && (_typeNames.Count == 0
                || (DxfNames.TryGetValue(entity.GetType().Name, out var name) && _typeNames.Contains(name, StringComparer.OrdinalIgnoreCase)));
        }
    }

    public sealed class PromptSelectionOptions
    {
        public string MessageForAdding { get; set; }

        public string MessageForRemoval { get; set; }

        public bool SingleOnly { get; set; }

        public bool AllowDuplicates { get; set; }
    }

    public class PromptResult
    {
        internal PromptResult(PromptStatus status, string stringResult)
        {
            Status = status;
            StringResult = stringResult ?? string.Empty;
        }

        public PromptStatus Status { get; }

        public string StringResult { get; }
    }

    public sealed class PromptPointResult : PromptResult
    {
        internal PromptPointResult(PromptStatus status, Point3d value, string keyword = null)
            : base(status, keyword)
        {
            Value = value;
        }

        public Point3d Value { get; }
    }

    public sealed class PromptEntityResult : PromptResult
    {
        internal PromptEntityResult(PromptStatus status, ObjectId objectId, Point3d pickedPoint, string keyword = null)
            : base(status, keyword)
        {
            ObjectId = objectId;
            PickedPoint = pickedPoint;
        }

        public ObjectId ObjectId { get; }

        public Point3d PickedPoint { get; }
    }

    public sealed class SelectedObject
    {
        internal SelectedObject(ObjectId objectId)
        {
            ObjectId = objectId;
        }

        public ObjectId ObjectId { get; }
    }

    public sealed class SelectionSet : IEnumerable<SelectedObject>
    {
        private readonly List<SelectedObject> _items;

        internal SelectionSet(IEnumerable<ObjectId> ids)
        {
            _items = ids.Select(id => new SelectedObject(id)).ToList();
        }

        public int Count => _items.Count;

        public SelectedObject this[int index] => _items[index];

        public ObjectId[] GetObjectIds()
        {
            return _items.Select(item => item.ObjectId).ToArray();
        }

        public IEnumerator<SelectedObject> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
    }

    public sealed class PromptSelectionResult
    {
        internal PromptSelectionResult(PromptStatus status, SelectionSet value)
        {
            Status = status;
            Value = value;
        }

        public PromptStatus Status { get; }

        public SelectionSet Value { get; }
    }

    /// <summary>
    /// Each prompt reads the next input line: ESC (or the end of input) cancels, an empty line is
    /// Enter, a keyword of the prompt gives Keyword; input that does not fit asks again.
    /// </summary>
    public sealed class Editor
    {
        private readonly Document _document;

        private ViewTableRecord _view = new ViewTableRecord();

        internal Editor(Document document)
        {
            _document = document;
        }

        public Document Document => _document;

        /// <summary>
        /// The stand-in has no user coordinate systems: the current one is the world's.
        /// </summary>
        public Matrix3d CurrentUserCoordinateSystem => Matrix3d.Identity;

        public void WriteMessage(string message)
        {
            CadHost.CadHostSession.Current?.Write(message);
        }

        /// <summary>
        /// The objects chosen before a command, as the user sees them highlighted.
        /// </summary>
        public void SetImpliedSelection(ObjectId[] selectedObjects)
        {
            ImpliedSelection = selectedObjects ?? new ObjectId[0];
        }

        internal ObjectId[] ImpliedSelection { get; private set; } = new ObjectId[0];

        /// <summary>
        /// The stand-in draws no picture, so there is nothing to regenerate.
        /// </summary>
        public void Regen()
        {
        }

        public ViewTableRecord GetCurrentView()
        {
            return new ViewTableRecord { CenterPoint = _view.CenterPoint, Width = _view.Width, Height = _view.Height };
        }

        /// <summary>
        /// The window has no picture here: the view it now shows is reported as a message.
        /// </summary>
        public void SetCurrentView(ViewTableRecord view)
        {
            _view = new ViewTableRecord { CenterPoint = view.CenterPoint, Width = view.Width, Height = view.Height };
            WriteMessage(string.Format(CultureInfo.InvariantCulture, "\nView: center {0:0.###},{1:0.###} size {2:0.###} x {3:0.###}", view.CenterPoint.X, view.CenterPoint.Y, view.Width, view.Height));
        }

        public void WriteMessage(string message, params object[] parameter)
        {
            WriteMessage(parameter == null || parameter.Length == 0 ? message : string.Format(CultureInfo.CurrentCulture, message, parameter));
        }

        public PromptPointResult GetPoint(string message)
        {
            return GetPoint(new PromptPointOptions(message));
        }

        public PromptPointResult GetPoint(PromptPointOptions options)
        {
            while (true)
            {
                var input = Ask(options);
                if (input == null)
                {
                    return new PromptPointResult(PromptStatus.Cancel, Point3d.Origin);
                }

                var keyword = options.Keywords.Match(input);
                if (keyword != null)
                {
                    return new PromptPointResult(PromptStatus.Keyword, Point3d.Origin, keyword);
                }

                if (input.Length == 0)
                {
                    if (options.AllowNone)
                    {
                        return new PromptPointResult(PromptStatus.None, Point3d.Origin);
                    }

                    continue;
                }

                if (TryParsePoint(input, out var point))
                {
                    return new PromptPointResult(PromptStatus.OK, point);
                }

                WriteMessage("\nInvalid point.");
            }
        }

        /// <summary>
        /// The opposite corner of a window from the options' base point.
        /// </summary>
        public PromptPointResult GetCorner(PromptCornerOptions options)
        {
            return GetPoint(new PromptPointOptions(options.Message) { AllowNone = options.AllowNone, UseBasePoint = true, BasePoint = options.BasePoint });
        }

        /// <summary>
        /// The answer is the entity's handle.
        /// </summary>
        public PromptEntityResult GetEntity(PromptEntityOptions options)
        {
            while (true)
            {
                var input = Ask(options);
                if (input == null)
                {
                    return new PromptEntityResult(PromptStatus.Cancel, ObjectId.Null, Point3d.Origin);
                }

                var keyword = options.Keywords.Match(input);
                if (keyword != null)
                {
                    return new PromptEntityResult(PromptStatus.Keyword, ObjectId.Null, Point3d.Origin, keyword);
                }

                if (input.Length == 0)
                {
                    if (options.AllowNone)
                    {
                        return new PromptEntityResult(PromptStatus.None, ObjectId.Null, Point3d.Origin);
                    }

                    continue;
                }

                var entity = FindEntity(input);
                if (entity == null)
                {
                    WriteMessage("\nNo entity with handle " + input + ".");
                    continue;
                }

                if (!options.Allows(entity))
                {
                    WriteMessage("\n" + (options.RejectMessage ?? "Entity of the wrong type."));
                    continue;
                }

                var extents = TryGetExtents(entity);
                var picked = extents == null ? Point3d.Origin : new Point3d((extents.Value.MinPoint.X + extents.Value.MaxPoint.X) / 2d, (extents.Value.MinPoint.Y + extents.Value.MaxPoint.Y) / 2d, 0d);
                return new PromptEntityResult(PromptStatus.OK, entity.ObjectId, picked);
            }
        }

        public PromptEntityResult GetEntity(string message)
        {
            return GetEntity(new PromptEntityOptions(message));
        }

        /// <summary>
        /// The answer is handles separated by spaces or commas, or ALL for every entity in model
        /// space.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options)
        {
            while (true)
            {
                var input = Ask(options?.MessageForAdding ?? "Select objects:");
                if (input == null)
                {
                    return new PromptSelectionResult(PromptStatus.Cancel, null);
                }

                if (input.Length == 0)
                {
                    return new PromptSelectionResult(PromptStatus.Error, null);
                }

                List<Entity> entities;
                if (string.Equals(input, "ALL", StringComparison.OrdinalIgnoreCase))
                {
                    entities = ModelSpace().Entities().ToList();
                }
                else
                {
                    var tokens = input.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries);
                    entities = tokens.Select(FindEntity).ToList();
                    if (entities.Any(item => item == null))
                    {
                        WriteMessage("\nSome handles name no entity.");
                        continue;
                    }
                }

                return entities.Count == 0
                    ? new PromptSelectionResult(PromptStatus.Error, null)
                    : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(entities.Select(item => item.ObjectId).Distinct()));
            }
        }

        public PromptSelectionResult GetSelection()
        {
            return GetSelection(new PromptSelectionOptions());
        }

        /// <summary>
        /// As above; the entities the filter does not admit are dropped from the answer.
        /// </summary>
        public PromptSelectionResult GetSelection(PromptSelectionOptions options, SelectionFilter filter)
        {
            var result = GetSelection(options);
            if (result.Status != PromptStatus.OK || filter == null)
            {
                return result;
            }

            var ids = result.Value.Cast<SelectedObject>().Select(item => item.ObjectId).Where(id => filter.Admits(FindEntity(id.Handle.ToString()))).ToList();
            return ids.Count == 0 ? new PromptSelectionResult(PromptStatus.Error, null) : new PromptSelectionResult(PromptStatus.OK, new SelectionSet(ids));
        }

        public PromptResult GetString(PromptStringOptions options)
        {
            var input = Ask(options);
            if (input == null)
            {
                return new PromptResult(PromptStatus.Cancel, null);
            }

            if (input.Length == 0 && options.UseDefaultValue)
            {
                return new PromptResult(PromptStatus.OK, options.DefaultValue);
            }

            return new PromptResult(PromptStatus.OK, options.AllowSpaces ? input : input.Split(' ')[0]);
        }

        public PromptResult GetString(string message)
        {
            return GetString(new PromptStringOptions(message) { AllowSpaces = true });
        }

        private string Ask(PromptOptions options)
        {
            var keywords = options.AppendKeywordsToMessage && options.Keywords.Count > 0
                ? " [" + string.Join("/", options.Keywords.Select(item => item.GlobalName)) + "]"
                : string.Empty;
            return Ask(options.Message + keywords);
        }

        private string Ask(string message)
        {
            var session = CadHost.CadHostSession.Current;
            return session?.Prompt((message ?? string.Empty).TrimStart('\n'));
        }

        private static bool TryParsePoint(string input, out Point3d point)
        {
            point = Point3d.Origin;
            var parts = input.Split(',');
            if (parts.Length < 2 || parts.Length > 3)
            {
                return false;
            }

            var values = new double[3];
            for (var i = 0; i < parts.Length; i++)
            {
                if (!double.TryParse(parts[i].Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]))
                {
                    return false;
                }
            }

            point = new Point3d(values[0], values[1], values[2]);
            return true;
        }

        private Entity FindEntity(string handleText)
        {
            if (!long.TryParse(handleText.Trim(), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var handle))
            {
                return null;
            }

            var id = _document.Database.GetObjectId(false, new Handle(handle), 0);
            return id.IsNull || id.IsErased ? null : _document.Database.Lookup(handle) as Entity;
        }

        private BlockTableRecord ModelSpace()
        {
            return (BlockTableRecord)_document.Database.Lookup(_document.Database.CurrentSpaceId.Value);
        }

        private static Extents3d? TryGetExtents(Entity entity)
        {
            try
            {
                return entity.GeometricExtents;
            }
            catch (HostException)
            {
                return null;
            }
        }
    }
}
