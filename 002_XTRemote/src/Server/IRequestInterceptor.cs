/*
 * Declares an interceptor that inspects an HTTP listener context and returns an interception
 * result.
 */
using System.Net;

namespace XTRemote.Server
{
    internal interface IRequestInterceptor
    {
        IInterceptionResult Intercept(HttpListenerContext context);
    }
}
