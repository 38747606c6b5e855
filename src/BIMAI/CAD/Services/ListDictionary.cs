/*
 * A string-keyed wrapper around a dictionary whose indexer returns null for a missing key instead
 * of throwing. Enumerating it yields the underlying key/value pairs.
 */
using System.Collections;
using System.Collections.Generic;

namespace BIMAI.CAD.Services {
  internal class ListDictionary : IEnumerable {
    private readonly Dictionary<string, object> _d = new Dictionary<string, object>();

    public object this[string key] {
      get {
        if (!_d.TryGetValue(key, out var value)) return null;
        return value;
      }
      // Assigning to an existing key overwrites its value.
      set { _d[key] = value; }
    }

    public bool ContainsKey(string key) { return _d.ContainsKey(key); }

    public IEnumerable<string> Keys { get { return _d.Keys; } }

    IEnumerator IEnumerable.GetEnumerator() { return _d.GetEnumerator(); }
  }
}
