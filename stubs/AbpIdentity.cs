// Stand-in for ABP's identity domain; ASP.NET Core Identity keeps the users in memory.
using Microsoft.AspNetCore.Identity;
using Microsoft.AspNetCore.Identity.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace Volo.Abp.Identity;
public class IdentityUser : IdentityUser<Guid>
{
    public IdentityUser(Guid id, string userName, string email) : base(userName)
    {
        Id = id;
        Email = email;
    }

    public string? Name { get; set; }
    public Guid? TenantId { get; set; }
    public Dictionary<string, object> ExtraProperties { get; } = [];
}

public class IdentitySecurityLogContext
{
    public string? Identity;
    public string? Action;
    public string? UserName;
    public string? ClientId;
}

public static class IdentitySecurityLogActionConsts
{
    public const string LoginSucceeded = "LoginSucceeded";
}

public class IdentitySecurityLogManager : ITransientDependency
{
    public Task SaveAsync(IdentitySecurityLogContext c)
    {
        // Prints to the console only; ABP's manager stores the log.
        Console.WriteLine($"Security log: {c.Identity} {c.Action} {c.UserName} {c.ClientId}");
        return Task.CompletedTask;
    }
}

public static class AbpIdentityResultExtensions
{
    public static void CheckErrors(this IdentityResult result)
    {
        // Only the first error's text, in a plain AbpException; ABP throws
        // AbpIdentityResultException with all errors.
        if (!result.Succeeded) throw new AbpException(result.Errors.First().Description);
    }
}

public class AbpIdentityDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.AddDbContext<IdentityUserContext<IdentityUser, Guid>>(o => o.UseInMemoryDatabase("Identity"));
        context.Services.AddIdentityCore<IdentityUser>().AddEntityFrameworkStores<IdentityUserContext<IdentityUser, Guid>>();
    }
}
