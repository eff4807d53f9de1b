/*
 * Serves the tses route under /lantse/api/v1, which after a basic-auth check returns the
 * registered serial numbers as an indented JSON array.
 */
using System;
using Grapevine.Interfaces.Server;
using Grapevine.Server;
using Grapevine.Server.Attributes;
using Grapevine.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GardaRio.Helper;
using GardaRio.TSE;
using GardaRio.TSE.Modules;


namespace GardaRio.Rest.Routes
{
    
    [RestResource(
        BasePath = "/lantse/api/v1/")
    ]
    public class RawAccessRouterInfo : BaseRouter
    {
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/tses")]
        public IHttpContext ReadAll(IHttpContext context)
        {
            try
            {
                Program.WriteLine("\n" + DateTime.Now.ToString());
                Program.WriteLine(" /tses ");

                // No session is needed here; only the credentials are checked, and a failure gives
                // 401 with an empty body.
                if (!IsAuthorized((System.Net.HttpListenerBasicIdentity)context.User.Identity))
                {
                    Program.WriteLine(" apiToken wrong");
                    SetContextNotAuthorized(context);
                    return context;
                }

                // The serial numbers are TseDatabase keys, which clients use as the serialNumber
                // path segment of the other routes; with no devices the body is [].
                var tseJsonString = Newtonsoft.Json.JsonConvert.SerializeObject(TseDatabase.GetAllTseKeys(),
                    Newtonsoft.Json.Formatting.Indented);
                Program.WriteLine(tseJsonString);
                context.Response.StatusCode = Grapevine.Shared.HttpStatusCode.OK;
                context.Response.SendResponse(tseJsonString);
            }
            catch (Exception e)
            {
                SetContextErrorWithoutCode(context, e.Message);
            }

            return context;
        }
    }
}
