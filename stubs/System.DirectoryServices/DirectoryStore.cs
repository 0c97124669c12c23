// Stand-in for Active Directory and this machine's account store: the directory that the stand-in
// System.DirectoryServices and System.DirectoryServices.AccountManagement work on. It holds one domain
// and this machine, is loaded when first used from the XML file that the environment variable
// DIRECTORY_STANDIN names, and is written back there after every change.
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Xml.Linq;

[assembly: InternalsVisibleTo("System.DirectoryServices.AccountManagement")]

namespace System.DirectoryServices
{
	/// <summary>
	/// One object of the directory: a domain entry under its DN, or an account of this machine under its name.
	/// </summary>
	internal sealed class DirectoryObject
	{
		internal string Dn;
		internal bool Local;
		internal Dictionary<string, List<object>> Values = new Dictionary<string, List<object>>(StringComparer.OrdinalIgnoreCase);
	}

	internal static class DirectoryStore
	{
		internal static readonly object Sync = new object();
		internal static readonly List<DirectoryObject> Objects = new List<DirectoryObject>();
		/// <summary>This machine itself, the parent of its accounts.</summary>
		internal static readonly DirectoryObject Machine = new DirectoryObject { Local = true };
		internal static readonly string DomainDns, CurrentSid;
		static readonly SecurityIdentifier MachineSid;
		static readonly string File = Environment.GetEnvironmentVariable("DIRECTORY_STANDIN");

		static DirectoryStore()
		{
			XElement root = XElement.Load(File);
			XElement domain = root.Element("domain"), machine = root.Element("machine");
			CurrentSid = (string)root.Attribute("current");
			DomainDns = (string)domain.Attribute("dns");
			MachineSid = new SecurityIdentifier((string)machine.Attribute("sid"));
			Machine.Values["name"] = new List<object> { Environment.MachineName };
			Machine.Values["objectClass"] = new List<object> { "Computer" };
			foreach (XElement e in domain.Elements("entry").Concat(machine.Elements("entry")))
			{
				DirectoryObject o = new DirectoryObject { Local = e.Parent == machine };
				foreach (XElement a in e.Elements())
				{
					string type = (string)a.Attribute("type");
					object v = type == "int" ? int.Parse(a.Value, CultureInfo.InvariantCulture)
						: type == "sid" ? SidBytes(new SecurityIdentifier(a.Value))
						: type == "bytes" ? Convert.FromBase64String(a.Value) : (object)a.Value;
					Values(o.Values, a.Name.LocalName).Add(v);
				}
				Place(o, (string)e.Attribute(o.Local ? "name" : "dn"));
				Objects.Add(o);
			}
		}

		internal static void Save()
		{
			XElement domain = new XElement("domain", new XAttribute("dns", DomainDns));
			XElement machine = new XElement("machine", new XAttribute("sid", MachineSid.Value));
			foreach (DirectoryObject o in Objects)
			{
				XElement e = new XElement("entry", new XAttribute(o.Local ? "name" : "dn", o.Dn));
				foreach (KeyValuePair<string, List<object>> p in o.Values)
				{
					// distinguishedName and name follow from the entry's place.
					if (Eq(p.Key, "distinguishedName") || Eq(p.Key, "name")) continue;
					foreach (object v in p.Value)
					{
						byte[] bytes = v as byte[];
						e.Add(new XElement(p.Key,
							v is int ? new XAttribute("type", "int") : bytes == null ? null : new XAttribute("type", IsSid(p.Key) ? "sid" : "bytes"),
							bytes == null ? Convert.ToString(v, CultureInfo.InvariantCulture)
								: IsSid(p.Key) ? new SecurityIdentifier(bytes, 0).Value : Convert.ToBase64String(bytes)));
					}
				}
				(o.Local ? machine : domain).Add(e);
			}
			new XElement("directory", new XAttribute("current", CurrentSid), domain, machine).Save(File);
		}

		internal static bool Eq(string a, string b)
		{
			return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
		}

		internal static bool IsSid(string attribute)
		{
			return Eq(attribute, "objectSid");
		}

		internal static List<object> Values(Dictionary<string, List<object>> values, string name)
		{
			List<object> list;
			if (!values.TryGetValue(name, out list)) values[name] = list = new List<object>();
			return list;
		}

		internal static Dictionary<string, List<object>> Copy(Dictionary<string, List<object>> values)
		{
			return values.ToDictionary(p => p.Key, p => new List<object>(p.Value), StringComparer.OrdinalIgnoreCase);
		}

		internal static bool Has(DirectoryObject o, string attribute, string value)
		{
			List<object> list;
			return o.Values.TryGetValue(attribute, out list) && list.Any(v => Eq(v as string, value));
		}

		internal static SecurityIdentifier SidOf(DirectoryObject o)
		{
			List<object> list;
			return o.Values.TryGetValue("objectSid", out list) && list.Count > 0 ? new SecurityIdentifier((byte[])list[0], 0) : null;
		}

