// Stand-in for the Token Vault backend that backstage calls: a small in-memory server, not the real
// backend. Every answer is HTTP 200 with JSON whose r is 0 on success.
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using QRCoder;
using System;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace TokenVaultStub
{
    public static class Backend
    {
        public static void Main(string[] args) => Create(args).Run();

        /// <summary>
        /// Builds the stub server; every path but sign-in and the key-part images needs a token,
        /// sent as a bearer header or as a "token" form field.
        /// </summary>
        public static WebApplication Create(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            var app = builder.Build();
            var store = new Store();
            foreach (var (method, path, handler) in store.Routes())
            {
                app.MapMethods(path, new[] { method }, async (HttpContext context) =>
                {
                    var form = context.Request.HasFormContentType ? await context.Request.ReadFormAsync() : FormCollection.Empty;
                    lock (store)
                    {
                        var call = new Call(context, form, store);
                        object answer = path != "/" && call.User == null ? Store.Fail("invalid token") : handler(call);
                        return Results.Text(JsonSerializer.Serialize(answer), "application/json");
                    }
                });
            }
            app.MapGet("/security/key/img/{n}", (int n) =>
            {
                string part;
                lock (store) part = store.KeyParts.ElementAtOrDefault(n);
                if (part == null) return Results.NotFound();
                return Results.File(PngByteQRCodeHelper.GetQRCode(part, QRCodeGenerator.ECCLevel.Q, 10), "image/png");
            });
            return app;
        }
    }

    /// <summary>
    /// One request: its form fields, the token's owner and the server's own address.
    /// </summary>
    public class Call
    {
        private readonly IFormCollection _form;

        public Call(HttpContext context, IFormCollection form, Store store)
        {
            _form = form;
            BaseUrl = context.Request.Scheme + "://" + context.Request.Host;
            // A "token" form field names the caller even when a bearer header is sent too.
            string header = context.Request.Headers.Authorization.ToString();
            string token = form.ContainsKey("token") ? form["token"].ToString() : header.Replace("Bearer ", "");
            User = store.TokenOwner(token);
        }

        public string BaseUrl { get; }
        public StubUser User { get; }
        public string this[string name] => _form[name].ToString();
        public int Int(string name) => int.TryParse(this[name], out int value) ? value : 0;
        public JsonNode Json(string name)
        {
            try { return JsonNode.Parse(this[name]); }
            catch (Exception) { return null; }
        }
    }
}
