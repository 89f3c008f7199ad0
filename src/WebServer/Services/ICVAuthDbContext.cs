namespace GALLANIX.WebServer.Services
{
    // The authorisation database; sign-in is not part of this server, and no member of it is called.
    public interface ICVAuthDbContext
    {
    }
}
