// Stand-in for the Grapevine 4 REST library, which no registry here serves.
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Security.Principal;
using System.Text;

namespace Grapevine.Interfaces.Server
{
    public interface IHttpContext
    {
        HttpRequest Request { get; }
        HttpResponse Response { get; }
        IPrincipal User { get; }
    }

    public class HttpContext : IHttpContext
    {
        public HttpContext(HttpListenerContext context, Dictionary<string, string> pathParameters)
        {
            Request = new HttpRequest(context.Request, pathParameters);
            Response = new HttpResponse(context.Response);
            User = context.User;
        }

        public HttpRequest Request { get; }
        public HttpResponse Response { get; }
        public IPrincipal User { get; }
    }

    public class HttpRequest
    {
        public HttpRequest(HttpListenerRequest request, Dictionary<string, string> pathParameters)
        {
            PathParameters = pathParameters;
            QueryString = request.QueryString;
            RemoteEndPoint = request.RemoteEndPoint;
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
            {
                Payload = reader.ReadToEnd();
            }
        }

        public Dictionary<string, string> PathParameters { get; }
        public NameValueCollection QueryString { get; }
        public string Payload { get; }
        public IPEndPoint RemoteEndPoint { get; }
    }

    public class HttpResponse
    {
        private readonly HttpListenerResponse _response;

        public HttpResponse(HttpListenerResponse response)
        {
            _response = response;
        }

        public Grapevine.Shared.HttpStatusCode StatusCode { get; set; } = Grapevine.Shared.HttpStatusCode.OK;
        /// <summary>
        /// Internal in this stub; Grapevine exposes ResponseSent publicly.
        /// </summary>
        internal bool ResponseSent { get; private set; }

        public void SendResponse(string response)
        {
            var bytes = Encoding.UTF8.GetBytes(response);
            _response.StatusCode = (int)StatusCode;
            _response.ContentLength64 = bytes.Length;
            _response.OutputStream.Write(bytes, 0, bytes.Length);
            _response.Close();
            ResponseSent = true;
        }
    }
}
