using System;
using EvnoTia;

namespace StormCMS
{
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
