/*
 * Exposes a device's low-level operations over HTTP to a client holding a session: sending a raw
 * command, writing and reading the store in 512-byte blocks, reading raw device information, and
 * ending the session. Each route logs the call, passes CheckPreconditions or its own session
 * check, and moves payloads as base64 inside JSON. Around every native call the device's timer is
 * stopped, then restarted in a finally block, so it resumes on success, error return or exception
 * alike. A precondition failure returns before the timer is touched.
 */
using System;
using System.Runtime.CompilerServices;
using Grapevine.Interfaces.Server;
using Grapevine.Server;
using Grapevine.Server.Attributes;
using Grapevine.Shared;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GardaRio.Helper;
using GardaRio.TSE.Modules;

namespace GardaRio.Rest.Routes
{
    /// <summary>
    /// Every route here takes the device serial number and the session token from the path.
    /// </summary>
    [RestResource(
        BasePath = "/lantse/api/v1/tse/[serialNumber]/[sessionToken]")
    ]
    public class RawAccessRouter : BaseRouter
    {
        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/sendCommand")]
        public IHttpContext SendCommand_Raw(IHttpContext context)
        {
            TseDevice tse = null;
            var serialNumber = context.Request.PathParameters["serialNumber"];
            Program.WriteLine(DateTime.Now.ToString()); 
            Program.WriteLine(" /sendCommand " + serialNumber);
            try
            {
                // On failure CheckPreconditions has already written the response.
                if (!CheckPreconditions(context, out tse))
                    return context;

                var request = JObject.Parse(context.Request.Payload);
                // Fixed 512-byte reply buffer; length goes in as its capacity and is used after
                // the call as the number of valid reply bytes.
                var data = new byte[512];
                var length = 512;

                // Expects a JSON body like { "data": "<base64>" }; a missing field or bad base64
                // throws, and the outer catch returns 500 with the message as plain text.
                var inputData = Convert.FromBase64String(request["data"].Value<string>());
                Program.Write(PrintArray(inputData, inputData.Length));
                tse.stopTimer();
                try
                {
                    var retVal = RawAccess.sendCommandWithLength(tse.GetPointer(), inputData, inputData.Length, data,
                        ref length);
                    var response = new JObject();
                    // A nonzero return is sent as 500 with { "error": code } and no data.
                    if (retVal != 0)
                    {
                        Program.Write("\nerror " + retVal + "\n");
                        context.Response.StatusCode = Grapevine.Shared.HttpStatusCode.InternalServerError;
                        response.Add("error", retVal);
                        context.Response.SendResponse(Newtonsoft.Json.JsonConvert.SerializeObject(response,
                            Newtonsoft.Json.Formatting.Indented));
                        return context;
                    }

                    Program.WriteLine("\n response " + PrintArray(data,length) + " OK");
                    // Only the first length bytes are encoded, so a 3-byte reply yields a
                    // 4-character base64 string even though the buffer holds 512 bytes.
                    response.Add("data", Convert.ToBase64String(data, 0, length));
                    context.Response.SendResponse(Newtonsoft.Json.JsonConvert.SerializeObject(response,
                        Newtonsoft.Json.Formatting.Indented));
                }
                finally
                {
                    tse?.startTimer();
                }

                
            }
            catch (Exception e)
            {
                // Errors outside the inner block, including a malformed payload, get a plain-text
                // body rather than JSON.
                context.Response.StatusCode = Grapevine.Shared.HttpStatusCode.InternalServerError;
                context.Response.SendResponse("Error: " + e.Message);
            }

            return context;
        }


