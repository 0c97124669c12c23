using System;
using System.Security.Principal;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;

namespace DrareRia.V8AccountManagement
{
	/// <summary>
	/// Describes the Directory Domain
	/// </summary>
	internal class DomainInfo
	{
		System.DirectoryServices.ActiveDirectory.Domain m_Domain;
		/// <summary>
		/// Creates an instance of the object
		/// </summary>
		/// <param name="name">An unambiguous name of the domain</param>
		public  DomainInfo(string  name)
		{
			m_Domain=System.DirectoryServices.ActiveDirectory.Domain.GetDomain(new System.DirectoryServices.ActiveDirectory.DirectoryContext(System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain,name));
			if(m_Domain==null)
			{
				throw new System.Exception("Domain with name="+name+" is not found");
			}
		}
		/// <summary>
		/// Creates an instance of the object
		/// </summary>
		/// <param name="sd">SID of the domain</param>
		public  DomainInfo(SecurityIdentifier sd)
		{
			System.DirectoryServices.DirectorySearcher DomSearch=new System.DirectoryServices.DirectorySearcher();
			System.DirectoryServices.SearchResult Res;
			// The SID goes into the LDAP filter in its string form, for example S-1-5-21-..., and
			// the searcher uses its default root.
			DomSearch.Filter="(&(objectClass=Domain)("+ADNames.SID+"="+sd.Value+"))";
			Res=DomSearch.FindOne();
			DomSearch.Dispose();
			// A missing result or an empty Name property leaves m_Domain null, which the next
			// check turns into ActiveDirectoryObjectNotFoundException; GroupInfo catches that type
			// to fall back to local groups.
			if(Res!=null && Res.Properties[ADNames.Name].Count>0)
			{
				m_Domain=System.DirectoryServices.ActiveDirectory.Domain.GetDomain(new System.DirectoryServices.ActiveDirectory.DirectoryContext(System.DirectoryServices.ActiveDirectory.DirectoryContextType.Domain,(string)Res.Properties[ADNames.Name][0]));
			}
			if(m_Domain==null)
			{
				throw new System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException("Domain with SID="+sd+" is not found");
			}
		}
		/// <summary>
		/// An unambiguous name of the domain
		/// </summary>
		public string Name
		{
			get
			{
				return m_Domain.Name;
			}
		}
		public SecurityIdentifier SID
		{
			get
			{
				// Each call reads the domain entry again, closes it, and builds a new SecurityIdentifier
				// from the raw bytes at offset 0.
				DirectoryEntry entry=m_Domain.GetDirectoryEntry();
				byte[] raw=(byte[])entry.Properties[ADNames.SID].Value;
				entry.Close();
				return new SecurityIdentifier(raw,0);
			}
		}
		/// <summary>
		/// Finds a group in this domain by name
		/// </summary>
		/// <param name="Name">Name of the group</param>
		public GroupInfo FindGroup(string Name)
		{
			return new GroupInfo(this,Name);
		}
		/// <summary>
		/// Finds a group in this domain by SID
		/// </summary>
		/// <param name="sid">SID of the group</param>
		public GroupInfo FindGroup(SecurityIdentifier sid)
		{
			return new GroupInfo(sid);
		}
		public DirectoryEntry DomainScope
		{
			get
			{
				return m_Domain.GetDirectoryEntry();
			}
		}
		/// <summary>
		/// Hashing goes by the domain SID, so two instances for the same domain hash alike.
		/// </summary>
		public override int GetHashCode()
		{
			return this.SID.GetHashCode();
		}
		public override bool Equals(object obj)
		{
			// Two instances are equal when they describe the domain with the same SID.
			return obj is DomainInfo && this.SID.Equals(((DomainInfo)obj).SID);
		}
	}
}
