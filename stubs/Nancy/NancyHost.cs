// Stand-in for Nancy.Hosting.Self, which no registry here serves: serves the bootstrapper's modules
// on an HttpListener, with Nancy's routing, Before and OnError as QUASANIA's modules use them.
using System;
using System.Collections.Generic;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;

namespace Nancy.Hosting.Self
{
    public class UrlReservations
    {
        // The Windows URL reservation; Mono's HttpListener needs none.
        public bool CreateAutomatically { get; set; }
    }

    public class HostConfiguration
    {
        public UrlReservations UrlReservations { get; set; } = new UrlReservations();
        public bool RewriteLocalhost { get; set; } = true;
    }

    public class NancyHost : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly List<Route> _routes = new List<Route>();

        private class Route
        {
            public Type Module;
            public string Key;
            public string[] Segments;
        }

        public NancyHost(DefaultNancyBootstrapper bootstrapper, HostConfiguration configuration, params Uri[] baseUris)
        {
            foreach (var uri in baseUris)
            {
                var prefix = uri.GetLeftPart(UriPartial.Path).TrimEnd('/') + "/";
                _listener.Prefixes.Add(configuration.RewriteLocalhost ? prefix.Replace("://localhost", "://+") : prefix);
            }
            // Each module is constructed once here to learn its routes, and anew for every request.
            foreach (var type in bootstrapper.ModuleTypes)
            {
                foreach (var key in ((NancyModule)Activator.CreateInstance(type)).Routes.Keys)
                {
                    _routes.Add(new Route { Module = type, Key = key, Segments = Split(key.Substring(key.IndexOf(' ') + 1)) });
                }
            }
        }

        public void Start()
        {
            _listener.Start();
            new Thread(() =>
            {
                while (_listener.IsListening)
                {
                    try
                    {
                        var context = _listener.GetContext();
                        Task.Run(() => Handle(context));
                    }
                    catch (ObjectDisposedException)
                    {
                        // the listener was closed: Mono's IsListening stays true after Close
                        return;
                    }
                    catch (Exception)
                    {
                        // one connection failed, or the listener is closing
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public void Dispose()
        {
            _listener.Close();
        }

        private static string[] Split(string path) => path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

        private static bool IsCapture(string segment) => segment.StartsWith("{") && segment.EndsWith("}");

        private void Handle(HttpListenerContext http)
        {
            var request = new Request
            {
                Method = http.Request.HttpMethod,
                Url = http.Request.Url,
                UserHostAddress = http.Request.RemoteEndPoint?.Address.ToString(),
                Body = new MemoryStream()
            };
            http.Request.InputStream.CopyTo(request.Body);
            request.Body.Position = 0;
            foreach (var name in http.Request.Headers.AllKeys)
            {
                request.Headers.Add(name, http.Request.Headers.GetValues(name));
            }

            var response = Dispatch(request);
            http.Response.StatusCode = (int)response.StatusCode;
            http.Response.ContentType = response.ContentType;
            foreach (var header in response.Headers)
            {
                http.Response.AddHeader(header.Key, header.Value);
            }
            response.Contents(http.Response.OutputStream);
            http.Response.Close();
        }

        private Response Dispatch(Request request)
        {
            var segments = Split(request.Url.AbsolutePath);
            // Of the routes that match, the one with the most literal segments wins.
            var route = _routes
                .Where(r => r.Key.StartsWith(request.Method + " ") && r.Segments.Length == segments.Length &&
                            r.Segments.Zip(segments, (template, segment) =>
                                IsCapture(template) || string.Equals(template, segment, StringComparison.OrdinalIgnoreCase)).All(match => match))
                .OrderByDescending(r => r.Segments.Count(segment => !IsCapture(segment)))
                .FirstOrDefault();
            // Nancy answers an unmatched route with an HTML 404 page; here the body is empty.
            if (route == null)
            {
                return HttpStatusCode.NotFound;
            }

            var module = (NancyModule)Activator.CreateInstance(route.Module);
            module.Context = new NancyContext { Request = request };
            try
            {
                var before = module.Before?.Invoke(module.Context);
                if (before != null)
                {
                    return before;
                }
                IDictionary<string, object> parameters = new ExpandoObject();
                for (int i = 0; i < segments.Length; i++)
                {
                    if (IsCapture(route.Segments[i]))
                    {
                        parameters[route.Segments[i].Trim('{', '}')] = Uri.UnescapeDataString(segments[i]);
                    }
                }
                object result = module.Routes[route.Key](parameters, CancellationToken.None).GetAwaiter().GetResult();
                // Nancy would negotiate a content type and write the model; this stub answers a
                // Negotiator with its status code and an empty body.
                if (result is Negotiator negotiator)
                {
                    return new Response { StatusCode = negotiator.StatusCode };
                }
                return result is string text ? text : (Response)result;
            }
            catch (Exception ex)
            {
                // When OnError gives no Response, Nancy serves its own HTML error page. This stub
                // instead writes the exception text, or nothing while DisableErrorTraces is set,
                // with status 500.
                return module.OnError?.Invoke(module.Context, ex) as Response ?? new Response
                {
                    StatusCode = HttpStatusCode.InternalServerError,
                    Contents = Response.Text(StaticConfiguration.DisableErrorTraces ? "" : ex.ToString())
                };
            }
        }
    }
}
