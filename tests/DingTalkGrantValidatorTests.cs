/*
 * Runs the DingTalk grant end to end. A static initializer starts the local DingTalk server script
 * as a child process, points the SDK at it through DINGTALK_SERVER and boots the module with the
 * example folder's configuration. Each test builds a raw token request and passes it to the
 * registered extension grant validator in a fresh scope, then checks the result. All tests share
 * one server and one in-memory user store.
 */
using System.Collections.Specialized;
using System.Diagnostics;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Identity;
using Microsoft.Extensions.DependencyInjection;
using Volo.Abp;
using Xunit;

namespace IxvoLio.Abp.IdentityServer.DingTalk;
public class DingTalkGrantValidatorTests
{
    static readonly IServiceProvider Services = Start();

    static IServiceProvider Start()
    {
        // Set before the module starts, so every DingTalk client call goes to the local port.
        Environment.SetEnvironmentVariable("DINGTALK_SERVER", "http://127.0.0.1:5101");
        var server = Process.Start("dotnet", "run ../../../../stubs/DingTalkServer.cs --urls http://127.0.0.1:5101");
        // Kills the whole process tree at exit, because dotnet run starts the server as a child of
        // the dotnet process.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => server.Kill(true);
        while (!server.HasExited && !new HttpClient().GetAsync("http://127.0.0.1:5101").ContinueWith(t => t.IsCompletedSuccessfully).Result) Thread.Sleep(500);
        var app = AbpApplicationFactory.Create<AbpIdentityServerDingTalkModule>(o => o.Configuration.BasePath = Path.GetFullPath("../../../../example"));
        app.Initialize();
        return app.ServiceProvider;
    }

    static async Task<GrantValidationResult> SignIn(string code, string grantType = "dingtalk")
    {
        using var scope = Services.CreateScope();
        var context = new ExtensionGrantValidationContext { Request = new() { Raw = new NameValueCollection { ["grant_type"] = grantType, ["code"] = code } } };
        await scope.ServiceProvider.GetRequiredService<IExtensionGrantValidator>().ValidateAsync(context);
        return context.Result;
    }

    [Theory]
    [InlineData("zhang", "A1001", "A1001@default.corp.example")]
    [InlineData("li", "u2", "union2@default.corp-cn.example")]
    public async Task SignInFindsOrCreatesTheLocalUser(string code, string userName, string email)
    {
        var sub = (await SignIn(code)).Subject.FindFirst("sub")!.Value;
        var user = await Services.GetRequiredService<UserManager<Volo.Abp.Identity.IdentityUser>>().FindByIdAsync(sub);
        // The second sign-in must give the same sub, showing the user is found again rather than
        // created twice.
        Assert.Equal((userName, email, sub), (user!.UserName, user.Email, (await SignIn(code)).Subject.FindFirst("sub")!.Value));
    }

    [Theory]
    [InlineData("password", "zhang", "Invalid grant type: not allowed")]
    [InlineData("dingtalk", "", "Invalid grant type: accessToken not found")]
    [InlineData("dingtalk", "nobody", "Invalid AccessToken:[invalid code] nobody")]
    [InlineData("dingtalk", "wang", "Create user error")]
    public async Task RefusedSignInsAreInvalidGrants(string grantType, string code, string message)
    {
        var result = await SignIn(code, grantType);
        Assert.Equal(("invalid_grant", message), (result.Error, result.ErrorDescription));
    }
}
