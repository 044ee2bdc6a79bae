// Part of the replacement web API: the server. Every request goes to a controller's action, as
// the PHP API's "Controller.php?ActionName=" addresses do; errors come back as a non-2xx status
// with the error key in the body, successes as the answer's JSON.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace PelnelioApi
{
    public class ApiError : Exception
    {
        public ApiError(int status, string key) : base(key)
        {
            Status = status;
        }

        public int Status { get; }
    }

    /// <summary>A web page answer, as opposed to JSON.</summary>
    public class Html
    {
        public string Title, Body;
        public string Redirect;
    }

    /// <summary>An image answer.</summary>
    public class Image
    {
        public byte[] Data;
    }

    public class Request
    {
        private readonly HttpContext _context;
        private JObject _body;
        private IFormCollection _form;

        public Request(HttpContext context, Store store)
        {
            _context = context;
            Store = store;
        }

        public Store Store { get; }

        public string Query(string name) => _context.Request.Query.TryGetValue(name, out var value) ? value.ToString() : null;

        public int QueryInt(string name) => int.TryParse(Query(name), out var value) ? value : 0;

        public bool QueryBool(string name) => string.Equals(Query(name), "true", StringComparison.OrdinalIgnoreCase);

        public string Token => _context.Request.Headers.TryGetValue("Authorization", out var header) && !string.IsNullOrEmpty(header) ? header.ToString() : Query("Authorization");

        /// <summary>The signed-in account; 401 SESSION_EXPIRED without a valid session.</summary>
        public Account Session()
        {
            var token = Token;
            if (token != null && Store.Sessions.TryGetValue(token, out var id) && Store.Find(id) is Account account) return account;
            throw new ApiError(401, "SESSION_EXPIRED");
        }

        public async Task<JObject> BodyAsync()
        {
            if (_body != null) return _body;
            var text = await new StreamReader(_context.Request.Body).ReadToEndAsync();
            _body = string.IsNullOrWhiteSpace(text) ? new JObject() : JObject.Parse(text);
            return _body;
        }

        public async Task<string> BodyValueAsync(string name) => (await BodyAsync()).GetValue(name, StringComparison.OrdinalIgnoreCase)?.ToString();

        public async Task<IFormCollection> FormAsync() => _form ??= await _context.Request.ReadFormAsync();
    }

    public static class Server
    {
        private static readonly JsonSerializerSettings JsonSettings = new JsonSerializerSettings { DateTimeZoneHandling = DateTimeZoneHandling.Unspecified };

        /// <summary>
        /// Starts the API on 127.0.0.1 at the port (0 takes a free one), with the data of the seed
        /// file, or of the data file when one is given and exists; changes are then written to it.
        /// </summary>
        public static (WebApplication App, Store Store, string Address) Start(int port, string dataPath = null)
        {
            var store = Store.Open(Path.Combine(AppContext.BaseDirectory, "seed.json"), dataPath);
            var builder = WebApplication.CreateSlimBuilder();
            builder.Logging.ClearProviders();
            builder.WebHost.UseUrls($"http://127.0.0.1:{port}");
            var app = builder.Build();
            app.Run(context => HandleAsync(context, store));
            app.StartAsync().GetAwaiter().GetResult();
            var address = app.Urls.First();
            return (app, store, address.TrimEnd('/') + "/");
        }

        private static async Task HandleAsync(HttpContext context, Store store)
        {
            var request = new Request(context, store);
            var path = context.Request.Path.Value.Trim('/');
            var action = request.Query("ActionName");
            try
            {
                object result;
                lock (store)
                {
                    // One line a request: what was asked and by whom, without tokens or passwords.
                    Console.WriteLine($"/{path} {action} (user {(request.Token != null && store.Sessions.TryGetValue(request.Token, out var id) ? id.ToString() : "-")})");
                    try
                    {
                        // Waiting on the task here keeps the awaited body reads inside the lock as
                        // well.
                        result = DispatchAsync(request, path, action).GetAwaiter().GetResult();
                    }
                    finally
                    {
                        store.Save();
                    }
                }
                switch (result)
                {
                    case Html html when html.Redirect != null:
                        context.Response.Redirect(html.Redirect);
                        break;
                    case Html html:
                        context.Response.ContentType = "text/html; charset=utf-8";
                        await context.Response.WriteAsync($"<html><head><title>{html.Title}</title></head><body>{html.Body}</body></html>");
                        break;
                    case Image image:
                        context.Response.ContentType = "image/png";
                        await context.Response.Body.WriteAsync(image.Data);
                        break;
                    default:
                        context.Response.ContentType = "application/json";
                        await context.Response.WriteAsync(JsonConvert.SerializeObject(result, JsonSettings));
                        break;
                }
            }
            catch (ApiError error)
            {
                context.Response.StatusCode = error.Status;
                context.Response.ContentType = "application/json";
                await context.Response.WriteAsync(JsonConvert.SerializeObject(new { error = error.Message }));
            }
        }

        private static Task<object> DispatchAsync(Request request, string path, string action)
        {
            switch (path)
            {
                case "Paciente/PacienteController.php": return UsersApi.HandleAsync(request, action, false);
                case "Doctor/DoctorController.php": return UsersApi.HandleAsync(request, action, true);
                case "Geolocalizacion/GeolocalizacionController.php":
                case "Listas/ListasController.php":
                case "Core/CoreController.php": return Task.FromResult(ListsApi.Handle(request, action));
                case "Busqueda/SearchController.php": return ListsApi.SearchAsync(request, action);
                case "Messages/MessagesController.php":
                case "Historial/HistorialController.php": return InboxApi.HandleAsync(request, action);
                case "Chat/ChatController.php": return ChatApi.HandleAsync(request, action);
                default: return Task.FromResult(Pages.Handle(request, path));
            }
        }
    }
}
