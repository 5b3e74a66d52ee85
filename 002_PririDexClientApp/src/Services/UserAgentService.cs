namespace PririDex.SharedComponents.Services
{
    /// <summary>
    /// Scoped service the pages, the layout and the dialogs of the client app have injected (the
    /// desktop host registers it). No caller reads a member of it yet, so it holds none.
    /// </summary>
    public class UserAgentService
    {
    }
}
