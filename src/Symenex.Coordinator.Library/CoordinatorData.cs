/*
 * Carries a list of strings tagged with source and target ids, a target application and an
 * operation; unless set, the ids are empty, the application is All, the operation is Add and Data
 * is null.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;
using System.ServiceModel;

namespace Symenex.Coordinator.Library
{
    /// <summary> 
    /// CoordinatorData
    /// </summary>
    [DataContract]
    public class CoordinatorData
    {
        [DataMember]
        public List<string> Data { get; set; }

        [DataMember]
        public string TargetId { get; set; } = string.Empty;

        [DataMember]
        public string SourceId { get; set; } = string.Empty;

        [DataMember]
        public Application TargetApplication { get; set; } = Application.All;

        [DataMember]
        public Operation TargetOperation { get; set; } = Operation.Add;
    }
}
