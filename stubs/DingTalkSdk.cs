// Stand-in for DingTalk's server SDK: sends a request's fields and access token to DingTalk, reads its answer.
using System.Text.Json;
using Top.Api;

namespace Top.Api
{
    public interface IDingTalkRequest<T>;

    public class DingTalkResponse
    {
        public long Errcode;
        public string? Errmsg;
        public string? Body;
    }
}

namespace DingTalk.Api
{
    public class DefaultDingTalkClient(string url)
    {
        static readonly HttpClient Http = new();
        static readonly JsonSerializerOptions Json = new() { PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower, IncludeFields = true };

        public T Execute<T>(IDingTalkRequest<T> request, string? accessToken = null) where T : DingTalkResponse
        {
            // DINGTALK_SERVER, which the real SDK does not read, redirects calls from
            // oapi.dingtalk.com to another server, such as a local test server.
            var server = Environment.GetEnvironmentVariable("DINGTALK_SERVER") ?? "https://oapi.dingtalk.com";
            var query = request.GetType().GetFields().Select(p => $"{p.Name.ToLower()}={Uri.EscapeDataString($"{p.GetValue(request)}")}");
            var body = Http.GetStringAsync($"{url.Replace("https://oapi.dingtalk.com", server)}?access_token={accessToken}&{string.Join("&", query)}").Result;
            var response = JsonSerializer.Deserialize<T>(body, Json)!;
            response.Body = body;
            return response;
        }
    }
}

namespace DingTalk.Api.Request
{
    using DingTalk.Api.Response;

    public class OapiGettokenRequest : IDingTalkRequest<OapiGettokenResponse>
    {
        public string? Appkey;
        public string? Appsecret;
    }

    public class OapiV2UserGetuserinfoRequest : IDingTalkRequest<OapiV2UserGetuserinfoResponse>
    {
        public string? Code;
    }

    public class OapiV2UserGetRequest : IDingTalkRequest<OapiV2UserGetResponse>
    {
        public string? Userid;
    }
}

namespace DingTalk.Api.Response
{
    public class OapiGettokenResponse : DingTalkResponse
    {
        public string? AccessToken;
    }

    public class OapiV2UserGetuserinfoResponse : DingTalkResponse
    {
        public UserGetByCodeResponseDomain Result = null!;

        public class UserGetByCodeResponseDomain
        {
            public string Userid = "";
            public string? Unionid;
            public string? Name;
        }
    }

    public class OapiV2UserGetResponse : DingTalkResponse
    {
        public UserGetResponseDomain Result = null!;

        public class UserGetResponseDomain
        {
            public string? JobNumber;
        }
    }
}
