// Stand-in for ESIA, the Russian state sign-in service (OAuth 2.0 whose client_secret is a detached
// PKCS#7 signature of scope + timestamp + client_id + state, base64url): the authorize page, the token
// endpoint, the person and the person's organisations, for the people of a users file
// ("--Users path", by default users.json of the project folder; read again on every request).
using System;
using System.Buffers.Text;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Pkcs;
using System.Text;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Extensions.Configuration;

namespace EsiaStub
{
    public class Program
    {
        public static void Main(string[] args) => Build(args).Run();

        /// <summary>The server with its routes; "--urls http://127.0.0.1:5100" chooses where it listens.</summary>
        public static WebApplication Build(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var app = builder.Build();
            var usersFile = app.Configuration["Users"] ?? Path.Combine(app.Environment.ContentRootPath, "users.json");
            var codes = new ConcurrentDictionary<string, (string ClientId, string Oid)>();
            var tokens = new ConcurrentDictionary<string, string>();

            IEnumerable<JsonObject> People() => JsonNode.Parse(File.ReadAllText(usersFile)).AsArray().Select(x => x.AsObject());
            JsonObject Person(string oid) => People().FirstOrDefault(x => x["oid"].ToString() == oid);
            JsonObject TokenPerson(HttpRequest request, string oid) =>
                tokens.TryGetValue(request.Headers.Authorization.ToString().Replace("Bearer ", ""), out var owner) && owner == oid ? Person(oid) : null;

            app.MapGet("/aas/oauth2/ac", (HttpRequest request) =>
            {
                string Query(string name) => request.Query[name];
                if (string.IsNullOrEmpty(Query("client_id")) || Query("response_type") != "code" || !IsSigned(Query))
                {
                    return Results.Text("invalid_request", statusCode: 400);
                }

                // A person picked on this page: back to the client with a code for that person.
                if (Query("oid") is { } oid)
                {
                    if (Person(oid) == null)
                    {
                        return Results.Text("unknown person", statusCode: 400);
                    }

                    var code = Guid.NewGuid().ToString("n");
                    codes[code] = (Query("client_id"), oid);
                    return Results.Redirect(QueryHelpers.AddQueryString(Query("redirect_uri"),
                        new Dictionary<string, string> { ["code"] = code, ["state"] = Query("state") }));
                }

                // The page signs in as whichever listed person is picked, with no password, while
                // the real service asks the person for their own credentials.
                var items = People().Select(x =>
                    $"<li><a href=\"{WebUtility.HtmlEncode(request.Path + request.QueryString + "&oid=" + x["oid"])}\">" +
                    $"{WebUtility.HtmlEncode($"{x["lastName"]} {x["firstName"]} {x["middleName"]}")}</a>" +
                    $"{((bool)x["trusted"] ? "" : " (not confirmed)")}</li>");
                return Results.Text($"<!DOCTYPE html><meta charset=\"utf-8\"><title>ESIA</title><h1>Sign in as</h1><ul>{string.Concat(items)}</ul>",
                    "text/html; charset=utf-8");
            });

            app.MapPost("/aas/oauth2/te", async (HttpRequest request) =>
            {
                var form = await request.ReadFormAsync();
                string Form(string name) => form[name];
                if (Form("grant_type") != "authorization_code" || !codes.TryRemove(Form("code") ?? "", out var issued)
                    || issued.ClientId != Form("client_id") || !IsSigned(Form))
                {
                    return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
                }

                var payload = new JsonObject { ["urn:esia:sbj_id"] = long.Parse(issued.Oid), ["client_id"] = issued.ClientId, ["jti"] = Guid.NewGuid().ToString() };
                // The header names alg none and the signature part is left empty; the real service
                // signs the tokens it issues.
                var token = Encode("{\"alg\":\"none\",\"typ\":\"JWT\"}") + "." + Encode(payload.ToJsonString()) + ".";
                // A token stays valid for as long as the process runs, whatever expires_in says,
                // while the real service's tokens expire.
                tokens[token] = issued.Oid;
                return Results.Json(new { access_token = token, token_type = "Bearer", expires_in = 3600, state = Form("state") });
            });

            app.MapGet("/rs/prns/{oid}", (HttpRequest request, string oid) =>
            {
                if (TokenPerson(request, oid)?.DeepClone() is not JsonObject person)
                {
                    return Results.StatusCode(403);
                }

                person.Remove("orgs");
                return Results.Json(person);
            });

            app.MapGet("/rs/prns/{oid}/orgs", (HttpRequest request, string oid) =>
                TokenPerson(request, oid) is { } person
                    ? Results.Json(new JsonObject { ["elements"] = person["orgs"]?.DeepClone() ?? new JsonArray() })
                    : Results.StatusCode(403));

            return app;
        }

        private static string Encode(string text) => Base64Url.EncodeToString(Encoding.UTF8.GetBytes(text));

        /// <summary>Checks the client_secret: a detached signature of scope + timestamp + client_id + state.</summary>
        private static bool IsSigned(Func<string, string> parameter)
        {
            try
            {
                var text = parameter("scope") + parameter("timestamp") + parameter("client_id") + parameter("state");
                var signedCms = new SignedCms(new ContentInfo(Encoding.UTF8.GetBytes(text)), true);
                signedCms.Decode(Base64Url.DecodeFromChars(parameter("client_secret")));
                // With true, only the signature is verified, against a certificate carried in the
                // message; the real service also checks that certificate.
                signedCms.CheckSignature(true);
                return true;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
