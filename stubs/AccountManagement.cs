// Stand-in for the directory (Active Directory) behind System.DirectoryServices.AccountManagement,
// which Mono lacks. Only the members the module calls. Users and their groups come from the text
// file named by the environment variable ALVONEX_DIRECTORY: one user a line, "domain\name", then
// its groups, all separated by commas. Names compare without case; a domain that the file does not
// name throws, as an unreachable domain controller does.
using System.IO;
using System.Linq;

namespace System.DirectoryServices.AccountManagement
{
    public enum ContextType
    {
        Machine, Domain, ApplicationDirectory
    }

    public class PrincipalContext : IDisposable
    {
        internal readonly string[][] Entries;

        public PrincipalContext(ContextType contextType, string name)
        {
            Entries = File.ReadAllLines(Environment.GetEnvironmentVariable("ALVONEX_DIRECTORY"))
                .Select(line => line.Split(',').Select(part => part.Trim()).ToArray())
                .Where(parts => parts[0].StartsWith(name + "\\", StringComparison.OrdinalIgnoreCase))
                .ToArray();
            if (Entries.Length == 0)
            {
                throw new InvalidOperationException($"The server could not be contacted: {name}");
            }
        }

        // Nothing to release: the stand-in holds no connection.
        public void Dispose()
        {
        }
    }

    public abstract class Principal : IDisposable
    {
        // Nothing to release: the stand-in holds no connection.
        public void Dispose()
        {
        }
    }

    public class UserPrincipal : Principal
    {
        private readonly string[] groups;

        private UserPrincipal(string[] groups)
        {
            this.groups = groups;
        }

        public static UserPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            var entry = context.Entries.FirstOrDefault(parts =>
                parts[0].Split('\\')[1].Equals(identityValue, StringComparison.OrdinalIgnoreCase));
            return entry == null ? null : new UserPrincipal(entry.Skip(1).ToArray());
        }

        public bool IsMemberOf(GroupPrincipal group)
        {
            return groups.Contains(group.Name, StringComparer.OrdinalIgnoreCase);
        }
    }

    public class GroupPrincipal : Principal
    {
        internal readonly string Name;

        private GroupPrincipal(string name)
        {
            Name = name;
        }

        public static GroupPrincipal FindByIdentity(PrincipalContext context, string identityValue)
        {
            return context.Entries.Any(parts => parts.Skip(1).Contains(identityValue, StringComparer.OrdinalIgnoreCase))
                ? new GroupPrincipal(identityValue)
                : null;
        }
    }
}
