using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using Newtonsoft.Json;

namespace Quadania.Common
{
    public interface IRestRequest
    {
        RestMethod Method { get; }
        Guid ComputerId { get; set; }
        Guid UuId { get; set; }
        List<KeyValuePair<string, object>> Parameters { get; }
        object Body { get; }
        void AddParameter(string name, object value);
        void AddParametersFromObject(object parameters);
    }

    /// <summary>
    /// One call to the server: GET sends its parameters in the query string, POST sends the object as a JSON body.
    /// ComputerId and UuId go in headers of the same names when set.
    /// </summary>
    public class RestRequest : IRestRequest
    {
        public RestRequest(RestMethod method)
        {
            Method = method;
        }

        public RestMethod Method { get; }
        public Guid ComputerId { get; set; }
        public Guid UuId { get; set; }
        public List<KeyValuePair<string, object>> Parameters { get; } = new List<KeyValuePair<string, object>>();
        public object Body { get; private set; }

        public void AddParameter(string name, object value)
        {
            Parameters.Add(new KeyValuePair<string, object>(name, value));
        }

        public void AddParametersFromObject(object parameters)
        {
            // Non-GET requests keep the object whole as the body, and its properties are not
            // copied into Parameters.
            if (Method != RestMethod.GET)
            {
                Body = parameters;
                return;
            }
            // Each public property becomes a query parameter under its own name. A null parameters
            // object throws here.
            foreach (var property in parameters.GetType().GetProperties())
                AddParameter(property.Name, property.GetValue(parameters));
        }
    }

    public interface IRestClient
    {
        T Execute<T>(IRestRequest request);
    }

    /// <summary>Sends a request to one method URL; throws on a transport error or a status other than 2xx.</summary>
    public class RestClient : IRestClient
    {
        private readonly string _url;

        public RestClient(string url)
        {
            _url = url;
        }

        public T Execute<T>(IRestRequest request)
        {
            var url = _url;
            // Keys and values are percent-escaped, so name "a b" with value 1 gives "?a%20b=1".
            if (request.Method == RestMethod.GET && request.Parameters.Count > 0)
                url += "?" + string.Join("&", request.Parameters.Select(p => Uri.EscapeDataString(p.Key) + "=" + Uri.EscapeDataString(ToQueryValue(p.Value))));

            var webRequest = (HttpWebRequest)WebRequest.Create(url);
            // ToUpperInvariant keeps the verb upper case even when ToString returns an alias name
            // such as Get.
            webRequest.Method = request.Method.ToString().ToUpperInvariant();
            webRequest.Accept = "application/json";
            // An empty id sends no header at all.
            if (request.ComputerId != Guid.Empty)
                webRequest.Headers["ComputerId"] = request.ComputerId.ToString();
            if (request.UuId != Guid.Empty)
                webRequest.Headers["UuId"] = request.UuId.ToString();

            if (request.Method != RestMethod.GET)
            {
                // A body set by AddParametersFromObject wins, and otherwise the AddParameter pairs
                // go out as one JSON object. Two parameters with the same name make ToDictionary
                // throw.
                var body = request.Body ?? request.Parameters.ToDictionary(p => p.Key, p => p.Value);
                var bytes = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(body));
                webRequest.ContentType = "application/json";
                // The length counts encoded bytes, not characters, so it comes from the UTF-8
                // array.
                webRequest.ContentLength = bytes.Length;
                using (var stream = webRequest.GetRequestStream())
                    stream.Write(bytes, 0, bytes.Length);
            }

            // GetResponse throws WebException on a status other than 2xx, so only a successful
            // response body is read.
            using (var response = (HttpWebResponse)webRequest.GetResponse())
            using (var reader = new StreamReader(response.GetResponseStream(), Encoding.UTF8))
            {
                var content = reader.ReadToEnd();
                // An empty or whitespace body returns default(T), such as null or 0, instead of a
                // parse error.
                return string.IsNullOrWhiteSpace(content) ? default(T) : JsonConvert.DeserializeObject<T>(content);
            }
        }

        private static string ToQueryValue(object value)
        {
            // The round-trip format keeps fractional seconds and, for UTC or local values, the
            // offset.
            if (value is DateTime date)
                return date.ToString("o");
            // The invariant culture gives a decimal point whatever the machine culture, and a null
            // value becomes an empty string.
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }
    }
}
