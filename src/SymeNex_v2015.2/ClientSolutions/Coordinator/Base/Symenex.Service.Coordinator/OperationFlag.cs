/*
 * Names the operation kinds a client subscribes to or unsubscribes from.
 */
namespace Symenex.Service.Coordinator
{
    using System;
    [Flags]
    [Serializable]
    public enum Operation
    {
        None = 0,
        Add = 1,
        Get = 2,
        Set = 3,
        Update = 4,
        Delete = 5
    }
}
