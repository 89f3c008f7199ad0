/*
 * Holds a shared constant, a default CommCell id of 2.
 */
namespace GALLANIX.WebServer.Services
{
    public static class WebServerConstants
    {
        public const int DEFAULT_COMMCELL_ID = 2;
    }
}
