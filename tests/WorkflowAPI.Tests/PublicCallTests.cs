using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using System.Web.Http.Metadata.Providers;
using System.Web.Http.ModelBinding;
using FeaturesConfiguration;
using Newtonsoft.Json;
using RestSharp;
using WorkflowAPI.Filters;
using WorkflowAPI.ResponseHandler.Utilities;
using WorkflowAPI.Security;
using WorkflowAPI.Services;
using Xunit;

namespace WorkflowAPI.Tests
{
    public class PublicCallTests : ServiceTestBase
    {
        public PublicCallTests(ServiceFixture fixture) : base(fixture)
        {
        }

        private static HttpRequestMessage Request()
        {
            var request = new HttpRequestMessage(HttpMethod.Put, "http://localhost/");
            request.SetConfiguration(new HttpConfiguration());
            return request;
        }

        private static DevicePayloadToDCSWithToken Sample()
        {
            return SampleConfiguration().ToObject<DevicePayloadToDCSWithToken>();
        }

        [Fact]
        public void DeviceUpdateHelper_finds_uncovered_corruption_and_reports_unwritten_banks()
        {
            using (StartDcs())
            {
                var devices = new List<Device> { new Device { deviceNfcId = "04A1B2C3D4E503", deviceMetadata = new DeviceMetadata { deviceName = "LED driver 40W", device12nc = "929000000001", deviceSwVersion = "2.1" } } };
                DevicePayloadToDCSWithToken configuration = Sample();
                Assert.Equal(string.Empty, DeviceUpdateHelper.ValidateScannedDevice(configuration, devices));

                HashSet<string> corrupt = DeviceUpdateHelper.GetCorruptedMemoryBankIdsAsync(Request(), ServiceFixture.DcsUrl, "NFC-READER-2", "nfc", devices).Result;
                Assert.Equal(new[] { "12-0" }, corrupt);
                Assert.Empty(DeviceUpdateHelper.GetUncoveredCorruptedMemoryBankIds(corrupt, configuration));
                configuration.properties.RemoveAt(0);
                Assert.Equal(new[] { "12-0" }, DeviceUpdateHelper.GetUncoveredCorruptedMemoryBankIds(corrupt, configuration));

                configuration.directConfiguration = new DirectConfiguration { properties = new List<MemoryBankAll> { new MemoryBankAll { memoryBankId = "99-0" } } };
                DeviceUpdateOutcome outcome = DeviceUpdateHelper.UpdateMemoryBanksWithOutcomes(Request(), ServiceFixture.DcsUrl, "NFC-READER-2", "nfc", devices, configuration).Result.Single();
                Assert.Equal("206", outcome.status);
                Assert.Equal(new[] { "99-0" }, outcome.failedMemoryBankIds);

                devices[0].deviceMetadata.deviceSwVersion = "2.0";
                Assert.Equal("Forbidden", DeviceUpdateHelper.ValidateScannedDevice(configuration, devices));
            }
            Assert.Contains("wrote 20-0 on 04A1B2C3D4E503", DcsLog.ToString());
        }

        [Fact]
        public void DeviceUpdateHelper_writes_the_PWM_pulse_width_and_refuses_a_DCS_error()
        {
            using (StartDcs())
            {
                var devices = new List<Device> { new Device { deviceNfcId = "04A1B2C3D4E502" } };
                Assert.Equal("OK", DeviceUpdateHelper.UpdateMemoryBanks(Request(), ServiceFixture.DcsUrl, "NFC-READER-1", "nfc", devices, Sample()).Result);

                var error = new RestResponse(new RestRequest()) { Content = "{\"status\":\"409.1\",\"message\":\"Conflict\",\"description\":\"Device has data corruption\"}" };
                var refused = Assert.Throws<HttpResponseException>(() => DeviceUpdateHelper.HandleFinalResponse(Request(), error).GetAwaiter().GetResult());
                Assert.Equal(HttpStatusCode.Conflict, refused.Response.StatusCode);
                var emptyError = new RestResponse(new RestRequest()) { StatusCode = HttpStatusCode.InternalServerError, Content = "" };
                refused = Assert.Throws<HttpResponseException>(() => DeviceUpdateHelper.HandleFinalResponse(Request(), emptyError).GetAwaiter().GetResult());
                Assert.Equal(HttpStatusCode.InternalServerError, refused.Response.StatusCode);
            }
            Assert.Contains("wrote formatted 149-0 on 04A1B2C3D4E502: {\"enabled\":true,\"pulseWidth\":6040}", DcsLog.ToString());
        }

        [Fact]
        public void PeripheralResolver_caches_types_until_invalidated()
        {
            var resolver = new PeripheralResolver(ServiceFixture.DcsUrl);
            resolver.InvalidateCache();
            using (StartDcs())
            {
                Assert.Equal("DALI bus", resolver.ResolvePeripheralTypeAsync("dali-bus-1").Result);
            }
            Assert.Equal("nfc", resolver.ResolvePeripheralInterfaceAsync("NFC-READER-1").Result);

            resolver.InvalidateCache();
            Assert.Null(resolver.ResolvePeripheralTypeAsync("DALI-BUS-1").Result);
            resolver.InvalidateCache();
        }

