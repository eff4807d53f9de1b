// Stand-in for the Grapevine 4 REST library, which no registry here serves.
using System;
using Grapevine.Shared;

namespace Grapevine.Server.Attributes
{
    [AttributeUsage(AttributeTargets.Class)]
    public class RestResource : Attribute
    {
        public string BasePath { get; set; } = "";
    }

    [AttributeUsage(AttributeTargets.Method)]
    public class RestRoute : Attribute
    {
        public HttpMethod HttpMethod { get; set; }
        public string PathInfo { get; set; } = "";
    }
}

namespace Grapevine.Shared
{
    /// <summary>
    /// Only GET and POST here; Grapevine's own enum also has PUT, DELETE and others.
    /// </summary>
    public enum HttpMethod
    {
        GET,
        POST
    }

    public enum HttpStatusCode
    {
        OK = 200,
        Unauthorized = 401,
        NotFound = 404,
        Locked = 423,
        InternalServerError = 500
    }
}
