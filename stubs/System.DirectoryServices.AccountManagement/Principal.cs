// Stand-in for System.DirectoryServices.AccountManagement: users and groups of the domain or of this
// machine, over the stand-in System.DirectoryServices. A principal works on the values of its underlying
// DirectoryEntry, so its properties and the entry's attributes are two views of the same values.
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.Linq;
using System.Security.Principal;

namespace System.DirectoryServices.AccountManagement
{
	public enum ContextType
	{
		Machine = 0,
		Domain = 1
	}

	public enum IdentityType
	{
		Sid = 4
	}

	public class PrincipalContext
	{
		public PrincipalContext(ContextType contextType) : this(contextType, null)
		{
		}

		/// <summary>For a domain, name is its DNS or short name; an unknown domain throws.</summary>
		public PrincipalContext(ContextType contextType, string name)
		{
			if (contextType == ContextType.Domain)
				Domain.GetDomain(new DirectoryContext(DirectoryContextType.Domain, name));
			ContextType = contextType;
		}

		public ContextType ContextType { get; private set; }
	}

	public class PrincipalSearchResult<T> : ReadOnlyCollection<T>
	{
		internal PrincipalSearchResult(IList<T> list) : base(list)
		{
		}
	}

	public abstract class Principal
	{
		internal readonly DirectoryEntry Entry;

		internal Principal(DirectoryEntry entry)
		{
			Entry = entry;
		}

		internal string Get(string attribute)
		{
			return Entry.Properties[attribute].Value as string;
		}

		internal void Set(string attribute, object value)
		{
			Entry.Properties[attribute].Value = value;
		}

		public ContextType ContextType
		{
			get { return Entry.Obj.Local ? ContextType.Machine : ContextType.Domain; }
		}

		public SecurityIdentifier Sid
		{
			get
			{
				byte[] sid = Entry.Properties["objectSid"].Value as byte[];
				return sid == null ? null : new SecurityIdentifier(sid, 0);
			}
		}

		public string Name
		{
			get { return Get("name"); }
			set { Set("name", value); }
		}

		public string DisplayName
		{
			get { return Get("displayName"); }
			set { Set("displayName", value); }
		}

		public string SamAccountName
		{
			get { return Get("sAMAccountName"); }
			set { Set("sAMAccountName", value); }
		}

		/// <summary>Null for an account of this machine.</summary>
		public string DistinguishedName
		{
			get { return Entry.Obj.Local ? null : Entry.Obj.Dn; }
		}

		public string UserPrincipalName
		{
			get { return Get("userPrincipalName"); }
			set { Set("userPrincipalName", value); }
		}

		public string Description
		{
			get { return Get("description"); }
			set { Set("description", value); }
		}

		public object GetUnderlyingObject()
		{
			return Entry;
		}

		/// <summary>
		/// Writes the principal; a new one is created as CN=Name,CN=Users in the domain or under its
		/// name on this machine.
		/// </summary>
		public void Save()
		{
			if (Entry.Obj.Dn != null)
			{
				Entry.CommitChanges();
				return;
			}
			string dn;
			lock (DirectoryStore.Sync) dn = Entry.Obj.Local ? Name : "CN=" + Name + ",CN=Users," + DirectoryStore.Root.Dn;
			DirectoryStore.Create(Entry.Obj, Entry.Values, dn);
			Entry.Refresh();
		}

		/// <summary>The groups whose members hold this account, and a domain account's primary group Domain Users.</summary>
		public PrincipalSearchResult<Principal> GetGroups()
		{
			lock (DirectoryStore.Sync)
			{
				List<DirectoryObject> groups = DirectoryStore.Objects.Where(o => o.Local == Entry.Obj.Local
					&& DirectoryStore.Has(o, "objectClass", "group") && DirectoryStore.Has(o, "member", Entry.Obj.Dn)).ToList();
				if (!Entry.Obj.Local)
				{
					string users = DirectoryStore.SidOf(DirectoryStore.Root).Value + "-513";
					groups = groups.Union(DirectoryStore.Objects.Where(o => DirectoryStore.SidOf(o)?.Value == users)).ToList();
				}
				return new PrincipalSearchResult<Principal>(groups.Select(o => (Principal)new GroupPrincipal(new DirectoryEntry(o))).ToList());
			}
		}

		/// <summary>
		/// The object of the context's store with the class that matches identity by sAMAccountName, name,
		/// user principal name, DN or SID, or by SID alone.
		/// </summary>
		internal static DirectoryEntry Find(PrincipalContext context, string objectClass, string identity, bool bySid)
		{
			string[] names = bySid ? new string[0] : new[] { "sAMAccountName", "name", "userPrincipalName", "distinguishedName" };
			lock (DirectoryStore.Sync)
			{
				DirectoryObject found = DirectoryStore.Objects.FirstOrDefault(o => o.Local == (context.ContextType == ContextType.Machine)
					&& DirectoryStore.Has(o, "objectClass", objectClass)
					&& (names.Any(n => DirectoryStore.Has(o, n, identity)) || DirectoryStore.Eq(DirectoryStore.SidOf(o)?.Value, identity)));
				return found == null ? null : new DirectoryEntry(found);
			}
		}
	}