        [Fact]
        public void BoxQuantityResolver_decrypts_the_box_only_for_the_matching_IV()
        {
            byte[] key = Enumerable.Range(1, 16).Select(i => (byte)i).ToArray();
            DevicePayloadToDCSWithToken configuration = Sample();
            byte[] iv;
            using (SHA256 sha = SHA256.Create())
                iv = sha.ComputeHash(Encoding.UTF8.GetBytes("CFG-0001 929000000001")).Take(16).ToArray();
            Assert.Equal(Convert.ToBase64String(iv), configuration.iv);
            using (Aes aes = Aes.Create())
            {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.None;
                byte[] block = Encoding.UTF8.GetBytes("boxQuantity:24".PadRight(16, '\0'));
                byte[] ciphertext = aes.CreateEncryptor(key, iv).TransformFinalBlock(block, 0, 16);
                configuration.productionSettings = new ProductionSettings { box = new EncryptedData { ciphertext = Convert.ToBase64String(ciphertext) } };
            }
            var resolver = new BoxQuantityResolver(new AesCryptoService(Convert.ToBase64String(key)));

            Assert.True(resolver.TryResolve(configuration, out int boxQuantity));
            Assert.Equal(24, boxQuantity);

            configuration.device12nc = "929000000002";
            Assert.False(resolver.TryResolve(configuration, out boxQuantity));
        }

        [Fact]
        public void BasicAuthentication_accepts_the_configured_account_only()
        {
            foreach (string credentials in new[] { null, "tester:wrong", "tester:secret" })
            {
                var context = new HttpActionContext { ControllerContext = new HttpControllerContext { Request = Request() } };
                if (credentials != null)
                    context.Request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials)));

                new BasicAuthentication().OnAuthorization(context);

                Assert.Equal(credentials == "tester:secret" ? (HttpStatusCode?)null : HttpStatusCode.Unauthorized, context.Response?.StatusCode);
            }
        }

        [Fact]
        public void Logger_turns_a_bare_404_into_a_400_status_object()
        {
            HttpRequestMessage request = Request();
            var executed = new HttpActionExecutedContext(new HttpActionContext { ControllerContext = new HttpControllerContext { Request = request } }, null)
            {
                Response = new HttpResponseMessage(HttpStatusCode.NotFound)
            };

            var thrown = Assert.Throws<HttpResponseException>(() => new Logger().OnActionExecuted(executed));

            Assert.Equal(HttpStatusCode.BadRequest, thrown.Response.StatusCode);
            Assert.Equal("Request not supported", ((StatusCode)((ObjectContent)thrown.Response.Content).Value).description);
        }

        [Fact]
        public void JsonModelBinder_binds_a_body_with_type_names()
        {
            HttpRequestMessage request = Request();
            request.Content = new StringContent("{\"$type\":\"FeaturesConfiguration.DevicePayloadToDCSWithToken, WorkflowAPI\",\"deviceName\":\"LED driver 40W\"}");
            var context = new HttpActionContext { ControllerContext = new HttpControllerContext { Request = request } };
            var binding = new ModelBindingContext { ModelMetadata = new EmptyModelMetadataProvider().GetMetadataForType(null, typeof(DevicePayloadToDCSWithToken)) };

            Assert.True(new JsonModelBinder().BindModel(context, binding));
            Assert.Equal("LED driver 40W", ((DevicePayloadToDCSWithToken)binding.Model).deviceName);

            // A type name outside the models is not bound.
            request.Content = new StringContent("{\"formattedProperties\":[{\"parameters\":{\"x\":{\"$type\":\"System.Text.StringBuilder, mscorlib\"}}}]}");
            Assert.False(new JsonModelBinder().BindModel(context, new ModelBindingContext { ModelMetadata = binding.ModelMetadata }));

            request.Content = new StringContent("not json");
            Assert.False(new JsonModelBinder().BindModel(context, new ModelBindingContext { ModelMetadata = binding.ModelMetadata }));
        }

        [Fact]
        public void PwmCalculator_clamps_to_the_table_ends_and_skips_a_disabled_ALO()
        {
            DevicePayloadToDCSWithToken device = Sample();
            device.pwmDeviceConfiguration = new PwmDeviceConfiguration
            {
                aocCurrent2PwmConversionTable = new List<AocCurrent2PwmConversion>
                {
                    new AocCurrent2PwmConversion { aocCurrent = 1000, pulseWidth = 9000 },
                    new AocCurrent2PwmConversion { aocCurrent = 100, pulseWidth = 1000 },
                }
            };
            Func<long, bool, int, int> pulseWidth = (current, aloEnabled, percentage) =>
            {
                device.formattedProperties = JsonConvert.DeserializeObject<List<FormattedProperty>>(
                    "[{'memoryBankName':'AOC','parameters':{'enabled':true,'current':" + current + "}},{'memoryBankName':'ALO','parameters':{'enabled':" + aloEnabled.ToString().ToLower() + ",'percentage':" + percentage + "}}]");
                return PwmCalculator.CalculatePulseWidth(device);
            };

            Assert.Equal(1000, pulseWidth(50, false, 100));
            Assert.Equal(9000, pulseWidth(1500, false, 100));
            Assert.Equal(5000, pulseWidth(550, false, 10));
            Assert.Equal(1000, pulseWidth(550, true, 10));
        }
    }
}
