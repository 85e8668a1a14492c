/*
 * Exchanges a DingTalk temporary authorization code, sent as an extension grant, for a token
 * issued to a local identity user. ValidateAsync checks the grant type and code, gets an access
 * token from the token provider, asks DingTalk for the user behind the code and then for that
 * user's details, and picks a user name from the job number or the DingTalk user id. It looks the
 * user up by that name, then by a derived default email, and creates the user if neither matches.
 * SetSuccessResultAsync then builds the grant result with tenant claims and writes a security log,
 * and the user's security stamp is renewed last.
 */
using System.Collections.Generic;
using System.Linq;
using System.Security.Claims;
using System.Threading.Tasks;
using DingTalk.Api;
using DingTalk.Api.Request;
using DingTalk.Api.Response;
using IdentityModel;
using IdentityServer4.Models;
using IdentityServer4.Validation;
using Microsoft.AspNetCore.Identity;
using IdentityUser = Volo.Abp.Identity.IdentityUser;
using Microsoft.Extensions.Logging;
using Top.Api;
using Volo.Abp.Data;
using Volo.Abp.Guids;
using Volo.Abp.Identity;
using Volo.Abp.Security.Claims;
using IxvoLio.Abp.DingTalk;

namespace IxvoLio.Abp.IdentityServer.DingTalk;
public class DingTalkGrantValidator : IExtensionGrantValidator
{
    public IdentitySecurityLogManager IdentitySecurityLogManager { get; }
    private readonly UserManager<IdentityUser> _userManager;
    private readonly IAuthTokenProvider _authTokenProvider;
    private readonly IGuidGenerator _generator;
    private readonly ILogger<DingTalkGrantValidator> _logger;

    public DingTalkGrantValidator(
        UserManager<IdentityUser> userManager, IdentitySecurityLogManager identitySecurityLogManager, IAuthTokenProvider authTokenProvider, IGuidGenerator generator, ILogger<DingTalkGrantValidator> logger)
    {
        IdentitySecurityLogManager = identitySecurityLogManager;
        _userManager = userManager;
        _authTokenProvider = authTokenProvider;
        _generator = generator;
        _logger = logger;
    }


    public async Task ValidateAsync(ExtensionGrantValidationContext context)
    {
        var raw = context.Request.Raw;
        var grantType = raw.Get("grant_type");

        // The raw grant_type must equal GrantType exactly; string.Equals here is ordinal and
        // case-sensitive, so "DingTalk" is rejected.
        if (grantType == null || !grantType.Equals(GrantType))
        {
            _logger.LogInformation($"Invalid grant type: not allowed");
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Invalid grant type: not allowed");
            return;
        }
        var code = raw.Get("code");
        if (string.IsNullOrWhiteSpace(code))
        {
            _logger.LogInformation($"Invalid grant type: accessToken not found");
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Invalid grant type: accessToken not found");
            return;
        }


        // One access token, requested under the "Default" key, is passed to both DingTalk calls
        // below.
        string accessToken = await _authTokenProvider.GetTokenAsync("Default").ConfigureAwait(false);

        //通过临时授权码获取授权用户的个人信息
        DefaultDingTalkClient client = new("https://oapi.dingtalk.com/topapi/v2/user/getuserinfo");
        OapiV2UserGetuserinfoRequest req = new()
        {
            Code = code
        };
        OapiV2UserGetuserinfoResponse rsp = client.Execute(req, accessToken);
        _logger.LogInformation(rsp.Body);

        // A non-zero Errcode means DingTalk did not accept the code; the message returned to the
        // client includes DingTalk's error text and the code itself.
        if (rsp == null || rsp.Errcode != 0)
        {
            _logger.LogInformation($"Invalid AccessToken:[{rsp.Errmsg}] {code}");
            context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, $"Invalid AccessToken:[{rsp.Errmsg}] {code}");
            return;
        }
        OapiV2UserGetuserinfoResponse.UserGetByCodeResponseDomain loginUser = rsp.Result;
        //通过userid获取用户的详情信息
        DefaultDingTalkClient client_detail = new("https://oapi.dingtalk.com/topapi/v2/user/get");
        OapiV2UserGetRequest req_detail = new()
        {
            Userid = loginUser.Userid
        };
        OapiV2UserGetResponse rsp_detail = client_detail.Execute(req_detail, accessToken);
        _logger.LogInformation(rsp_detail.Body);