        [RestRoute(HttpMethod = HttpMethod.POST, PathInfo = "/writeWormStore")]
        public IHttpContext TransactionWrite_Raw(IHttpContext context)
        {
            TseDevice tse = null;
            var serialNumber = context.Request.PathParameters["serialNumber"];
            Program.WriteLine(DateTime.Now.ToString());
            Program.WriteLine(" /writeWormStore " + serialNumber);
            try
            {
                if (!CheckPreconditions(context, out tse))
                    return context;

                var request = JObject.Parse(context.Request.Payload);
                tse.stopTimer();

                try
                {
                    // A missing offset passes null to UInt64.Parse, which throws; the inner catch
                    // reports it as 500 with errorMessage.
                    var offsetStr = context.Request.QueryString["offset"];
                    var offset = UInt64.Parse(offsetStr);
                    var data = Convert.FromBase64String(request["data"].Value<string>());
                    // Rounds up to whole blocks: 1000 bytes give (1000 + 511) / 512 = 2 blocks, a
                    // 1024-byte buffer whose last 24 bytes stay zero.
                    var numblocks = (Convert.ToUInt64(data.Length) + 511) / 512;

                    //Buffer size must be n*512
                    var buffer = new byte[numblocks * 512];
                    // With empty data the buffer has length 0, so buffer[0] throws and the inner
                    // catch returns 500.
                    Unsafe.InitBlock(ref buffer[0], 0, checked((uint) buffer.Length));

                    Array.Copy(data, buffer, data.Length);


                    // numblocks is passed as the block count, not the byte length.
                    var retVal = RawAccess.writeWormStore(tse.GetPointer(), offset, buffer, numblocks);
                    if (retVal != 0)
                    {
                        Program.Write("\nerror " + retVal + "\n");
                        var response = new JObject();
                        context.Response.StatusCode = Grapevine.Shared.HttpStatusCode.InternalServerError;
                        response.Add("error", retVal);
                        context.Response.SendResponse(Newtonsoft.Json.JsonConvert.SerializeObject(response,
                            Newtonsoft.Json.Formatting.Indented));
                        return context;
                    }

                    Program.WriteLine(" response OK");
                    // Success is 200 with an empty body.
                    SetContextResponse(context, "", false);
                }
                catch (Exception e)
                {
                    SetContextErrorWithoutCode(context, e.Message);
                }
                finally
                {
                    tse?.startTimer();
                }
            }
            catch (Exception e)
            {
                context.Response.StatusCode = Grapevine.Shared.HttpStatusCode.InternalServerError;
                context.Response.SendResponse("Error: " + e.Message);
            }

            return context;
        }

        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/readInfo")]
        public IHttpContext Info_raw(IHttpContext context)
        {
            TseDevice tse = null;
            var serialNumber = context.Request.PathParameters["serialNumber"];
            Program.WriteLine(DateTime.Now.ToString());
            Program.WriteLine(" /readInfo " + serialNumber);
            try
            {
                if (!CheckPreconditions(context, out tse))
                    return context;

                tse.stopTimer();
                // The info object is created here and released by worm_info_free in the finally
                // block, on every path once the try is entered.
                var ptr = StatusInformation.worm_info_new(tse.GetPointer());
                // Single-slot array that worm_info_raw fills with the address of the raw bytes.
                var buffer = new IntPtr[1];

                try
                {
                    // A nonzero read result goes out through SetContextErrorCode as 500 with the
                    // code.
                    var retVal = StatusInformation.worm_info_read(ptr);
                    if (retVal != 0)
                    {
                        Program.Write("\nerror " + retVal + "\n");
                        SetContextErrorCode(context, retVal);
                        return context;
                    }

                    Program.WriteLine(" response OK");
                    RawAccess.worm_info_raw(ptr, buffer, out var length);
                    // Copies length bytes from native memory into a managed array before
                    // worm_info_free runs in finally.
                    var managedData = new byte[length];
                    System.Runtime.InteropServices.Marshal.Copy(buffer[0], managedData, 0, length);

                    var response = new JObject();
                    response.Add("data", Convert.ToBase64String(managedData));
                    context.Response.SendResponse(Newtonsoft.Json.JsonConvert.SerializeObject(response,
                        Newtonsoft.Json.Formatting.Indented));
                }
                catch (Exception e)
                {
                    SetContextErrorWithoutCode(context, e.Message);
                }
                finally
                {
                    StatusInformation.worm_info_free(ptr);
                    tse?.startTimer();
                }
            }
            catch (Exception e)
            {
                SetContextErrorWithoutCode(context, e.Message);
            }

            return context;
        }


        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/readWormStore")]
        public IHttpContext ReadWormStore_raw(IHttpContext context)
        {
            TseDevice tse = null;
            var serialNumber = context.Request.PathParameters["serialNumber"];
            Program.WriteLine(DateTime.Now.ToString());
            Program.WriteLine(" /readWormStore " + serialNumber);
            try
            {
                if (!CheckPreconditions(context, out tse))
                    return context;

                tse.stopTimer();
                try
                {
                    var offsetStr = context.Request.QueryString["offset"];
                    var offset = UInt64.Parse(offsetStr);
                    var numblocksStr = context.Request.QueryString["numblocks"];
                    // numblocks counts 512-byte blocks; a missing or non-numeric value makes Parse
                    // throw, reported as 500 with errorMessage.
                    var numblocks = UInt64.Parse(numblocksStr);
                    // checked turns a product beyond ulong's range into OverflowException instead
                    // of a wrapped size; for example 3 blocks give a 1536-byte buffer.
                    var data = new byte[checked(numblocks * 512)];

                    var retVal = RawAccess.readWormStore(tse.GetPointer(), data, offset, numblocks);
                    if (retVal != 0)
                    {
                        Program.Write("\nerror " + retVal + "\n");
                        SetContextErrorCode(context, retVal);
                        return context;
                    }

                    Program.WriteLine(" response OK");
                    var response = new JObject();
                    // The whole numblocks * 512 byte buffer is encoded.
                    response.Add("data", Convert.ToBase64String(data, 0, data.Length));
                    context.Response.SendResponse(Newtonsoft.Json.JsonConvert.SerializeObject(response,
                        Newtonsoft.Json.Formatting.Indented));
                }
                catch (Exception e)
                {
                    SetContextErrorWithoutCode(context, e.Message);
                }
                finally
                {
                    tse?.startTimer();
                }
            }
            catch (Exception e)
            {
                SetContextErrorWithoutCode(context, e.Message);
            }

            return context;
        }

        private const int MaxTransactions = 62;


        [RestRoute(HttpMethod = HttpMethod.GET, PathInfo = "/unlock")]
        public IHttpContext MutexUnlock_raw(IHttpContext context)
        {
            var serialNumber = context.Request.PathParameters["serialNumber"];
            Program.WriteLine(DateTime.Now.ToString());
            Program.WriteLine(" /unlock " + serialNumber);
            try
            {
                // Same device and session checks as CheckPreconditions, with the same 404 bodies
                // for an unknown device or token.
                if (!GetTse(serialNumber, out var tse))
                {
                    Program.WriteLine(" TSE not found: " + serialNumber);
                    SetContextTseNotFound(context);
                    return context;
                }

                // A non-numeric token throws here and is reported as 500 with errorMessage.
                var sessionToken = Convert.ToUInt32(context.Request.PathParameters["sessionToken"]);
                if (!tse.getSessionActive() || sessionToken != tse.getCurrentLockToken())
                {
                    Program.WriteLine(" Session not found: " + sessionToken);
                    SetContextSessionNotFound(context);
                    return context;
                }
                else
                {
                    Program.WriteLine(" Session ended: " + sessionToken);
                    // Unlock happens only for the matching active session; the reply is 200 with
                    // an empty body.
                    tse?.Unlock();
                    SetContextResponse(context, "", false);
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
