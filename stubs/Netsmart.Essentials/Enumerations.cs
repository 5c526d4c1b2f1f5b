// Stand-in for the maker's logging framework: the enumerations the app's logger uses.
using System;

namespace Netsmart.Essentials.Enumerations
{
    public enum AppMode
    {
        LIVE
    }

    [Flags]
    public enum LogTarget
    {
        None = 0,
        Debugger = 1,
        Remote = 2
    }
}

namespace Netsmart.Essentials.Xam.Rallero.Enumerations
{
    public enum RalleroValueType
    {
        Boolean,
        Integer,
        Double
    }

    public enum RalleroTagName
    {
        AppVersion,
        Category1,
        Email,
        EventName,
        Environment,
        Message,
        Status
    }
}
