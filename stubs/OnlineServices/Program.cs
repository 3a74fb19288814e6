// Stand-in for the outside HTTP services that a Soldebex GT instance calls, on 127.0.0.1 only.
// Written for this checkout from what the callers read:
//   - the identity provider's userinfo URL (Env.xml Authentication/OAuthProfileUrl, logon 105,
//     GtCommandLogonOAuthGTClient): GET with "Authorization: Bearer TOKEN", OIDC userinfo JSON with
//     email, preferred_username, given_name, family_name;
//   - GT Online (Env.xml GtOnline/GtOnlineUrl, 001_SoldebexGT/src/GtOnline): GET
//     /api/private/authenticated_user (logon 106) answers the JSON:API user profile
//     (MaterializedUserProfileAttributes); POST /api/internal/organization/ORG/migration_request
//     (MigrationRequest) is written to standard output and acknowledged with a JSON:API envelope.
//
// Command line:  OnlineServices.exe PORT TOKENS
//   PORT     the port listened on, http://127.0.0.1:PORT/
//   TOKENS   a text file, one bearer token a line: TOKEN<TAB>E-MAIL<TAB>LOGIN<TAB>FIRST NAME<TAB>LAST NAME
//            (read at each request, so tokens can be added while it runs)
// Routes:  GET /oidc/userinfo                  the OIDC userinfo of the token's user
//          GET /api/private/authenticated_user the GT Online user profile of the token's user
//          an unknown or missing token gets 401; any other route 404.
//          POST /api/internal/organization/ORG/migration_request  (any token) 201, the request echoed
//          back with an id; standard output gets "MIGRATION ORG BODY" on one line.
// Standard output starts with "Listening on http://127.0.0.1:PORT/". It runs until it is stopped.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Soldebex.Stubs.OnlineServices
{
    static class Program
    {
        const string UserInfoRoute = "/oidc/userinfo", ProfileRoute = "/api/private/authenticated_user";
        const string JsonApiType = "application/vnd.api+json";
        static readonly Regex MigrationRoute = new Regex("^/api/internal/organization/([^/]+)/migration_request$");
        static int s_LastId;

        static int Main(string[] args)
        {
            if (args.Length != 2 || !int.TryParse(args[0], out int port))
            {
                Console.Error.WriteLine("Usage: OnlineServices.exe PORT TOKENS");
                return 1;
            }
            string prefix = string.Format("http://127.0.0.1:{0}/", port);
            var listener = new HttpListener();
            listener.Prefixes.Add(prefix);
            listener.Start();
            Console.WriteLine("Listening on " + prefix);
            while (true)
            {
                HttpListenerContext ctx = listener.GetContext();
                try
                {
                    Answer(ctx, args[1]);
                }
                catch (Exception e)
                {
                    Console.Error.WriteLine(e);
                    Reply(ctx, 500, Errors("Internal Server Error", e.Message), JsonApiType);
                }
            }
        }

        static void Answer(HttpListenerContext ctx, string tokensFile)
        {
            string path = ctx.Request.Url.AbsolutePath;
            Match migration = MigrationRoute.Match(path);
            if (ctx.Request.HttpMethod == "POST" && migration.Success)
            {
                string body;
                using (var reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8)) body = reader.ReadToEnd();
                JObject request = JObject.Parse(body);
                Console.WriteLine("MIGRATION {0} {1}", migration.Groups[1].Value, request.ToString(Formatting.None));
                request["data"]["id"] = (++s_LastId).ToString();
                Reply(ctx, 201, request, JsonApiType);
                return;
            }
            if (ctx.Request.HttpMethod != "GET" || (path != UserInfoRoute && path != ProfileRoute))
            {
                Reply(ctx, 404, Errors("Not Found", "No route " + ctx.Request.HttpMethod + " " + path), JsonApiType);
                return;
            }
            string[] user = FindUser(tokensFile, ctx.Request.Headers["Authorization"]);
            if (user == null)
                Reply(ctx, 401, Errors("Unauthorized", "Unknown bearer token"), JsonApiType);
            else if (path == UserInfoRoute)
                Reply(ctx, 200, new JObject(new JProperty("sub", user[2]), new JProperty("email", user[1]),
                    new JProperty("preferred_username", user[2]), new JProperty("given_name", user[3]), new JProperty("family_name", user[4])), "application/json");
            else
                Reply(ctx, 200, new JObject(new JProperty("data", new JObject(
                    new JProperty("type", "materialized-user-profile"), new JProperty("id", "profile-" + user[2]),
                    new JProperty("attributes", new JObject(
                        new JProperty("account-id", user[2]), new JProperty("email", user[1]),
                        new JProperty("created-at", "2024-01-01T00:00:00Z"), new JProperty("updated-at", "2024-01-01T00:00:00Z"),
                        new JProperty("first-name", user[3]), new JProperty("last-name", user[4]),
                        new JProperty("user-profile-id", "profile-" + user[2])))))), JsonApiType);
        }

        /// <summary>The line of the bearer token of an "Authorization: Bearer TOKEN" header, or null.</summary>
        static string[] FindUser(string tokensFile, string authorization)
        {
            if (authorization == null || !authorization.StartsWith("Bearer ")) return null;
            string token = authorization.Substring("Bearer ".Length);
            return File.ReadAllLines(tokensFile).Select(l => l.Split('\t'))
                .FirstOrDefault(f => f.Length == 5 && f[0] == token);
        }

        static JObject Errors(string title, string detail)
            => new JObject(new JProperty("errors", new JArray(new JObject(new JProperty("title", title), new JProperty("detail", detail)))));

        static void Reply(HttpListenerContext ctx, int status, JObject json, string contentType)
        {
            byte[] body = Encoding.UTF8.GetBytes(json.ToString(Formatting.None));
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = contentType;
            ctx.Response.ContentLength64 = body.Length;
            ctx.Response.OutputStream.Write(body, 0, body.Length);
            ctx.Response.Close();
        }
    }
}
