using System.Linq;
using System.Net.Http.Headers;

namespace dslrBooth.Core.Classes
{
    public static class Registration
    {
        /// <summary>
        /// The CF-RAY response header, which names the request in the server's logs; empty when
        /// the response has none.
        /// </summary>
        public static string GetCfRayValueFromHeaders(HttpResponseHeaders headers)
        {
            return headers != null && headers.TryGetValues("CF-RAY", out var values) ? values.FirstOrDefault() ?? string.Empty : string.Empty;
        }
    }
}
