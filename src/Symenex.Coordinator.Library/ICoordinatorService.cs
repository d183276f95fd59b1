using System.ServiceModel;

namespace Symenex.Coordinator.Library
{
    /// <summary>
    /// CoordinatorService
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Allowed, CallbackContract = typeof(ICoordinatorServiceCallback))]
    interface ICoordinatorService
    {
        /// <summary>
        /// CoordinatorEvent
        /// </summary>
        /// <param name="coordinatorData"></param>
        [OperationContract(IsOneWay = false)]
        void CoordinatorEvent(ref CoordinatorData coordinatorData);

        /// <summary>
        /// Subscribe clients to the service.
        /// Subscribers are sorted by User Id, and application and operation concatenated key.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="operation"></param>
        [OperationContract(IsOneWay = true)]
        void Subscribe(Application application, Operation operation);

        /// <summary>
        /// Unsubscribe
        /// </summary>
        /// <param name="application"></param>
        /// <param name="operation"></param>
        [OperationContract(IsOneWay = true)]
        void Unsubscribe(Application application, Operation operation);

        /// <summary>
        /// UnsubscribeAll
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void UnsubscribeAll();
    }

    /// <summary>
    /// ICoordinatorServiceCallback
    /// </summary>
    [ServiceContract]
    public interface ICoordinatorServiceCallback
    {
        /// <summary>
        /// CoordinatorEvent results
        /// </summary>
        /// <param name="coordinatorData"></param>
        [OperationContract(IsOneWay = false)]
        void PostCoordinatorEvent(ref CoordinatorData coordinatorData);
    }
}
