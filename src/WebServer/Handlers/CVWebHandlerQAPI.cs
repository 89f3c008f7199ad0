using System;
using System.Net;
using Stubs;

namespace GALLANIX.WebServer.Handlers
{
    // Passes messages to the CommServe (QAPI) and hands back its answers.
    public static class CVWebHandlerQAPI
    {
        public static CommServe CommServe { get; set; }

        // The answer as it comes, an error message included.
        public static object ProcessMessageQAPI<T>(T request)
        {
            return CommServe.ProcessMessage(request);
        }

        // The answer as T; an error message is thrown as a HandlerException (errorCode 2: not found).
        public static T ProcessMessage<T>(object request)
        {
            return ProcessMessage<T>(request, error =>
                throw new HandlerException(error.errorCode == 2 ? HttpStatusCode.NotFound : HttpStatusCode.BadRequest, error.errorMessage));
        }

        // The answer as T; an error message is turned into a T by onError.
        public static T ProcessMessage<T>(object request, Func<AppMsg.GenericResp, T> onError)
        {
            var response = CommServe.ProcessMessage(request);
            return response is AppMsg.GenericResp error ? onError(error) : (T)response;
        }
    }
}
