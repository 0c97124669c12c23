// Stand-in for System.DirectoryServices.ActiveDirectory: the one domain of DirectoryStore.
namespace System.DirectoryServices.ActiveDirectory
{
	public enum DirectoryContextType
	{
		Domain = 0
	}

	public class DirectoryContext
	{
		public DirectoryContext(DirectoryContextType contextType, string name)
		{
			Name = name;
		}

		internal string Name { get; private set; }
	}

	public class Domain
	{
		Domain()
		{
		}

		/// <summary>The domain named by its DNS name or by its short name.</summary>
		public static Domain GetDomain(DirectoryContext context)
		{
			if (!DirectoryStore.IsDomain(context.Name))
				throw new ActiveDirectoryObjectNotFoundException("The specified domain does not exist or cannot be contacted.");
			return new Domain();
		}

		/// <summary>The domain's DNS name.</summary>
		public string Name
		{
			get { return DirectoryStore.DomainDns; }
		}

		public DirectoryEntry GetDirectoryEntry()
		{
			lock (DirectoryStore.Sync) return new DirectoryEntry(DirectoryStore.Root);
		}
	}

	public class ActiveDirectoryObjectNotFoundException : Exception
	{
		public ActiveDirectoryObjectNotFoundException(string message) : base(message)
		{
		}
	}
}
