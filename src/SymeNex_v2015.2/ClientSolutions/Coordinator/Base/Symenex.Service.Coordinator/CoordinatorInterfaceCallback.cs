/*
 * Callback contract the coordinator invokes on duplex clients; each call waits for a reply whose
 * ref argument returns the client's changes.
 */
namespace Symenex.Service.Coordinator
{
    using System.ServiceModel;
    using System.ServiceModel.Channels;

    #region Interface: ICoordinatorServiceCallback
    public interface ICoordinatorServiceCallback
    {
        [OperationContract(IsOneWay = false)]
        void PostCoordinatorEvent(ref CoordinatorData coordinatorData);
    }
    #endregion Interface: ICoordinatorServiceCallback
}
