using System;
using EvnoTia;

namespace StormCMS
{
    /// <summary>What an application request opens: the system list, the login form or a task.</summary>
    public enum AppRequestType { System, Login, Task }

    /// <summary>
    /// Each request gets a new Guid when constructed. Pages find it again from the AppRequest query
    /// value.
    /// </summary>
    public class AppRequest
    {
        public Guid Id;
        public AppRequestType Type;
        public StormRights StormRights;
        public object Tag;

        public AppRequest()
        {
            Id = Guid.NewGuid();
        }
    }
}
