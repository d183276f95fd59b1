// Stand-in for WCF's contract attributes and enums (System.ServiceModel): they only carry what the stand-in reads.
namespace System.ServiceModel
{
    /// <summary>
    /// Whether a contract needs a session; the stand-in always keeps one per connection.
    /// </summary>
    public enum SessionMode
    {
        Allowed,
        Required,
        NotAllowed
    }

    /// <summary>
    /// How service instances are made; the stand-in makes one per session.
    /// </summary>
    public enum InstanceContextMode
    {
        PerSession,
        PerCall,
        Single
    }

    /// <summary>
    /// Marks a service contract and names its callback contract.
    /// </summary>
    [AttributeUsage(AttributeTargets.Interface | AttributeTargets.Class, Inherited = false)]
    public sealed class ServiceContractAttribute : Attribute
    {
        /// <summary>
        /// SessionMode
        /// </summary>
        public SessionMode SessionMode { get; set; }

        /// <summary>
        /// The contract that the client's InstanceContext object implements.
        /// </summary>
        public Type CallbackContract { get; set; }
    }

    /// <summary>
    /// Marks an operation; a one-way operation returns before the far side has run it.
    /// </summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class OperationContractAttribute : Attribute
    {
        /// <summary>
        /// IsOneWay
        /// </summary>
        public bool IsOneWay { get; set; }
    }

    /// <summary>
    /// Marks a service class.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class ServiceBehaviorAttribute : Attribute
    {
        /// <summary>
        /// InstanceContextMode
        /// </summary>
        public InstanceContextMode InstanceContextMode { get; set; }
    }
}
