/*
 * Starts a session on one device. After basic auth and a lookup by serial number, it locks the
 * device, returns a lock token in the data field and starts the device's timer. The path carries
 * no session token, so this route is how a client obtains one for the session routes.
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
        BasePath = "/lantse/api/v1/tse/[serialNumber]")
    ]
    public class RawAccessRouterLock : BaseRouter
    {
        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/lock")]
        public IHttpContext MutexLock_raw(IHttpContext context)
        {
            TseDevice tse = null;
            try
            {
                var serialNumber = context.Request.PathParameters["serialNumber"];
                Program.WriteLine("\n" + DateTime.Now.ToString());
                Program.WriteLine(" /lock " + serialNumber);

                if (!IsAuthorized((System.Net.HttpListenerBasicIdentity)context.User.Identity))
                {
                    Program.WriteLine(" apiToken wrong");
                    SetContextNotAuthorized(context);
                    return context;
                }

                if (!GetTse(serialNumber, out tse))
                {
                    Program.WriteLine(" TSE not found: " + serialNumber);
                    SetContextTseNotFound(context);
                    return context;
                }

                try
                {
                    // Lock runs before a token is issued; if it throws, the inner catch answers
                    // 500 with errorMessage and no token is returned.
                    tse.Lock();
                    var response = new JObject();
                    // Clients send this value as the sessionToken path segment; CheckPreconditions
                    // and the unlock route accept it only while the session is active and it
                    // equals getCurrentLockToken().
                    response.Add("data", tse.getNewLockToken());
                    tse?.startTimer();
                    context.Response.SendResponse(Newtonsoft.Json.JsonConvert.SerializeObject(response,
                        Newtonsoft.Json.Formatting.Indented));
                    Program.WriteLine(DateTime.Now.ToString());
                    Program.WriteLine(" Session started: " + tse.getCurrentLockToken() + " for " + serialNumber);
                }
                catch (Exception e)
                {
                    SetContextErrorWithoutCode(context, e.Message);
                }
            }
            catch (Exception e)
            {
                SetContextErrorWithoutCode(context, e.Message);
            }

            return context;
        }
    }
}
