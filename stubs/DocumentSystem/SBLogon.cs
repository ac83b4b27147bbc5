// Stand-in for the document system's logon point (a COM server on Windows that can't be had
// here). It opens no connection: the application it hands out only gives the stand-in scripts.
namespace SBLogon
{
    using SBRte;

    public class LoginPoint
    {
        public StandInApplication GetApplication(string connectionString, bool silent)
        {
            return new StandInApplication();
        }
    }

    /// <summary>
    /// Stand-in for the application a login hands out.
    /// </summary>
    public class StandInApplication
    {
        public StandInScriptFactory ScriptFactory { get; } = new StandInScriptFactory();
    }
}
