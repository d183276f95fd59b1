/*
 * Keeps a duplex publish/subscribe registry in which each client's callback channel is filed under
 * the caller's identity name and an "application|operation" key, and relays posted CoordinatorData
 * to the matching callbacks. Subscribe, Unsubscribe, UnsubscribeAll and the Closed handler all
 * change two static collections under one lock on DictionaryCallbacksByUser, so every per-session
 * instance shares them. CoordinatorEvent hands the caller's callback, data and user id to a worker
 * thread and waits for it. The worker passes the data from one callback to the next by ref. Items
 * the callbacks append are then copied back into the caller's argument. A channel's Closed event,
 * hooked on its first Subscribe, removes that channel from the registry.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.ServiceModel;
using System.Threading;
using System.Collections;

namespace Symenex.Coordinator.Library
{
    /// <summary>
    /// The CoordinatorService class that handles coordinator events
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public sealed class CoordinatorService : ICoordinatorService
    {
        public delegate void CallbackDelegate<T>(T t);
        public static CallbackDelegate<CoordinatorData> MessageReceived;

        /// <summary>
        /// Maps each registered callback channel to itself and is used as a set of known channels
        /// across all sessions. Having an entry here is what stops Subscribe from hooking Closed a
        /// second time for the same channel.
        /// </summary>
        private static readonly Hashtable HashTableCallbacks = new Hashtable();

        /// <summary>
        /// Outer key is the caller's identity name. The inner SortedList key joins the integer
        /// values of Application and Operation with a bar, so application 3 with operation 7 gives
        /// "3|7". Each key holds the callbacks subscribed to that pair, and the keys sort as
        /// strings, so "10|1" comes before "2|1".
        /// </summary>
        private static readonly System.Collections.Generic.Dictionary<string, SortedList<string, 
            List<ICoordinatorServiceCallback>>> DictionaryCallbacksByUser =
                    new Dictionary<string, SortedList<string, List<ICoordinatorServiceCallback>>>();

        // Associates each subscriber's communication object with its user id
        readonly Dictionary<ICommunicationObject, string> _dictionaryUserIds =
                    new Dictionary<ICommunicationObject, string>();

        /// <summary>
        /// Runs once per AppDomain before the type is first used, so the handler is attached once
        /// however many per-session instances are created.
        /// </summary>
        static CoordinatorService()
        {
            AppDomain.CurrentDomain.UnhandledException +=
                new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
        }

        static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
        }

        /// <summary>
        /// Subscribe clients to the service.
        /// Subscribers are sorted by User Id, and application and operation concatenated key.
        /// </summary>
        /// <param name="application"></param>
        /// <param name="operation"></param>
        public void Subscribe(Application application, Operation operation)
        {
            // Exceptions are only logged. Subscribe is one-way in the contract, so the client gets
            // no error back.
            try
            {
                // Every read or write of HashTableCallbacks and DictionaryCallbacksByUser in this
                // class happens under this same lock, including in EventService_Closed and
                // ExecuteCoordinatorEvent.
                lock (DictionaryCallbacksByUser)
                {
                    ICoordinatorServiceCallback onCallback =
                        OperationContext.Current.GetCallbackChannel<ICoordinatorServiceCallback>();

                    // The authenticated identity name is the user key. If there is no security
                    // context, the NullReferenceException is caught and logged below.
                    string stringUserId = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;

                    // Only a channel's first Subscribe registers it and hooks Closed. Later
                    // subscriptions from the same channel skip straight to adding the key.
                    if (!HashTableCallbacks.ContainsKey(onCallback))
                    {
                        HashTableCallbacks.Add(onCallback, onCallback);
                        ICommunicationObject communicationObject = onCallback as ICommunicationObject;

                        // Must subscribe to closed events so the service can clean up resources
                        if (communicationObject == null)
                        {
                            return;
                        }
                        // The handler is an instance method of this session's service object, so
                        // cleanup reads this instance's _dictionaryUserIds.
                        communicationObject.Closed += EventService_Closed;

                        // Associate user id with the client
                        if (!_dictionaryUserIds.ContainsKey(communicationObject))
                        {
                            // EventService_Closed gets only the sender and has no operation
                            // context, so the user id must be recorded here to find the user's
                            // entries on close.
                            _dictionaryUserIds.Add(communicationObject, stringUserId);
                        }

                        // The callback's hash code serves only as a session label in the log
                        // lines.
                        Console.WriteLine("Reg    User:{0} Session:{1}", stringUserId, onCallback.GetHashCode());
                    }

                    // Call back on behalf of user
                    if (!DictionaryCallbacksByUser.ContainsKey(stringUserId))
                    {
                        // A user's inner list is created on the first subscription under that
                        // name.
                        DictionaryCallbacksByUser.Add(stringUserId, new SortedList<string, List<ICoordinatorServiceCallback>>());
                    }

                    StringBuilder stringBuilderKey = new StringBuilder();
                    stringBuilderKey.Append(((int)application).ToString());
                    stringBuilderKey.Append('|');
                    stringBuilderKey.Append(((int)operation).ToString());

                    // A new pair key gets a fresh list holding this callback. An existing key gets
                    // the callback only if it is absent, so repeating Subscribe for the same pair
                    // does not cause double delivery.
                    if (!DictionaryCallbacksByUser[stringUserId].ContainsKey(stringBuilderKey.ToString()))
                    {
                        List<ICoordinatorServiceCallback> listCoordinatorServiceCallback =
                                                new List<ICoordinatorServiceCallback>();

                        // The stored value is the same object as the key, so this adds the current
                        // callback channel.
                        listCoordinatorServiceCallback.Add((ICoordinatorServiceCallback)
                                                HashTableCallbacks[onCallback]);

                        DictionaryCallbacksByUser[stringUserId].Add(stringBuilderKey.ToString(),
                                                listCoordinatorServiceCallback);
                    }
                    else if (!DictionaryCallbacksByUser[stringUserId][stringBuilderKey.ToString()].Contains(
                                                (ICoordinatorServiceCallback)HashTableCallbacks[onCallback]))
                    {
                        DictionaryCallbacksByUser[stringUserId][stringBuilderKey.ToString()].Add(
                                                 (ICoordinatorServiceCallback)HashTableCallbacks[onCallback]);
                    }
                    Console.WriteLine(String.Format("Sub    User:{0} Session:{1} Application-{2} Operation-{3}",
                        stringUserId, onCallback.GetHashCode(), application, operation));
                }
            }
            catch (Exception e)
            {
                Console.WriteLine("Subscribe error: {0}", e);
            }
        }

        /// <summary>
        ///  Event Service_ Closed
        /// </summary>
        private void EventService_Closed(object sender, EventArgs e)
        {
            // The lock covers the whole try statement. The handler is detached first so this
            // channel's Closed does not run cleanup again.
            lock (DictionaryCallbacksByUser)
            try
            {
                ((ICommunicationObject)sender).Closed -= EventService_Closed;

                // The sender is the channel that closed, and it is matched against list entries
                // through the callback interface.
                ICoordinatorServiceCallback callback = (ICoordinatorServiceCallback)sender;
                ICommunicationObject communicationObject = callback as ICommunicationObject;

                // When the channel has no recorded user, this fallback name is used for the lookup
                // and the log line.
                string stringUserId = "?????";
                if (communicationObject != null && _dictionaryUserIds.ContainsKey(communicationObject))
                {
                    stringUserId = _dictionaryUserIds[communicationObject];
                    _dictionaryUserIds.Remove(communicationObject);
                }

                if (DictionaryCallbacksByUser.ContainsKey(stringUserId))
                {
                    // The loop runs backward because removing an emptied key shifts later indices
                    // in the SortedList. With keys "1|1", "1|2", "2|1", removing "2|1" at index 2
                    // leaves index 1 still pointing at "1|2".
                    for (int index = DictionaryCallbacksByUser[stringUserId].Count - 1; 0 <= index; index--)
                    {
                        string applicationOperationId = DictionaryCallbacksByUser[stringUserId].Keys[index];
                        List<ICoordinatorServiceCallback> listCallbacks = DictionaryCallbacksByUser[stringUserId][applicationOperationId];

                        if (listCallbacks.Contains(callback))
                        {
                            listCallbacks.Remove(callback);
                        }
                        // A key whose list this close has emptied is dropped, so it does not
                        // linger with no listeners.
                        if (listCallbacks.Count == 0)
                        {
                            DictionaryCallbacksByUser[stringUserId].Remove(applicationOperationId);
                        }
                    }

                    // Remove User from the dictionary if all sessions are closed.
                    if (DictionaryCallbacksByUser[stringUserId].Count == 0)
                    {
                        // When the user has no keys left, the user entry itself is removed.
                        DictionaryCallbacksByUser.Remove(stringUserId);
                    }
                }

                // Key and value are the same object, so this value scan finds the same entry a key
                // test would.
                if (HashTableCallbacks.ContainsValue(callback))
                {
                    HashTableCallbacks.Remove(callback);
                }
                Console.WriteLine("Closed User:{0} Session:{1}", stringUserId, callback.GetHashCode());
            }
            catch (Exception exception)
            {
                // Only the exception message is logged here, while the other handlers log the full
                // exception.
                Console.WriteLine("Closed error: {0}", exception.Message);
            }
        }

        /// <summary>
        /// Unsubscribe clients from the service based on   application and  operation
        /// </summary>
        /// <param name="application"></param>
        /// <param name="operation"></param>
        public void Unsubscribe(Application application, Operation operation)
        {
            // This takes the same lock as Subscribe before the try, so removal cannot interleave
            // with dispatch or close cleanup.
            lock (DictionaryCallbacksByUser)
            {
                try
                {
                    ICoordinatorServiceCallback callback =
                          OperationContext.Current.GetCallbackChannel<ICoordinatorServiceCallback>();

                    string stringUserId = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;

                    StringBuilder stringBuilderKey = new StringBuilder();
                    stringBuilderKey.Append(((int)application).ToString(CultureInfo.InvariantCulture));
                    stringBuilderKey.Append('|');
                    stringBuilderKey.Append(((int)operation).ToString(CultureInfo.InvariantCulture));

                    // Only this channel's entry under this one pair is removed. If the user never
                    // subscribed, the outer indexer throws KeyNotFoundException, which the catch
                    // logs. The channel stays in HashTableCallbacks with its Closed handler, so a
                    // later close still clears its other keys.
                    if (DictionaryCallbacksByUser[stringUserId].ContainsKey(stringBuilderKey.ToString()) &&
                        DictionaryCallbacksByUser[stringUserId][stringBuilderKey.ToString()].Contains(callback))
                    {
                        DictionaryCallbacksByUser[stringUserId][stringBuilderKey.ToString()].Remove(callback);
                    }
                    Console.WriteLine("Un-sub User:{0} Session:{1} Application-{2} Operation-{3}",
                        stringUserId, callback.GetHashCode(), application, operation);
                }
                catch (Exception exception)
                {
                    Console.WriteLine("Un-sub error: {0}", exception);
                }
            }
        }

        /// <summary>
        /// UnsubscribeAll clients from the service
        /// </summary>
        public void UnsubscribeAll()
        {
            // Removes the calling channel from every key of the caller's user.
            lock (DictionaryCallbacksByUser)
            {
                try
                {
                    ICoordinatorServiceCallback callback =
                        OperationContext.Current.GetCallbackChannel<ICoordinatorServiceCallback>();

                    string stringUserId = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;

                    // Must unsubscribe from closed events
                    ICommunicationObject communicationObject = callback as ICommunicationObject;
                    if (communicationObject != null)
                    {
                        // Once Closed is detached, EventService_Closed will not run for this
                        // channel, so the removals below are the only cleanup it gets.
                        communicationObject.Closed -= EventService_Closed;
                    }

                    if (DictionaryCallbacksByUser.ContainsKey(stringUserId))
                            {
                        // A forward loop works here because only list contents change and no keys
                        // are removed. Lists emptied by this loop stay under their keys.
                        for (int index = 0; index < DictionaryCallbacksByUser[stringUserId].Count; ++index)
                        {
                            if (DictionaryCallbacksByUser[stringUserId].Values[index].Contains(callback))
                            {
                                DictionaryCallbacksByUser[stringUserId].Values[index].Remove(callback);
                            }
                        }

                        // The channel leaves HashTableCallbacks only when the user had an entry.
                        // Once it is gone, a later Subscribe on the same channel re-registers it
                        // and hooks Closed again.
                        if (HashTableCallbacks.ContainsKey(callback))
                        {
                            HashTableCallbacks.Remove(callback);
                        }
                    }
                    Console.WriteLine("Un-subAll User:{0} Session:{1}", stringUserId, callback.GetHashCode());
                }
                catch (Exception exception)
                {
                    Console.WriteLine("Un-subAll error: {0}", exception);
                }
            }
        }

        /// <summary>
        /// CoordinatorEvent starts a thread to avoid a deadlock if the caller subscribes to the same coordinator event
        /// </summary>
        /// <param name="coordinatorData"></param>
        public void CoordinatorEvent(ref CoordinatorData coordinatorData)
        {
            // The contract makes this two-way, so the caller waits until the data is filled in and
            // returned through the ref parameter.
            try
            {
                ICoordinatorServiceCallback callback =
                    OperationContext.Current.GetCallbackChannel<ICoordinatorServiceCallback>();

                string stringUserId = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;

                // The worker thread reads the caller's callback and identity from ParameterData
                // instead of from OperationContext.Current, which belongs to the thread handling
                // the request.
                ParameterData parameterData = new ParameterData(callback, coordinatorData, stringUserId);
                Thread thread = new Thread(ExecuteCoordinatorEvent);
                thread.Start(parameterData);
                // Join keeps the call synchronous, so the merged result is ready before the copy
                // loop runs.
                thread.Join();

                // Only items past the caller's original count are appended. If the caller sent 2
                // items and the chain returned 5, indices 2, 3 and 4 are added. When no subscriber
                // replied, the counts match and nothing is added.
                for (int index = coordinatorData.Data.Count; index < parameterData.CoordinatorData.Data.Count; index++)
                {
                    coordinatorData.Data.Add(parameterData.CoordinatorData.Data[index]);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine("CoordinatorEvent error: {0}", exception);
            }
        }

        /// <summary>
        /// ExecuteCoordinatorEvent calls clients subscribed to the published application and operation
        /// </summary>
        /// <param name="objectCoordinatorData"></param>
        private void ExecuteCoordinatorEvent(object objectCoordinatorData)
        {
            try
            {
                // Anything that is not a ParameterData ends the thread without dispatching.
                ParameterData parameterData = objectCoordinatorData as ParameterData;

                if (parameterData == null)
                {
                    return;
                }

                // The key is built from the target pair in the same "application|operation" form
                // Subscribe uses.
                StringBuilder stringBuilderKey = new StringBuilder();
                stringBuilderKey.Append(((int)parameterData.CoordinatorData.TargetApplication).ToString(CultureInfo.InvariantCulture));
                stringBuilderKey.Append('|');
                stringBuilderKey.Append(((int)parameterData.CoordinatorData.TargetOperation).ToString(CultureInfo.InvariantCulture));

                // The lock is held during every remote PostCoordinatorEvent call. Subscribe,
                // Unsubscribe and close cleanup from other sessions therefore wait until dispatch
                // finishes.
                lock (DictionaryCallbacksByUser)
                {
                    if (DictionaryCallbacksByUser == null)
                    {
                        return;
                    }

                    // Get coordinatorDataCombined
                    CoordinatorData coordinatorDataCombined = parameterData.CoordinatorData;

                    // Maintenance events go to all users
                    if (parameterData.CoordinatorData.TargetOperation == Operation.Maintenance)
                    {
                        try
                        {
                            // For Maintenance, every user's entry is scanned for the target key,
                            // not only the caller's.
                            foreach (KeyValuePair<string, SortedList<string, List<ICoordinatorServiceCallback>>> pair in
                                DictionaryCallbacksByUser)
                            {
                                List<ICoordinatorServiceCallback> listCoordinatorServiceCallback;

                                ///
                                /// Entry is valid if Dictionary contains key applicationoperationId.
                                ///
                                if (pair.Value.TryGetValue(stringBuilderKey.ToString(), out listCoordinatorServiceCallback))
                                {
                                    if (listCoordinatorServiceCallback == null)
                                    {
                                        continue;
                                    }
                                    for (int index = 0; index < listCoordinatorServiceCallback.Count; ++index)
                                    {
                                        ICoordinatorServiceCallback onCallback = listCoordinatorServiceCallback[index];
                                        // The publisher's own callback is skipped, so it does not
                                        // receive its own event. Interface != compares references.
                                        if (onCallback != parameterData.Callback)
                                        {
                                            try
                                            {
                                                Console.WriteLine("Req    User:{0} Session:{1} Application-{2} Operation-{3}", parameterData.UserId,
                                                    onCallback.GetHashCode(), parameterData.CoordinatorData.TargetApplication,
                                                    parameterData.CoordinatorData.TargetOperation);
                                                // Passing the data by ref chains the replies. If the
                                                // first subscriber appends an item, the next one
                                                // sees it and may add more, so the final value
                                                // carries every successful reply in list order.
                                                onCallback.PostCoordinatorEvent(ref coordinatorDataCombined);
                                                Console.WriteLine("ReqOK  User:{0} Session:{1} Application-{2} Operation-{3}", parameterData.UserId,
                                                    onCallback.GetHashCode(), parameterData.CoordinatorData.TargetApplication,
                                                    parameterData.CoordinatorData.TargetOperation);
                                            }
                                            catch
                                            {
                                                // ignored
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            // An error in the scan itself is logged, and whatever combined data
                            // was gathered so far is still handed back below.
                            Console.WriteLine("ExecuteCoordinatorEvent Callback Maintenance Scan error: {0}", exception);
                        }
                        // Return combined CoordinatorData, All responses to this event
                        parameterData.CoordinatorData = coordinatorDataCombined;
                    }
                    else
                    {
                        ///
                        /// Entry is valid if Dictionary Contains User and Application Operation Id
                        ///
                        if (DictionaryCallbacksByUser.ContainsKey(parameterData.UserId) && DictionaryCallbacksByUser[parameterData.UserId].ContainsKey(stringBuilderKey.ToString()))
                        {
                            try
                            {
                                // Outside Maintenance, delivery goes only to other callbacks of
                                // the same user under the target key. If the user or key is
                                // missing, parameterData.CoordinatorData stays as posted.
                                for (int index = 0; index < DictionaryCallbacksByUser[parameterData.UserId][stringBuilderKey.ToString()].Count; ++index)
                                {
                                    ICoordinatorServiceCallback onCallback = DictionaryCallbacksByUser[parameterData.UserId][stringBuilderKey.ToString()][index];
                                    if (onCallback != parameterData.Callback)
                                    {
                                        try
                                        {
                                            Console.WriteLine("Req    User:{0} Session:{1} Application-{2} Operation-{3}", parameterData.UserId,
                                                    onCallback.GetHashCode(), parameterData.CoordinatorData.TargetApplication, parameterData.CoordinatorData.TargetOperation);

                                            // A subscriber that throws is skipped, and the next
                                            // one receives the data from the last successful
                                            // reply.
                                            onCallback.PostCoordinatorEvent(ref coordinatorDataCombined);

                                            Console.WriteLine("ReqOK  User:{0} Session:{1} Application-{2} Operation-{3}", parameterData.UserId,
                                                        onCallback.GetHashCode(), parameterData.CoordinatorData.TargetApplication, parameterData.CoordinatorData.TargetOperation);
                                        }
                                        catch
                                        {
                                            // ignored
                                        }
                                    }
                                }
                            }
                            catch (Exception exception)
                            {
                                Console.WriteLine("ExecuteCoordinatorEvent Callback Scan error: {0}", exception);
                            }
                            // Return combined CoordinatorData from this event
                            parameterData.CoordinatorData = coordinatorDataCombined;
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                // Any failure outside the callback loops is logged, and the thread ends.
                // CoordinatorEvent then copies from whatever data parameterData holds.
                Console.WriteLine("ExecuteCoordinatorEvent error: {0}", exception);
            }
        }
    }

    /// <summary>
    ///  ParameterData allows the user Id to be a parameter on the new thread that is started to avoid a locking
    ///  deadlock if the caller is also subscribed to the posted event.
    /// </summary>
    public sealed class ParameterData
    {
        /// <summary>
        /// Callback is the publisher's channel, which the worker compares against to avoid sending
        /// the event back to its sender.
        /// </summary>
        ICoordinatorServiceCallback _callback;
        CoordinatorData _coordinatorData;
        readonly string _stringUserId;

        public ParameterData(ICoordinatorServiceCallback callback, CoordinatorData coordinatorData, string stringUserId)
        {
            _callback = callback;
            _coordinatorData = coordinatorData;
            _stringUserId = stringUserId;
        }

        public ICoordinatorServiceCallback Callback
        {
            get { return _callback; }
            set { _callback = value; }
        }

        /// <summary>
        /// The worker thread writes the combined data here, and CoordinatorEvent reads it back
        /// after Join.
        /// </summary>
        public CoordinatorData CoordinatorData
        {
            get { return _coordinatorData; }
            set { _coordinatorData = value; }
        }

        /// <summary>
        /// User Id
        /// </summary>
        public string UserId
        {
            // The user id is fixed at construction, so the worker dispatches for the identity
            // captured on the request thread.
            get { return _stringUserId; }
        }
    }
}
