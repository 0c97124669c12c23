/*
 * Wraps a GroupPrincipal found either in a named domain, on the local machine by name, or by SID,
 * and exposes membership changes plus the group's distinguished name, display name and SID. The
 * SID constructor resolves the SID's account domain through DomainInfo and searches that domain
 * first. If that yields no group, it searches the local machine. Add and Remove check membership
 * before changing it and save only when the member set actually changes.
 */
using System;
using System.Security.Principal;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.DirectoryServices.ActiveDirectory;

namespace DrareRia.V8AccountManagement
{
	internal class GroupInfo
	{
		private System.DirectoryServices.AccountManagement.GroupPrincipal m_Group;
		/// <summary>
		/// Creates a GroupInfo wrapper for the global group
		/// </summary>
		public GroupInfo(DomainInfo domain, string  Name)
		{
			PrincipalContext Scope=new PrincipalContext(ContextType.Domain,domain.Name);
			m_Group=GroupPrincipal.FindByIdentity(Scope,Name);
		}
		/// <summary>
		/// Creates a GroupInfo wrapper for the local group
		/// </summary>
		public GroupInfo(string  Name)
		{
			PrincipalContext Scope=new PrincipalContext(ContextType.Machine);
			m_Group=GroupPrincipal.FindByIdentity(Scope,Name);
		}
		public  GroupInfo(SecurityIdentifier sd)
		{
			if(sd.AccountDomainSid!=null)
			{
				try
				{
					// DomainInfo throws ActiveDirectoryObjectNotFoundException when no domain
					// matches the account domain SID; that exception is caught so the
					// local-machine lookup below still runs.
					DomainInfo d=new DomainInfo(sd.AccountDomainSid);
					PrincipalContext Scope=new PrincipalContext(ContextType.Domain,d.Name);
					m_Group=GroupPrincipal.FindByIdentity(Scope,IdentityType.Sid,sd.Value);
				}
				catch(System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException)
				{
				}
				catch
				{
					throw;
				}
			}
			if(m_Group==null)
			{
				//try to find a local group
				PrincipalContext Scope=new PrincipalContext(ContextType.Machine);
				m_Group=GroupPrincipal.FindByIdentity(Scope,IdentityType.Sid,sd.Value);
			}
		}
		public void Add(UserPrincipal user)
		{
			// Save is called only after a real change, so adding an existing member does nothing.
			if(!m_Group.Members.Contains(user))
			{
				m_Group.Members.Add(user);
				m_Group.Save();
			}
		}
		public void Remove(UserPrincipal user)
		{
			if(m_Group.Members.Contains(user))
			{
				m_Group.Members.Remove(user);
				m_Group.Save();
			}
		}
		public string DistinguishedName
		{
			get
			{
				return m_Group.DistinguishedName;
			}
		}

		public string DisplayName
		{
			get
			{
				string  disp=m_Group.DisplayName;
				// A group with no display name falls back to its SAM account name.
				if(string.IsNullOrEmpty(disp))
				{
					disp=m_Group.SamAccountName;
				}
				return disp;
			}
		}
		public SecurityIdentifier SID
		{
			get
			{
				return m_Group.Sid;
			}
		}
	}
}
