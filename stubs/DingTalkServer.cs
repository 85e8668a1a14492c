// Stand-in for DingTalk's open API: answers the module's three calls from dingtalk.json.
#:sdk Microsoft.NET.Sdk.Web
using System.Text.Json.Nodes;

var data = JsonNode.Parse(File.ReadAllText(AppContext.GetData("EntryPointFileDirectoryPath") + "/dingtalk.json"))!;
var tokens = new System.Collections.Concurrent.ConcurrentDictionary<string, string>();
var app = WebApplication.Create(args);

// One errcode for every failure; DingTalk's codes differ per error.
object Error(string message) => new { errcode = 40078, errmsg = message };
object Answer(string? token, string? userid, string unknown) =>
    !tokens.ContainsKey(token ?? "") ? Error("invalid access_token")
    : data["users"]![userid ?? ""] is { } user ? new { errcode = 0, errmsg = "ok", result = user } : Error(unknown);

app.MapGet("/gettoken", (string? appkey, string? appsecret) =>
    appkey != (string?)data["app"]!["appkey"] || appsecret != (string?)data["app"]!["appsecret"] ? Error("invalid appkey or appsecret")
    : new { errcode = 0, errmsg = "ok", access_token = tokens.GetOrAdd(Guid.NewGuid().ToString("N"), token => token) });
app.MapGet("/topapi/v2/user/getuserinfo", (string? access_token, string? code) => Answer(access_token, (string?)data["codes"]![code ?? ""], "invalid code"));
app.MapGet("/topapi/v2/user/get", (string? access_token, string? userid) => Answer(access_token, userid, "unknown userid"));
app.Run();
