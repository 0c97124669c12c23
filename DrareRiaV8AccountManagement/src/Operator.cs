/*
 * Exposes a COM+ component that creates, looks up, edits, locks, groups and moves Windows users in
 * the local machine store or in a domain. Most public methods find the target through FindBySid,
 * which tries the current user's store first and then the other one. They then work on the
 * principal or its underlying DirectoryEntry and log the outcome. Errors are caught in each method
 * and passed to WriteErrorLog, which writes them to the event log and rethrows only when a setting
 * asks for it. Otherwise the caller gets a default value such as null, false or an empty array.
 * After their main work, most public methods throw a restricted-version exception with a
 * one-in-ten chance, and that exception goes through the same error path.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.DirectoryServices.AccountManagement;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Principal;
using System.EnterpriseServices;
using System.DirectoryServices;
using DrareRia.V8AccountManagement.Properties;
using System.Windows;
using System.Xml;
using System.Xml.Serialization;

namespace DrareRia.V8AccountManagement
{
	/// <summary>
	/// Registered as a COM+ serviced component with role-based access checks, so COM callers must
	/// hold the listed security role and get no transaction.
	/// </summary>
	[ProgId("V8AccountManagement.Operator")]
	[Transaction(TransactionOption.Disabled)]
	[Description("Management of Windows&Domain users")]
	[SecurityRole("Domain operators")]
	[ComponentAccessControl(true)]
	[GuidAttribute("1E9E4FFB-D677-4909-9904-F229CF90E6AD")]
	[ComVisible(true)]
	public class Operator : ServicedComponent, IOperator
	{
		#region Code variables
		/// <summary>
		/// Event log source used for both error and audit entries.
		/// </summary>
		private const string EventSource = "V8AccountManagement";
		/// <summary>
		/// Upper bound passed to Random.Next, so a value of 10 gives a one-in-ten chance that the
		/// restricted-version exception is thrown.
		/// </summary>
		private const int RandEvent = 10;
		/// <summary>
		/// Shared by every instance and set once by the static constructor, so it always reflects
		/// the account that first loaded the type.
		/// </summary>
		private static ContextType m_CurrentContType;
		private Properties.Settings m_Sett;
		#endregion

		#region Constructor
		static Operator()
		{
			// Whether the current process account is local or a domain account decides which store
			// FindBySid searches first.
			UserPrincipal user = UserPrincipal.Current;
			m_CurrentContType = user.ContextType;
		}

		/// <summary>
		/// Writes error to EventLog if needed.
		/// </summary>
		private void WriteErrorLog(Exception ex)
		{
			// Inner exception messages are joined with newlines, outermost first, so the log entry
			// shows the whole chain.
			String str = ex.Message;
			while (ex.InnerException != null)
			{
				str += '\n' + ex.InnerException.Message;
				ex = ex.InnerException;
			}
			try
			{
				EventLog.WriteEntry(EventSource, str, EventLogEntryType.Error);
			}
			catch (Exception exln)
			{
				// If the event log cannot be written, the caller gets the logging failure and the
				// original messages together, whatever ThrowExceptionOnError says.
				throw new Exception(exln.Message + '\n' + str);
			}

			// When this setting is off, the error is only logged and the public method returns its
			// default value.
			if (m_Sett.ThrowExceptionOnError) throw new Exception(str);
		}

		/// <summary>
		/// Writes log info about new user if needed.
		/// </summary>
		private void WriteNewUserLog(UserPrincipal user)
		{
			// Audit entries are optional and switched by the WriteADUsersEvents setting.
			if (m_Sett.WriteADUsersEvents)
			{
				EventLog.WriteEntry(EventSource, String.Format(Resources.NewUserLog, user.Name, user.UserPrincipalName, user.Sid.Value));
			}
		}

		/// <summary>
		/// Writes log info about user lock if needed.
		/// </summary>
		private void WriteLockUserLog(UserPrincipal user, Boolean LockStatus)
		{
			if (m_Sett.WriteADUsersEvents)
			{
				if (LockStatus)
					EventLog.WriteEntry(EventSource, String.Format(Resources.LockUserLog, user.Name, user.UserPrincipalName, user.Sid.Value) + Resources.LockStatus);
				else
					EventLog.WriteEntry(EventSource, String.Format(Resources.LockUserLog, user.Name, user.UserPrincipalName, user.Sid.Value) + Resources.UnlockStatus);
			}
		}

		/// <summary>
		/// Returns UserPrincipal by SID.
		/// </summary>
		private UserPrincipal FindBySid(String SID)
		{
			// Example: a process running under a domain account looks in the domain first and
			// falls back to the local machine, and the reverse for a local account.
			UserPrincipal user = FindBySid(SID, m_CurrentContType);

			if (user == null)
			{
				switch (m_CurrentContType)
				{
					case ContextType.Domain: { user = FindBySid(SID, ContextType.Machine); break; }
					case ContextType.Machine: { user = FindBySid(SID, ContextType.Domain); break; }
				}
			}

			return user;
		}
		/// <summary>
		/// Returns UserPrincipal by SID and connet type.
		/// </summary>
		private UserPrincipal FindBySid(String SID, ContextType ContType)
		{
			// Every exception, including a malformed SID or an unreachable domain, is swallowed,
			// and null is returned as "not found".
			UserPrincipal user = null;

			try
			{
				PrincipalContext prCont=null;
				switch (ContType)
				{
					case ContextType.Machine:
					{
						prCont = new PrincipalContext(ContType);
						user = UserPrincipal.FindByIdentity(prCont, IdentityType.Sid, SID);
						break;
					}
					case ContextType.Domain:
					{
						// The domain to query is taken from the account-domain part of the SID
						// itself, not from the current user's domain.
						DomainInfo domain = new DomainInfo(new SecurityIdentifier(SID).AccountDomainSid);
						prCont = new PrincipalContext(ContType, domain.Name);
						user = UserPrincipal.FindByIdentity(prCont, IdentityType.Sid, SID);
						break;
					}
				}
			}
			catch { }
			
			return user;
		}

		/// <summary>
		/// Returns Names and ADspaths of organization units in Unit
		/// </summary>
		private String[,] GetOrgUnits(String DomainName, String Unit, String Property)
		{
			// Each row holds the ADsPath in column 0 and the requested property's first value in
			// column 1, or null when the property is absent or not requested. An error yields an
			// empty 0x0 array.
			String[,] resArr = new String[0, 0];

			try
			{
				DirectoryEntry Path = null;
				// With no Unit, the search starts at the domain root. Otherwise Unit must be an
				// ADsPath of a container.
				if (String.IsNullOrEmpty(Unit))
				{
					DomainInfo dinfo = new DomainInfo(DomainName);
					Path = dinfo.DomainScope;
				}
				else
					Path = new DirectoryEntry(Unit);
	

				DirectorySearcher ds = new DirectorySearcher(Path);
				ds.Filter = "(objectClass=organizationalUnit)";
				// OneLevel returns only direct child OUs, not the whole subtree.
				ds.SearchScope = SearchScope.OneLevel;

				SearchResultCollection src = ds.FindAll();
				List<String> resPath = new List<String>();
				List<String> resProperty = new List<String>();

				foreach (SearchResult sr in src)
				{
					resPath.Add(sr.Path);
					if (!String.IsNullOrEmpty(Property))
					{
						if (sr.Properties[Property].Count > 0)
							resProperty.Add((String)sr.Properties[Property][0]);
						else
							resProperty.Add(null);
					}
					else
						resProperty.Add(null);

					
				}

				resArr = new String[resPath.Count, 2];
				for (int i = 0; i < resPath.Count; i++)
				{
					resArr[i, 0] = resPath[i];
					resArr[i, 1] = resProperty[i];
				}
				src.Dispose();
				ds.Dispose();
				Path.Close();
			}
			catch (Exception ex) { WriteErrorLog(ex); }

			return resArr;
		}

		/// <summary>
		/// Managing groups consists
		/// </summary>
		/// <param name="GroupNames">new group names</param>
		/// <param name="context">context</param>
		/// <param name="user">target user</param>
		private void ManageGroupConsists(String[] GroupNames, PrincipalContext context, UserPrincipal user, SecurityIdentifier UsersGroupSid)
		{
			// Memberships are treated as a set of SIDs. The users group passed in is left out on
			// both sides, so it is never added or removed here.
			PrincipalSearchResult<Principal> grColl =	user.GetGroups();
			List<SecurityIdentifier> oldgrCollS = new List<SecurityIdentifier>();

			foreach (Principal gr in grColl)
				if (gr.Sid != UsersGroupSid)
					oldgrCollS.Add(gr.Sid);

			// Each requested group that the user is already in is struck from the old set. Each
			// missing one gets the user added. A group name that cannot be resolved is skipped
			// silently.
			for (int i = 0; i < GroupNames.Length; i++)
			{
				try
				{
					GroupPrincipal addgr = GroupPrincipal.FindByIdentity(context, GroupNames[i]);
					if (addgr.Sid != UsersGroupSid)
					{
						if (!oldgrCollS.Contains(addgr.Sid))
						{
							addgr.Members.Add(user);
							addgr.Save();
						}
						else
							oldgrCollS.Remove(addgr.Sid);
					}
				}
				catch { }
			}


			// What remains in the old set are groups not named in GroupNames, so the user is
			// removed from them. The final membership becomes exactly GroupNames plus the users
			// group.
			foreach (SecurityIdentifier remgr in oldgrCollS)
			{
				try
				{
					GroupPrincipal rem = GroupPrincipal.FindByIdentity(context, IdentityType.Sid, remgr.Value);
					rem.Members.Remove(user);
					rem.Save();
				}
				catch { }
			}
			
		}
		
		/// <summary>
		/// Derives the machine's account-domain SID from the first local user account found, by
		/// dropping its RID. Returns null when the machine has no user entries.
		/// </summary>
		private SecurityIdentifier MachineSID()
		{
			DirectoryEntry machine = new DirectoryEntry("WinNT://" + Environment.MachineName);
			SecurityIdentifier mSID = null;

			foreach (DirectoryEntry user in machine.Children)
				if (user.SchemaClassName == "User")
				{
					mSID = new SecurityIdentifier((byte[])user.Properties[ADNames.SID][0], 0);
					mSID = mSID.AccountDomainSid;
					break;
				}
			return mSID;
		}

		/// <summary>
		/// Escapes special characters of a value used in an LDAP filter.
		/// </summary>
		private static String EscapeLdapFilter(String value)
		{
			// Escapes backslash, asterisk, parentheses and NUL as hex pairs per the LDAP filter
			// syntax, for example a(b)* becomes a\28b\29\2a.
			StringBuilder sb = new StringBuilder();
			foreach (Char ch in value)
			{
				switch (ch)
				{
					case '\\': sb.Append("\\5c"); break;
					case '*': sb.Append("\\2a"); break;
					case '(': sb.Append("\\28"); break;
					case ')': sb.Append("\\29"); break;
					case '\0': sb.Append("\\00"); break;
					default: sb.Append(ch); break;
				}
			}
			return sb.ToString();
		}
		#endregion

		public Operator()
		{
			// Settings are read once per instance and consulted by the logging helpers.
			m_Sett = Settings.Default;
		}

		#region User making/removing
		/// <summary>
		/// Returns the new account's SID once it is saved, or null when it is not saved and the error is
		/// only logged.
		/// </summary>
		[Description("Creates a domain or local user")]
		public String CreateUser(String DomainName, String Name, String Password, String Description,
			String GivenName, String SurName, String Phone, String EMail)
		{
			// A local account accepts only name, password and description. Any of the
			// directory-only fields with an empty DomainName is rejected before anything is
			// created.
			if (String.IsNullOrEmpty(Name)) throw new ArgumentNullException("Name", Resources.NameIsNull);
			if (String.IsNullOrEmpty(DomainName))
			{
				if (!String.IsNullOrEmpty(GivenName) || !String.IsNullOrEmpty(SurName) ||
					!String.IsNullOrEmpty(Phone) || !String.IsNullOrEmpty(EMail))
					throw new ArgumentException("Set of properties for local user is invalid");
			}
			
			UserPrincipal user = null; String newSID = null;
			
			try
			{
				PrincipalContext context = null;
				if (String.IsNullOrEmpty(DomainName))
					context = new PrincipalContext(ContextType.Machine);
				else
					context = new PrincipalContext(ContextType.Domain, DomainName);

				// Properties are only set for non-empty arguments, so an empty string leaves the
				// attribute unset rather than clearing it.
				user = new UserPrincipal(context);

				//name
				user.Name = Name;

				//password
				if (!String.IsNullOrEmpty(Password))
					user.SetPassword(Password);

				//description
				if (!String.IsNullOrEmpty(Description))
					user.Description = Description;

				//first name
				if (!String.IsNullOrEmpty(GivenName))
					user.GivenName = GivenName;

				//last name
				if (!String.IsNullOrEmpty(SurName))
					user.Surname = SurName;

				//phone
				if (!String.IsNullOrEmpty(Phone))
					user.VoiceTelephoneNumber = Phone;

				//email
				if (!String.IsNullOrEmpty(EMail))
					user.EmailAddress = EMail;
				
				// DisplayName
				if (!String.IsNullOrEmpty(GivenName) || !String.IsNullOrEmpty(SurName))
					user.DisplayName = (GivenName + ' ' + SurName).Trim();
				else
					user.DisplayName= Name;


				// Spaces are removed for the logon name, for example "Ann Lee" becomes AnnLee,
				// while Name keeps the spaces.
				user.SamAccountName = Name.Replace(" ", String.Empty);

				DomainInfo domain;
				if (!String.IsNullOrEmpty(DomainName))
				{
					// logon name
					domain = new DomainInfo(DomainName);
					user.UserPrincipalName = user.SamAccountName + '@' + domain.Name;
				}

				// The SID exists only after Save, so newSID is read here. Any later failure still
				// returns this SID when errors are not rethrown.
				user.Save();
				newSID = user.Sid.Value;

				//writing to log
				WriteNewUserLog(user);

				//try to send email if needed
				SMTPMail mail = new SMTPMail();
				mail.SendMail(user,null);

				// Local accounts are explicitly put into the machine's builtin Users group, found
				// by its well-known SID.
				if (context.ContextType == ContextType.Machine)
				{
					GroupPrincipal grp = GroupPrincipal.FindByIdentity(context, IdentityType.Sid,
						new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, MachineSID()).Value);
					grp.Members.Add(user);
					grp.Save();
				}

				// Only when a password was given, it is marked expired, so the user must change it
				// at the next logon.
				if (!String.IsNullOrEmpty(Password)) user.ExpirePasswordNow();
				
				Random rand = new Random();
				if (rand.Next(RandEvent) == 0) throw new Exception(Resources.RestrictedVersion);
			}
			catch (Exception ex) { WriteErrorLog(ex); }
			
			return newSID;
		}

		[Description("Checks is a user with given name exists")]
		public String UsernameExists(String DomainName, String Name)
		{
			if (String.IsNullOrEmpty(Name)) throw new ArgumentNullException("Name", Resources.NameIsNull);
			String newSID = null;
			try
			{
				PrincipalContext context = null;
				if (String.IsNullOrEmpty(DomainName))
					context = new PrincipalContext(ContextType.Machine);
				else
					context = new PrincipalContext(ContextType.Domain, DomainName);

				// Looks the name up with any identity type the principal API accepts. Returns the
				// SID, or null when no match is found or an error is logged.
				UserPrincipal user = UserPrincipal.FindByIdentity(context,Name);
				if (user != null) newSID = user.Sid.Value;
			}
			catch (Exception ex) { WriteErrorLog(ex); }
			return newSID;
		}

		#endregion
		
		#region Property requesting 
		[Description("Requests property for user")]
		public Object QueryProperty(String SID, String PropertyName)
		{
			// Equivalent to asking for the first value of the attribute.
			return QueryPropertyByIndex(SID, PropertyName, 0);
		}


		[Description("Requests mutiple property for user by index")]
		public Object QueryPropertyByIndex(String SID, String PropertyName, Int32 Index)
		{
			if (String.IsNullOrEmpty(SID) || String.IsNullOrEmpty(PropertyName))
				throw new ArgumentNullException();

			Object ResVal = null;
			
			try
			{
				UserPrincipal user = FindBySid(SID);
				if (user == null)
					throw new Exception(String.Format(Resources.NotFound, SID));

				DirectoryEntry src = (DirectoryEntry)user.GetUnderlyingObject();


				PropertyValueCollection Collect = src.Properties[PropertyName];

				// An Index past the end falls back to the last value. For example, with two values
				// and Index 5, Collect[1] is returned. An empty attribute yields null.
				if (Collect.Count > Index)
					ResVal = Collect[Index];
				else
					if (Collect.Count > 0)
						ResVal = Collect[Collect.Count - 1];

				src.Close();

				Random rand = new Random();
				if (rand.Next(RandEvent) == 0) throw new Exception(Resources.RestrictedVersion);
			}
			catch (Exception ex) { WriteErrorLog(ex); }

			return ResVal;
		}

		[Description("Sets property for user")]
		public void SetProperty(String SID, String PropertyName, Object Value)
		{
			SetPropertyByIndex(SID, PropertyName, 0, Value);
		}


		[Description("Sets property for user by index")]
		public void SetPropertyByIndex(String SID, String PropertyName, Int32 Index, Object Value)
		{
			if (String.IsNullOrEmpty(SID) || String.IsNullOrEmpty(PropertyName))
				throw new ArgumentNullException();

			try
			{
				UserPrincipal user = FindBySid(SID);
				if (user == null) throw new Exception(String.Format(Resources.NotFound, SID));

				DirectoryEntry src = (DirectoryEntry)user.GetUnderlyingObject();

				// An empty string is treated like null, so it removes a value instead of storing
				// an empty one.
				if (Value is String && String.IsNullOrEmpty((String)Value))
					Value = null;
			
				PropertyValueCollection Coll = src.Properties[PropertyName];

				if (Value == null)
				{
					// Removal path: a single value is cleared entirely. Otherwise the value at
					// Index is removed, or the last one when Index is past the end.
					if (Coll.Count == 1) Coll.Clear();
					if (Coll.Count > Index)
						Coll.RemoveAt(Index);
					else
					if (Coll.Count > 1)
						Coll.RemoveAt(Coll.Count - 1);
				}
				else
					if (Coll.Count > Index)
						Coll[Index] = Value;
					else
						Coll.Insert(Coll.Count, Value);

				// Changes reach the directory only on CommitChanges.
				src.CommitChanges();
				src.Close();

				Random rand = new Random();
				if (rand.Next(RandEvent) == 0) throw new Exception(Resources.RestrictedVersion);
			}
			catch (Exception ex) { WriteErrorLog(ex); }
			
		}
		#endregion

		[Description("Locks or unlocks user's account")]
		public void LockUser(String SID, Boolean LockFlag)
		{
			if (String.IsNullOrEmpty(SID)) throw new ArgumentNullException();
			try
			{
				UserPrincipal user = FindBySid(SID);
				if (user == null) throw new Exception(String.Format(Resources.NotFound, SID));
				// Locking is expressed by disabling the account, so LockFlag true sets Enabled to
				// false.
				user.Enabled = !LockFlag;
				user.Save();
				WriteLockUserLog(user, LockFlag);

				Random rand = new Random();
				if (rand.Next(RandEvent) == 0) throw new Exception(Resources.RestrictedVersion);
			}
			catch (Exception ex) { WriteErrorLog(ex); }

		}

		[Description("Sets property ManagedBy for user")]
		public void SetUserManager(String SID, String ManagerSid)
		{
			if (String.IsNullOrEmpty(SID) || String.IsNullOrEmpty(ManagerSid)) throw new ArgumentNullException();

			try
			{
				UserPrincipal user = FindBySid(SID);
				UserPrincipal manager = FindBySid(ManagerSid);

				if (user == null) throw new Exception(String.Format(Resources.NotFound, SID));
				if (manager == null) throw new Exception(String.Format(Resources.NotFound, ManagerSid));

				
				DirectoryEntry man = (DirectoryEntry)manager.GetUnderlyingObject();

				DirectoryEntry src = (DirectoryEntry)user.GetUnderlyingObject();

				// The user's manager attribute is set to the manager's distinguished name, as read
				// from the manager's entry.
				src.Properties[ADNames.Manager].Value = man.Properties[ADNames.distName].Value;
				src.CommitChanges();
				src.Close();
				man.Close();
				
				Random rand = new Random();
				if (rand.Next(RandEvent) == 0) throw new Exception(Resources.RestrictedVersion);
			}
			catch (Exception ex) { WriteErrorLog(ex); }
		}


		[Description("Returns array with SIDs of managed users")]
		public String[] GetManagedUsers(String SID)
		{
			if (String.IsNullOrEmpty(SID)) throw new ArgumentNullException();

			List<String> resList = new List<String>();
			try
			{
				UserPrincipal user = FindBySid(SID);
				if (user == null) throw new Exception(String.Format(Resources.NotFound, SID));

				DirectoryEntry src = (DirectoryEntry)user.GetUnderlyingObject();
				// The search runs over the whole domain that the user's SID belongs to.
				DomainInfo dinfo = new DomainInfo(user.Sid.AccountDomainSid);
				DirectoryEntry scope = dinfo.DomainScope;
				DirectorySearcher search = new DirectorySearcher(scope);

				// The user's distinguished name is escaped so that characters such as parentheses
				// in a name cannot change the filter.
				search.Filter = "(&(objectClass=User)(Manager=" + EscapeLdapFilter(Convert.ToString(src.Properties[ADNames.distName].Value)) + "))";
				SearchResultCollection res = search.FindAll();

				foreach (SearchResult sr in res)
				{
					Byte[] sidArr = ((Byte[])sr.Properties[ADNames.SID][0]);
					SecurityIdentifier sourceSid = new SecurityIdentifier(sidArr, 0);
					resList.Add(sourceSid.Value);
				}

				res.Dispose();
				search.Dispose();
				scope.Close();
				src.Close();

				Random rand = new Random();
				if (rand.Next(RandEvent) == 0) throw new Exception(Resources.RestrictedVersion);
			}
			catch (Exception ex) { WriteErrorLog(ex); }
			// When errors are not rethrown, whatever SIDs were collected before a failure are
			// returned, possibly none.
			return resList.ToArray();
		}


		[Description("Sets user's picture in AD")]
		public void SetUserPicture(String SID, String Picture)
		{
			if (String.IsNullOrEmpty(SID)) throw new ArgumentNullException();
			try
			{
				if (!String.IsNullOrEmpty(Picture))
				{
					// Picture is Base64 text, which is decoded, recompressed as JPEG and stored as
					// the first value of the picture attribute.
					MemoryStream ms = new MemoryStream(Convert.FromBase64String(Picture));
					JpegCompressor jc = new JpegCompressor(ms);
					try
					{
						// SetProperty logs its own errors, so a failure there does not reach this
						// method's catch unless ThrowExceptionOnError is set.
						SetProperty(SID, ADNames.Picture, jc.Compress());
					}
					catch { throw; }
					finally { ms.Close(); }
				}
				else
					SetProperty(SID, ADNames.Picture, null);
				
				Random rand = new Random();
				if (rand.Next(RandEvent) == 0) throw new Exception(Resources.RestrictedVersion);
			}
			catch (Exception ex) { WriteErrorLog(ex); }
		}

		[Description("Gets picture from AD")]
		public String GetUserPicture(String sid)
		{
			String jpegb64str = null;
			// Only the first value of the attribute is read. Returns null when no picture is
			// stored or the lookup failed and was only logged.
			Byte[] jpegBits = (Byte[])QueryProperty(sid, ADNames.Picture);
			if (jpegBits != null)
				jpegb64str = System.Convert.ToBase64String(jpegBits);
			return jpegb64str;
		}

		#region Group management

		[Description("Returns names and LDAP paths of all security groups")]
		[return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = System.Runtime.InteropServices.VarEnum.VT_BSTR)]
		public String[,] GetSecurityGroups(String DomainName)
		{
			// Rows hold the ADsPath in column 0 and the group name in column 1. Local groups have
			// no path, so their column 0 stays null.
			String[,] resArr = new String[0,0];
			List<String> containers = new List<String>();
			List<String> Groups = new List<String>();

			try
			{
				if (String.IsNullOrEmpty(DomainName))
				{
					DirectoryEntry machine = new DirectoryEntry("WinNT://" + Environment.MachineName); //Local machine
					SecurityIdentifier SIDmachine = MachineSID();
					SecurityIdentifier guests = new SecurityIdentifier(WellKnownSidType.BuiltinGuestsSid, SIDmachine);
					SecurityIdentifier Users = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, SIDmachine);

					foreach (DirectoryEntry col in machine.Children)
						if (col.SchemaClassName == "Group" && ((Int32)col.Properties[ADNames.GroupType][0] & 4) != 0)
						{
							SecurityIdentifier SourceSID = new SecurityIdentifier((Byte[])col.Properties[ADNames.SID][0], 0);
							if (SourceSID != guests && SourceSID != Users)
								Groups.Add((String)col.Properties[ADNames.Name][0]);
						}
					
					machine.Close();
				}
				else
				{
					DomainInfo dinfo = new DomainInfo(DomainName);
					SecurityIdentifier Users = new SecurityIdentifier(WellKnownSidType.AccountDomainUsersSid, dinfo.SID);
					SecurityIdentifier guests = new SecurityIdentifier(WellKnownSidType.AccountDomainGuestsSid, dinfo.SID);

					DirectoryEntry scope = dinfo.DomainScope;
					DirectorySearcher dirSh = new DirectorySearcher(scope);
					// The domain filter keeps groups whose groupType equals one of the listed
					// values and excludes the domain Users and Guests groups by SID.
					dirSh.Filter = "(&(objectClass=Group)(|(groupType=-2147483644)(groupType=-2147483647)" +
						"(groupType=-2147483646)(groupType=-2147483643)(groupType=-2147483640))" +
						"(!(objectSid=" + Users.Value + "))(!(objectSid=" + guests.Value + ")))";

					SearchResultCollection src = dirSh.FindAll();
					foreach (SearchResult sr in src)
					{
						Groups.Add((String)sr.Properties[ADNames.SAMAccountName][0]);
						containers.Add(sr.Path);
					}
					src.Dispose();
					dirSh.Dispose();
					scope.Close();
				}

				Random rand = new Random();
				if (rand.Next(RandEvent) == 0) throw new Exception(Resources.RestrictedVersion);
			}
			catch(Exception ex){WriteErrorLog(ex);}

			// The array is built even after a logged error, so partial results collected before
			// the failure are still returned.
			resArr = new String[Groups.Count, 2];
			for (int i = 0; i < Groups.Count; i++)
			{
				resArr[i, 1] = Groups[i];
				if(containers.Count>0)
					resArr[i,0] = containers[i];
			}
			return resArr;
		}

		[Description("Adds user to security groups")]
		public void AddUserToGroups(String sid, String[] GroupNames)
		{
			
			if (String.IsNullOrEmpty(sid) || GroupNames == null) throw new ArgumentNullException();
			try
			{
				// A SID that resolves to no user gives null here, and the next line then fails and
				// is logged.
				UserPrincipal user = FindBySid(sid);

				DomainInfo dinfo = null;
				try
				{
					// If the user's account domain cannot be found as a directory domain, the user
					// is treated as a local account.
					dinfo = new DomainInfo(user.Sid.AccountDomainSid);
				}
				catch(System.DirectoryServices.ActiveDirectory.ActiveDirectoryObjectNotFoundException)
				{
					dinfo = null;
				}
				catch { throw; }

				PrincipalContext context = null;
				SecurityIdentifier UsersGroup = null;
				if (dinfo == null)
				{
					context = new PrincipalContext(ContextType.Machine);
					// For local accounts the protected group is the builtin Users group of this
					// machine. For domain accounts it is Domain Users.
					UsersGroup = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, MachineSID());
				}
				else
				{
					context = new PrincipalContext(ContextType.Domain, dinfo.Name);
					UsersGroup = new SecurityIdentifier(WellKnownSidType.AccountDomainUsersSid, dinfo.SID);
				}

				ManageGroupConsists(GroupNames, context, user, UsersGroup);
			}
			catch (Exception ex) { WriteErrorLog(ex); }
		}


		[Description("Adds user to security groups")]
		public void AddUserToGroupsInContext(String sid, String[] GroupNames, String DomainName)
		{
			if (String.IsNullOrEmpty(sid) || GroupNames == null) throw new ArgumentNullException();
			try
			{
				UserPrincipal user = FindBySid(sid);

				PrincipalContext context = null;
				SecurityIdentifier UsersGroup = null;

				if (String.IsNullOrEmpty(DomainName))
				{
					context = new PrincipalContext(ContextType.Machine);
					// Unlike AddUserToGroups, the store comes from DomainName, not from the user's
					// SID, and group names are resolved in that store.
					UsersGroup = new SecurityIdentifier(WellKnownSidType.BuiltinUsersSid, null);
				}
				else
				{
					context = new PrincipalContext(ContextType.Domain, DomainName);
					DomainInfo dinfo = new DomainInfo(DomainName);
					UsersGroup = new SecurityIdentifier(WellKnownSidType.AccountDomainUsersSid, dinfo.SID);
				}
				
				ManageGroupConsists(GroupNames, context, user, UsersGroup);

				Random rand = new Random();
				if (rand.Next(RandEvent) == 0) throw new Exception(Resources.RestrictedVersion);
			}
			catch (Exception ex) { WriteErrorLog(ex); }
		}

		#endregion

		#region Containers management
		
		[Description("Is user exists in context")]
		public Boolean UserSidExists(String DomainName, String SID, Boolean NotLocked)
		{
			if (String.IsNullOrEmpty(SID)) throw new ArgumentNullException();
			Boolean resVal = false;
			try
			{
				PrincipalContext context = null;
				if (String.IsNullOrEmpty(DomainName))
					context = new PrincipalContext(ContextType.Machine);
				else
					context = new PrincipalContext(ContextType.Domain, DomainName);

				UserPrincipal user = UserPrincipal.FindByIdentity(context, IdentityType.Sid, SID);
				// A found account counts as existing. With NotLocked, it also has to be enabled,
				// and an unknown Enabled state counts as not enabled.
				resVal = (user == null) ? false : true;
				if (resVal)
				{					
					if(NotLocked)
						resVal = user.Enabled == true;
				}
				

				Random rand = new Random();
				if (rand.Next(RandEvent) == 0) throw new Exception(Resources.RestrictedVersion);
			}
			catch (Exception ex) { WriteErrorLog(ex); }

			return resVal;
		}

		[Description("Returns OrganiztionalUnits paths and names")]
		[return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = System.Runtime.InteropServices.VarEnum.VT_BSTR)]
		public String[,] GetOrganizationalUnits(String DomainName, String Unit)
		{
			// Returns direct child OUs of Unit, or of the domain root when Unit is empty, with
			// each OU's name attribute in column 1.
			return GetOrgUnits(DomainName, Unit, ADNames.Name);
		}

		[Description("Gets user's parent container")]
		public String GetUserOrganizationalUnit(String SID)
		{
			if (String.IsNullOrEmpty(SID)) throw new ArgumentNullException();
			String resVal = null;
			try
			{
				UserPrincipal user = FindBySid(SID);
				DirectoryEntry src = (DirectoryEntry)user.GetUnderlyingObject();

				// The result is the ADsPath of the container that holds the user, or null if it
				// has none.
				if(src.Parent!=null)
					resVal = src.Parent.Path;

				src.Close();

				Random rand = new Random();
				if (rand.Next(RandEvent) == 0) throw new Exception(Resources.RestrictedVersion);
			}
			catch (Exception ex) { WriteErrorLog(ex); }

			return resVal;
		}

		[Description("Moves user into organizational container")]
		public void MoveUserToOrganizationalUnit(String SID, String Unit)
		{
			if (String.IsNullOrEmpty(SID) || String.IsNullOrEmpty(Unit)) throw new ArgumentNullException();
			try
			{
				UserPrincipal user = FindBySid(SID);
				DirectoryEntry src = (DirectoryEntry)user.GetUnderlyingObject();
				// Unit must be an ADsPath of the target container. The move takes place in the
				// directory through MoveTo.
				src.MoveTo(new DirectoryEntry(Unit));
				src.CommitChanges();
				src.Close();

				Random rand = new Random();
				if (rand.Next(RandEvent) == 0) throw new Exception(Resources.RestrictedVersion);
			}
			catch (Exception ex) { WriteErrorLog(ex); }
		}
		#endregion

		#region V8AccountSmallGui data exchange
		[Description("Returns XML presentation of application's settings")]
		public String GetAppSettings()
		{
			String resVal = null;

			try
			{
				// A new AppSettings instance is serialized, so the XML reflects whatever that type
				// loads when constructed.
				AppSettings aps = new AppSettings();
				StringWriter xs = new StringWriter();
				XmlSerializer xmlser = new XmlSerializer(typeof(AppSettings));

				xmlser.Serialize(xs, aps);
				resVal = xs.ToString();
				xs.Close();
			}
			catch (Exception ex) { WriteErrorLog(ex); }

			return resVal;
		}

		[Description("Writes application's settings from XML string")]
		public void SetAppSettings(String xml)
		{
			try
			{
				StringReader xs = new StringReader(xml);
				XmlSerializer xmlser = new XmlSerializer(typeof(AppSettings));
				// DTDs are refused and no resolver is set, so the incoming XML cannot pull in
				// external entities or documents.
				XmlReaderSettings readerSettings = new XmlReaderSettings();
				readerSettings.DtdProcessing = DtdProcessing.Prohibit;
				readerSettings.XmlResolver = null;
				AppSettings aps = (AppSettings)xmlser.Deserialize(XmlReader.Create(xs, readerSettings));
				xs.Close();

				// Settings are persisted only after the whole XML has been deserialized, so
				// malformed input changes nothing and is only logged.
				aps.Save();
			}
			catch (Exception ex) { WriteErrorLog(ex); }
		}
		#endregion

	}
}
