using System;
using System.Collections.ObjectModel;
using System.Reflection;

namespace DrareRia.V8AccountManagement.Setup
{
    public class AdminProperties
    {
        const string sGuidServer = "{D6747785-43B2-4F97-8D0D-906B591A5269}";
        const string sDomainOperators = "Domain operators";
        private string m_OldIdentity;

        private object ApplicationCollection()
        {
            Type type = Type.GetTypeFromProgID("COMAdmin.ComAdminCatalog");
            object admin = Activator.CreateInstance(type);
            object[] args = new object[1] { "Applications" };
            return admin.GetType().InvokeMember(AdminMethods.methCollection, BindingFlags.InvokeMethod, null, admin, args);
        }
        public AdminProperties()
        {
            ServerSettings = new AppSettings();

            DomainOperators = new ObservableCollection<string>();
            object[] args = new object[1];
            object apps = ApplicationCollection();
            args[0] = new object[1]{AdminProperties.sGuidServer};
            apps.GetType().InvokeMember(
                AdminMethods.methPopulateByKey,
                BindingFlags.InvokeMethod, null,
                apps, args);
            if ((int)apps.GetType().InvokeMember(AdminMethods.methCount,
                BindingFlags.GetProperty, null,
                apps, null) >
                0)
            {
                IsServer = true;
            }
            args[0] = 0;
            object oApplication = null;
            if (IsServer) oApplication = apps.GetType().InvokeMember(AdminMethods.methItem,
                BindingFlags.GetProperty, null,
                apps, args);
            if (IsServer)
            {
                args[0] = AdminMethods.methIdentity;
                Identity = (string)oApplication.GetType().InvokeMember(AdminMethods.methValue,
                    BindingFlags.GetProperty, null,
                    oApplication, args);
                m_OldIdentity = Identity;
                args = new object[2];
                args[0] = "Roles";
                args[1] = oApplication.GetType().InvokeMember(AdminMethods.methKey,
                    BindingFlags.GetProperty, null,
                    oApplication, null);
                object oRoles = apps.GetType().InvokeMember(AdminMethods.methCollection,
                    BindingFlags.InvokeMethod, null,
                    apps, args);
                oRoles.GetType().InvokeMember(AdminMethods.methPopulate,
                    BindingFlags.InvokeMethod, null,
                    oRoles, null);
                int iCount = (int)oRoles.GetType().InvokeMember(AdminMethods.methCount,
                    BindingFlags.GetProperty, null,
                    oRoles, null);
                object oRole = null;
                args = new object[1];
                for (int j = 0; j < iCount; j++)
                {
                    args[0] = j;
                    oRole = oRoles.GetType().InvokeMember(AdminMethods.methItem,
                        BindingFlags.GetProperty, null,
                        oRoles, args);
                    if (sDomainOperators ==
                        (string)oRole.GetType().InvokeMember(AdminMethods.methName,
                        BindingFlags.GetProperty, null,
                        oRole, null)) break;
                    oRole = null;
                }
                if (oRole == null)
                {
                    IsServer = false;
                    return;
                }
                args = new object[2];
                args[0] = "UsersInRole";
                args[1] = sDomainOperators;
                object oUserInRole = oRoles.GetType().InvokeMember(AdminMethods.methCollection,
                    BindingFlags.InvokeMethod, null,
                    oRoles, args);
                oUserInRole.GetType().InvokeMember(AdminMethods.methPopulate,
                    BindingFlags.InvokeMethod, null,
                    oUserInRole, null);
                iCount = (int)oUserInRole.GetType().InvokeMember(AdminMethods.methCount,
                BindingFlags.GetProperty, null,
                oUserInRole, null);
                args = new object[1];
                for (int j = 0; j < iCount; j++)
                {
                    args[0] = j;
                    object oUser = oUserInRole.GetType().InvokeMember(AdminMethods.methItem,
                        BindingFlags.GetProperty, null,
                        oUserInRole, args);
                    DomainOperators.Add((string)oUser.GetType().InvokeMember(AdminMethods.methKey,
                        BindingFlags.GetProperty, null,
                        oUser, null));
                }
            }
        }
        public bool IsServer
        {
            get;
            private set;
        }

