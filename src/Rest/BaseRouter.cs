/*
 * Shared base for the REST route classes: it checks basic-auth credentials, looks devices up in
 * TseDatabase, and writes the status code and body for each kind of failure. CheckPreconditions is
 * the gate used by the session routes and checks credentials, device, client tracking and session
 * token in that order. On the first failure it writes the response itself and returns false, so a
 * caller only needs to return the context.
 */
using System;
using System.Net;
using System.Text;
using Grapevine.Interfaces.Server;
using Grapevine.Server;
using GardaRio.Helper;

namespace GardaRio.Rest
{
    public class BaseRouter
    {
        /// <summary>
        /// Both must match exactly: the user name is fixed as lantse and the password must equal
        /// Program.password.
        /// </summary>
        protected bool IsAuthorized(HttpListenerBasicIdentity identity)
        {
            return identity.Name.Equals("lantse") && identity.Password.Equals(Program.password);
        }

        protected bool GetTse(string serialNumber, out TseDevice info)
        {
            // Checking ContainsTse first avoids the KeyNotFoundException that TseDatabase.GetTse
            // throws for an unknown serial.
            if (TseDatabase.ContainsTse(serialNumber))
            {
                info = TseDatabase.GetTse(serialNumber);
                return true;
            }

            info = null;
            return false;
        }

        protected void SetContextNotAuthorized(IHttpContext context)
        {
            context.Response.StatusCode = Grapevine.Shared.HttpStatusCode.Unauthorized;
            context.Response.SendResponse("");
        }

        protected void SetContextTseNotFound(IHttpContext context)
        {
            context.Response.StatusCode = Grapevine.Shared.HttpStatusCode.NotFound;
            context.Response.SendResponse("TSENotFound");
        }

        protected void SetContextSessionNotFound(IHttpContext context)
        {
            context.Response.StatusCode = Grapevine.Shared.HttpStatusCode.NotFound;
            context.Response.SendResponse("SessionNotFound");
        }

        protected void SetContextTseLocked(IHttpContext context, string type)
        {
            context.Response.StatusCode = Grapevine.Shared.HttpStatusCode.Locked;
            // Status 423 with a small JSON body naming the given type.
            context.Response.SendResponse("{ \"type\" : \"" + type + "\"}");
        }

        protected void SetContextTseFwUpdateInProgress(IHttpContext context)
        {
            context.Response.StatusCode = Grapevine.Shared.HttpStatusCode.InternalServerError;
            context.Response.SendResponse("TSEFwUpdateInProgress");
        }

        protected void SetContextErrorCode(IHttpContext context, int err)
        {
            // Zero means success and becomes 200 with an empty body; any other code becomes 500
            // with a body such as { "error" : 5 }.
            if (err == 0)
            {
                SetContextResponse(context, "", false);
            }
            else
            {
                context.Response.StatusCode = Grapevine.Shared.HttpStatusCode.InternalServerError;
                context.Response.SendResponse("{ \"error\" : " + err + " }");
            }
        }

        protected void SetContextErrorWithoutCode(IHttpContext context, string error)
        {
            context.Response.StatusCode = Grapevine.Shared.HttpStatusCode.InternalServerError;
            context.Response.SendResponse($"{{ \"errorMessage\" : \"{error}\"}}");
        }

        protected bool CheckPreconditions(IHttpContext context, out TseDevice tse, bool checkLock = true,
            bool isExport = false, bool isSelftest = false, bool isFwUpdate = false)
        {
            // Credentials are checked first, so a wrong token gets 401 whatever serial number it
            // names.
            if (!IsAuthorized((HttpListenerBasicIdentity)context.User.Identity))
            {
                SetContextNotAuthorized(context);
                tse = null;
                return false;
            }

            var serialNumber = context.Request.PathParameters["serialNumber"];
            if (!GetTse(serialNumber, out tse))
            {
                Program.WriteLine("TSE not found: " + serialNumber);
                SetContextTseNotFound(context);
                return false;
            }
            // Client tracking runs only after the device is found, and may hold this request for
            // up to 750 ms when too many clients have been seen.
            if (context.Request.RemoteEndPoint != null)
            {
                ClientDatabase.TrackClient(context.Request.RemoteEndPoint.Address.ToString());
            }

            // Convert.ToUInt32 throws FormatException or OverflowException for a non-numeric or
            // out-of-range token; the calling route's catch turns that into a 500.
            var sessionToken = Convert.ToUInt32(context.Request.PathParameters["sessionToken"]);
            // Example: with an active session whose current lock token is 42, only the segment 42
            // passes; any other value, or no active session, gives 404 SessionNotFound.
            if (!tse.getSessionActive() || sessionToken != tse.getCurrentLockToken())
            {
                Program.WriteLine("Session not found: " + sessionToken);
                SetContextSessionNotFound(context);
                return false;
            }

            return true;
        }

        protected void SetContextResponse(IHttpContext context, string response, bool err = false)
        {
            context.Response.StatusCode = err ? Grapevine.Shared.HttpStatusCode.InternalServerError : Grapevine.Shared.HttpStatusCode.OK;
            context.Response.SendResponse(response);
        }

        /// <summary>
        /// BitConverter gives hyphenated hex, so bytes 0x01 0xA0 with length 2 print as [ 01-A0];
        /// length counts from index 0 and must not exceed the array.
        /// </summary>
        public static string PrintArray(byte[] bytes, int length) {
            StringBuilder sb = new StringBuilder();
            sb.Append("[ ");
            sb.Append(BitConverter.ToString(bytes, 0, length));
            sb.Append("]");
            return sb.ToString();
        }
        
    }
}
