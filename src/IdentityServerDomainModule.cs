/*
 * Adds IdentityServer to the services and then replays every action queued through
 * PreConfigure<IIdentityServerBuilder> onto it, such as the host's clients and resources.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Identity;
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.IdentityServer;
[DependsOn(typeof(AbpIdentityDomainModule))]
public class IdentityServerDomainModule : AbpModule
{
    public override void ConfigureServices(ServiceConfigurationContext context)
    {
        context.Services.ExecutePreConfiguredActions(context.Services.AddIdentityServer());
    }
}
