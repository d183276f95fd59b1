namespace Symenex.Service.Coordinator
{
    /*System.ServiceModel.InstanceContextMode.PerSession : Default value; A new InstanceContext object is created for each session.*/
    /*System.ServiceModel.InstanceContextMode.Single: Only one InstanceContext object is used for all incoming calls and is not recycled subsequent to the calls. If a service object does not exist, one is created.*/
    /*System.ServiceModel.InstanceContextMode.PerCall: A new InstanceContext object is created prior to and recycled subsequent to each call. If the channel does not create a session, this value is the default.*/
    using System;
    using System.ServiceModel;
    using System.Collections.Generic;
    using System.Runtime.Serialization;

    /// <summary>
    /// Travels as a data contract; the field defaults below hold only for objects built in code,
    /// since DataContractSerializer does not run initializers or constructors when it deserializes.
    /// </summary>
    [DataContract()]
    public class CoordinatorData
    {
        // Member variables to allow for defaults
        private Application _application = Application.All;
        private Operation _operation = Operation.Add;
        private string _targetId = String.Empty;
        private string _sourceId = String.Empty;
        /// <summary>
        /// No initializer, so Data is null until someone sets it; CoordinatorEvent reads Data.Count
        /// on the caller's object and expects a list there.
        /// </summary>
        private List<string> _data;

        #region Constructor + Properties

        [DataMember()]
        public string TargetId
        {
            get { return _targetId; }
            set { _targetId = value; }
        }

        [DataMember()]
        public string SourceId
        {
            get { return _sourceId; }
            set { _sourceId = value; }
        }

        [DataMember()]
        public Application TargetApplication
        {
            get { return _application; }
            set { _application = value; }
        }

        [DataMember()]
        public Operation TargetOperation
        {
            get { return _operation; }
            set { _operation = value; }
        }

        [DataMember()]
        public List<string> Data
        {
            get { return _data; }
            set { _data = value; }
        }

        #endregion

    }
}
