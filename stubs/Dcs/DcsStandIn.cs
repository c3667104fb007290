// Stand-in for the DCS, the secondary server that drives the NFC and DALI readers and the devices
// on them; the DCS itself is not rebuilt here. It answers the calls that the workflow API makes,
// from the peripherals and devices in a JSON data file (dcs-data.json beside it, or the file given
// as its first argument), keeps what is written to a device in memory while it runs, and prints
// each call it takes with what it wrote.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace DcsStandIn
{
    public sealed class DcsServer : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly JArray _peripherals;
        private readonly TextWriter _log;

        public DcsServer(string url, string dataFile, TextWriter log)
        {
            _peripherals = (JArray)JObject.Parse(File.ReadAllText(dataFile))["peripherals"];
            _log = log;
            _listener.Prefixes.Add(url);
            _listener.Start();
            Task.Run(AcceptAsync);
        }

        public static void Main(string[] args)
        {
            string dataFile = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "dcs-data.json");
            string url = args.Length > 1 ? args[1] : "http://localhost:2025/";
            using (new DcsServer(url, dataFile, Console.Out))
            {
                var stopped = new ManualResetEvent(false);
                Console.CancelKeyPress += (sender, e) => { e.Cancel = true; stopped.Set(); };
                Console.WriteLine("DCS stand-in listening on " + url + ", press Control+C to exit.");
                stopped.WaitOne();
            }
        }

        private async Task AcceptAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return; // the listener was stopped
                }
                string body = new StreamReader(context.Request.InputStream).ReadToEnd();
                int status;
                JToken reply;
                lock (_peripherals)
                {
                    Log(context.Request.HttpMethod + " " + context.Request.Url.PathAndQuery);
                    try
                    {
                        reply = Answer(context.Request, body, out status);
                    }
                    catch (Exception ex)
                    {
                        status = 400;
                        reply = Result("400", "Bad request", ex.Message, null);
                    }
                }
                byte[] bytes = Encoding.UTF8.GetBytes(reply.ToString(Formatting.None));
                context.Response.StatusCode = status;
                context.Response.ContentType = "application/json";
                context.Response.ContentLength64 = bytes.Length;
                context.Response.OutputStream.Write(bytes, 0, bytes.Length);
                context.Response.Close();
            }
        }

        private void Log(string line)
        {
            lock (_log)
            {
                _log.WriteLine(line);
                _log.Flush();
            }
        }

        private JToken Answer(HttpListenerRequest request, string body, out int status)
        {
            // server/v1/status, peripheral/v1/types, peripheral/v1/{interface}/{peripheralId}/devices
            // and device/v1/{interface}/{peripheralId}/{deviceId}/memorybanks[/corrupt|/formatted]
            // become "GET server/status", "GET peripheral/devices", "PUT device/memorybanks", ...
            string[] path = request.Url.AbsolutePath.Trim('/').Split('/');
            string route = request.HttpMethod + " " + path[0] + (path.Length > 5 ? "/" + string.Join("/", path.Skip(5)) : path.Length == 3 ? "/" + path[2] : path.Length == 5 ? "/" + path[4] : "");
            status = 200;
            switch (route)
            {
                case "GET server/status":
                    return new JObject { ["serverStatus"] = "Active" };
                case "GET peripheral/types":
                    return new JArray(_peripherals.Select(p => new JObject { ["peripheralId"] = p["peripheralId"], ["peripheralInterface"] = p["peripheralInterface"], ["peripheralType"] = p["peripheralType"] }));
            }
            JObject peripheral = path.Length >= 4 ? FindPeripheral(path[2], path[3]) : null;
            if (route == "GET peripheral/devices" && peripheral != null)
            {
                bool inventory = request.QueryString["inventory"] == "true";
                return new JArray(peripheral["devices"].Select(d => inventory ? Ids(d) : new JObject(Ids(d).Properties()) { ["deviceMetadata"] = d["deviceMetadata"] }));
            }
            JObject device = peripheral != null && path.Length >= 5 ? (JObject)peripheral["devices"].FirstOrDefault(d => path[4] == (string)(d["deviceNfcId"] ?? d["deviceDaliId"])) : null;
            if (device != null)
            {
                switch (route)
                {
                    case "GET device/memorybanks/corrupt":
                        return new JObject { ["memoryBanks"] = new JArray(Banks(device, "corruptMemoryBanks").Select(id => new JObject { ["memoryBankId"] = id })) };
                    case "PUT device/memorybanks":
                        return WriteMemoryBanks(device, JObject.Parse(body), request.QueryString["verify"], out status);
                    case "POST device/memorybanks/formatted":
                        var ids = JObject.Parse(body)["idNames"].Select(n => (string)n["memoryBankId"]).ToList();
                        return new JObject { ["formattedProperties"] = new JArray(device["formattedProperties"].Where(p => ids.Contains((string)p["memoryBankId"]))) };
                    case "PUT device/memorybanks/formatted":
                        var formatted = (JArray)device["formattedProperties"];
                        foreach (JObject property in JObject.Parse(body)["formattedProperties"])
                        {
                            formatted.Where(p => (string)p["memoryBankId"] == (string)property["memoryBankId"]).ToList().ForEach(p => p.Remove());
                            formatted.Add(property);
                            Log("  wrote formatted " + property["memoryBankId"] + " on " + path[4] + ": " + property["parameters"].ToString(Formatting.None));
                        }
                        return Result("200", "OK", "Request succeeded", new JArray());
                }
            }
            status = 404;
            string missing = peripheral == null ? "Peripheral" : path.Length >= 5 ? "Device" : "Resource";
            return Result(peripheral == null ? "404.1" : "404.2", "Not found", missing + " not found", null);
        }

        // Stores each bank of properties and directConfiguration.properties that the device has
        // and clears its corruption; the banks it lacks make the answer 206.
        private JObject WriteMemoryBanks(JObject device, JObject configuration, string verify, out int status)
        {
            var properties = (configuration["properties"] as JArray ?? new JArray()).Concat((configuration["directConfiguration"] as JObject)?["properties"] as JArray ?? new JArray());
            var written = (JObject)(device["written"] ?? (device["written"] = new JObject()));
            var lacking = new JArray();
            string[] banks = Banks(device, "memoryBanks");
            foreach (JObject property in properties)
            {
                string id = (string)property["memoryBankId"];
                if (banks.Contains(id))
                {
                    written[id] = property;
                    ((JArray)device["corruptMemoryBanks"])?.Where(c => (string)c == id).ToList().ForEach(c => c.Remove());
                    Log("  wrote " + id + " on " + (device["deviceNfcId"] ?? device["deviceDaliId"]) + (verify != null ? " verify=" + verify : "") + ": " + property.ToString(Formatting.None));
                }
                else
                {
                    lacking.Add(new JObject { ["memoryBankId"] = id });
                }
            }
            status = lacking.Count == 0 ? 200 : 206;
            JObject result = lacking.Count == 0 ? Result("200", "OK", "Request succeeded", lacking) : Result("206", "Partial content", "Not all memory bank(s) updated", lacking);
            if (device["pwmDevice"] != null && !string.IsNullOrEmpty((string)(configuration["pwmDevice"] as JObject)?["ciphertext"]))
            {
                result["pwmDevice"] = device["pwmDevice"];
            }
            return result;
        }

        private JObject FindPeripheral(string peripheralInterface, string peripheralId)
        {
            return (JObject)_peripherals.FirstOrDefault(p => string.Equals((string)p["peripheralId"], peripheralId, StringComparison.OrdinalIgnoreCase)
                && string.Equals((string)p["peripheralInterface"], peripheralInterface, StringComparison.OrdinalIgnoreCase));
        }

        private static JObject Ids(JToken device)
        {
            return new JObject(((JObject)device).Properties().Where(p => p.Name == "deviceNfcId" || p.Name == "deviceDaliId"));
        }

        private static string[] Banks(JObject device, string name)
        {
            return device[name]?.Select(b => (string)b).ToArray() ?? new string[0];
        }

        private static JObject Result(string status, string message, string description, JArray memorybankIds)
        {
            var result = new JObject { ["status"] = status, ["message"] = message, ["description"] = description };
            if (memorybankIds != null)
            {
                result["memorybankIds"] = memorybankIds;
            }
            return result;
        }

        public void Dispose()
        {
            _listener.Close();
        }
    }
}