		internal static byte[] SidBytes(SecurityIdentifier sid)
		{
			byte[] bytes = new byte[sid.BinaryLength];
			sid.GetBinaryForm(bytes, 0);
			return bytes;
		}

		/// <summary>The domain's root entry, whose objectSid is the domain's SID.</summary>
		internal static DirectoryObject Root
		{
			get { return Objects.First(o => !o.Local && Has(o, "objectClass", "domain")); }
		}

		/// <summary>Whether name is the domain's DNS name or its short name.</summary>
		internal static bool IsDomain(string name)
		{
			lock (Sync) return Eq(name, DomainDns) || Has(Root, "name", name);
		}

		internal static DirectoryObject Find(bool local, string dn)
		{
			return Objects.FirstOrDefault(o => o.Local == local && Eq(o.Dn, dn));
		}

		static int FirstComma(string dn)
		{
			for (int i = 0; i < dn.Length; i++)
			{
				if (dn[i] == '\\') i++;
				else if (dn[i] == ',') return i;
			}
			return -1;
		}

		internal static string Rdn(string dn)
		{
			int comma = FirstComma(dn);
			return comma < 0 ? dn : dn.Substring(0, comma);
		}

		internal static DirectoryObject Parent(DirectoryObject o)
		{
			if (o.Local) return o == Machine ? null : Machine;
			int comma = FirstComma(o.Dn);
			return comma < 0 ? null : Find(false, o.Dn.Substring(comma + 1));
		}

		internal static IEnumerable<DirectoryObject> Children(DirectoryObject o)
		{
			return Objects.Where(c => Parent(c) == o).ToList();
		}

		internal static string PathOf(DirectoryObject o)
		{
			if (!o.Local) return "LDAP://" + o.Dn;
			return "WinNT://" + Environment.MachineName + (o == Machine ? "" : "/" + o.Dn);
		}

		/// <summary>Finds the object of an LDAP://DN or WinNT://machine[/name] path.</summary>
		internal static DirectoryObject Bind(string path)
		{
			DirectoryObject o = null;
			lock (Sync)
			{
				if (path.StartsWith("LDAP://", StringComparison.OrdinalIgnoreCase))
					o = Find(false, path.Substring(7));
				else if (path.StartsWith("WinNT://", StringComparison.OrdinalIgnoreCase))
				{
					string[] parts = path.Substring(8).Split('/');
					if (Eq(parts[0], Environment.MachineName))
						o = parts.Length == 1 ? Machine : Find(true, parts[1]);
				}
			}
			if (o == null) throw new Runtime.InteropServices.COMException("There is no such object on the server.", unchecked((int)0x80072030));
			return o;
		}

		/// <summary>Sets the DN (on this machine the name) with the distinguishedName and name it gives.</summary>
		static void Place(DirectoryObject o, string dn)
		{
			o.Dn = dn;
			o.Values["distinguishedName"] = new List<object> { dn };
			string rdn = Rdn(dn);
			o.Values["name"] = new List<object> { o.Local ? dn : rdn.Substring(rdn.IndexOf('=') + 1) };
		}

		internal static void Commit(DirectoryObject o, Dictionary<string, List<object>> values)
		{
			lock (Sync)
			{
				o.Values = Copy(values);
				Place(o, o.Dn);
				Save();
			}
		}

		/// <summary>
		/// Adds a new account under dn with the next free RID of the domain's or this machine's SID.
		/// </summary>
		internal static void Create(DirectoryObject o, Dictionary<string, List<object>> values, string dn)
		{
			lock (Sync)
			{
				object sam = Values(values, "sAMAccountName").FirstOrDefault();
				if (Objects.Any(x => x.Local == o.Local && (Eq(x.Dn, dn) || Has(x, "sAMAccountName", sam as string))))
					throw new InvalidOperationException("The object already exists.");
				SecurityIdentifier domainSid = o.Local ? MachineSid : SidOf(Root);
				string prefix = domainSid.Value + "-";
				int rid = Objects.Select(SidOf).Where(s => s != null && s.Value.StartsWith(prefix, StringComparison.Ordinal))
					.Select(s => int.Parse(s.Value.Substring(prefix.Length), CultureInfo.InvariantCulture))
					.Concat(new[] { 999 }).Max() + 1;
				o.Values = Copy(values);
				o.Values["objectSid"] = new List<object> { SidBytes(new SecurityIdentifier(prefix + rid)) };
				Place(o, dn);
				Objects.Add(o);
				Save();
			}
		}

		/// <summary>
		/// Moves a domain object under another one; values that named its old DN, such as group members
		/// and managers, follow it.
		/// </summary>
		internal static void Move(DirectoryObject o, DirectoryObject parent)
		{
			lock (Sync)
			{
				string old = o.Dn;
				Place(o, Rdn(o.Dn) + "," + parent.Dn);
				foreach (List<object> list in Objects.SelectMany(x => x.Values.Values))
					for (int i = 0; i < list.Count; i++)
						if (Eq(list[i] as string, old)) list[i] = o.Dn;
				Save();
			}
		}
	}
}
