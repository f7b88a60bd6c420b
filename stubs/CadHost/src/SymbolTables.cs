// Stand-in for the CAD host's symbol tables (layers, blocks, text styles, dimension styles,
// linetypes, registered applications) and their records.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

#if AUTOCAD
namespace Autodesk.AutoCAD.DatabaseServices
#elif GSTARCAD
namespace GrxCAD.DatabaseServices
#elif ZWCAD
namespace ZwSoft.ZwCAD.DatabaseServices
#endif
{
    /// <summary>
    /// Records in the order they were added; names compare without case. Erased records are
    /// skipped.
    /// </summary>
    public abstract class SymbolTable : DBObject, IEnumerable<ObjectId>
    {
        private readonly List<long> _records = new List<long>();

        public ObjectId this[string key]
        {
            get
            {
                var record = FindRecord(key);
                if (record == null)
                {
                    throw new HostException(ErrorStatus.KeyNotFound, key);
                }

                return record.ObjectId;
            }
        }

        public bool Has(string key)
        {
            return FindRecord(key) != null;
        }

        public bool Has(ObjectId id)
        {
            return _records.Contains(id.Value) && !id.IsErased;
        }

        public ObjectId Add(SymbolTableRecord record)
        {
            if (record == null)
            {
                throw new ArgumentNullException(nameof(record));
            }

            if (Has(record.Name))
            {
                throw new HostException(ErrorStatus.DuplicateRecordName, record.Name);
            }

            var id = Database.AddObject(record, ObjectId);
            _records.Add(id.Value);
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return Records().Select(record => record.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal IEnumerable<SymbolTableRecord> Records()
        {
            return _records.Select(handle => Database.Lookup(handle) as SymbolTableRecord)
                .Where(record => record != null && !record.IsErased);
        }

        internal SymbolTableRecord FindRecord(string name)
        {
            return Records().FirstOrDefault(record => string.Equals(record.Name, name, StringComparison.OrdinalIgnoreCase));
        }

        internal override void AttachLoadedChild(DBObject child)
        {
            _records.Add(child.ObjectId.Value);
        }
    }

    public abstract class SymbolTableRecord : DBObject
    {
        public string Name { get; set; } = string.Empty;

        /// <summary>
        /// Records that come from an external reference carry its name and a bar: "XREF|NAME".
        /// </summary>
        public bool IsDependent => (Name ?? string.Empty).IndexOf('|') >= 0;

        public bool IsResolved => true;

        internal override void WriteFields(DrawingFields fields)
        {
            fields.Set("name", Name);
        }

        internal override void ReadFields(DrawingFields fields)
        {
            Name = fields.Get("name");
        }
    }

    public sealed class LayerTable : SymbolTable
    {
    }

    public sealed class LayerTableRecord : SymbolTableRecord
    {
        public Colors.Color Color { get; set; } = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, 7);

        public bool IsOff { get; set; }

        public bool IsFrozen { get; set; }

        public bool IsLocked { get; set; }

        public bool IsPlottable { get; set; } = true;

        internal override void WriteFields(DrawingFields fields)
        {
            base.WriteFields(fields);
            fields.Set("color", Color.ColorIndex);
            fields.Set("off", IsOff);
            fields.Set("frozen", IsFrozen);
            fields.Set("locked", IsLocked);
        }

        internal override void ReadFields(DrawingFields fields)
        {
            base.ReadFields(fields);
            Color = Colors.Color.FromColorIndex(Colors.ColorMethod.ByAci, (short)fields.GetDouble("color", 7));
            IsOff = fields.GetBool("off");
            IsFrozen = fields.GetBool("frozen");
            IsLocked = fields.GetBool("locked");
        }
    }

    public sealed class TextStyleTable : SymbolTable
    {
    }

    public sealed class TextStyleTableRecord : SymbolTableRecord
    {
        public string FileName { get; set; } = string.Empty;

        public double TextSize { get; set; }

        public double XScale { get; set; } = 1d;

        internal override void WriteFields(DrawingFields fields)
        {
            base.WriteFields(fields);
            fields.Set("font", FileName);
            fields.Set("size", TextSize);
            fields.Set("xscale", XScale);
        }

        internal override void ReadFields(DrawingFields fields)
        {
            base.ReadFields(fields);
            FileName = fields.Get("font");
            TextSize = fields.GetDouble("size");
            XScale = fields.GetDouble("xscale", 1d);
        }
    }

    public sealed class DimStyleTable : SymbolTable
    {
    }

    /// <summary>
    /// A dimension style: the settings the plug-ins set, kept as given.
    /// </summary>
    public sealed class DimStyleTableRecord : SymbolTableRecord
    {
        public double Dimscale { get; set; } = 1d;

        public double Dimtxt { get; set; } = 2.5;

        public double Dimasz { get; set; } = 2.5;

        public double Dimexo { get; set; }

        public double Dimexe { get; set; }

        public double Dimdle { get; set; }

        public double Dimgap { get; set; }

        public int Dimtad { get; set; }

        public int Dimjust { get; set; }

        public int Dimdec { get; set; }

        public int Dimtmove { get; set; }

        public bool Dimtih { get; set; }

        public bool Dimtoh { get; set; }

        public bool Dimse1 { get; set; }

        public bool Dimse2 { get; set; }

        public ObjectId Dimblk { get; set; }

        public ObjectId Dimblk1 { get; set; }

        public ObjectId Dimblk2 { get; set; }

        public ObjectId Dimtxsty { get; set; }

        /// <summary>
        /// The arrow blocks by name, as GstarCAD sets them.
        /// </summary>
        public string Dimblks { get; set; } = string.Empty;

        public string Dimblk1s { get; set; } = string.Empty;

        public string Dimblk2s { get; set; } = string.Empty;
    }

    /// <summary>
    /// A view: what the drawing window shows, by its centre and size.
    /// </summary>
    public sealed class ViewTableRecord : SymbolTableRecord
    {
        public Point2d CenterPoint { get; set; }

        public double Width { get; set; } = 1000d;

        public double Height { get; set; } = 1000d;
    }

    public sealed class LinetypeTable : SymbolTable
    {
    }

    public sealed class LinetypeTableRecord : SymbolTableRecord
    {
    }

    public sealed class RegAppTable : SymbolTable
    {
    }

    public sealed class RegAppTableRecord : SymbolTableRecord
    {
    }

    public sealed class BlockTable : SymbolTable
    {
    }

    /// <summary>
    /// A block definition, or model or paper space. Its entities keep the order they were added
    /// in.
    /// </summary>
    public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId>
    {
        public const string ModelSpace = "*Model_Space";
        public const string PaperSpace = "*Paper_Space";

        private readonly List<long> _entities = new List<long>();

        public Point3d Origin { get; set; }

        public bool IsLayout => Name.StartsWith(ModelSpace, StringComparison.OrdinalIgnoreCase)
            || Name.StartsWith(PaperSpace, StringComparison.OrdinalIgnoreCase);

        public bool IsAnonymous => Name.StartsWith("*", StringComparison.Ordinal) && !IsLayout;

        public bool IsFromExternalReference => false;

        public bool IsFromOverlayReference => false;

        public ObjectId AppendEntity(Entity entity)
        {
            if (entity == null)
            {
                throw new ArgumentNullException(nameof(entity));
            }

            var id = Database.AddObject(entity, ObjectId);
            _entities.Add(id.Value);
            entity.JoinedDatabase();
            return id;
        }

        public IEnumerator<ObjectId> GetEnumerator()
        {
            return Entities().Select(entity => entity.ObjectId).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }

        internal IEnumerable<Entity> Entities()
        {
            return _entities.Select(handle => Database.Lookup(handle) as Entity)
                .Where(entity => entity != null && !entity.IsErased);
        }

        internal override void AttachLoadedChild(DBObject child)
        {
            _entities.Add(child.ObjectId.Value);
        }

        internal override void WriteFields(DrawingFields fields)
        {
            base.WriteFields(fields);
            fields.Set("origin", Origin);
        }

        internal override void ReadFields(DrawingFields fields)
        {
            base.ReadFields(fields);
            Origin = fields.GetPoint("origin");
        }
    }
}