	public class UserPrincipal : Principal
	{
		const int AccountDisable = 2;

		internal UserPrincipal(DirectoryEntry entry) : base(entry)
		{
		}

		/// <summary>A new, enabled account, created in the directory by Save.</summary>
		public UserPrincipal(PrincipalContext context)
			: base(new DirectoryEntry(new DirectoryObject { Local = context.ContextType == ContextType.Machine }))
		{
			Entry.Properties["objectClass"].Value = Entry.Obj.Local ? new object[] { "User" } : new object[] { "top", "person", "organizationalPerson", "user" };
			Set("userAccountControl", 512);
		}

		/// <summary>The account named as current in the directory file.</summary>
		public static UserPrincipal Current
		{
			get
			{
				DirectoryEntry entry = Find(new PrincipalContext(ContextType.Domain, DirectoryStore.DomainDns), "user", DirectoryStore.CurrentSid, true)
					?? Find(new PrincipalContext(ContextType.Machine), "user", DirectoryStore.CurrentSid, true);
				return new UserPrincipal(entry);
			}
		}

		public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
		{
			DirectoryEntry entry = Find(context, "user", identityValue, false);
			return entry == null ? null : new UserPrincipal(entry);
		}

		public static UserPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			DirectoryEntry entry = Find(context, "user", identityValue, true);
			return entry == null ? null : new UserPrincipal(entry);
		}

		public string GivenName
		{
			get { return Get("givenName"); }
			set { Set("givenName", value); }
		}

		public string Surname
		{
			get { return Get("sn"); }
			set { Set("sn", value); }
		}

		public string VoiceTelephoneNumber
		{
			get { return Get("telephoneNumber"); }
			set { Set("telephoneNumber", value); }
		}

		public string EmailAddress
		{
			get { return Get("mail"); }
			set { Set("mail", value); }
		}

		/// <summary>Kept as the ACCOUNTDISABLE flag of userAccountControl.</summary>
		public bool? Enabled
		{
			get
			{
				object flags = Entry.Properties["userAccountControl"].Value;
				return flags == null ? (bool?)null : ((int)flags & AccountDisable) == 0;
			}
			set
			{
				int flags = (int)(Entry.Properties["userAccountControl"].Value ?? 512);
				Set("userAccountControl", value == false ? flags | AccountDisable : flags & ~AccountDisable);
			}
		}

		/// <summary>The stand-in keeps no passwords; it records only when one was set, as pwdLastSet -1.</summary>
		public void SetPassword(string newPassword)
		{
			SetPasswordAge(-1);
		}

		/// <summary>pwdLastSet 0: the password must be changed at the next logon.</summary>
		public void ExpirePasswordNow()
		{
			SetPasswordAge(0);
		}

		void SetPasswordAge(int pwdLastSet)
		{
			Set("pwdLastSet", pwdLastSet);
			if (Entry.Obj.Dn != null) Entry.CommitChanges();
		}
	}

	public class GroupPrincipal : Principal
	{
		internal GroupPrincipal(DirectoryEntry entry) : base(entry)
		{
		}

		public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
		{
			DirectoryEntry entry = Find(context, "group", identityValue, false);
			return entry == null ? null : new GroupPrincipal(entry);
		}

		public static GroupPrincipal FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue)
		{
			DirectoryEntry entry = Find(context, "group", identityValue, true);
			return entry == null ? null : new GroupPrincipal(entry);
		}

		/// <summary>The group's member attribute; changes reach the directory with Save.</summary>
		public PrincipalCollection Members
		{
			get { return new PrincipalCollection(Entry.Properties["member"]); }
		}
	}

	/// <summary>Members by DN (on this machine by name).</summary>
	public class PrincipalCollection
	{
		readonly PropertyValueCollection members;

		internal PrincipalCollection(PropertyValueCollection members)
		{
			this.members = members;
		}

		object Member(Principal principal)
		{
			return members.FirstOrDefault(m => DirectoryStore.Eq(m as string, principal.Entry.Obj.Dn));
		}

		public bool Contains(Principal principal)
		{
			return Member(principal) != null;
		}

		public void Add(Principal principal)
		{
			if (!Contains(principal)) members.Add(principal.Entry.Obj.Dn);
		}

		public bool Remove(Principal principal)
		{
			object member = Member(principal);
			return member != null && members.Remove(member);
		}
	}
}
