using System;
using System.DirectoryServices.AccountManagement;
using System.IO;
using System.Linq;
using System.Resources;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DrareRia.V8AccountManagement.Tests
{
    /// <summary>
    /// Points the directory stand-in at a fresh copy of stubs/directory.xml and the event log at a folder of
    /// files, before the first Operator is made; calls Operator as a COM client does.
    /// </summary>
    static class Standin
    {
        internal const string Domain = "corp.example.com";
        internal const string Ann = "S-1-5-21-3623811015-3361044348-30300820-1106";
        internal const string Bob = "S-1-5-21-3623811015-3361044348-30300820-1107";
        internal static readonly string Folder = Path.Combine(Path.GetTempPath(), "v8am-" + Guid.NewGuid().ToString("N"));
        static readonly ResourceManager resources = new ResourceManager("DrareRia.V8AccountManagement.Properties.Resources", typeof(Operator).Assembly);

        static Standin()
        {
            Directory.CreateDirectory(Folder);
            File.Copy(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "directory.xml"), Path.Combine(Folder, "directory.xml"));
            Environment.SetEnvironmentVariable("DIRECTORY_STANDIN", Path.Combine(Folder, "directory.xml"));
            Environment.SetEnvironmentVariable("MONO_EVENTLOG_TYPE", "local:" + Path.Combine(Folder, "eventlog"));
        }

        internal static IOperator Operator()
        {
            return new Operator();
        }

        internal static string Text(string name)
        {
            return resources.GetString(name);
        }

        static bool Restricted(Exception e)
        {
            return e.Message == Text("RestrictedVersion");
        }

        /// <summary>Repeats an idempotent call while the restricted-version check refuses it.</summary>
        internal static T Retry<T>(Func<T> call)
        {
            for (;;)
            {
                try { return call(); }
                catch (Exception e) when (Restricted(e)) { }
            }
        }

        /// <summary>A change whose work is done before the restricted-version check runs.</summary>
        internal static void Change(Action call)
        {
            try { call(); }
            catch (Exception e) when (Restricted(e)) { }
        }

        /// <summary>CreateUser that, refused by the restricted-version check, has still created the account.</summary>
        internal static string CreateUser(IOperator op, string domain, string name, string givenName = null, string surName = null)
        {
            try { return op.CreateUser(domain, name, "P@ssw0rd", null, givenName, surName, null, null); }
            catch (Exception e) when (Restricted(e)) { return op.UsernameExists(domain, name.Replace(" ", "")); }
        }

        /// <summary>Sorted, as are the columns of Column.</summary>
        internal static string[] GroupsOf(string sid, ContextType type)
        {
            PrincipalContext context = type == ContextType.Domain ? new PrincipalContext(type, Domain) : new PrincipalContext(type);
            return UserPrincipal.FindByIdentity(context, IdentityType.Sid, sid).GetGroups().Select(g => g.Name).OrderBy(n => n).ToArray();
        }

        internal static string[] Column(string[,] rows, int column)
        {
            return Enumerable.Range(0, rows.GetLength(0)).Select(i => rows[i, column]).OrderBy(v => v).ToArray();
        }
    }
}
