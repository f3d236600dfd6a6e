// Stand-in for the MSS service: a small server on loopback answering POST {Url}/ExecuteMacroSignIn
// as the library Allabex.Orchard.Libs.MssServiceClient sends it (form userName, password, data =
// base64 of gzip of the request XML in windows-1251, the inner request in its CDATA). It answers the "выписка"
// requests TINFO, TPAL, MAI2L and OPERL from its data file (Mss:DataFile), filtered by snils, ogrn
// or pcLink, and applies lka_corr_additional to the tenant it holds (additional_phone and
// additional_mail become its corr_phone and corr_email, in memory). It checks no licence key.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Xml.Linq;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;

namespace MssStub
{
    public static class MssServer
    {
        /// <summary>The server with its data loaded; url null listens on the settings' Urls.</summary>
        public static WebApplication Build(string url)
        {
            var builder = WebApplication.CreateBuilder(new WebApplicationOptions
            {
                ContentRootPath = Path.Combine(AppContext.BaseDirectory, "Mss")
            });
            var app = builder.Build();
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            if (url != null)
            {
                app.Urls.Add(url);
            }

            var data = JsonNode.Parse(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, app.Configuration["Mss:DataFile"])),
                documentOptions: new JsonDocumentOptions { CommentHandling = JsonCommentHandling.Skip });
            var gate = new object();

            app.MapPost("/{**path}", async (HttpContext context, string path) =>
            {
                if (path == null || !path.EndsWith("ExecuteMacroSignIn"))
                {
                    return Results.NotFound();
                }

                var form = await context.Request.ReadFormAsync();
                if (form["userName"] != app.Configuration["Mss:UserName"] || form["password"] != app.Configuration["Mss:Password"])
                {
                    return Answer("Неверное имя пользователя или пароль", null);
                }

                // The request is read in the encoding its XML declaration names (windows-1251).
                XDocument xml;
                using (var zip = new GZipStream(new MemoryStream(Convert.FromBase64String(form["data"])), CompressionMode.Decompress))
                {
                    xml = XDocument.Load(zip);
                }

                var cdata = xml.Root?.Element("data")?.Element("sys_bpms_docs_clob")?.Element("row")?.Element("vartext")?.Value;
                var request = XDocument.Parse(cdata).Root;
                lock (gate)
                {
                    return request.Name.LocalName switch
                    {
                        "requests" => Extract(data, request.Element("get")),
                        "lka_corr_additional" => UpdateAdditional(data, request),
                        _ => Answer("Неизвестный макрос " + request.Name.LocalName, null)
                    };
                }
            });

            return app;
        }

        private static JsonObject FindTenant(JsonNode data, string snils, string ogrn) =>
            data["tenants"].AsArray().Select(t => t.AsObject()).FirstOrDefault(t =>
                (!string.IsNullOrEmpty(snils) && (string)t["snils"] == snils) ||
                (!string.IsNullOrEmpty(ogrn) && (string)t["ogrn"] == ogrn));

        private static IEnumerable<JsonNode> RowsOf(JsonNode data, string table, string field, string value) =>
            value == null ? Enumerable.Empty<JsonNode>() : data[table].AsArray().Where(r => r[field]?.ToString() == value);

        /// <summary>The "выписка" of the type named by the value "type".</summary>
        private static IResult Extract(JsonNode data, XElement get)
        {
            if ((string)get?.Attribute("object") != "выписка")
            {
                return Answer("Неизвестный объект " + (string)get?.Attribute("object"), null);
            }

            var values = get.Element("doc").Elements("value").ToDictionary(v => (string)v.Attribute("name"), v => v.Value);
            var tenant = FindTenant(data, values.GetValueOrDefault("snils"), values.GetValueOrDefault("ogrn"));
            string corr = tenant?["link"]?.ToString();
            return values.GetValueOrDefault("type") switch
            {
                "TINFO" => Answer(null, tenant == null ? Enumerable.Empty<JsonNode>() : new[] { tenant }),
                "TPAL" => Answer(null, RowsOf(data, "contracts", "corr", corr)),
                "MAI2L" => Answer(null, RowsOf(data, "notifications", "corr", corr)),
                "OPERL" => Answer(null, RowsOf(data, "operations", "pcLink", values.GetValueOrDefault("pcLink"))),
                var type => Answer("Неизвестный тип выписки " + type, null)
            };
        }

        /// <summary>lka_corr_additional: the tenant by snils or ogrn gets the additional phone and e-mail.</summary>
        private static IResult UpdateAdditional(JsonNode data, XElement request)
        {
            var tenant = FindTenant(data, request.Element("snils")?.Value, request.Element("ogrn")?.Value);
            if (tenant == null)
            {
                return Answer("Арендатор не найден", null);
            }

            foreach (var additional in request.Element("additionals")?.Elements("additional") ?? Enumerable.Empty<XElement>())
            {
                string field = additional.Element("name")?.Value switch
                {
                    "additional_phone" => "corr_phone",
                    "additional_mail" => "corr_email",
                    _ => null
                };
                if (field != null)
                {
                    tenant[field] = additional.Element("value")?.Value;
                }
            }

            return Answer(null, Enumerable.Empty<JsonNode>());
        }

        /// <summary>The reply: error "1" with the message in the protocol, or "0" with the rows as JSON ("{}" for none).</summary>
        private static IResult Answer(string error, IEnumerable<JsonNode> rows)
        {
            var array = new JsonArray((rows ?? Enumerable.Empty<JsonNode>()).Select(r => r.DeepClone()).ToArray());
            var reply = new XElement("bpms_macro_response",
                new XElement("param", new XAttribute("error", error == null ? "0" : "1")),
                new XElement("data",
                    new XElement("sys_protocols", new XElement("row", new XAttribute("xmldata", error ?? "Выполнено"))),
                    new XElement("sys_bpms_docs_clob", new XElement("row", array.Count == 0 ? "{}" : array.ToJsonString()))));
            return Results.Content(reply.ToString(), "text/xml; charset=utf-8");
        }
    }
}
