// Stand-in for the Grapevine 4 REST library, which no registry here serves.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading;
using Grapevine.Interfaces.Server;
using Grapevine.Server.Attributes;

namespace Grapevine.Server
{
    public class RestServer
    {
        private readonly List<(string Method, Regex Path, MethodInfo Route)> _routes = new List<(string, Regex, MethodInfo)>();

        public string Host { get; set; } = "localhost";
        public string Port { get; set; } = "1234";
        public HttpListener Advanced { get; } = new HttpListener();

        public void Start()
        {
            foreach (var type in AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes()))
            {
                var resource = type.GetCustomAttribute<RestResource>();
                if (resource == null) continue;
                foreach (var method in type.GetMethods())
                {
                    var route = method.GetCustomAttribute<RestRoute>();
                    if (route == null) continue;
                    var path = resource.BasePath.TrimEnd('/') + "/" + route.PathInfo.TrimStart('/');
                    var pattern = Regex.Replace(Regex.Escape(path), @"\\\[(\w+)]", "(?<$1>[^/]+)");
                    _routes.Add((route.HttpMethod.ToString(), new Regex("^" + pattern + "$"), method));
                }
            }

            Advanced.Prefixes.Add("http://" + Host + ":" + Port + "/");
            Advanced.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            Advanced.Stop();
        }

        private void Listen()
        {
            while (Advanced.IsListening)
            {
                try
                {
                    var context = Advanced.GetContext();
                    new Thread(() => Route(context)) { IsBackground = true }.Start();
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        private void Route(HttpListenerContext listenerContext)
        {
            foreach (var (method, path, route) in _routes)
            {
                var match = path.Match(listenerContext.Request.Url.AbsolutePath);
                if (method != listenerContext.Request.HttpMethod || !match.Success) continue;
                var parameters = path.GetGroupNames().Skip(1).ToDictionary(n => n, n => match.Groups[n].Value);
                var context = new HttpContext(listenerContext, parameters);
                try
                {
                    route.Invoke(Activator.CreateInstance(route.DeclaringType), new object[] { context });
                }
                catch (Exception)
                {
                    context.Response.StatusCode = Grapevine.Shared.HttpStatusCode.InternalServerError;
                }
                // Only the first matching route runs, and an empty reply is sent if that route
                // sent none; Grapevine instead goes on to further matching routes until one
                // responds.
                if (!context.Response.ResponseSent) context.Response.SendResponse("");
                return;
            }

            listenerContext.Response.StatusCode = 404;
            listenerContext.Response.Close();
        }
    }
}
