/*
 * Drives the coordinator service end to end. Each test opens the host on a free loopback port and
 * connects clients whose user names become their session identities. Clients subscribe to keys of
 * Compare and publish events whose ref data comes back carrying the subscribers' answers. Connect
 * ends with a Publish of Operation.None, so every subscription has run before a test publishes,
 * and tests that send one-way Unsubscribe calls do the same before asserting. Answers are sorted,
 * so the assertions do not depend on the order in which subscribers are called.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.ServiceModel;
using System.Threading.Tasks;
using Symenex.Coordinator.Host;
using Symenex.Coordinator.Library;
using Xunit;

namespace Symenex.Coordinator.Tests
{
    /// <summary>
    /// The client's copy of the service contract, as a client program declares it.
    /// </summary>
    [ServiceContract(SessionMode = SessionMode.Allowed, CallbackContract = typeof(ICoordinatorServiceCallback))]
    public interface ICoordinatorService
    {
        /// <summary>
        /// Two-way, so the call waits for the service and the ref data comes back carrying the
        /// answers; the three one-way operations below return before the service has run them.
        /// </summary>
        [OperationContract(IsOneWay = false)]
        void CoordinatorEvent(ref CoordinatorData coordinatorData);

        [OperationContract(IsOneWay = true)]
        void Subscribe(Application application, Operation operation);

        [OperationContract(IsOneWay = true)]
        void Unsubscribe(Application application, Operation operation);

        [OperationContract(IsOneWay = true)]
        void UnsubscribeAll();
    }

    /// <summary>
    /// A subscriber that answers each event with its name.
    /// </summary>
    public sealed class AnsweringCallback : ICoordinatorServiceCallback
    {
        readonly string _stringAnswer;

        public AnsweringCallback(string stringAnswer)
        {
            _stringAnswer = stringAnswer;
        }

        /// <summary>
        /// Appends to the event's list, which the publisher reads back from its CoordinatorEvent
        /// call through the ref parameter.
        /// </summary>
        public void PostCoordinatorEvent(ref CoordinatorData coordinatorData)
        {
            coordinatorData.Data.Add(_stringAnswer);
        }
    }

    /// <summary>
    /// A subscriber that closes another client when it is called, and answers once that close is done or a second has
    /// passed.
    /// </summary>
    public sealed class ClosingCallback : ICoordinatorServiceCallback
    {
        readonly ICommunicationObject _communicationObjectToClose;

        public ClosingCallback(ICommunicationObject communicationObjectToClose)
        {
            _communicationObjectToClose = communicationObjectToClose;
        }

        public void PostCoordinatorEvent(ref CoordinatorData coordinatorData)
        {
            // Closes the other client on a pool thread and waits at most 1000 ms; the answer is
            // added whether or not that close has finished, so a close that blocks while the event
            // is being posted holds this subscriber up for one second at most.
            Task.Run(_communicationObjectToClose.Close).Wait(1000);
            coordinatorData.Data.Add("closing");
        }
    }

    /// <summary>
    /// The service opened through the host's own start, driven by clients on a loopback port.
    /// Each test has users of its own, as the service's tables outlive a host.
    /// </summary>
    public sealed class CoordinatorServiceTests : IDisposable
    {
        readonly string _stringAddress;
        readonly ServiceHost _serviceHost;

        public CoordinatorServiceTests()
        {
            // Port 0 lets the system pick a free loopback port; the listener is stopped at once so
            // the host can listen on that same port.
            TcpListener tcpListener = new TcpListener(IPAddress.Loopback, 0);
            tcpListener.Start();
            _stringAddress = string.Format("net.tcp://localhost:{0}/Symenex/Coordinator", ((IPEndPoint)tcpListener.LocalEndpoint).Port);
            tcpListener.Stop();
            _serviceHost = Program.OpenServiceHost(_stringAddress);
        }

        public void Dispose()
        {
            _serviceHost.Close();
        }

        ICoordinatorService Connect(string stringUserId, string stringAnswer, params Operation[] operations)
        {
            return Connect(stringUserId, new AnsweringCallback(stringAnswer), operations);
        }

        ICoordinatorService Connect(string stringUserId, ICoordinatorServiceCallback callback, params Operation[] operations)
        {
            DuplexChannelFactory<ICoordinatorService> channelFactory = new DuplexChannelFactory<ICoordinatorService>(
                new InstanceContext(callback), new NetTcpBinding(), new EndpointAddress(_stringAddress));
            channelFactory.Credentials.Windows.ClientCredential.UserName = stringUserId;
            ICoordinatorService client = channelFactory.CreateChannel();
            foreach (Operation operation in operations)
            {
                client.Subscribe(Application.Compare, operation);
            }
            // No test client subscribes to None, so this event gets no answers; it only serves to
            // wait, through a two-way call, until the subscriptions sent above have run.
            Publish(client, Operation.None);
            return client;
        }

        /// <summary>
        /// Publishes an event to Compare; as the calls of one session run in order, its answer also tells that the
        /// client's one-way calls before it have run.
        /// </summary>
        static List<string> Publish(ICoordinatorService client, Operation operation)
        {
            CoordinatorData coordinatorData = new CoordinatorData();
            coordinatorData.Data = new List<string> { "request" };
            coordinatorData.TargetApplication = Application.Compare;
            coordinatorData.TargetOperation = operation;
            client.CoordinatorEvent(ref coordinatorData);
            // Sorting makes the expected arrays order-free: answers arriving as second, request,
            // first become first, request, second.
            coordinatorData.Data.Sort();
            return coordinatorData.Data;
        }

        [Fact]
        public void EventReachesTheOtherSubscribersOfTheUserAndKeyAndReturnsTheirAnswers()
        {
            // The publisher is itself subscribed to Get, yet its own answer must not come back,
            // and the same user's Set subscriber must not be reached.
            ICoordinatorService publisher = Connect("publish", "publisher", Operation.Get);
            Connect("publish", "first", Operation.Get);
            Connect("publish", "second", Operation.Get);
            Connect("publish", "other key", Operation.Set);

            Assert.Equal(new[] { "first", "request", "second" }, Publish(publisher, Operation.Get));
        }

        [Fact]
        public void AnotherUsersSubscriberGetsNothing()
        {
            ICoordinatorService publisher = Connect("apart-one", "publisher");
            Connect("apart-one", "same user", Operation.Get);
            Connect("apart-two", "other user", Operation.Get);

            Assert.Equal(new[] { "request", "same user" }, Publish(publisher, Operation.Get));
        }

        [Fact]
        public void MaintenanceEventReachesTheSubscribersOfEveryUser()
        {
            ICoordinatorService publisher = Connect("maintenance-one", "publisher");
            Connect("maintenance-one", "same user", Operation.Maintenance);
            // Unlike Get in the previous test, a Maintenance event also reaches the other user's
            // subscriber.
            Connect("maintenance-two", "other user", Operation.Maintenance);

            Assert.Equal(new[] { "other user", "request", "same user" }, Publish(publisher, Operation.Maintenance));
        }

        [Fact]
        public void UnsubscribeDropsOneKey()
        {
            ICoordinatorService publisher = Connect("unsubscribe", "publisher");
            ICoordinatorService subscriber = Connect("unsubscribe", "subscriber", Operation.Get, Operation.Set);

            subscriber.Unsubscribe(Application.Compare, Operation.Get);
            // Unsubscribe is one-way; this two-way call on the same session returns only after it
            // has run, so the publisher's events below see the change.
            Publish(subscriber, Operation.None);

            Assert.Equal(new[] { "request" }, Publish(publisher, Operation.Get));
            Assert.Equal(new[] { "request", "subscriber" }, Publish(publisher, Operation.Set));
        }

        [Fact]
        public void UnsubscribeAllDropsEveryKey()
        {
            ICoordinatorService publisher = Connect("unsubscribe-all", "publisher");
            ICoordinatorService subscriber = Connect("unsubscribe-all", "subscriber", Operation.Get, Operation.Set);

            subscriber.UnsubscribeAll();
            Publish(subscriber, Operation.None);

            Assert.Equal(new[] { "request" }, Publish(publisher, Operation.Get));
            Assert.Equal(new[] { "request" }, Publish(publisher, Operation.Set));
        }

        [Fact]
        public void ClosedSubscriberIsDroppedAndTheOthersStillAnswer()
        {
            ICoordinatorService publisher = Connect("closed", "publisher");
            ICoordinatorService subscriber = Connect("closed", "closing", Operation.Get);
            Connect("closed", "staying", Operation.Get);

            // Console output is captured around Close, so the service's trace for the closed
            // session, which names its user, must be written before Close returns.
            TextWriter textWriterConsole = Console.Out;
            StringWriter stringWriterTrace = new StringWriter();
            Console.SetOut(stringWriterTrace);
            ((ICommunicationObject)subscriber).Close();
            Console.SetOut(textWriterConsole);

            Assert.Contains("Closed User:closed", stringWriterTrace.ToString());
            // The closed subscriber is gone from the Get key, and the event still collects the
            // remaining subscriber's answer.
            Assert.Equal(new[] { "request", "staying" }, Publish(publisher, Operation.Get));
        }

        [Fact]
        public void SubscriberClosingWhileAnEventIsPostedSkipsNoOtherSubscriber()
        {
            ICoordinatorService publisher = Connect("closed-during-event", "publisher");
            ICoordinatorService subscriber = Connect("closed-during-event", "closed", Operation.Get);
            Connect("closed-during-event", new ClosingCallback((ICommunicationObject)subscriber), Operation.Get);
            Connect("closed-during-event", "after", Operation.Get);

            // The closing subscriber closes another subscriber while the event is being posted;
            // all three answers are expected, including the one from the subscriber connected
            // last, so removing a session mid-post must not make the service skip the next
            // subscriber.
            Assert.Equal(new[] { "after", "closed", "closing", "request" }, Publish(publisher, Operation.Get));
        }

        [Fact]
        public void UnsubscribeByAUserWhoNeverSubscribedIsCaught()
        {
            ICoordinatorService stranger = Connect("never-subscribed", "stranger");
            ICoordinatorService publisher = Connect("after-mistake", "publisher");
            Connect("after-mistake", "subscriber", Operation.Get);

            // A user with no subscriptions sends a one-way Unsubscribe; the two-way call that
            // follows must still be answered on that session, and another user's events must still
            // be delivered.
            stranger.Unsubscribe(Application.Compare, Operation.Get);
            Publish(stranger, Operation.None);

            Assert.Equal(new[] { "request", "subscriber" }, Publish(publisher, Operation.Get));
        }
    }
}
