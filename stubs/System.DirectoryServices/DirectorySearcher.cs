// Stand-in for System.DirectoryServices.DirectorySearcher: LDAP filters (&, |, !, attribute=value and
// attribute=*) evaluated on the directory of DirectoryStore.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Security.Principal;
using System.Text;

namespace System.DirectoryServices
{
	public enum SearchScope
	{
		Base = 0,
		OneLevel = 1,
		Subtree = 2
	}

	public class DirectorySearcher : IDisposable
	{
		readonly DirectoryEntry searchRoot;

		/// <summary>Searches the domain from its root.</summary>
		public DirectorySearcher() : this(null)
		{
		}

		public DirectorySearcher(DirectoryEntry searchRoot)
		{
			this.searchRoot = searchRoot;
			Filter = "(objectClass=*)";
			SearchScope = SearchScope.Subtree;
		}

		public string Filter { get; set; }

		public SearchScope SearchScope { get; set; }

		public SearchResult FindOne()
		{
			return FindAll().FirstOrDefault();
		}

		public SearchResultCollection FindAll()
		{
			Func<Dictionary<string, List<object>>, bool> match = Parse(Filter);
			lock (DirectoryStore.Sync)
			{
				DirectoryObject root = searchRoot == null ? DirectoryStore.Root : searchRoot.Obj;
				IEnumerable<DirectoryObject> scope = SearchScope == SearchScope.Base ? new[] { root }
					: SearchScope == SearchScope.OneLevel ? DirectoryStore.Children(root) : Subtree(root);
				return new SearchResultCollection(scope.Where(o => match(o.Values)).Select(o => new SearchResult(o)).ToList());
			}
		}

		/// <summary>Holds nothing to release: the results are copies.</summary>
		public void Dispose()
		{
		}

		static IEnumerable<DirectoryObject> Subtree(DirectoryObject o)
		{
			return new[] { o }.Concat(DirectoryStore.Children(o).SelectMany(Subtree));
		}

		static Func<Dictionary<string, List<object>>, bool> Parse(string filter)
		{
			int pos = 0;
			try
			{
				Func<Dictionary<string, List<object>>, bool> match = Parse(filter, ref pos);
				if (pos == filter.Length) return match;
			}
			catch (IndexOutOfRangeException)
			{
			}
			throw new ArgumentException("The (" + filter + ") search filter is invalid.");
		}

		static Func<Dictionary<string, List<object>>, bool> Parse(string filter, ref int pos)
		{
			Func<Dictionary<string, List<object>>, bool> match;
			if (filter[pos++] != '(') throw new IndexOutOfRangeException();
			char op = filter[pos];
			if (op == '&' || op == '|')
			{
				List<Func<Dictionary<string, List<object>>, bool>> parts = new List<Func<Dictionary<string, List<object>>, bool>>();
				for (pos++; filter[pos] == '('; ) parts.Add(Parse(filter, ref pos));
				match = op == '&' ? (Func<Dictionary<string, List<object>>, bool>)(v => parts.All(p => p(v))) : v => parts.Any(p => p(v));
			}
			else if (op == '!')
			{
				pos++;
				Func<Dictionary<string, List<object>>, bool> inner = Parse(filter, ref pos);
				match = v => !inner(v);
			}
			else
			{
				int end = filter.IndexOf(')', pos), eq = filter.IndexOf('=', pos);
				if (eq < 0 || eq > end) throw new IndexOutOfRangeException();
				string attribute = filter.Substring(pos, eq - pos), raw = filter.Substring(eq + 1, end - eq - 1);
				string value = Unescape(raw);
				pos = end;
				match = v =>
				{
					List<object> list;
					// Only presence (=*) and whole-value equality are matched here, without regard
					// to case. A value with a * elsewhere, such as cn=ab*, is compared literally,
					// unlike LDAP, where it is a substring match. Operators such as >= and ~= are
					// not recognized either.
					return v.TryGetValue(attribute, out list) && list.Any(x => raw == "*" || DirectoryStore.Eq(Text(attribute, x), value));
				};
			}
			if (filter[pos++] != ')') throw new IndexOutOfRangeException();
			return match;
		}

		/// <summary>A value as a filter compares it: objectSid in its S-1-… form, numbers in decimal.</summary>
		static string Text(string attribute, object value)
		{
			byte[] bytes = value as byte[];
			if (bytes == null) return Convert.ToString(value, CultureInfo.InvariantCulture);
			// Byte values other than objectSid give null, so they match no filter value, whereas
			// LDAP matches binary values written as \XX escapes.
			return DirectoryStore.IsSid(attribute) ? new SecurityIdentifier(bytes, 0).Value : null;
		}

		/// <summary>Decodes the \XX escapes of a filter value, such as \28 for '('.</summary>
		static string Unescape(string value)
		{
			StringBuilder sb = new StringBuilder();
			for (int i = 0; i < value.Length; i++)
			{
				if (value[i] == '\\')
				{
					sb.Append((char)Convert.ToInt32(value.Substring(i + 1, 2), 16));
					i += 2;
				}
				else sb.Append(value[i]);
			}
			return sb.ToString();
		}
	}

	public class SearchResult
	{
		internal SearchResult(DirectoryObject o)
		{
			Path = DirectoryStore.PathOf(o);
			Properties = new PropertyCollection(DirectoryStore.Copy(o.Values));
		}

		public string Path { get; private set; }

		public PropertyCollection Properties { get; private set; }
	}

	public class SearchResultCollection : ReadOnlyCollection<SearchResult>, IDisposable
	{
		internal SearchResultCollection(IList<SearchResult> results) : base(results)
		{
		}

		public void Dispose()
		{
		}
	}
}
