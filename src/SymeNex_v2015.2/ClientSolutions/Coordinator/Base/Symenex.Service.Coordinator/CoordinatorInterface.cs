/*
 * Defines a duplex WCF contract: clients add or drop interest in application operations through
 * one-way calls, and send coordinator data through a two-way call whose ref argument returns the
 * service's changes.
 */
namespace Symenex.Service.Coordinator
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    #region Interface: ICoordinatorService
    [ServiceContract(SessionMode = SessionMode.Allowed, CallbackContract = typeof(ICoordinatorServiceCallback))]
    interface ICoordinatorService
    {
        [OperationContract(IsOneWay = false)]
        void CoordinatorEvent(ref CoordinatorData coordinatorData);

        /// <summary>
        /// One-way, so the caller neither waits for completion nor sees service faults.
        /// </summary>
        [OperationContract(IsOneWay = true)]
        void Subscribe(Application application, Operation operation);
        [OperationContract(IsOneWay = true)]
        void Unsubscribe(Application application, Operation operation);
        [OperationContract(IsOneWay = true)]
        void UnsubscribeAll();
    }
    #endregion Interface: ICoordinatorService
}
