// Stand-in for the OWIN self-host packages (Owin, Microsoft.Owin.Hosting,
// Microsoft.Owin.Host.HttpListener, Microsoft.AspNet.WebApi.Owin), which are not served here.
// WebApp.Start runs the startup's Configuration, then listens on the url with
// System.Net.HttpListener and hands each request to Web API's HttpServer for the configuration
// that UseWebApi was given, writing its reply back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;

namespace Owin
{
    public interface IAppBuilder
    {
        IDictionary<string, object> Properties { get; }
    }

    public static class WebApiAppBuilderExtensions
    {
        public static IAppBuilder UseWebApi(this IAppBuilder builder, HttpConfiguration configuration)
        {
            builder.Properties[typeof(HttpConfiguration).FullName] = configuration;
            return builder;
        }
    }
}

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        public static IDisposable Start<TStartup>(string url)
        {
            var builder = new AppBuilder();
            typeof(TStartup).GetMethod("Configuration").Invoke(Activator.CreateInstance(typeof(TStartup)), new object[] { builder });
            return new ListenerHost(url, (HttpConfiguration)builder.Properties[typeof(HttpConfiguration).FullName]);
        }

        private class AppBuilder : global::Owin.IAppBuilder
        {
            public IDictionary<string, object> Properties { get; } = new Dictionary<string, object>();
        }

        private sealed class ListenerHost : IDisposable
        {
            private readonly HttpListener _listener = new HttpListener();
            private readonly HttpMessageInvoker _invoker;

            public ListenerHost(string url, HttpConfiguration configuration)
            {
                _invoker = new HttpMessageInvoker(new HttpServer(configuration));
                _listener.Prefixes.Add(url);
                _listener.Start();
                Task.Run(AcceptAsync);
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
                    _ = Task.Run(() => ServeAsync(context));
                }
            }

            private async Task ServeAsync(HttpListenerContext context)
            {
                HttpListenerRequest listenerRequest = context.Request;
                try
                {
                    var body = new MemoryStream();
                    await listenerRequest.InputStream.CopyToAsync(body);
                    var request = new HttpRequestMessage(new HttpMethod(listenerRequest.HttpMethod), listenerRequest.Url)
                    {
                        Content = new ByteArrayContent(body.ToArray())
                    };
                    foreach (string name in listenerRequest.Headers.AllKeys)
                    {
                        string[] values = listenerRequest.Headers.GetValues(name);
                        if (!request.Headers.TryAddWithoutValidation(name, values))
                        {
                            request.Content.Headers.TryAddWithoutValidation(name, values);
                        }
                    }
                    request.Properties["MS_IsLocal"] = new Lazy<bool>(() => listenerRequest.IsLocal);

                    using (HttpResponseMessage response = await _invoker.SendAsync(request, CancellationToken.None))
                    {
                        HttpListenerResponse reply = context.Response;
                        reply.StatusCode = (int)response.StatusCode;
                        var headers = new List<KeyValuePair<string, IEnumerable<string>>>(response.Headers);
                        byte[] bytes = new byte[0];
                        if (response.Content != null)
                        {
                            bytes = await response.Content.ReadAsByteArrayAsync();
                            headers.AddRange(response.Content.Headers);
                        }
                        foreach (var header in headers)
                        {
                            if (header.Key != "Content-Length" && header.Key != "Transfer-Encoding")
                            {
                                reply.Headers[header.Key] = string.Join(",", header.Value);
                            }
                        }
                        reply.ContentLength64 = bytes.Length;
                        await reply.OutputStream.WriteAsync(bytes, 0, bytes.Length);
                        reply.Close();
                    }
                }
                catch (Exception)
                {
                    context.Response.Abort();
                }
            }

            public void Dispose()
            {
                _listener.Close();
                _invoker.Dispose();
            }
        }
    }
}
