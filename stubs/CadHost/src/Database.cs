// Stand-in for the CAD host's drawing database: an in-memory set of objects with handles and ids,
// transactions that commit or abort, and the stand-in's own plain text drawing file (README).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;

#if AUTOCAD
namespace Autodesk.AutoCAD.DatabaseServices
#elif GSTARCAD
namespace GrxCAD.DatabaseServices
#elif ZWCAD
namespace ZwSoft.ZwCAD.DatabaseServices
#endif
{
    public enum OpenMode
    {
        ForRead = 0,
        ForWrite = 1,
        ForNotify = 2
    }

    public enum FileOpenMode
    {
        OpenForReadAndReadShare = 1,
        OpenForReadAndWriteNoShare = 2,
        OpenForReadAndAllShare = 3,
        OpenTryForReadShare = 4
    }

    public enum DwgVersion
    {
        Current = 0,
        Newest = 0,
        AC1015 = 23,
        AC1024 = 31,
        AC1027 = 33,
        AC1032 = 35
    }

    public struct Handle : IEquatable<Handle>
    {
        public Handle(long value)
        {
            Value = value;
        }

        public long Value { get; }

        public bool Equals(Handle other) => Value == other.Value;

        public override bool Equals(object obj) => obj is Handle other && Equals(other);

        public override int GetHashCode() => Value.GetHashCode();

        public override string ToString() => Value.ToString("X", CultureInfo.InvariantCulture);
    }

    public struct ObjectId : IEquatable<ObjectId>
    {
        private readonly Database _database;
        private readonly long _handle;

        internal ObjectId(Database database, long handle)
        {
            _database = database;
            _handle = handle;
        }

        public static ObjectId Null => default(ObjectId);

        public bool IsNull => _database == null || _handle == 0;

        public bool IsValid => !IsNull && _database.Lookup(_handle) != null;

        public bool IsErased => IsNull || _database.Lookup(_handle)?.IsErased != false;

        public Handle Handle => new Handle(_handle);

        public Database Database => _database;

        internal long Value => _handle;

        public DBObject GetObject(OpenMode mode)
        {
            return _database.TransactionManager.GetObject(this, mode, false);
        }

        public DBObject GetObject(OpenMode mode, bool openErased)
        {
            return _database.TransactionManager.GetObject(this, mode, openErased);
        }

        public bool Equals(ObjectId other) => _handle == other._handle && ReferenceEquals(_database, other._database);

        public override bool Equals(object obj) => obj is ObjectId other && Equals(other);

        public override int GetHashCode() => _handle.GetHashCode();

        public static bool operator ==(ObjectId a, ObjectId b) => a.Equals(b);

        public static bool operator !=(ObjectId a, ObjectId b) => !a.Equals(b);

        public override string ToString() => "(" + _handle.ToString(CultureInfo.InvariantCulture) + ")";
    }

    public class ObjectEventArgs : EventArgs
    {
        public ObjectEventArgs(DBObject dbObject)
        {
            DBObject = dbObject;
        }

        public DBObject DBObject { get; }
    }

    public delegate void ObjectEventHandler(object sender, ObjectEventArgs e);

    /// <summary>
    /// Base of every database-resident object. Objects joined to a database get a handle; the
    /// stand-in has no open/close state, so opening modes are not enforced.
    /// </summary>
    /// <summary>
    /// Objects handed back by a geometry operation; they belong to no drawing until added.
    /// </summary>
    public sealed class DBObjectCollection : List<DBObject>, IDisposable
    {
        public void Dispose()
        {
        }
    }

    public abstract class DBObject : IDisposable
    {
        public ObjectId ObjectId { get; private set; }

        public ObjectId OwnerId { get; private set; }

        public Handle Handle => ObjectId.Handle;

        public Database Database { get; private set; }

        public bool IsErased { get; private set; }

        public bool IsNewObject => Database == null;

        public bool IsWriteEnabled => true;

        /// <summary>
        /// Extended data: each application's name (code 1001) followed by its values.
        /// </summary>
        public ResultBuffer XData { get; set; }

        /// <summary>
        /// That application's part of the extended data, or null when it has none.
        /// </summary>
        public ResultBuffer GetXDataForApplication(string applicationName)
        {
            var values = (XData?.AsArray() ?? new TypedValue[0])
                .SkipWhile(value => !(value.TypeCode == (short)DxfCode.ExtendedDataRegAppName && string.Equals(value.Value as string, applicationName, StringComparison.OrdinalIgnoreCase)))
                .ToList();
            var end = values.FindIndex(1, value => value.TypeCode == (short)DxfCode.ExtendedDataRegAppName);
            return values.Count == 0 ? null : new ResultBuffer(end < 0 ? values.ToArray() : values.Take(end).ToArray());
        }

        public void Erase()
        {
            Erase(true);
        }

        public void Erase(bool erasing)
        {
            IsErased = erasing;
        }

        public void UpgradeOpen()
        {
        }

        public void DowngradeOpen()
        {
        }

        public void Dispose()
        {
        }

        internal void Attach(Database database, long handle, ObjectId owner)
        {
            Database = database;
            ObjectId = new ObjectId(database, handle);
            OwnerId = owner;
        }

        /// <summary>
        /// Called while a drawing loads, in file order, for each object this one owns.
        /// </summary>
        internal virtual void AttachLoadedChild(DBObject child)
        {
        }

        internal virtual void WriteFields(DrawingFields fields)
        {
        }

        internal virtual void ReadFields(DrawingFields fields)
        {
        }

        internal void WriteXData(DrawingFields fields)
        {
            if (XData != null)
            {
                fields.Set("xdata", EncodeValues(XData));
            }
        }

        internal void ReadXData(DrawingFields fields)
        {
            if (fields.Has("xdata"))
            {
                XData = DecodeValues(fields.Get("xdata"));
            }
        }

        /// <summary>
        /// "code:value;…", values escaped; reals (1040-1042, 40-59), 16-bit (70-79, 1070) and
        /// 32-bit (90-99, 1071) integers come back typed, the rest as text.
        /// </summary>
        internal static string EncodeValues(ResultBuffer values)
        {
            return string.Join(";", values.AsArray().Select(value =>
                value.TypeCode.ToString(CultureInfo.InvariantCulture) + ":" + Uri.EscapeDataString(Convert.ToString(value.Value, CultureInfo.InvariantCulture) ?? string.Empty)));
        }

        internal static ResultBuffer DecodeValues(string text)
        {
            return new ResultBuffer(text.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(item =>
            {
                var code = short.Parse(item.Substring(0, item.IndexOf(':')), CultureInfo.InvariantCulture);
                var valueText = Uri.UnescapeDataString(item.Substring(item.IndexOf(':') + 1));
                object value = (code >= 1040 && code <= 1042) || (code >= 40 && code <= 59) ? double.Parse(valueText, CultureInfo.InvariantCulture)
                    : code == 1070 || (code >= 70 && code <= 79) ? short.Parse(valueText, CultureInfo.InvariantCulture)
                    : code == 1071 || (code >= 90 && code <= 99) ? int.Parse(valueText, CultureInfo.InvariantCulture)
                    : (object)valueText;
                return new TypedValue(code, value);
            }).ToArray());
        }
    }

    public enum DxfCode
    {
        Operator = -4,
        Start = 0,
        Text = 1,
        LayerName = 8,
        ExtendedDataAsciiString = 1000,
        ExtendedDataRegAppName = 1001,
        ExtendedDataReal = 1040,
        ExtendedDataInteger16 = 1070,
        ExtendedDataInteger32 = 1071
    }

    public struct TypedValue
    {
        public TypedValue(int typeCode, object value)
        {
            TypeCode = (short)typeCode;
            Value = value;
        }

        public short TypeCode { get; }

        public object Value { get; }
    }

    public sealed class ResultBuffer : IDisposable, IEnumerable<TypedValue>
    {
        private readonly List<TypedValue> _values = new List<TypedValue>();

        public ResultBuffer(params TypedValue[] values)
        {
            _values.AddRange(values ?? new TypedValue[0]);
        }

        public void Add(TypedValue value)
        {
            _values.Add(value);
        }

        public TypedValue[] AsArray()
        {
            return _values.ToArray();
        }

        public IEnumerator<TypedValue> GetEnumerator()
        {
            return _values.GetEnumerator();
        }

        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        public void Dispose()
        {
        }
    }

    public static class HostApplicationServices
    {
        /// <summary>
        /// The active drawing's database.
        /// </summary>
        public static Database WorkingDatabase => ApplicationServices.Application.DocumentManager.MdiActiveDocument?.Database;
    }

    public sealed class TransactionManager
    {
        private readonly Database _database;
        private readonly List<Transaction> _active = new List<Transaction>();

        internal TransactionManager(Database database)
        {
            _database = database;
        }

        public int NumberOfActiveTransactions => _active.Count;

        public Transaction TopTransaction => _active.Count == 0 ? null : _active[_active.Count - 1];

        /// <summary>
        /// Each transaction keeps the drawing as it was when it started; aborting puts it back.
        /// </summary>
        public Transaction StartTransaction()
        {
            var transaction = new Transaction(this, _database.WriteToText());
            _active.Add(transaction);
            return transaction;
        }

        public Transaction StartOpenCloseTransaction()
        {
            return StartTransaction();
        }

        internal void End(Transaction transaction, bool commit)
        {
            var index = _active.IndexOf(transaction);
            if (index < 0)
            {
                return;
            }

            // Ending a transaction ends those started inside it as well.
            _active.RemoveRange(index, _active.Count - index);
            if (!commit)
            {
                _database.ReadFromText(transaction.Snapshot);
            }
        }

        /// <summary>
        /// An entity on a locked layer opens for write only when forced, as on the host.
        /// </summary>
        internal DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer = false)
        {
            if (id.IsNull)
            {
                throw new HostException(ErrorStatus.NullObjectId);
            }

            var dbObject = id.Database.Lookup(id.Value);
            if (dbObject == null)
            {
                throw new HostException(ErrorStatus.UnknownHandle);
            }

            if (dbObject.IsErased && !openErased)
            {
                throw new HostException(ErrorStatus.WasErased);
            }

            if (mode == OpenMode.ForWrite && !forceOpenOnLockedLayer && dbObject is Entity entity
                && (id.Database.Lookup(entity.LayerId.Value) as LayerTableRecord)?.IsLocked == true)
            {
                throw new HostException(ErrorStatus.OnLockedLayer);
            }

            return dbObject;
        }
    }

    public sealed class Transaction : IDisposable
    {
        private readonly TransactionManager _manager;
        private bool _ended;

        internal Transaction(TransactionManager manager, string snapshot)
        {
            _manager = manager;
            Snapshot = snapshot;
        }

        internal string Snapshot { get; }

        public DBObject GetObject(ObjectId id, OpenMode mode)
        {
            return _manager.GetObject(id, mode, false);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased)
        {
            return _manager.GetObject(id, mode, openErased);
        }

        public DBObject GetObject(ObjectId id, OpenMode mode, bool openErased, bool forceOpenOnLockedLayer)
        {
            return _manager.GetObject(id, mode, openErased, forceOpenOnLockedLayer);
        }

        public void AddNewlyCreatedDBObject(DBObject obj, bool add)
        {
        }

        public void Commit()
        {
            End(true);
        }

        public void Abort()
        {
            End(false);
        }

        public void Dispose()
        {
            End(false);
        }

        private void End(bool commit)
        {
            if (_ended)
            {
                return;
            }

            _ended = true;
            _manager.End(this, commit);
        }
    }

    /// <summary>
    /// The drawing: a table of objects by handle. Symbol tables and spaces are found by type.
    /// </summary>
    public sealed class Database : IDisposable
    {
        private const string FileHeader = "BRIBEVO-CADHOST-DRAWING 1";
        private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
        private long _nextHandle = 1;
        private long _clayer;
        private long _dimstyle;
        private long _textstyle;

        public Database(bool buildDefaultDrawing, bool noDocument)
        {
            TransactionManager = new TransactionManager(this);
            if (buildDefaultDrawing)
            {
                BuildDefaultDrawing();
            }
        }

        public event ObjectEventHandler ObjectAppended;

        public TransactionManager TransactionManager { get; }

        public string Filename { get; private set; } = string.Empty;

        public ObjectId BlockTableId => FindRoot<BlockTable>();

        public ObjectId LayerTableId => FindRoot<LayerTable>();

        public ObjectId TextStyleTableId => FindRoot<TextStyleTable>();

        public ObjectId RegAppTableId => FindRoot<RegAppTable>();

        public ObjectId DimStyleTableId => FindRoot<DimStyleTable>();

        public ObjectId LinetypeTableId => FindRoot<LinetypeTable>();

        /// <summary>
        /// The root dictionary; the group dictionary is its "ACAD_GROUP" entry.
        /// </summary>
        public ObjectId NamedObjectsDictionaryId => FindRoot<DBDictionary>();

        public ObjectId GroupDictionaryId
        {
            get
            {
                var root = (DBDictionary)Lookup(NamedObjectsDictionaryId.Value);
                return root.Contains("ACAD_GROUP") ? root.GetAt("ACAD_GROUP") : root.SetAt("ACAD_GROUP", new DBDictionary());
            }
        }

        public ObjectId Clayer
        {
            get => Id(_clayer);
            set => _clayer = value.Value;
        }

        public ObjectId Dimstyle
        {
            get => Id(_dimstyle);
            set => _dimstyle = value.Value;
        }

        public ObjectId Textstyle
        {
            get => Id(_textstyle);
            set => _textstyle = value.Value;
        }

        /// <summary>
        /// The stand-in draws in model space only.
        /// </summary>
        public ObjectId CurrentSpaceId => FindBlock(BlockTableRecord.ModelSpace);

        public ObjectId GetObjectId(bool createIfNotFound, Handle objHandle, int identifier)
        {
            return Lookup(objHandle.Value) == null ? ObjectId.Null : Id(objHandle.Value);
        }

        /// <summary>
        /// Writes the drawing in the stand-in's text format, whatever the extension or version.
        /// </summary>
        public void SaveAs(string fileName, DwgVersion version)
        {
            var directory = Path.GetDirectoryName(Path.GetFullPath(fileName));
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            File.WriteAllText(fileName, WriteToText(), new UTF8Encoding(false));
            Filename = Path.GetFullPath(fileName);
        }

        public void SaveAs(string fileName, bool bBakAndRename, DwgVersion version, object security)
        {
            SaveAs(fileName, version);
        }

        public void ReadDwgFile(string fileName, FileShare mode, bool allowCPConversion, string password)
        {
            if (!File.Exists(fileName))
            {
                throw new HostException(ErrorStatus.FileNotFound, fileName);
            }

            ReadFromText(File.ReadAllText(fileName, Encoding.UTF8));
            Filename = Path.GetFullPath(fileName);
        }

        public void ReadDwgFile(string fileName, FileOpenMode mode, bool allowCPConversion, string password)
        {
            ReadDwgFile(fileName, FileShare.ReadWrite, allowCPConversion, password);
        }

        /// <summary>
        /// Adds the linetype by its name; the file's pattern is not read. Throws when the drawing
        /// has it already, as the host does.
        /// </summary>
        public void LoadLineTypeFile(string linetypeName, string fileName)
        {
            ((LinetypeTable)Lookup(LinetypeTableId.Value)).Add(new LinetypeTableRecord { Name = linetypeName });
        }

        public void CloseInput(bool closeFile)
        {
        }

        public void Dispose()
        {
        }

        internal DBObject Lookup(long handle)
        {
            return _objects.TryGetValue(handle, out var dbObject) ? dbObject : null;
        }

        internal ObjectId Id(long handle)
        {
            return handle == 0 ? ObjectId.Null : new ObjectId(this, handle);
        }

        internal IEnumerable<DBObject> Objects => _objects.Values;

        /// <summary>
        /// Joins a new object to the drawing under its owner and gives it the next handle.
        /// </summary>
        internal ObjectId AddObject(DBObject dbObject, ObjectId owner)
        {
            if (dbObject.Database != null)
            {
                return dbObject.ObjectId;
            }

            var handle = _nextHandle++;
            dbObject.Attach(this, handle, owner);
            _objects[handle] = dbObject;
            ObjectAppended?.Invoke(this, new ObjectEventArgs(dbObject));
            return dbObject.ObjectId;
        }

        internal ObjectId FindBlock(string name)
        {
            var table = Lookup(BlockTableId.Value) as BlockTable;
            return table != null && table.Has(name) ? table[name] : ObjectId.Null;
        }

        private ObjectId FindRoot<T>()
            where T : DBObject
        {
            var found = _objects.Values.FirstOrDefault(item => item is T && item.OwnerId.IsNull && !item.IsErased);
            return found == null ? ObjectId.Null : found.ObjectId;
        }

        private void BuildDefaultDrawing()
        {
            var blocks = new BlockTable();
            AddObject(blocks, ObjectId.Null);
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
            blocks.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
            var layers = new LayerTable();
            AddObject(layers, ObjectId.Null);
            _clayer = layers.Add(new LayerTableRecord { Name = "0", Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7) }).Value;
            var styles = new TextStyleTable();
            AddObject(styles, ObjectId.Null);
            _textstyle = styles.Add(new TextStyleTableRecord { Name = "Standard" }).Value;
            var dimStyles = new DimStyleTable();
            AddObject(dimStyles, ObjectId.Null);
            _dimstyle = dimStyles.Add(new DimStyleTableRecord { Name = "Standard" }).Value;
            AddObject(new LinetypeTable(), ObjectId.Null);
            AddObject(new RegAppTable(), ObjectId.Null);
            AddObject(new DBDictionary(), ObjectId.Null);
        }

        /// <summary>
        /// One line per object: type, handle, owner handle, then key=value fields, tab-separated.
        /// Erased objects, and what they own, are left out.
        /// </summary>
        internal string WriteToText()
        {
            var builder = new StringBuilder();
            builder.Append(FileHeader).Append('\n');
            var header = new DrawingFields();
            header.Set("nexthandle", _nextHandle.ToString(CultureInfo.InvariantCulture));
            header.SetHandle("clayer", Clayer);
            header.SetHandle("dimstyle", Dimstyle);
            header.SetHandle("textstyle", Textstyle);
            builder.Append("Database\t0\t0").Append(header.ToLine()).Append('\n');
            foreach (var pair in _objects.OrderBy(item => item.Key))
            {
                if (!IsLive(pair.Value))
                {
                    continue;
                }

                var fields = new DrawingFields();
                pair.Value.WriteFields(fields);
                pair.Value.WriteXData(fields);
                builder.Append(pair.Value.GetType().Name)
                    .Append('\t').Append(pair.Key.ToString("X", CultureInfo.InvariantCulture))
                    .Append('\t').Append(pair.Value.OwnerId.Value.ToString("X", CultureInfo.InvariantCulture))
                    .Append(fields.ToLine())
                    .Append('\n');
            }

            return builder.ToString();
        }

        internal void ReadFromText(string text)
        {
            var lines = (text ?? string.Empty).Replace("\r", string.Empty).Split('\n');
            if (lines.Length == 0 || lines[0].Trim() != FileHeader)
            {
                throw new HostException(ErrorStatus.InvalidInput, "Not a stand-in drawing file.");
            }

            _objects.Clear();
            var loaded = new List<KeyValuePair<DBObject, DrawingFields>>();
            DrawingFields header = null;
            foreach (var line in lines.Skip(1).Where(item => item.Length > 0))
            {
                var parts = line.Split('\t');
                var fields = DrawingFields.Parse(parts.Skip(3));
                if (parts[0] == "Database")
                {
                    header = fields;
                    continue;
                }

                var dbObject = DrawingTypes.Create(parts[0]);
                var handle = long.Parse(parts[1], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                var owner = long.Parse(parts[2], NumberStyles.HexNumber, CultureInfo.InvariantCulture);
                dbObject.Attach(this, handle, Id(owner));
                _objects[handle] = dbObject;
                loaded.Add(new KeyValuePair<DBObject, DrawingFields>(dbObject, fields));
            }

            foreach (var pair in loaded)
            {
                pair.Key.ReadFields(pair.Value);
                pair.Key.ReadXData(pair.Value);
                (Lookup(pair.Key.OwnerId.Value))?.AttachLoadedChild(pair.Key);
            }

            _nextHandle = Math.Max(header?.GetLong("nexthandle") ?? 1, _objects.Keys.DefaultIfEmpty(0).Max() + 1);
            _clayer = header?.GetHandle("clayer") ?? 0;
            _dimstyle = header?.GetHandle("dimstyle") ?? 0;
            _textstyle = header?.GetHandle("textstyle") ?? 0;
        }

        private bool IsLive(DBObject dbObject)
        {
            for (var current = dbObject; current != null; current = current.OwnerId.IsNull ? null : Lookup(current.OwnerId.Value))
            {
                if (current.IsErased)
                {
                    return false;
                }
            }

            return true;
        }
    }

    /// <summary>
    /// The key=value fields of one line of a drawing file. Tabs, line breaks and backslashes in
    /// values are escaped.
    /// </summary>
    internal sealed class DrawingFields
    {
        private readonly Dictionary<string, string> _values = new Dictionary<string, string>(StringComparer.Ordinal);
        private readonly List<string> _order = new List<string>();

        public static DrawingFields Parse(IEnumerable<string> parts)
        {
            var fields = new DrawingFields();
            foreach (var part in parts)
            {
                var index = part.IndexOf('=');
                if (index > 0)
                {
                    fields.Set(part.Substring(0, index), Unescape(part.Substring(index + 1)));
                }
            }

            return fields;
        }

        public void Set(string key, string value)
        {
            if (!_values.ContainsKey(key))
            {
                _order.Add(key);
            }

            _values[key] = value ?? string.Empty;
        }

        public void Set(string key, double value) => Set(key, Format(value));

        public void Set(string key, bool value) => Set(key, value ? "1" : "0");

        public void Set(string key, Point3d point) => Set(key, Format(point.X) + "," + Format(point.Y) + "," + Format(point.Z));

        public void SetHandle(string key, ObjectId id) => Set(key, id.Value.ToString("X", CultureInfo.InvariantCulture));

        public string Get(string key, string fallback = "") => _values.TryGetValue(key, out var value) ? value : fallback;

        public bool Has(string key) => _values.ContainsKey(key);

        public double GetDouble(string key, double fallback = 0d)
        {
            return double.TryParse(Get(key), NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : fallback;
        }

        public long GetLong(string key) => long.TryParse(Get(key), NumberStyles.Integer, CultureInfo.InvariantCulture, out var value) ? value : 0;

        public long GetHandle(string key) => long.TryParse(Get(key), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var value) ? value : 0;

        public bool GetBool(string key) => Get(key) == "1";

        public Point3d GetPoint(string key) => ParsePoint(Get(key));

        public static Point3d ParsePoint(string text)
        {
            var parts = (text ?? string.Empty).Split(',');
            double Part(int index) => index < parts.Length && double.TryParse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture, out var value) ? value : 0d;
            return new Point3d(Part(0), Part(1), Part(2));
        }

        public static string Format(double value) => value.ToString("R", CultureInfo.InvariantCulture);

        public string ToLine()
        {
            var builder = new StringBuilder();
            foreach (var key in _order)
            {
                builder.Append('\t').Append(key).Append('=').Append(Escape(_values[key]));
            }

            return builder.ToString();
        }

        private static string Escape(string value)
        {
            return value.Replace("\\", "\\\\").Replace("\t", "\\t").Replace("\n", "\\n").Replace("\r", "\\r");
        }

        private static string Unescape(string value)
        {
            var builder = new StringBuilder();
            for (var i = 0; i < value.Length; i++)
            {
                if (value[i] == '\\' && i + 1 < value.Length)
                {
                    i++;
                    builder.Append(value[i] == 't' ? '\t' : value[i] == 'n' ? '\n' : value[i] == 'r' ? '\r' : value[i]);
                }
                else
                {
                    builder.Append(value[i]);
                }
            }

            return builder.ToString();
        }
    }

    /// <summary>
    /// Creates objects of the stand-in's own types by the type name a drawing file line carries.
    /// </summary>
    internal static class DrawingTypes
    {
        private static readonly Dictionary<string, Type> Types = typeof(DBObject).Assembly.GetTypes()
            .Where(type => typeof(DBObject).IsAssignableFrom(type) && !type.IsAbstract)
            .ToDictionary(type => type.Name, StringComparer.Ordinal);

        public static DBObject Create(string typeName)
        {
            if (!Types.TryGetValue(typeName, out var type))
            {
                throw new HostException(ErrorStatus.InvalidInput, "Unknown object type in drawing: " + typeName);
            }

            return (DBObject)Activator.CreateInstance(type, true);
        }
    }
}
