using System;

namespace Quadania.Client.Data
{
    /// <summary>
    /// Server endpoint whose binding type and sort rank come from the URI scheme when constructed.
    /// </summary>
    public class EndpointInformation
    {
        public EndpointInformation(string name, string uri)
        {
            this.Name = name;
            this.URI = uri;

            // Any URI not starting with "net" or "https", including null, counts as http with rank
            // 10.
            string type = "http";
            int sort = 10;
            if (uri != null)
            {
                // "net..." URIs become tcp with rank 5, the lowest value, ahead of https at 9.
                if (uri.StartsWith("net", StringComparison.OrdinalIgnoreCase))
                {
                    type = "tcp";
                    sort = 5;
                }
                else if (uri.StartsWith("https", StringComparison.OrdinalIgnoreCase))
                {
                    type = "https";
                    sort = 9;
                }
            }
            this.BindingType = type;
            this.SortField = sort;
        }

        public string Name { get; }
        public string URI { get; }
        public string BindingType { get; }
        public int SortField { get; }
    }
}
