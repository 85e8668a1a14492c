// The host: an authorization server signing users in with DingTalk.
#:sdk Microsoft.NET.Sdk.Web
#:project ../src
using IdentityServer4.Models;
using IxvoLio.Abp.IdentityServer.DingTalk;
using Volo.Abp.Modularity;

var builder = WebApplication.CreateBuilder(args);
// All modules' PreConfigureServices run before any ConfigureServices, so HostModule's queued
// IdentityServer setup exists before the builder is created.
var application = await builder.Services.AddApplicationAsync<HostModule>();
var app = builder.Build();
await application.InitializeAsync(app.Services);
app.UseIdentityServer();
app.Run();

[DependsOn(typeof(AbpIdentityServerDingTalkModule))]
class HostModule : AbpModule
{
    public override void PreConfigureServices(ServiceConfigurationContext context)
    {
        // PreConfigure only queues this action. IdentityServerDomainModule applies it to the
        // builder from AddIdentityServer, so it must be queued at pre-configuration.
        PreConfigure<IIdentityServerBuilder>(builder => builder
            .AddDeveloperSigningCredential(false)
            .AddInMemoryApiResources([new ApiResource("api")])
            .AddInMemoryClients([new Client
            {
                // This client's only allowed grant is dingtalk, so passwords and other grants are
                // refused for it.
                ClientId = "app",
                ClientSecrets = { new Secret("app-secret".Sha256()) },
                AllowedGrantTypes = { "dingtalk" },
                AllowedScopes = { "api" }
            }]));
    }
}
