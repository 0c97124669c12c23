using System;
using System.DirectoryServices;
using System.DirectoryServices.AccountManagement;
using System.EnterpriseServices;
using System.Security.Principal;
using System.Runtime.InteropServices;
using System.ComponentModel;
using System.Security.Claims;
using System.Xml.Serialization;
using DrareRia.V8AccountManagement.Properties;

namespace DrareRia.V8AccountManagement
{
	/// <summary>
	/// Interface to V8AccountManager object
	/// </summary>
	[ComVisible(true), Guid("811C4A59-D66D-494C-80DC-753CC3022230"), InterfaceType(ComInterfaceType.InterfaceIsIDispatch),
    SecurityRole("Domain operators", Description = "Allow members to manage domain or WinNT users")]
	public interface IOperator
	{
        /// <summary>
        /// Create new user account
        /// </summary>
        /// <param name="DomainName">Name of domain where account should be created</param>
        /// <param name="Name">User name</param>
        /// <param name="Password">Password for new account</param>
        /// <param name="Description">Description</param>
        /// <param name="GivenName">First name</param>
        /// <param name="SurName">Surname</param>
        /// <param name="Phone">Phone</param>
        /// <param name="EMail">Email</param>
		string CreateUser(string DomainName, string Name, string Password, string Description, string GivenName, 
			string SurName, string Phone, string EMail);
        
        /// <summary>
        /// Check if account with the same name already exists in Domain
        /// </summary>
        /// <param name="DomainName">Name of domain to check for account existence</param>
        /// <param name="Name">Name to look for</param>
        string UsernameExists(string DomainName, string Name);
		
        /// <summary>
        /// Query value for given Property for account represented by SID in AD/NT domain
        /// </summary>
        /// <param name="SID">Object SID</param>
        /// <param name="PropertyName">Name of object property</param>
        object QueryProperty(string SID, string PropertyName);
        /// <summary>
        /// Index picks one value of a multi-valued directory property.
        /// </summary>
        object QueryPropertyByIndex(string SID, string PropertyName, int Index);
		
        void SetProperty(string SID, string PropertyName, Object Value);
        void SetPropertyByIndex(string SID, string PropertyName, int Index, Object Value);
		
        /// <summary>
        /// Lock unlock user account
        /// </summary>
        /// <param name="SID">Account SID</param>
		void LockUser(string SID, bool LockFlag);
		
        /// <summary>
        /// Set user's manager
        /// </summary>
        /// <param name="SID">User SID</param>
        /// <param name="ManagerSid">Manager SID</param>       
		void SetUserManager(string SID, string ManagerSid);
		
        string[] GetManagedUsers(string SID);

		void SetUserPicture(string SID, string Picture);
		string GetUserPicture(string sid);
		/// <summary>
		/// Returned as a two-dimensional SAFEARRAY of BSTR so IDispatch clients can read the rows.
		/// </summary>
		[return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)]
		string[,] GetSecurityGroups(string DomainName);
		void AddUserToGroups(string sid, string[] GroupNames);
		void AddUserToGroupsInContext(string sid, string[] GroupNames, string DomainName);
		/// <summary>
		/// NotLocked asks that the account also be unlocked to count as existing.
		/// </summary>
		bool UserSidExists(string DomainName, String SID, bool NotLocked);
		[return: MarshalAs(UnmanagedType.SafeArray, SafeArraySubType = VarEnum.VT_BSTR)]
		string[,] GetOrganizationalUnits(string DomainName, string Unit);
		string GetUserOrganizationalUnit(string SID);
		void MoveUserToOrganizationalUnit(string SID, string Unit);
		/// <summary>
		/// Settings travel as the XML form produced by SMTPMailSettings conversion.
		/// </summary>
		string GetAppSettings();
		void SetAppSettings(string xml);
	}
}
