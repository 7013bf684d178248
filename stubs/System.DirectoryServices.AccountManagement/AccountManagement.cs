// Stand-in for System.DirectoryServices.AccountManagement: a domain controller can't be had here,
// so the directory is this machine's account database in passwd format (/etc/passwd, or the file
// named by the ACCOUNTMANAGEMENT_PASSWD environment variable). The login is the SamAccountName,
// the first GECOS field the DisplayName. Only the members that FileOwnersApp calls are here.
namespace System.DirectoryServices.AccountManagement;

public enum ContextType
{
    Machine,
    Domain,
    ApplicationDirectory
}

public enum IdentityType
{
    SamAccountName
}

public sealed class PrincipalContext : IDisposable
{
    public PrincipalContext(ContextType contextType)
    {
        string path = Environment.GetEnvironmentVariable("ACCOUNTMANAGEMENT_PASSWD") ?? "/etc/passwd";
        Users = File.ReadAllLines(path)
            .Select(line => line.Split(':'))
            .Where(fields => fields.Length > 4 && fields[0].Length > 0)
            .Select(fields => new UserPrincipal(this) { SamAccountName = fields[0], DisplayName = fields[4].Split(',')[0] })
            .ToList();
    }

    internal List<UserPrincipal> Users { get; }

    public void Dispose()
    {
    }
}

public abstract class Principal
{
    public string SamAccountName { get; internal set; } = "";
}

public sealed class UserPrincipal : Principal
{
    public UserPrincipal(PrincipalContext context) => Context = context;

    internal PrincipalContext Context { get; }

    public string? DisplayName { get; set; }

    public static UserPrincipal? FindByIdentity(PrincipalContext context, IdentityType identityType, string identityValue) =>
        context.Users.FirstOrDefault(u => string.Equals(u.SamAccountName, identityValue, StringComparison.OrdinalIgnoreCase));
}

public sealed class PrincipalSearcher
{
    private readonly UserPrincipal _queryFilter;

    public PrincipalSearcher(UserPrincipal queryFilter) => _queryFilter = queryFilter;

    public Principal? FindOne() =>
        _queryFilter.Context.Users.FirstOrDefault(u => string.Equals(u.DisplayName, _queryFilter.DisplayName, StringComparison.OrdinalIgnoreCase));
}