        // The user name defaults to the DingTalk user id and is replaced by the trimmed job number
        // only when the detail call succeeded and the job number is not blank; for example, Userid
        // "u1" with JobNumber " 1001 " gives user name "1001".
        string userName = loginUser.Userid;
        string jobNumber = "";
        if (rsp_detail.Errcode == 0 && !string.IsNullOrWhiteSpace(rsp_detail.Result.JobNumber))
        {
            jobNumber = rsp_detail.Result.JobNumber.Trim();
            userName = jobNumber;
        }
        var user = await _userManager.FindByNameAsync(userName).ConfigureAwait(false);
        // The default email is built from the job number when one was found, otherwise from the
        // DingTalk union id, so it stays stable for the same person across logins.
        var defaultEmail = string.IsNullOrWhiteSpace(jobNumber) ? $"{loginUser.Unionid}@default.corp-cn.example" : $"{jobNumber}@default.corp.example";
        if (user == null)
        {
            // The email lookup still finds an existing account whose user name differs from the
            // one chosen above.
            user=await _userManager.FindByEmailAsync(defaultEmail).ConfigureAwait(false);
        }
        if (user == null)
        {
            // New users get a generated id and store the DingTalk user id as the DingUserId extra
            // property, even when the user name is the job number.
            user = new IdentityUser(_generator.Create(), userName, defaultEmail)
            {
                Name = loginUser.Name,
            };
            user.SetProperty("DingUserId", loginUser.Userid);
            var createResult = await _userManager.CreateAsync(user).ConfigureAwait(false);
            if (!createResult.Succeeded)
            {
                // The individual error descriptions are joined with semicolons for the log only;
                // the client receives just "Create user error".
                var errors = "";
                foreach (var error in createResult.Errors)
                {
                    errors += $"{error.Description};";
                }
                _logger.LogInformation("Create user error:" + errors);
                context.Result = new GrantValidationResult(TokenRequestErrors.InvalidGrant, "Create user error");
                return;
            }
        }
        // The security stamp is renewed only after the success result is set; CheckErrors throws
        // if the update fails.
        await SetSuccessResultAsync(context, user).ConfigureAwait(false);
        (await _userManager.UpdateSecurityStampAsync(user).ConfigureAwait(false)).CheckErrors();
    }

    /// <summary>
    /// Set succeed result
    /// </summary>
    protected virtual async Task SetSuccessResultAsync(ExtensionGrantValidationContext context, IdentityUser user)
    {
        var sub = await _userManager.GetUserIdAsync(user).ConfigureAwait(false);
        _logger.LogInformation("Credentials validated for username: {username}", context.Request);

        var additionalClaims = new List<Claim>();
        await AddCustomClaimsAsync(additionalClaims, user).ConfigureAwait(false);

        // The result uses the user id as subject, the one-time-password authentication method and
        // "local" as the identity provider.
        context.Result = new GrantValidationResult(sub, OidcConstants.AuthenticationMethods.OneTimePassword, additionalClaims.ToArray(), "local");

        await IdentitySecurityLogManager.SaveAsync(new IdentitySecurityLogContext
        {
            Identity = IxvoLio.Abp.Identity.IdentitySecurityLogIdentityConsts.DingTalk,
            Action = IdentitySecurityLogActionConsts.LoginSucceeded,
            UserName = user.UserName,
            ClientId = await FindClientIdAsync(context).ConfigureAwait(false),
        }).ConfigureAwait(false);
    }

    protected virtual Task<string?> FindClientIdAsync(ExtensionGrantValidationContext context)
    {
        // Yields null when the request or its client is absent.
        return Task.FromResult(context.Request?.Client?.ClientId);
    }

    protected virtual Task AddCustomClaimsAsync(List<Claim> customClaims, IdentityUser user)
    {
        if (user.TenantId.HasValue)
        {
            // Only users with a tenant get the tenant claim; users without a TenantId receive no
            // extra claims.
            customClaims.Add(new Claim(AbpClaimTypes.TenantId, user.TenantId?.ToString()!));
        }
        return Task.CompletedTask;
    }
    /// <summary>
    /// The same value is compared against the request's grant_type in ValidateAsync.
    /// </summary>
    public string GrantType => "dingtalk";
}
