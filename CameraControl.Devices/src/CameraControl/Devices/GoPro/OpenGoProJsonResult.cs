/*
 * Pairs an HTTP status code with a parsed JSON body. The failed result uses status 500 and an
 * empty JObject, so Json is non-null in both factory results.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace CameraControl.Devices.GoPro;

public class OpenGoProJsonResult {
    public HttpStatusCode StatusCode { get; set; }
    public JObject Json { get; set; }

    public OpenGoProJsonResult(HttpStatusCode statusCode, JObject json) {
        StatusCode = statusCode;
        Json = json;
    }

    public static OpenGoProJsonResult GetSucessfulResult(JObject json) {
        return new OpenGoProJsonResult(HttpStatusCode.OK, json);
    }
    public static OpenGoProJsonResult GetFailedResult() {
        return new OpenGoProJsonResult(HttpStatusCode.InternalServerError, new JObject());
    }
}
