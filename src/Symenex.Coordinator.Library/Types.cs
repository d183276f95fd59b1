/*
 * Defines the application and operation values that CoordinatorData uses to address a message.
 */
using System;
using System.ServiceModel;

namespace Symenex.Coordinator.Library
{
    /// <summary>
    /// Application
    /// </summary>
    [Serializable, Flags]
    public enum Application
    {
        /// <summary>
        /// Members are numbered 0 to 6 in order, so None is 0 and is the default value.
        /// </summary>
        None,
        All,
        ContractCompanion,
        DocXtools,
        Compare,
        MetadataClean,
        Abbreviations
    }

    /// <summary>
    /// Operation
    /// </summary>
    [Serializable, Flags]
    public enum Operation
    {
        None,
        Add,
        Get,
        Set,
        Update,
        Delete,
        Maintenance
    }
}
