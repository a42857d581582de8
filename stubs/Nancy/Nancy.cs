// Stand-in for Nancy 1.x, which no registry here serves: only the members that QUASANIA calls,
// written from those callers. NancyHost.cs serves the modules; JSON goes through Newtonsoft.Json.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Nancy.Bootstrapper;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Nancy
{
    public enum HttpStatusCode
    {
        OK = 200, BadRequest = 400, Unauthorized = 401, NotFound = 404, Conflict = 409, InternalServerError = 500
    }

    public static class StaticConfiguration
    {
        public static bool DisableErrorTraces { get; set; } = true;
    }

    public static class MimeTypes
    {
        public static string GetMimeType(string fileName) => System.Web.MimeMapping.GetMimeMapping(fileName);
    }

    public abstract class DefaultNancyBootstrapper
    {
        protected abstract IEnumerable<ModuleRegistration> Modules { get; }

        internal IEnumerable<Type> ModuleTypes => Modules.Select(registration => registration.ModuleType);
    }

    public class NancyContext
    {
        public Request Request { get; set; }
    }

    /// <summary>
    /// Nancy's HttpFile also carries the part's file name, content type and form key; this stub
    /// keeps only the content stream.
    /// </summary>
    public class HttpFile
    {
        public Stream Value { get; set; }
    }

    public class RequestHeaders : Dictionary<string, IEnumerable<string>>
    {
        public RequestHeaders() : base(StringComparer.OrdinalIgnoreCase) { }

        public new IEnumerable<string> this[string name] =>
            TryGetValue(name, out var values) ? values : Enumerable.Empty<string>();
    }

    public class Request
    {
        public string Method { get; set; }
        public Uri Url { get; set; }
        public string UserHostAddress { get; set; }
        public RequestHeaders Headers { get; } = new RequestHeaders();
        public MemoryStream Body { get; set; }

        // The file parts of a multipart/form-data body.
        public IEnumerable<HttpFile> Files
        {
            // Where Nancy parses the multipart body part by part, this stub splits its Latin-1
            // text on the boundary. It yields each part whose headers contain filename=, dropping
            // the blank line after the headers and the two characters before the next boundary.
            get
            {
                var boundary = Regex.Match(Headers["Content-Type"].FirstOrDefault() ?? "", "boundary=\"?([^\";]+)");
                if (!boundary.Success)
                    yield break;
                var latin1 = Encoding.GetEncoding(28591); // one char a byte, so binary parts stay as they are
                var parts = latin1.GetString(Body.ToArray()).Split(new[] { "--" + boundary.Groups[1].Value }, StringSplitOptions.None);
                foreach (var part in parts)
                {
                    int headEnd = part.IndexOf("\r\n\r\n", StringComparison.Ordinal);
                    if (headEnd >= 0 && part.Substring(0, headEnd).Contains("filename="))
                        yield return new HttpFile { Value = new MemoryStream(latin1.GetBytes(part.Substring(headEnd + 4, part.Length - headEnd - 6))) };
                }
            }
        }
    }

    public class Response
    {
        public HttpStatusCode StatusCode { get; set; } = HttpStatusCode.OK;
        public string ContentType { get; set; } = "text/html";
        public IDictionary<string, string> Headers { get; } = new Dictionary<string, string>();
        public Action<Stream> Contents { get; set; } = stream => { };

        public static implicit operator Response(HttpStatusCode statusCode) => new Response { StatusCode = statusCode };

        public static implicit operator Response(string text) => new Response { Contents = Text(text) };

        public Response WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }

        public Response AsAttachment(string fileName)
        {
            Headers["Content-Disposition"] = "attachment; filename=" + fileName;
            return this;
        }

        internal static Action<Stream> Text(string text) => stream =>
        {
            var bytes = Encoding.UTF8.GetBytes(text);
            stream.Write(bytes, 0, bytes.Length);
        };
    }

    public class ResponseFormatter
    {
        public Response AsJson<TModel>(TModel model) => new Response
        {
            ContentType = "application/json; charset=utf-8",
            Contents = Response.Text(new Json.JavaScriptSerializer().Serialize(model))
        };
    }

    /// <summary>
    /// Nancy's Negotiator also carries the model, headers and views to negotiate; this stub keeps
    /// only a status code.
    /// </summary>
    public class Negotiator
    {
        public HttpStatusCode StatusCode { get; private set; } = HttpStatusCode.OK;

        public Negotiator WithStatusCode(HttpStatusCode statusCode)
        {
            StatusCode = statusCode;
            return this;
        }
    }

    public abstract class NancyModule
    {
        // Handlers by "METHOD path", as the constructor of the module registers them.
        internal readonly Dictionary<string, Func<dynamic, CancellationToken, Task<dynamic>>> Routes =
            new Dictionary<string, Func<dynamic, CancellationToken, Task<dynamic>>>();

        protected NancyModule()
        {
            Get = new RouteBuilder("GET", this);
            Post = new RouteBuilder("POST", this);
            Put = new RouteBuilder("PUT", this);
        }

        public RouteBuilder Get { get; }
        public RouteBuilder Post { get; }
        public RouteBuilder Put { get; }
        public Func<NancyContext, Response> Before { get; set; }
        public Func<NancyContext, Exception, dynamic> OnError { get; set; }
        public NancyContext Context { get; set; }
        public Request Request => Context.Request;
        public ResponseFormatter Response { get; } = new ResponseFormatter();
        public Negotiator Negotiate => new Negotiator();
    }

    public class RouteBuilder
    {
        private readonly string _method;
        private readonly NancyModule _module;

        public RouteBuilder(string method, NancyModule module)
        {
            _method = method;
            _module = module;
        }

        public Func<dynamic, dynamic> this[string path]
        {
            set { this[path, false] = (parameters, token) => Task.FromResult<dynamic>(value(parameters)); }
        }

        public Func<dynamic, CancellationToken, Task<dynamic>> this[string path, bool runAsync]
        {
            set { _module.Routes[_method + " " + path] = value; }
        }
    }
}

namespace Nancy.Bootstrapper
{
    public class ModuleRegistration
    {
        public ModuleRegistration(Type moduleType)
        {
            ModuleType = moduleType;
        }

        public Type ModuleType { get; }
    }
}

namespace Nancy.Json
{
    public static class JsonSettings
    {
        public static bool RetainCasing { get; set; }
    }

    public class JavaScriptSerializer
    {
        public string Serialize(object obj) => JsonConvert.SerializeObject(obj, new JsonSerializerSettings
        {
            ContractResolver = JsonSettings.RetainCasing ? new DefaultContractResolver() : new CamelCasePropertyNamesContractResolver()
        });
    }
}

namespace Nancy.ModelBinding
{
    /// <summary>
    /// In Nancy, Bind also fills the model from form fields, the query and route captures; this
    /// stub reads only the JSON body.
    /// </summary>
    public static class ModuleExtensions
    {
        // The JSON body into a new TModel.
        public static TModel Bind<TModel>(this NancyModule module) =>
            JsonConvert.DeserializeObject<TModel>(new StreamReader(module.Request.Body).ReadToEnd());
    }
}

namespace Nancy.Responses
{
    public class StreamResponse : Response
    {
        public StreamResponse(Func<Stream> source, string contentType)
        {
            ContentType = contentType;
            Contents = stream =>
            {
                using (var from = source())
                    from.CopyTo(stream);
            };
        }
    }
}
