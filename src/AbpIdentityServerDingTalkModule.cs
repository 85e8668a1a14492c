/*
 * Registers the DingTalk extension grant validator on the IdentityServer builder during
 * pre-configuration, after the DingTalk and IdentityServer domain modules this module depends on.
 */
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp.Modularity;
using IxvoLio.Abp.DingTalk;

namespace IxvoLio.Abp.IdentityServer.DingTalk;
[DependsOn(
    typeof(AbpDingTalkModule),
    typeof(IdentityServerDomainModule)
)]
public class AbpIdentityServerDingTalkModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        PreConfigure<IIdentityServerBuilder>(builder =>
        {
            builder.AddExtensionGrantValidator<DingTalkGrantValidator>();
        });
    }
}
