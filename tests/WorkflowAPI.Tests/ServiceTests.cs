/*
 * Drives the hosted service end to end over HTTP and checks its status codes, JSON replies and the
 * DCS calls recorded in DcsLog. Each test may start a DcsServer from a data file, or a FaultyDcs,
 * inside a using block, and then often checks how the service behaves once that DCS has been
 * disposed. Tests that write features save a sample configuration first through the service's own
 * endpoint. The write tests then look for the text the DcsServer logged for each memory bank it
 * received.
 */
using System.Linq;
using System.Net;
using System.Net.Http;
using Newtonsoft.Json.Linq;
using Xunit;

namespace WorkflowAPI.Tests
{
    public class ServiceTests : ServiceTestBase
    {
        public ServiceTests(ServiceFixture fixture) : base(fixture)
        {
        }

        [Fact]
        public void Preflight_request_is_answered_for_a_configured_origin_only()
        {
            foreach (string origin in new[] { "http://localhost", "http://client.example" })
            {
                var preflight = new HttpRequestMessage(HttpMethod.Options, "server/v1/status");
                preflight.Headers.Add("Origin", origin);
                preflight.Headers.Add("Access-Control-Request-Method", "GET");

                HttpResponseMessage response = Client.SendAsync(preflight).Result;

                // TryGetValues returns false when the header is absent. Mapping that case to null
                // lets one assertion cover both origins.
                Assert.Equal(origin == "http://localhost" ? new[] { origin } : null, response.Headers.TryGetValues("Access-Control-Allow-Origin", out var allowed) ? allowed : null);
            }
        }

        [Fact]
        public void Server_status_is_active_with_the_DCS_and_a_secondary_server_error_without_it()
        {
            using (StartDcs())
            {
                JToken active = Read(Client.GetAsync("server/v1/status").Result);
                Assert.Equal("MOWFAPI G2", (string)active["serverName"]);
                Assert.Equal("Active", (string)active["serverStatus"]);
            }

            // After the using block no DCS is listening, yet the endpoint still answers 200. Only
            // the serverStatus text changes.
            HttpResponseMessage response = Client.GetAsync("server/v1/status").Result;
            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Equal("Secondary server error", (string)Read(response)["serverStatus"]);
        }

        [Fact]
        public void Peripheral_types_are_listed_from_the_DCS()
        {
            using (StartDcs())
            {
                JToken types = Read(Client.GetAsync("peripheral/v1/types").Result);
                Assert.Equal(new[] { "NFC-READER-1", "NFC-READER-2", "DALI-BUS-1" }, types.Select(t => (string)t["peripheralId"]));
                Assert.Equal("DALI", (string)types[2]["peripheralInterface"]);
            }
        }

        [Fact]
        public void Peripheral_types_answer_404_1_for_an_empty_list_and_500_without_a_reply()
        {
            // The no-peripherals.json data makes the DCS return an empty list, which the service
            // turns into 404 with status "404.1".
            using (StartDcs("no-peripherals.json"))
            {
                HttpResponseMessage empty = Client.GetAsync("peripheral/v1/types").Result;
                Assert.Equal(HttpStatusCode.NotFound, empty.StatusCode);
                Assert.Equal("404.1", (string)Read(empty)["status"]);
            }

            // With no DCS listening there is no reply at all, and the service answers 500.
            Assert.Equal(HttpStatusCode.InternalServerError, Client.GetAsync("peripheral/v1/types").Result.StatusCode);
        }

        [Fact]
        public void Devices_of_several_peripherals_are_merged()
        {
            using (StartDcs())
            {
                JToken devices = Read(Client.GetAsync("peripheral/v1/NFC-READER-1,DALI-BUS-1/devices").Result);
                Assert.Equal(3, devices.Count());
                Assert.Contains(devices, d => (string)d["deviceDaliId"] == "A0" && (string)d["deviceMetadata"]["device12nc"] == "929000000001");

                JToken ids = Read(Client.GetAsync("peripheral/v1/NFC-READER-2/devices?inventory=true").Result);
                Assert.Equal("04A1B2C3D4E503", (string)ids.Single()["deviceNfcId"]);
                Assert.Null(ids.Single()["deviceMetadata"]);
            }

            // Only the DALI device listing fails, with 502 and an HTML body. The merged reply is
            // still 200 and holds 2 devices instead of the 3 asserted above.
            using (new FaultyDcs("GET /peripheral/v1/dali/DALI-BUS-1/devices", HttpStatusCode.BadGateway, "<html>Bad gateway</html>", DcsLog))
            {
                HttpResponseMessage response = Client.GetAsync("peripheral/v1/NFC-READER-1,DALI-BUS-1/devices").Result;
                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal(2, Read(response).Count());
            }
        }

