/*
 * Gets a DingTalk access token for a named app, using that app's key and secret from
 * configuration; AuthTokenProvider is registered as transient through ITransientDependency.
 */
using DingTalk.Api;
using DingTalk.Api.Request;
using Microsoft.Extensions.Configuration;
using Volo.Abp.DependencyInjection;
using Volo.Abp.Modularity;

namespace IxvoLio.Abp.DingTalk;
public class AbpDingTalkModule : AbpModule
{
}

public interface IAuthTokenProvider
{
    Task<string> GetTokenAsync(string name);
}

public class AuthTokenProvider(IConfiguration configuration) : IAuthTokenProvider, ITransientDependency
{
    public Task<string> GetTokenAsync(string name)
    {
        OapiGettokenRequest req = new()
        {
            Appkey = configuration[$"DingTalk:{name}:AppKey"],
            Appsecret = configuration[$"DingTalk:{name}:AppSecret"]
        };
        return Task.FromResult(new DefaultDingTalkClient("https://oapi.dingtalk.com/gettoken").Execute(req).AccessToken!);
    }
}
