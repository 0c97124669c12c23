// Stand-in for System.DirectoryServices.DirectoryEntry and its property collections, on the directory
// of DirectoryStore. An entry works on its own copy of the object's values; CommitChanges writes them back.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;

namespace System.DirectoryServices
{
	public class DirectoryEntry
	{
		internal readonly DirectoryObject Obj;
		internal Dictionary<string, List<object>> Values;

		public DirectoryEntry(string path) : this(DirectoryStore.Bind(path))
		{
		}

		internal DirectoryEntry(DirectoryObject obj)
		{
			Obj = obj;
			Refresh();
		}

		internal void Refresh()
		{
			lock (DirectoryStore.Sync) Values = DirectoryStore.Copy(Obj.Values);
		}

		public string Path
		{
			get { return DirectoryStore.PathOf(Obj); }
		}

		public PropertyCollection Properties
		{
			get { return new PropertyCollection(Values); }
		}

		/// <summary>The entry's most specific class: user, group, organizationalUnit; User or Group on this machine.</summary>
		public string SchemaClassName
		{
			get { return (string)Values["objectClass"].Last(); }
		}

		public DirectoryEntry Parent
		{
			get
			{
				DirectoryObject parent;
				lock (DirectoryStore.Sync) parent = DirectoryStore.Parent(Obj);
				return parent == null ? null : new DirectoryEntry(parent);
			}
		}

		public IEnumerable<DirectoryEntry> Children
		{
			get
			{
				lock (DirectoryStore.Sync) return DirectoryStore.Children(Obj).Select(o => new DirectoryEntry(o)).ToList();
			}
		}

		public void MoveTo(DirectoryEntry newParent)
		{
			DirectoryStore.Move(Obj, newParent.Obj);
			Refresh();
		}

		public void CommitChanges()
		{
			DirectoryStore.Commit(Obj, Values);
		}

		public void Close()
		{
		}
	}

	/// <summary>The attributes of an entry or a search result by name, without regard to case.</summary>
	public class PropertyCollection
	{
		readonly Dictionary<string, List<object>> values;

		internal PropertyCollection(Dictionary<string, List<object>> values)
		{
			this.values = values;
		}

		public PropertyValueCollection this[string propertyName]
		{
			get { return new PropertyValueCollection(DirectoryStore.Values(values, propertyName)); }
		}
	}

	/// <summary>The values of one attribute.</summary>
	public class PropertyValueCollection : Collection<object>
	{
		internal PropertyValueCollection(List<object> list) : base(list)
		{
		}

		/// <summary>Null when empty, the value when single, else all values as an array.</summary>
		public object Value
		{
			get { return Count == 0 ? null : Count == 1 ? this[0] : this.ToArray(); }
			set
			{
				Clear();
				if (value is object[]) foreach (object v in (object[])value) Add(v);
				else if (value != null) Add(value);
			}
		}
	}
}