        [Fact]
        public void Devices_answer_404_for_unknown_peripherals_and_400_1_without_an_id()
        {
            using (StartDcs())
            {
                // An unknown id followed by empty entries between the commas gives 404, not 400.
                Assert.Equal(HttpStatusCode.NotFound, Client.GetAsync("peripheral/v1/UNKNOWN,,/devices").Result.StatusCode);

                // With no peripheral segment in the path, the reply is 400 with status "400.1".
                HttpResponseMessage missing = Client.GetAsync("peripheral/v1/devices").Result;
                Assert.Equal(HttpStatusCode.BadRequest, missing.StatusCode);
                Assert.Equal("400.1", (string)Read(missing)["status"]);
            }
        }

        [Fact]
        public void Features_configuration_is_saved_only_from_a_JSON_body()
        {
            Assert.Equal(HttpStatusCode.NoContent, Client.PostAsync("device/v1/features/configuration", Json(SampleConfiguration())).Result.StatusCode);
            // Reads the stored configuration directly, without the service, to confirm the post
            // was saved.
            Assert.Equal("929000000001", new FeaturesConfiguration.FeaturesConfigurations().GetFeaturesConfiguration().device12nc);

            var text = new StringContent("{}", System.Text.Encoding.UTF8, "text/plain");
            // A valid JSON text sent as text/plain is rejected with 415.
            Assert.Equal(HttpStatusCode.UnsupportedMediaType, Client.PostAsync("device/v1/features/configuration", text).Result.StatusCode);
            HttpResponseMessage empty = Client.PostAsync("device/v1/features/configuration", NoBody()).Result;
            Assert.Equal(HttpStatusCode.BadRequest, empty.StatusCode);
            Assert.Equal("Request not supported", (string)Read(empty)["description"]);
            // A JSON content type with an empty body is still rejected with 400.
            var typeOnly = new StringContent("", System.Text.Encoding.UTF8, "application/json");
            Assert.Equal(HttpStatusCode.BadRequest, Client.PostAsync("device/v1/features/configuration", typeOnly).Result.StatusCode);
            // Checks that none of the rejected posts replaced the configuration saved first.
            Assert.Equal("929000000001", new FeaturesConfiguration.FeaturesConfigurations().GetFeaturesConfiguration().device12nc);
        }

        [Fact]
        public void Features_configuration_is_deleted_once()
        {
            SaveConfiguration(SampleConfiguration());

            Assert.Equal(HttpStatusCode.NoContent, Client.DeleteAsync("device/v1/features/configuration").Result.StatusCode);
            // The second delete finds nothing stored and answers 304.
            Assert.Equal(HttpStatusCode.NotModified, Client.DeleteAsync("device/v1/features/configuration").Result.StatusCode);
        }

        [Fact]
        public void Configuration_is_written_to_each_device_with_the_PWM_pulse_width()
        {
            SaveConfiguration(SampleConfiguration());
            using (StartDcs())
            {
                // An empty body makes the service write the stored configuration. The 2 entries in
                // details are asserted below.
                HttpResponseMessage response = Client.PutAsync("device/v1/NFC-READER-1/features", NoBody()).Result;

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                JToken body = Read(response);
                Assert.Equal("200", (string)body["status"]);
                Assert.Equal(2, body["details"].Count());
                Assert.Equal("AOC", (string)body["details"][0]["featuresConfiguration"][0]["featureName"]);
            }
            // DcsLog holds what the DcsServer recorded, so these checks see exactly what reached
            // the DCS.
            string log = DcsLog.ToString();
            // The banks' contents reach the DCS unchanged.
            Assert.Contains("wrote 12-0 on 04A1B2C3D4E501: {\"memoryBankId\":\"12-0\",\"memoryBankName\":\"Dimming\",\"content\":{\"dimLevel\":80}}", log);
            // AOC 700 scaled by ALO 90% is 630, between the table's points 500/5000 and 1000/9000.
            Assert.Contains("wrote formatted 149-0 on 04A1B2C3D4E502: {\"enabled\":true,\"pulseWidth\":6040}", log);
        }

