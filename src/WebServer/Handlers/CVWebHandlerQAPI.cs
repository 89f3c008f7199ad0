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
            var response = CommServe.ProcessMessage(request);
            if (response is AppMsg.GenericResp error)
                throw new HandlerException(error.errorCode == 2 ? HttpStatusCode.NotFound : HttpStatusCode.BadRequest, error.errorMessage);
            return (T)response;
        }
    }
}
