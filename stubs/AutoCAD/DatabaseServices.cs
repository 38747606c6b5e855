// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.DatabaseServices), written for this project; not AutoCAD's code.
// An in-memory drawing: objects keyed by handle, symbol tables, model space, and transactions
// that roll back what they opened for write or added unless they were committed.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;

namespace Autodesk.AutoCAD.DatabaseServices {
  public enum OpenMode { ForRead = 0, ForWrite = 1 }
  public enum UnitsValue { Undefined = 0, Inches = 1, Feet = 2, Millimeters = 4, Centimeters = 5, Meters = 6 }

  public struct Handle {
    public Handle(long value) { Value = value; }
    public long Value { get; }
    public override string ToString() => Value.ToString("X");
  }

  public struct ObjectId {
    internal ObjectId(Database db, long handle) { Database = db; Handle = new Handle(handle); }
    public static ObjectId Null => default;
    public Database Database { get; }
    public Handle Handle { get; }
    public bool IsNull => Database == null;
    internal DBObject Target => Database?.Get(Handle.Value);
  }

  public sealed class Database {
    private readonly Dictionary<long, DBObject> _objects = new Dictionary<long, DBObject>();
    private long _nextHandle = 1;

    public Database() {
      TransactionManager = new TransactionManager();
      LayerTableId = Add(new LayerTable());
      LinetypeTableId = Add(new LinetypeTable());
      BlockTableId = Add(new BlockTable());
      var linetypes = (LinetypeTable)LinetypeTableId.Target;
      foreach (var name in new[] { "Continuous", "ByLayer", "ByBlock" })
        linetypes.Add(new LinetypeTableRecord { Name = name });
      ((LayerTable)LayerTableId.Target).Add(new LayerTableRecord { Name = "0" });
      var blocks = (BlockTable)BlockTableId.Target;
      blocks.Add(new BlockTableRecord { Name = BlockTableRecord.ModelSpace });
      blocks.Add(new BlockTableRecord { Name = BlockTableRecord.PaperSpace });
    }

    public TransactionManager TransactionManager { get; }
    public ObjectId LayerTableId { get; }
    public ObjectId LinetypeTableId { get; }
    public ObjectId BlockTableId { get; }
    public string Filename { get; set; } = "";
    public UnitsValue Insunits { get; set; } = UnitsValue.Millimeters;

    public bool TryGetObjectId(Handle handle, out ObjectId id) {
      id = _objects.ContainsKey(handle.Value) ? new ObjectId(this, handle.Value) : ObjectId.Null;
      return !id.IsNull;
    }

    internal ObjectId Add(DBObject obj) {
      var id = new ObjectId(this, _nextHandle++);
      obj.ObjectId = id;
      _objects[id.Handle.Value] = obj;
      return id;
    }

    internal void Remove(DBObject obj) { _objects.Remove(obj.Handle.Value); }
    internal DBObject Get(long handle) => _objects.TryGetValue(handle, out var o) ? o : null;
  }

  public sealed class TransactionManager {
    public Transaction StartTransaction() => new Transaction();
  }

  public sealed class Transaction : IDisposable {
    private readonly Dictionary<DBObject, object[]> _saved = new Dictionary<DBObject, object[]>();
    private readonly List<DBObject> _added = new List<DBObject>();
    private bool _ended;

    public DBObject GetObject(ObjectId id, OpenMode mode) {
      var obj = id.Target ?? throw new InvalidOperationException("No object with handle " + id.Handle);
      if (mode == OpenMode.ForWrite && !_saved.ContainsKey(obj)) _saved[obj] = obj.Snapshot();
      return obj;
    }

    public void AddNewlyCreatedDBObject(DBObject obj, bool add) { if (add) _added.Add(obj); }
    public void Commit() { _ended = true; }

    public void Abort() {
      if (_ended) return;
      _ended = true;
      foreach (var kv in _saved) kv.Key.Restore(kv.Value);
      foreach (var obj in _added) obj.Database?.Remove(obj);
    }

    public void Dispose() { Abort(); }
  }

  public abstract class DBObject : IDisposable {
    public ObjectId ObjectId { get; internal set; }
    public Handle Handle => ObjectId.Handle;
    public Database Database => ObjectId.Database;
    /// <summary>
    /// Disposing does nothing here, whereas in AutoCAD disposing an object that is not in a
    /// database deletes it.
    /// </summary>
    public void Dispose() { }