        [Fact]
        public void Configuration_is_written_to_several_peripherals_with_verify_on_DALI()
        {
            SaveConfiguration(SampleConfiguration());
            using (StartDcs())
            {
                HttpResponseMessage response = Client.PutAsync("device/v1/NFC-READER-2,DALI-BUS-1/features?verify=true", NoBody()).Result;

                Assert.Equal(HttpStatusCode.OK, response.StatusCode);
                Assert.Equal(2, Read(response)["details"].Count());
            }
            string log = DcsLog.ToString();
            Assert.Contains("wrote 12-0 on 04A1B2C3D4E503", log);
            // The verify query on the request is passed on to the DALI memory bank write.
            Assert.Contains("PUT /device/v1/dali/DALI-BUS-1/A0/memorybanks?verify=true", log);

            // A failed peripheral fails the request, although the other one was written.
            using (new FaultyDcs("PUT /device/v1/dali/DALI-BUS-1/A0/memorybanks", HttpStatusCode.NotFound, "{\"status\":\"404.2\",\"message\":\"Not found\",\"description\":\"Device not found\"}", DcsLog))
            {
                HttpResponseMessage failed = Client.PutAsync("device/v1/NFC-READER-2,DALI-BUS-1/features", NoBody()).Result;
                // The 404 status and "404.2" body from the failed DALI write become the response
                // to the whole request.
                Assert.Equal(HttpStatusCode.NotFound, failed.StatusCode);
                Assert.Equal("404.2", (string)Read(failed)["status"]);
            }
        }

        [Fact]
        public void Writing_a_bank_the_device_lacks_answers_206()
        {
            SaveConfiguration(SampleConfiguration());
            // Names a memory bank, 99-0, that the DCS data lacks for device A0. The response
            // status is "206", and A0 is listed as the device in details.
            var direct = JObject.Parse("{'directConfiguration':{'properties':[{'memoryBankId':'99-0'}]}}");
            using (StartDcs())
            {
                JToken body = Read(Client.PutAsync("device/v1/DALI-BUS-1/features", Json(direct)).Result);

                Assert.Equal("206", (string)body["status"]);
                Assert.Equal("A0", (string)body["details"].Single()["deviceDaliId"]);
            }
        }

        [Fact]
        public void Writing_is_refused_without_configuration_peripheral_or_matching_device()
        {
            using (StartDcs())
            {
                // The constructor deleted any stored configuration, so writing answers 304.
                Assert.Equal(HttpStatusCode.NotModified, Client.PutAsync("device/v1/NFC-READER-1/features", NoBody()).Result.StatusCode);
                Assert.Equal("400.1", (string)Read(Client.PutAsync("device/v1/features", NoBody()).Result)["status"]);

                SaveConfiguration(SampleConfiguration());
                Assert.Equal(HttpStatusCode.NotFound, Client.PutAsync("device/v1/UNKNOWN/features", NoBody()).Result.StatusCode);

                JObject otherDevice = SampleConfiguration();
                otherDevice["device12nc"] = "929000000002";
                SaveConfiguration(otherDevice);
                // A configuration whose device12nc differs from the device's gets 403.
                Assert.Equal(HttpStatusCode.Forbidden, Client.PutAsync("device/v1/DALI-BUS-1/features", NoBody()).Result.StatusCode);

                JObject uncovered = SampleConfiguration();
                // Removes the first entry of the properties array, so the configuration no longer
                // covers the device, and the write answers 409 with "409.1".
                uncovered["properties"][0].Remove();
                SaveConfiguration(uncovered);
                HttpResponseMessage corrupt = Client.PutAsync("device/v1/NFC-READER-2/features", NoBody()).Result;
                Assert.Equal(HttpStatusCode.Conflict, corrupt.StatusCode);
                Assert.Equal("409.1", (string)Read(corrupt)["status"]);
            }
            // The DALI write fails with 500 and an empty body, and the service answers 500.
            using (new FaultyDcs("PUT /device/v1/dali/DALI-BUS-1/A0/memorybanks", HttpStatusCode.InternalServerError, "", DcsLog))
            {
                Assert.Equal(HttpStatusCode.InternalServerError, Client.PutAsync("device/v1/DALI-BUS-1/features", NoBody()).Result.StatusCode);
            }
            // None of the refused writes above reached a memory bank, so DcsLog records no "wrote"
            // line.
            Assert.DoesNotContain("wrote", DcsLog.ToString());
        }

        [Fact]
        public void Near_miss_paths_answer_400_request_not_supported()
        {
            // Each path is a near miss of a real route: a missing version segment, a singular
            // "type", a missing "v1", or a truncated "config". Each is expected to give 400 with
            // "Request not supported" rather than a routing 404.
            var requests = new[]
            {
                new HttpRequestMessage(HttpMethod.Get, "server/status"),
                new HttpRequestMessage(HttpMethod.Get, "peripheral/v1/type"),
                new HttpRequestMessage(HttpMethod.Post, "device/features/configuration") { Content = NoBody() },
                new HttpRequestMessage(HttpMethod.Delete, "device/v1/features/config"),
            };
            foreach (HttpRequestMessage request in requests)
            {
                HttpResponseMessage response = Client.SendAsync(request).Result;
                Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
                Assert.Equal("Request not supported", (string)Read(response)["description"]);
            }
        }
    }
}
