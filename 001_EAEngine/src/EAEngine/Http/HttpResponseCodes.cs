using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace EAEngine.Http
{
    class HttpResponseCodes
    {
        internal class Nebula
        {
            internal class Registration
            {

                /// <summary>
                /// 400 and 404 mark a registration as failed. Neither code is in the retry list, so
                /// they are not retried.
                /// </summary>
                private static List<HttpStatusCode> _failureMap = new List<HttpStatusCode>()
                    {
                        HttpStatusCode.BadRequest, // Invalid Parameters
                        HttpStatusCode.NotFound // EndPoint Not Found
                    };
                /// <summary>
                /// A code in neither list, such as 200 or 501, makes both IsFailure and ShouldRetry
                /// return false.
                /// </summary>
                internal static bool IsFailure(HttpStatusCode httpStatus)
                {
                    if (_failureMap.Contains(httpStatus)) return true;
                    return false;
                }

                /// <summary>
                /// Covers most other 4xx codes plus 500 and 502 to 504. The numeric casts name
                /// codes that HttpStatusCode has no member for, such as 422 and 429.
                /// </summary>
                private static List<HttpStatusCode> _retryMap = new List<HttpStatusCode>()
                    {
                        HttpStatusCode.Unauthorized, // This Machine Token Invalid
                        HttpStatusCode.PaymentRequired, // Account Payment Expired
                        HttpStatusCode.Forbidden, // Account Suspended
                        HttpStatusCode.MethodNotAllowed, // Nebula Internal Failure
                        HttpStatusCode.NotAcceptable, // Nebula Internal Failure
                        HttpStatusCode.ProxyAuthenticationRequired,
                        HttpStatusCode.RequestTimeout, // The service was not able to cache this machine in time. Retry.
                        HttpStatusCode.Conflict, // Machine Name Must Be Unique
                        HttpStatusCode.Gone, // Current Token has expired - Refresh Token.
                        HttpStatusCode.LengthRequired,
                        HttpStatusCode.PreconditionFailed,
                        HttpStatusCode.RequestEntityTooLarge,
                        HttpStatusCode.RequestUriTooLong,
                        HttpStatusCode.UnsupportedMediaType,
                        HttpStatusCode.RequestedRangeNotSatisfiable,
                        HttpStatusCode.ExpectationFailed,
                        (HttpStatusCode)418,
                        (HttpStatusCode)421,
                        (HttpStatusCode)422,
                        (HttpStatusCode)423, // Resource Is Currently Being Updated By Another Process
                        (HttpStatusCode)424, // Cannot Be Registered Due To Recent Parameter Change
                        (HttpStatusCode)425,
                        HttpStatusCode.UpgradeRequired, // Requested Group Invalid
                        (HttpStatusCode)428,
                        (HttpStatusCode)429,
                        (HttpStatusCode)431,
                        (HttpStatusCode)451,
                        HttpStatusCode.InternalServerError,
                        HttpStatusCode.BadGateway,
                        HttpStatusCode.ServiceUnavailable,
                        HttpStatusCode.GatewayTimeout
                    };
                internal static bool ShouldRetry(HttpStatusCode httpStatus)
                {
                    if (_retryMap.Contains(httpStatus)) return true;
                    return false;
                }
            }
        }
    }
}