        public AppSettings ServerSettings
        {
            get;
            private set;
        }
        public ObservableCollection<string> DomainOperators
        {
            get;
            private set;
        }

        public string Identity
        {
            get;
            set;
        }

        public string Password
        {
            private get;
            set;
        }

        public void Commit()
        {
            object[] args = new object[1];
            object apps = ApplicationCollection();
            args[0] = new object[1] { AdminProperties.sGuidServer };
            apps.GetType().InvokeMember(
                AdminMethods.methPopulateByKey,
                BindingFlags.InvokeMethod, null,
                apps, args);
            if (IsServer)
            {
                args[0] = 0;
                object application = apps.GetType().InvokeMember(AdminMethods.methItem,
                    BindingFlags.GetProperty, null,
                    apps, args);
                ServerSettings.Save();
                if (m_OldIdentity != Identity)
                {
                    args = new object[2] { AdminMethods.methIdentity, Identity };
                    application.GetType().InvokeMember(AdminMethods.methValue,
                        BindingFlags.SetProperty, null,
                        application, args);
                    args[0] = AdminMethods.methPassword;
                    args[1] = Password;
                    application.GetType().InvokeMember(AdminMethods.methValue,
                        BindingFlags.SetProperty, null,
                        application, args);
                    apps.GetType().InvokeMember(AdminMethods.methSave,
                        BindingFlags.InvokeMethod, null,
                        apps, null);
                    m_OldIdentity = Identity;
                }
                args = new object[2];
                args[0] = "Roles";
                args[1] = application.GetType().InvokeMember(AdminMethods.methKey,
                    BindingFlags.GetProperty, null,
                    application, null);
                object roles =
                    apps.GetType().InvokeMember(AdminMethods.methCollection,
                    BindingFlags.InvokeMethod, null,
                    apps, args);
                args[0] = "UsersInRole";
                args[1] = sDomainOperators;
                object userInRole =
                    roles.GetType().InvokeMember(AdminMethods.methCollection,
                    BindingFlags.InvokeMethod, null,
                    roles, args);
                userInRole.GetType().InvokeMember(AdminMethods.methPopulate,
                    BindingFlags.InvokeMethod, null,
                    userInRole, null);
                int count = (int)userInRole.GetType().InvokeMember(AdminMethods.methCount,
                    BindingFlags.GetProperty, null,
                    userInRole, null);
                args = new object[1];
                for (int j = count - 1; j >= 0; j--)
                {
                    args[0] = j;
                    userInRole.GetType().InvokeMember("Remove",
                        BindingFlags.InvokeMethod, null,
                        userInRole, args);
                }
                args = new object[2];
                args[0] = "User";
                foreach (string s in DomainOperators)
                {
                    args[1] = s;
                    object operatorObject =
                        userInRole.GetType().InvokeMember("Add",
                        BindingFlags.InvokeMethod, null,
                        userInRole, null);
                    operatorObject.GetType().InvokeMember(AdminMethods.methValue,
                        BindingFlags.SetProperty, null,
                        operatorObject, args);
                }
                userInRole.GetType().InvokeMember(AdminMethods.methSave,
                    BindingFlags.InvokeMethod, null,
                    userInRole, null);
            }
        }
    }
    static class AdminMethods
    {
        public const string methCollection = "GetCollection";
        public const string methCount = "Count";
        public const string methItem = "Item";
        public const string methPopulateByKey = "PopulateByKey";
        public const string methPopulate = "Populate";
        public const string methName = "Name";
        public const string methKey = "Key";
        public const string methIdentity = "Identity";
        public const string methPassword = "Password";
        public const string methSave = "SaveChanges";
        public const string methValue = "Value";
    };

}