    // The object's own state, for a transaction to put back on rollback.
    internal object[] Snapshot() => Fields().Select(f => Copy(f.GetValue(this))).ToArray();
    internal void Restore(object[] state) {
      var fields = Fields();
      for (int i = 0; i < fields.Length; i++) fields[i].SetValue(this, Copy(state[i]));
    }
    private FieldInfo[] Fields() {
      var list = new List<FieldInfo>();
      for (var t = GetType(); t != typeof(object); t = t.BaseType)
        list.AddRange(t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
      return list.ToArray();
    }
    private static object Copy(object value) => value is List<ObjectId> ids ? new List<ObjectId>(ids) : value;

    internal ObjectId Lookup(ObjectId tableId, string name) {
      var table = tableId.Target as SymbolTable;
      return table != null && table.Has(name) ? table[name] : ObjectId.Null;
    }
  }

  public abstract class Entity : DBObject {
    public string Layer { get; set; } = "0";
    public string Linetype { get; set; } = "ByLayer";
    public int ColorIndex { get; set; } = 256;

    public ObjectId LayerId {
      get => Database == null ? ObjectId.Null : Lookup(Database.LayerTableId, Layer);
      set => Layer = ((SymbolTableRecord)value.Target).Name;
    }

    public ObjectId LinetypeId {
      get => Database == null ? ObjectId.Null : Lookup(Database.LinetypeTableId, Linetype);
      set => Linetype = ((SymbolTableRecord)value.Target).Name;
    }
  }

  public class Line : Entity {
    public Line(Point3d start, Point3d end) { StartPoint = start; EndPoint = end; }
    public Point3d StartPoint { get; set; }
    public Point3d EndPoint { get; set; }
    public double Length => StartPoint.DistanceTo(EndPoint);
  }

  public class Circle : Entity {
    /// <summary>
    /// The normal argument is ignored here, whereas AutoCAD's Circle keeps it as its Normal.
    /// </summary>
    public Circle(Point3d center, Vector3d normal, double radius) { Center = center; Radius = radius; }
    public Point3d Center { get; set; }
    public double Radius { get; set; }
  }

  public class DBText : Entity {
    public Point3d Position { get; set; }
    public string TextString { get; set; } = "";
    public double Height { get; set; } = 2.5;
  }

  public abstract class SymbolTableRecord : DBObject {
    public string Name { get; set; } = "";
  }

  public abstract class SymbolTable : DBObject, IEnumerable<ObjectId> {
    private List<ObjectId> _ids = new List<ObjectId>();

    public bool Has(string name) => Find(name) != null;
    /// <summary>
    /// A missing name throws KeyNotFoundException here, whereas AutoCAD throws its own
    /// Runtime.Exception with eKeyNotFound.
    /// </summary>
    public ObjectId this[string name] =>
      Find(name)?.ObjectId ?? throw new KeyNotFoundException("eKeyNotFound: " + name);

    /// <summary>
    /// A duplicate name is added without complaint here, whereas AutoCAD rejects it with
    /// eDuplicateRecordName; the table also need not be open for write.
    /// </summary>
    public ObjectId Add(SymbolTableRecord record) {
      var id = Database.Add(record);
      _ids.Add(id);
      return id;
    }

    private SymbolTableRecord Find(string name) =>
      this.Select(id => id.Target).OfType<SymbolTableRecord>()
        .FirstOrDefault(r => string.Equals(r.Name, name, StringComparison.OrdinalIgnoreCase));

    public IEnumerator<ObjectId> GetEnumerator() => _ids.Where(id => id.Target != null).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }

  public sealed class LayerTable : SymbolTable { }
  public sealed class LinetypeTable : SymbolTable { }
  public sealed class BlockTable : SymbolTable { }
  public sealed class LinetypeTableRecord : SymbolTableRecord { }

  public sealed class LayerTableRecord : SymbolTableRecord {
    private ObjectId _linetype;
    public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByAci, 7);
    public bool IsOff { get; set; }
    public bool IsFrozen { get; set; }
    public ObjectId LinetypeObjectId {
      get => _linetype.IsNull && Database != null ? Lookup(Database.LinetypeTableId, "Continuous") : _linetype;
      set => _linetype = value;
    }
  }

  public sealed class BlockTableRecord : SymbolTableRecord, IEnumerable<ObjectId> {
    public const string ModelSpace = "*Model_Space";
    public const string PaperSpace = "*Paper_Space";
    private List<ObjectId> _entities = new List<ObjectId>();

    /// <summary>
    /// Nothing checks that the record is open for write, whereas AutoCAD throws eNotOpenForWrite.
    /// </summary>
    public ObjectId AppendEntity(Entity entity) {
      var id = Database.Add(entity);
      _entities.Add(id);
      return id;
    }

    public IEnumerator<ObjectId> GetEnumerator() => _entities.Where(id => id.Target != null).ToList().GetEnumerator();
    IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
  }
}
