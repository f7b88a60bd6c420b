// Stand-in for the CAD host's named-object dictionaries, groups and id collections.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

#if AUTOCAD
namespace Autodesk.AutoCAD.DatabaseServices
#elif GSTARCAD
namespace GrxCAD.DatabaseServices
#elif ZWCAD
namespace ZwSoft.ZwCAD.DatabaseServices
#endif
{
    public sealed class ObjectIdCollection : IEnumerable<ObjectId>
    {
        private readonly List<ObjectId> _ids = new List<ObjectId>();

        public ObjectIdCollection()
        {
        }

        public ObjectIdCollection(ObjectId[] ids)
        {
            _ids.AddRange(ids ?? new ObjectId[0]);
        }

        public int Count => _ids.Count;

        public ObjectId this[int index] => _ids[index];

        public int Add(ObjectId id)
        {
            _ids.Add(id);
            return _ids.Count - 1;
        }

        public bool Contains(ObjectId id) => _ids.Contains(id);

        public IEnumerator<ObjectId> GetEnumerator() => _ids.GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    /// <summary>
    /// Named entries, each an object the dictionary owns; names compare without case.
    /// </summary>
    public class DBDictionary : DBObject, IEnumerable<DBDictionaryEntry>
    {
        private readonly List<KeyValuePair<string, long>> _entries = new List<KeyValuePair<string, long>>();
        private string[] _loadedNames = new string[0];

        public int Count => Live().Count();

        public bool Contains(string key) => Find(key) != 0;

        public ObjectId GetAt(string key)
        {
            var handle = Find(key);
            if (handle == 0)
            {
                throw new HostException(ErrorStatus.KeyNotFound, key);
            }

            return Database.Id(handle);
        }

        public ObjectId SetAt(string searchKey, DBObject newValue)
        {
            Remove(searchKey);
            var id = newValue.Database == null ? Database.AddObject(newValue, ObjectId) : newValue.ObjectId;
            _entries.Add(new KeyValuePair<string, long>(searchKey, id.Value));
            return id;
        }

        public void Remove(string key)
        {
            _entries.RemoveAll(entry => string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase));
        }

        public IEnumerator<DBDictionaryEntry> GetEnumerator()
        {
            return Live().Select(entry => new DBDictionaryEntry(entry.Key, Database.Id(entry.Value))).ToList().GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        private IEnumerable<KeyValuePair<string, long>> Live()
        {
            return _entries.Where(entry => Database.Lookup(entry.Value)?.IsErased == false);
        }

        private long Find(string key)
        {
            return Live().FirstOrDefault(entry => string.Equals(entry.Key, key, StringComparison.OrdinalIgnoreCase)).Value;
        }

        internal override void AttachLoadedChild(DBObject child)
        {
            var index = _entries.Count;
            _entries.Add(new KeyValuePair<string, long>(index < _loadedNames.Length ? _loadedNames[index] : child.Handle.ToString(), child.ObjectId.Value));
        }

        internal override void WriteFields(DrawingFields fields)
        {
            fields.Set("names", string.Join("\u001f", Live().Select(entry => entry.Key)));
        }

        internal override void ReadFields(DrawingFields fields)
        {
            _loadedNames = fields.Get("names").Split('\u001f');
        }
    }

    public struct DBDictionaryEntry
    {
        public DBDictionaryEntry(string key, ObjectId value)
        {
            Key = key;
            Value = value;
        }

        public string Key { get; }

        public ObjectId Value { get; }
    }

    /// <summary>
    /// A record of typed values kept in a dictionary.
    /// </summary>
    public sealed class Xrecord : DBObject
    {
        public ResultBuffer Data { get; set; }

        internal override void WriteFields(DrawingFields fields)
        {
            fields.Set("data", Data == null ? string.Empty : EncodeValues(Data));
        }

        internal override void ReadFields(DrawingFields fields)
        {
            Data = DecodeValues(fields.Get("data"));
        }
    }

    /// <summary>
    /// A named set of entities.
    /// </summary>
    public sealed class Group : DBObject
    {
        private readonly List<long> _members = new List<long>();

        public Group()
        {
        }

        public Group(string description, bool selectable)
        {
            Description = description;
            Selectable = selectable;
        }

        public string Description { get; set; } = string.Empty;

        public bool Selectable { get; set; } = true;

        public int NumEntities => _members.Count;

        public void Append(ObjectId id)
        {
            _members.Add(id.Value);
        }

        public void Append(ObjectIdCollection ids)
        {
            foreach (var id in ids)
            {
                Append(id);
            }
        }

        public ObjectId[] GetAllEntityIds()
        {
            return _members.Select(handle => Database.Id(handle)).ToArray();
        }

        internal override void WriteFields(DrawingFields fields)
        {
            fields.Set("description", Description);
            fields.Set("members", string.Join(";", _members.Select(handle => handle.ToString("X", CultureInfo.InvariantCulture))));
        }

        internal override void ReadFields(DrawingFields fields)
        {
            Description = fields.Get("description");
            _members.AddRange(fields.Get("members").Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries).Select(text => long.Parse(text, NumberStyles.HexNumber, CultureInfo.InvariantCulture)));
        }
    }
}
