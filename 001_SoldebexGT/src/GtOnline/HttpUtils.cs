/*
 * Sends blocking GET and POST requests to the GtOnline server and turns each JSON:API response
 * body into a JsonApi<T>. Both methods fall back to the environment's GtOnline settings when no
 * config is passed, and build the URL by joining the base URL and the route with no separator.
 * They add a bearer token only when one is given, always send the same User-Agent, and log the URL
 * and the raw response at Debug level. A non-success status makes either call throw: GET through
 * GetStringAsync, POST through EnsureSuccessStatusCode.
 */
using System.Net.Http;
using Newtonsoft.Json;
using System.Text;


namespace Soldebex.GT.GtOnline
{
    public class HttpUtils
    {
        public static JsonApi<T> Get<T>(string Route, string Token = null, GTEnvConfig.CGtOnline config = null)
        {
            if (config == null)  config = GTEnvironment.Instance.Config.GtOnline;
            var url = string.Format("{0}{1}", config.gtOnlineUrl, Route);
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, url);
            var httpClient = new HttpClient();
            if (!string.IsNullOrEmpty(Token))
            {
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + Token);
            }
            httpClient.DefaultRequestHeaders.Add("User-Agent", "GTSERVER");
            // Blocks the calling thread until the body is read. GetStringAsync throws
            // HttpRequestException on a non-2xx status, so nothing is logged or deserialized in
            // that case.
            string response = httpClient.GetStringAsync(url).GetAwaiter().GetResult();
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "{0}: {1}\n{2}",  "GET", url, response);
            return JsonConvert.DeserializeObject<JsonApi<T>>(response);
        }

        /// <summary>
        /// Params carries both the route and the optional token. The payload is serialized as it
        /// is, so callers pass an object already shaped as a JSON:API document.
        /// </summary>
        public static JsonApi<T> Post<T>(HttpParams Params, object payload, GTEnvConfig.CGtOnline config = null)
        {
            if (config == null)  config = GTEnvironment.Instance.Config.GtOnline;
            var url = string.Format("{0}{1}", config.gtOnlineUrl, Params.Route);
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, url);
            var httpClient = new HttpClient();
            if (!string.IsNullOrEmpty(Params.Token))
            {
                httpClient.DefaultRequestHeaders.Add("Authorization", "Bearer " + Params.Token);
            }
            httpClient.DefaultRequestHeaders.Add("User-Agent", "GTSERVER");
            // The body is sent as UTF-8 with the JSON:API media type instead of plain
            // application/json.
            var content = new StringContent(JsonConvert.SerializeObject(payload), Encoding.UTF8, "application/vnd.api+json");
            HttpResponseMessage response = httpClient.PostAsync(url, content).GetAwaiter().GetResult();
            // Throws before the body is read or logged when the status is not a success, so the
            // caller never gets a partial result.
            response.EnsureSuccessStatusCode();
            string result = response.Content.ReadAsStringAsync().GetAwaiter().GetResult();
            GTEnvironment.Instance.AddToLog(Logs.LogLevel.Debug, "{0}: {1}\n{2}", "POST", url, result);
            return JsonConvert.DeserializeObject<JsonApi<T>>(result);
        }
    }
}
