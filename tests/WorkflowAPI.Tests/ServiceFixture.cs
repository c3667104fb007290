using System;
using System.Configuration;
using System.IO;
using System.Net.Http;
using System.Text;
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
            config.AppSettings.Settings.Remove("DCSURL");
            config.AppSettings.Settings.Add("DCSURL", DcsUrl);
            config.Save();
            _service.Start();
        }

        public void Dispose()
        {
            _service.Stop();
        }
    }

    [CollectionDefinition("Service")]
    public class ServiceCollection : ICollectionFixture<ServiceFixture>
    {
    }

    [Collection("Service")]
    public abstract class ServiceTestBase
    {
        protected readonly HttpClient Client;
        protected readonly StringWriter DcsLog = new StringWriter();

        protected ServiceTestBase(ServiceFixture fixture)
        {
            Client = fixture.Client;
            new FeaturesConfigurations().DeleteFeaturesConfiguration();
        }

        protected DcsServer StartDcs(string dataFile = "dcs-data.json")
        {
            return new DcsServer(ServiceFixture.DcsUrl, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, dataFile), DcsLog);
        }

        protected static JObject SampleConfiguration()
        {
            return JObject.Parse(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sample-configuration.json")));
        }

        // Stores the configuration through the service, as a client does before a write.
        protected void SaveConfiguration(JObject configuration)
        {
            Client.PostAsync("device/v1/features/configuration", Json(configuration)).Wait();
        }

        protected static StringContent Json(JToken body)
        {
            return new StringContent(body.ToString(), Encoding.UTF8, "application/json");
        }

        protected static ByteArrayContent NoBody()
        {
            return new ByteArrayContent(new byte[0]);
        }

        protected static JToken Read(HttpResponseMessage response)
        {
            return JToken.Parse(response.Content.ReadAsStringAsync().Result);
        }
    }
}
