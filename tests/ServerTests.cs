/*
 * Runs xUnit tests against the real HTTP server on loopback. For each test, the constructor moves
 * into a new temp folder, writes a config with a free port and a token, starts the server, and
 * scans one TSE folder. Dispose scans an empty list and stops every server. Program's mount point
 * map and TseDatabase are static, and the current directory is process-wide, so this setup and
 * teardown is what keeps the tests apart. Requests go through small helpers: they add the Basic
 * header, send JSON bodies carrying base64 "data", and read "data" back from the replies.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Grapevine.Server;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using GardaRio.Helper;
using Xunit;

namespace GardaRio.Tests
{
    /// <summary>
    /// Each test starts the server as Program does, on a free loopback port, with a stand-in TSE
    /// (a folder holding TSE_INFO.DAT) handed to the mount point scan.
    /// </summary>
    public class ServerTests : IDisposable
    {
        private const string Serial = "54534531"; // "TSE1" as hex
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets its own folder.
        /// </summary>
        private readonly string _folder = Directory.CreateTempSubdirectory().FullName;
        private readonly string _tse;
        private readonly string _url;
        private readonly List<RestServer> _servers = new List<RestServer>();
        private readonly HttpClient _client;

        /// <summary>
        /// The order matters: the current directory must be set before WriteConfig writes its
        /// relative file and before StartServer reads the config, and the scan comes after the
        /// server is up.
        /// </summary>
        public ServerTests()
        {
            Directory.SetCurrentDirectory(_folder);
            _url = WriteConfig("token");
            _servers.Add(Program.StartServer());
            _tse = MakeTse("tse", "TSE1");
            // Dispose later scans an empty list to remove this TSE again, which is why
            // TsesListsSerialNumbersOnlyForRightCredentials can expect exactly one serial.
            Program.ScanMountPoints(new List<string> { _tse });
            _client = Client("token");
        }

        public void Dispose()
        {
            Program.ScanMountPoints(new List<string>());
            // Stops every server, including the extra ones a test starts itself.
            _servers.ForEach(s => s.Stop());
        }

        private string WriteConfig(string token)
        {
            // Port 0 makes the OS pick a free port; the listener is stopped at once so the server
            // can bind that port.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            File.WriteAllText("lanTseConfig.txt", JsonConvert.SerializeObject(
                new { IpAddress = "127.0.0.1", Port = port.ToString(), apiToken = token }));
            return "http://127.0.0.1:" + port + "/lantse/api/v1/";
        }

        private string MakeTse(string name, string info)
        {
            var folder = Directory.CreateDirectory(Path.Combine(_folder, name)).FullName;
            File.WriteAllText(Path.Combine(folder, "TSE_INFO.DAT"), info);
            return folder;
        }

        /// <summary>
        /// The user name is "lantse" and the password is the token. The handler parameter lets a
        /// test choose the client's source address.
        /// </summary>
        private static HttpClient Client(string password, HttpMessageHandler handler = null)
        {
            var client = new HttpClient(handler ?? new HttpClientHandler());
            client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes("lantse:" + password)));
            return client;
        }

        private async Task<(HttpStatusCode Status, string Body)> Get(string path, HttpClient client = null)
        {
            // An absolute URL is used as given, which the first test needs for the server on the
            // default host and port.
            var response = await (client ?? _client).GetAsync(path.StartsWith("http") ? path : _url + path);
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        private async Task<(HttpStatusCode Status, string Body)> Post(string path, byte[] data, HttpClient client = null)
        {
            // For example, bytes 1, 2, 3 are sent as {"data":"AQID"}.
            var json = JsonConvert.SerializeObject(new { data = Convert.ToBase64String(data) });
            var response = await (client ?? _client).PostAsync(_url + path, new StringContent(json));
            return (response.StatusCode, await response.Content.ReadAsStringAsync());
        }

        private static JToken Data(string body)
        {
            return JObject.Parse(body)["data"];
        }

        /// <summary>
        /// The lock reply's "data" is the session token, used in later paths as
        /// tse/&lt;serial&gt;/&lt;token&gt;/....
        /// </summary>
        private async Task<ulong> Lock()
        {
            return Data((await Get("tse/" + Serial + "/lock")).Body).Value<ulong>();
        }

        [Fact]
        public async Task FirstStartWritesConfigAndRestartReadsEditedValues()
        {
            // A new folder without a config makes StartServer start from scratch, and the test
            // then expects a 32-character token written to lanTseConfig.txt and a server on
            // localhost:1234.
            Directory.SetCurrentDirectory(Directory.CreateTempSubdirectory().FullName);
            _servers.Add(Program.StartServer());
            var generated = JObject.Parse(File.ReadAllText("lanTseConfig.txt"))["apiToken"].Value<string>();
            Assert.Equal(32, generated.Length);
            Assert.Equal(HttpStatusCode.OK, (await Get("http://localhost:1234/lantse/api/v1/tses", Client(generated))).Status);

            var url = WriteConfig("edited");
            _servers.Add(Program.StartServer());
            Assert.Equal(HttpStatusCode.OK, (await Get(url + "tses", Client("edited"))).Status);
            // The old token fails because the static password now holds "edited".
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get(url + "tses", Client(generated))).Status);
        }

        [Fact]
        public async Task MountedTseIsAddedAndPulledOneRemoved()
        {
            var second = MakeTse("second", "TSE2");
            // This folder has no TSE_INFO.DAT, so the scan records it as holding no TSE; the
            // change is still reported because of the second folder.
            var noTse = Directory.CreateDirectory(Path.Combine(_folder, "empty")).FullName;
            Assert.True(Program.ScanMountPoints(new List<string> { _tse, second, noTse }));
            Assert.Equal(new[] { Serial, "54534532" }, JArray.Parse((await Get("tses")).Body).ToObject<string[]>());

            Assert.True(Program.ScanMountPoints(new List<string> { _tse, noTse }));
            Assert.False(TseDatabase.ContainsTse("54534532"));
            // Nothing moved, so no change is reported; the empty folder is remembered and not
            // retried.
            Assert.False(Program.ScanMountPoints(new List<string> { _tse, noTse }));
            TseDatabase.RemoveTseByMountPoint(noTse);
        }

        [Fact]
        public async Task TsesListsSerialNumbersOnlyForRightCredentials()
        {
            Assert.Equal(Serial, JArray.Parse((await Get("tses")).Body).Single().Value<string>());
            Assert.Equal(HttpStatusCode.Unauthorized, (await Get("tses", Client("wrong"))).Status);
            // A client without any Authorization header is also refused with 401.
            Assert.Equal(HttpStatusCode.Unauthorized, (await new HttpClient().GetAsync(_url + "tses")).StatusCode);
        }

        [Fact]
        public async Task SecondLockWaitsUntilTheFirstSessionEnds()
        {
            var first = await Lock();
            // An unknown serial gives 404 with the body "TSENotFound".
            Assert.Equal((HttpStatusCode.NotFound, "TSENotFound"), await Get("tse/FFFF/lock"));

            var second = Get("tse/" + Serial + "/lock");
            await Task.Delay(500);
            // After 500 ms the second lock request must still be waiting, because the first
            // session holds the TSE.
            Assert.False(second.IsCompleted);
            await Get("tse/" + Serial + "/" + first + "/unlock");
            // Tokens count up, so after a first token of 5 the second lock returns 6.
            Assert.Equal(first + 1, Data((await second).Body).Value<ulong>());
        }

        [Fact]
        public async Task SendCommandAnswersWithTheDeviceResponse()
        {
            var token = await Lock();
            var answer = await Post("tse/" + Serial + "/" + token + "/sendCommand", new byte[] { 1, 2, 3 });
            Assert.Equal(new byte[] { 1, 2, 3 }, Convert.FromBase64String(Data(answer.Body).Value<string>()));

            // An empty command makes the device fail, which shows up as a 500 with a non-zero
            // "error" field.
            var error = await Post("tse/" + Serial + "/" + token + "/sendCommand", new byte[0]);
            Assert.Equal(HttpStatusCode.InternalServerError, error.Status);
            Assert.NotEqual(0, JObject.Parse(error.Body)["error"].Value<int>());

            // A token one above the current one names no session and gives 404 "SessionNotFound".
            var wrongToken = await Post("tse/" + Serial + "/" + (token + 1) + "/sendCommand", new byte[] { 1 });
            Assert.Equal((HttpStatusCode.NotFound, "SessionNotFound"), wrongToken);
        }

        [Fact]
        public async Task WrittenWormStoreBlocksReadBack()
        {
            var session = "tse/" + Serial + "/" + await Lock() + "/";
            var data = Encoding.ASCII.GetBytes("hello");
            Assert.Equal(HttpStatusCode.OK, (await Post(session + "writeWormStore?offset=2", data)).Status);

            var read = await Get(session + "readWormStore?offset=2&numblocks=2");
            var blocks = Convert.FromBase64String(Data(read.Body).Value<string>());
            // Two blocks come back as 1024 bytes: the five bytes of "hello" written at offset 2,
            // then zeros.
            Assert.Equal(1024, blocks.Length);
            Assert.Equal(data, blocks[..5]);
            Assert.All(blocks[5..], b => Assert.Equal(0, b));

            // 2^55 is 36028797018963968, and 2^55 times 512 is 2^64, which wraps to 0 in a ulong.
            var tooMany = await Get(session + "readWormStore?offset=0&numblocks=36028797018963968"); // 2^55 * 512 overflows
            Assert.Equal(HttpStatusCode.InternalServerError, tooMany.Status);
        }

        [Fact]
        public async Task ReadInfoGivesTheDeviceRawInfo()
        {
            var read = await Get("tse/" + Serial + "/" + await Lock() + "/readInfo");
            // The raw info for this TSE equals the "TSE1" content of its TSE_INFO.DAT.
            Assert.Equal("TSE1", Encoding.ASCII.GetString(Convert.FromBase64String(Data(read.Body).Value<string>())));
        }

        [Fact]
        public async Task UnlockEndsTheSession()
        {
            var session = "tse/" + Serial + "/" + await Lock() + "/";
            Assert.Equal((HttpStatusCode.OK, ""), await Get(session + "unlock"));
            // A token whose session has ended is refused by every session route, not only by
            // unlock.
            Assert.Equal((HttpStatusCode.NotFound, "SessionNotFound"), await Get(session + "unlock"));
            Assert.Equal((HttpStatusCode.NotFound, "SessionNotFound"), await Get(session + "readInfo"));
            // Locking again succeeds without waiting, which shows the unlock freed the TSE.
            await Lock();
        }

        [Fact]
        public async Task MoreThanThreeClientsATseWarnOnceAndAreSlowed()
        {
            var output = new StringWriter();
            var console = Console.Out;
            // Console output is captured to count warnings and restored in finally, so later tests
            // print normally even if an assertion fails.
            Console.SetOut(output);
            try
            {
                var session = "tse/" + Serial + "/" + await Lock() + "/sendCommand";
                var elapsed = TimeSpan.Zero;
                for (var i = 2; i <= 6; i++)
                {
                    var source = new IPEndPoint(IPAddress.Parse("127.0.0." + i), 0);
                    var handler = new SocketsHttpHandler
                    {
                        ConnectCallback = async (context, token) =>
                        {
                            var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
                            socket.Bind(source);
                            await socket.ConnectAsync(context.DnsEndPoint, token);
                            return new NetworkStream(socket, true);
                        }
                    };
                    var start = DateTime.UtcNow;
                    await Post(session, new byte[] { 1 }, Client("token", handler));
                    // Only the last value survives the loop, so the 700 ms check applies to the
                    // sixth client alone.
                    elapsed = DateTime.UtcNow - start;
                }

                // Splitting on the warning text gives one more part than there are warnings: one
                // warning gives two parts, and the count is 1.
                var warnings = output.ToString().Split("Too many POS-Clients").Length - 1;
                Assert.Equal(1, warnings);
                Assert.True(elapsed >= TimeSpan.FromMilliseconds(700));
            }
            finally
            {
                Console.SetOut(console);
            }
        }
    }
}
