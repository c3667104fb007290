/*
 * Hosts the real WorkflowService for HTTP tests and gives test classes helpers to build requests
 * and read replies. The constructor first writes the DCS address, CORS origin and credentials into
 * the test executable's configuration, then starts the service, so the service reads those values
 * at start-up. xUnit creates one ServiceFixture for the "Service" collection, and every test class
 * in that collection shares it. ServiceTestBase clears the stored features configuration before
 * each test. It also offers DcsServer instances, or a FaultyDcs that fails one chosen call, on the
 * address the service was given.
 */
using System;
using System.Configuration;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using DcsStandIn;
using FeaturesConfiguration;
using Newtonsoft.Json.Linq;
using WorkflowAPI.Host;
using Xunit;

namespace WorkflowAPI.Tests
{
    /// <summary>
    /// Starts the service as the program does (WorkflowService, Startup, WebApiConfig), with
    /// DCSURL pointing at a DCS stand-in on this machine.
    /// </summary>
    public sealed class ServiceFixture : IDisposable
    {
        public const string DcsUrl = "http://localhost:2125/";
        public readonly HttpClient Client = new HttpClient { BaseAddress = new Uri("http://localhost:2023/mowfapi/") };
        private readonly WorkflowService _service = new WorkflowService();

        public ServiceFixture()
        {
            var config = ConfigurationManager.OpenExeConfiguration(ConfigurationUserLevel.None);
            foreach (var setting in new[] { Tuple.Create("DCSURL", DcsUrl), Tuple.Create("CorsOrigins", "http://localhost"), Tuple.Create("UserName", "tester"), Tuple.Create("Password", "secret") })
            {
                // Removing the key before adding it means each key holds only the value given
                // here, even if an earlier run already saved one.
                config.AppSettings.Settings.Remove(setting.Item1);
                config.AppSettings.Settings.Add(setting.Item1, setting.Item2);
            }
            config.Save();
            // Without the refresh, ConfigurationManager could keep the values it had cached, and
            // the service would start with the old DCSURL.
            ConfigurationManager.RefreshSection("appSettings");
            _service.Start();
        }

        public void Dispose()
        {
            _service.Stop();
        }
    }

    /// <summary>
    /// Every class marked [Collection("Service")] shares one started service, and xUnit does not
    /// run tests in the same collection in parallel.
    /// </summary>
    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    [Collection("Service")]
    public abstract class ServiceTestBase
    {
        protected readonly HttpClient Client;
        /// <summary>
        /// xUnit builds a new instance for each test, so this log only holds DCS traffic from the
        /// current test.
        /// </summary>
        protected readonly StringWriter DcsLog = new StringWriter();

        protected ServiceTestBase(ServiceFixture fixture)
        {
            Client = fixture.Client;
            // Clears the stored features configuration, so each test starts with none unless it
            // saves one.
            new FeaturesConfigurations().DeleteFeaturesConfiguration();
        }

        /// <summary>
        /// The server listens on the same URL the service was given as DCSURL. Disposing it, as a
        /// using block does, leaves the service with no DCS.
        /// </summary>
        protected DcsServer StartDcs(string dataFile = "dcs-data.json")
        {
            return new DcsServer(ServiceFixture.DcsUrl, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dataFile), DcsLog);
        }

        // A DCS that answers the one call "METHOD path" with the given fault and hands all others
        // to a DCS stand-in, for the failures that the stand-in does not make.
        protected sealed class FaultyDcs : IDisposable
        {
            private const string StandInUrl = "http://localhost:2126/";
            private readonly HttpListener _listener = new HttpListener();
            private readonly HttpClient _standIn = new HttpClient { BaseAddress = new Uri(StandInUrl) };
            private readonly DcsServer _dcs;

            public FaultyDcs(string call, HttpStatusCode status, string body, TextWriter log)
            {
                _dcs = new DcsServer(StandInUrl, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dcs-data.json"), log);
                _listener.Prefixes.Add(ServiceFixture.DcsUrl);
                _listener.Start();
                Task.Run(async () =>
                {
                    while (true)
                    {
                        HttpListenerContext context;
                        try
                        {
                            // Closing the listener in Dispose makes this call throw, and the catch
                            // ends the loop.
                            context = await _listener.GetContextAsync();
                        }
                        catch (Exception)
                        {
                            return;
                        }
                        HttpListenerRequest request = context.Request;
                        byte[] reply = Encoding.UTF8.GetBytes(body);
                        context.Response.StatusCode = (int)status;
                        // Only a request whose method and path match call exactly gets the fault
                        // status and body. The query string is not part of the match.
                        if (request.HttpMethod + " " + request.Url.AbsolutePath != call)
                        {
                            // The leading slash is trimmed so the path resolves against the
                            // StandInUrl base address. Only the status and body of the answer are
                            // passed back, not its headers.
                            var forward = new HttpRequestMessage(new HttpMethod(request.HttpMethod), request.Url.PathAndQuery.TrimStart('/'));
                            if (request.HasEntityBody)
                                forward.Content = new ByteArrayContent(Encoding.UTF8.GetBytes(new StreamReader(request.InputStream).ReadToEnd()));
                            HttpResponseMessage answer = await _standIn.SendAsync(forward);
                            reply = await answer.Content.ReadAsByteArrayAsync();
                            context.Response.StatusCode = (int)answer.StatusCode;
                        }
                        context.Response.ContentLength64 = reply.Length;
                        context.Response.OutputStream.Write(reply, 0, reply.Length);
                        context.Response.Close();
                    }
                });
            }

            public void Dispose()
            {
                _listener.Close();
                _dcs.Dispose();
            }
        }

        protected static JObject SampleConfiguration()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-configuration.json")));
        }

        // Stores the configuration through the service, as a client does before a write.
        protected void SaveConfiguration(JObject configuration)
        {
            // Blocks until the post completes and ignores the response status.
            Client.PostAsync("device/v1/features/configuration", Json(configuration)).Wait();
        }

        protected static StringContent Json(JToken body)
        {
            return new StringContent(body.ToString(), Encoding.UTF8, "application/json");
        }

        protected static ByteArrayContent NoBody()
        {
            // Zero-length content with no content type, used by the tests that need a request
            // without a body.
            return new ByteArrayContent(new byte[0]);
        }

        protected static JToken Read(HttpResponseMessage response)
        {
            // Blocks for the body and parses it as JSON, so an empty or non-JSON reply throws.
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }
    }
}
