using System;
using System.Net.Http;
using System.Threading.Tasks;

namespace SOLNOTEC.Support
{
    /// <summary>
    /// Small HttpClient wrapper for GET requests against one base address.
    /// </summary>
    public class SOLNOTECHttp : IDisposable
    {
        public Action<string> onConsole;
        public Action<string, Exception> onException;

        private readonly HttpClientHandler handler;
        private HttpClient client;

        public SOLNOTECHttp(bool checkCertificate, bool followRedirects)
        {
            handler = new HttpClientHandler { AllowAutoRedirect = followRedirects };
            if (!checkCertificate)
            {
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }
        }

        /// <summary>True when the last getString got any HTTP status back.</summary>
        public bool Answered { get; private set; }

        /// <summary>True when the last getString got a 2xx status.</summary>
        public bool Succeeded { get; private set; }

        public int Status { get; private set; }

        /// <summary>The exception message when the last getString got no answer.</summary>
        public string NoAnswerReason { get; private set; }

        /// <summary>Requests go to baseUrl + basePath; paths passed to getString are relative to that.</summary>
        public void Link(string baseUrl, int timeoutSeconds, string basePath)
        {
            client?.Dispose();
            string path = (basePath ?? string.Empty).Trim('/');
            string address = baseUrl.TrimEnd('/') + "/" + (path.Length > 0 ? path + "/" : string.Empty);
            client = new HttpClient(handler, false)
            {
                BaseAddress = new Uri(address),
                Timeout = TimeSpan.FromSeconds(timeoutSeconds)
            };
        }

        public void AddDefaultHeader(string name, string value)
        {
            client.DefaultRequestHeaders.TryAddWithoutValidation(name, value);
        }

        /// <summary>
        /// GETs path, trying up to attempts times until an HTTP answer comes back. Returns the body
        /// for any status, or null when there was no answer.
        /// </summary>
        public string getString(string path, int attempts)
        {
            Answered = false;
            Succeeded = false;
            Status = 0;
            NoAnswerReason = null;
            string relative = (path ?? string.Empty).TrimStart('/');
            for (int attempt = 1; attempt <= Math.Max(1, attempts); attempt++)
            {
                try
                {
                    using (HttpResponseMessage response = client.GetAsync(relative).GetAwaiter().GetResult())
                    {
                        string body = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                        Answered = true;
                        Status = (int)response.StatusCode;
                        Succeeded = response.IsSuccessStatusCode;
                        onConsole?.Invoke("SOLNOTECHttp: GET " + relative + " -> " + Status);
                        return body;
                    }
                }
                catch (Exception ex) when (ex is HttpRequestException || ex is TaskCanceledException)
                {
                    NoAnswerReason = ex.Message;
                    onConsole?.Invoke("SOLNOTECHttp: GET " + relative + " attempt " + attempt + " failed: " + ex.Message);
                }
                catch (Exception ex)
                {
                    NoAnswerReason = ex.Message;
                    onException?.Invoke("SOLNOTECHttp.getString", ex);
                    return null;
                }
            }
            return null;
        }

        public void Dispose()
        {
            client?.Dispose();
            handler.Dispose();
        }
    }
}
