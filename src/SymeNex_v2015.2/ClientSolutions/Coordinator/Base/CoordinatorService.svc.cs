/*
 * Relays events between clients of one duplex service, grouped by caller identity, using a new
 * instance for each client session. Subscribe records the caller's callback channel in static
 * tables shared by every session, under the caller's identity name and a key made from the
 * application and operation numbers. CoordinatorEvent looks up the sender's identity and key, and
 * on a worker thread passes the data by ref to each other channel under that key in turn. It then
 * copies any items appended to Data back to the caller. Unsubscribe, UnsubscribeAll and the Closed
 * handler attached at first subscription remove channels again. Log appends lines to a size-capped
 * file in the temp folder in DEBUG builds.
 */
namespace Symenex.Service.Coordinator
{
    /*System.ServiceModel.InstanceContextMode.PerSession : Default value; A new InstanceContext object is created for each session.*/
    /*System.ServiceModel.InstanceContextMode.Single: Only one InstanceContext object is used for all incoming calls and is not recycled subsequent to the calls. If a service object does not exist, one is created.*/
    /*System.ServiceModel.InstanceContextMode.PerCall: A new InstanceContext object is created prior to and recycled subsequent to each call. If the channel does not create a session, this value is the default.*/
    using System;
    using System.ServiceModel;
    using System.Globalization;
    using System.Collections;
    using System.Collections.Generic;
    using System.Diagnostics;
    using System.Text;
    using System.Threading;
    using System.IO;

    /// <summary>
    /// PerSession gives each client session its own instance, so _dictionaryUserIds and the Closed
    /// handler bound to it belong to one session, while the static tables are shared by every
    /// session.
    /// </summary>
    [ServiceBehavior(InstanceContextMode = InstanceContextMode.PerSession)]
    public sealed class CoordinatorService : ICoordinatorService
    {
        public delegate void CallbackDelegate<T>(T t);
        public static CallbackDelegate<CoordinatorData> MessageReceived;

        //workaround IDictionary - Gets a value indicating whether the IDictionary object is read-only. VB & C# does not support property for object index
        private static Hashtable _hashTableCallbacks;       //workaround - No Dictionary, No KeySet
        /// <summary>
        /// Per-session map from a callback channel to the identity name that registered it, so the
        /// Closed handler, which has no OperationContext, can find the user whose lists to prune.
        /// </summary>
        private readonly Dictionary<ICommunicationObject, string> _dictionaryUserIds = new Dictionary<ICommunicationObject, string>();
        /// <summary>
        /// Shared subscription table: identity name, then the key "application|operation" built
        /// from the enums' int values, then the channels to notify; for example, Application.EE
        /// with an operation whose value is 1 is stored as "2|1".
        /// </summary>
        private static Dictionary<string, SortedList<string, List<ICoordinatorServiceCallback>>> _dictionaryCallbacksByUser; //workaround - SortedDictionary No Default Key

        /// <summary>
        /// Runs once per AppDomain before first use, so every session shares the two tables created
        /// here.
        /// </summary>
        static CoordinatorService()
        {
            // Maps each registered callback channel to itself; a channel found here already has
            // its Closed handler attached.
            _hashTableCallbacks = new Hashtable();
            _dictionaryCallbacksByUser = new Dictionary<string, SortedList<string, List<ICoordinatorServiceCallback>>>();

            #region Unhandled Exception Management
            AppDomain.CurrentDomain.UnhandledException += new UnhandledExceptionEventHandler(CurrentDomain_UnhandledException);
            #endregion Unhandled Exception Management
        }

        #region Unhandled Exception Management
        private static void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e)
        {
        }
        #endregion Unhandled Exception Management

        // ICoordinatorService Members

        public void Subscribe(Application application, Operation operation)
        {
            // Subscribe, Unsubscribe, UnsubscribeAll, the Closed handler and CoordinatorEvent all
            // lock this same dictionary, so changes to the shared tables and dispatch never
            // overlap across sessions.
            lock (_dictionaryCallbacksByUser)
            {
                try
                {
                    // The calling client's callback channel, used both as the hashtable key and as
                    // the entry stored in the lists.
                    ICoordinatorServiceCallback callbackSource = OperationContext.Current.GetCallbackChannel<ICoordinatorServiceCallback>();

                    // Grouping by the authenticated identity name means a client is only sent
                    // events raised by clients with the same identity.
                    string stringUserId = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;

                    //Track callbacks by application id and keep track of all operations for that channel
                    if (!_hashTableCallbacks.ContainsKey(callbackSource))
                    {
                        // First subscription from this channel registers it and attaches the
                        // Closed handler; later calls skip this block, so the handler is attached
                        // only once per registration.
                        _hashTableCallbacks.Add(callbackSource, callbackSource);
                        //Bug - GetHashCode() cannot be debugged directly
                        //Iterating the callbacks within the loops hides the sequence and visibility of the callback that raised the event
                        ICommunicationObject communicationObject = (ICommunicationObject)callbackSource;
                        communicationObject.Closed += EventService_Closed;
                        if (!_dictionaryUserIds.ContainsKey(communicationObject))
                            _dictionaryUserIds.Add(communicationObject, stringUserId);          //business ID 
                        Console.WriteLine(String.Format("Reg    User:{0} Session:{1}", stringUserId, callbackSource.GetHashCode()));
                    }

                    #region Group Callbacks by User to allow for multiple processes on the same machine w/different CurrentUser
                    if (!_dictionaryCallbacksByUser.ContainsKey(stringUserId))
                    {
                        // A new identity starts with an empty sorted list of keys.
                        _dictionaryCallbacksByUser.Add(stringUserId, new SortedList<string, List<ICoordinatorServiceCallback>>());
                    }
                    #endregion

                    StringBuilder stringBuilderKey = new StringBuilder();
                    // Unsubscribe and ExecuteCoordinatorEvent build the same application, '|',
                    // operation string; a different format would make their lookups miss.
                    stringBuilderKey.Append(((int)application).ToString());
                    stringBuilderKey.Append('|');
                    stringBuilderKey.Append(((int)operation).ToString());

                    if (!_dictionaryCallbacksByUser[stringUserId].ContainsKey(stringBuilderKey.ToString()))
                    {
                        List<ICoordinatorServiceCallback> listCoordinatorServiceCallback = new List<ICoordinatorServiceCallback>();
                        // The stored channel is the hashtable's value for this key, which is the
                        // channel itself.
                        listCoordinatorServiceCallback.Add((ICoordinatorServiceCallback)_hashTableCallbacks[callbackSource]);
                        _dictionaryCallbacksByUser[stringUserId].Add(stringBuilderKey.ToString(), listCoordinatorServiceCallback);
                    }
                    else
                    {
                        // Repeating Subscribe with the same application and operation leaves the
                        // list unchanged, so a channel appears at most once per key and is
                        // notified once per event.
                        if (!_dictionaryCallbacksByUser[stringUserId][stringBuilderKey.ToString()].Contains((ICoordinatorServiceCallback)_hashTableCallbacks[callbackSource]))
                        {
                            _dictionaryCallbacksByUser[stringUserId][stringBuilderKey.ToString()].Add((ICoordinatorServiceCallback)_hashTableCallbacks[callbackSource]);
                        }
                    }

                    System.Console.WriteLine(string.Format("Sub    User:{0} Session:{1} Application-{2} Operation-{3}", stringUserId, callbackSource.GetHashCode(), application, operation));
                }
                catch (Exception exception)
                {
                    //Console Callback could have been disposed in the client
                    System.Console.WriteLine("Subscribe error: {0}", exception.ToString());
                }
            }
        }

        /// <summary>
        /// Runs when a registered channel closes and removes it from every list of its user, then
        /// drops empty lists, an empty user entry and the hashtable entry.
        /// </summary>
        void EventService_Closed(object sender, EventArgs e)
        {
            // The lock covers the whole try statement below, so cleanup cannot interleave with
            // subscription changes or dispatch.
            lock (_dictionaryCallbacksByUser)
            try
            {
                ((ICommunicationObject)sender).Closed -= new EventHandler(EventService_Closed);
                // The sender is the channel itself, so this cast yields the same object stored in
                // the lists.
                ICoordinatorServiceCallback callback = (ICoordinatorServiceCallback)sender;

                ICommunicationObject communicationObject = (ICommunicationObject)callback;
                // Placeholder used when this session has no recorded user; unless some identity
                // has that name, the table pass below finds nothing and only the hashtable entry
                // is removed.
                string stringUserId = "?????";
                if (_dictionaryUserIds.ContainsKey(communicationObject)) 
                {
                    stringUserId = _dictionaryUserIds[communicationObject];
                    _dictionaryUserIds.Remove(communicationObject);

                }

                if (_dictionaryCallbacksByUser.ContainsKey(stringUserId))
                    {
                    // Walks the keys backwards because keys may be removed by index; going down
                    // keeps the indices of keys still to visit valid.
                    for (int count = _dictionaryCallbacksByUser[stringUserId].Count - 1; count >= 0; count--)
                    {
                        string key = _dictionaryCallbacksByUser[stringUserId].Keys[count];
                        List<ICoordinatorServiceCallback> listCallbacks =_dictionaryCallbacksByUser[stringUserId][key];
                        if (listCallbacks.Contains(callback))
                            {
                                listCallbacks.Remove(callback);
                            }
                        // Lists left empty, whether just emptied or already empty, are removed
                        // from the user's keys.
                        if (listCallbacks.Count == 0)
                            {
                                _dictionaryCallbacksByUser[stringUserId].Remove(key);
                            }
                        }
                    // An identity with no keys left is removed entirely.
                    if (_dictionaryCallbacksByUser[stringUserId].Count == 0)
                    {
                        _dictionaryCallbacksByUser.Remove(stringUserId);
                        }
                }

                    // Key and value are the same channel, so finding the value means removal by
                    // that key succeeds.
                    if (_hashTableCallbacks.ContainsValue(callback))
                {
                    _hashTableCallbacks.Remove(callback);
                    }
                System.Console.WriteLine(string.Format("Closed User:{0} Session:{1}", stringUserId, callback.GetHashCode()));
                }
            catch (Exception exception)
                {
                //Console Prompt Callback could have been disposed in the client
                System.Console.WriteLine("Closed error: {0}", exception.Message);
                }
            }

        /// <summary>
        /// Removes the caller's channel from one key's list only; the channel stays in the
        /// hashtable with its Closed handler attached, and an emptied list stays in the table.
        /// </summary>
        public void Unsubscribe(Application application, Operation operation)
        {
            lock (_dictionaryCallbacksByUser)
            {
                try
                {
                ICoordinatorServiceCallback callbackSource = OperationContext.Current.GetCallbackChannel<ICoordinatorServiceCallback>();
                string stringUserId = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;

                StringBuilder stringBuilderKey = new StringBuilder();
                stringBuilderKey.Append(((int)application).ToString(CultureInfo.InvariantCulture));
                stringBuilderKey.Append('|');
                stringBuilderKey.Append(((int)operation).ToString(CultureInfo.InvariantCulture));
                    // If the caller's identity has no entry, this indexer throws
                    // KeyNotFoundException, which the catch below logs.
                    if (_dictionaryCallbacksByUser[stringUserId].ContainsKey(stringBuilderKey.ToString()))
                    {
                        if (_dictionaryCallbacksByUser[stringUserId][stringBuilderKey.ToString()].Contains(callbackSource))
                        {
                            _dictionaryCallbacksByUser[stringUserId][stringBuilderKey.ToString()].Remove(callbackSource);
                        }
                    }
                    System.Console.WriteLine(string.Format("Un-sub User:{0} Session:{1} Application-{2} Operation-{3}", stringUserId, callbackSource.GetHashCode(), application, operation));

                }
                catch (Exception exception)
                {
                    System.Console.WriteLine("Un-sub error: {0}", exception.ToString());
                }
            }
        }

        /// <summary>
        /// Removes the caller's channel from all of its identity's lists and from the hashtable;
        /// the per-session user id entry and any emptied lists stay, and dispatch over an empty
        /// list notifies no one.
        /// </summary>
        public void UnsubscribeAll()
        {
            lock (_dictionaryCallbacksByUser)
            {
                try
                {
                    ICoordinatorServiceCallback callbackSource = OperationContext.Current.GetCallbackChannel<ICoordinatorServiceCallback>();

                    string stringUserId = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;

                    ICommunicationObject communicationObject = (ICommunicationObject)callbackSource;
                    // A new delegate for the same instance method detaches the handler that
                    // Subscribe attached, so a later close of this channel runs no cleanup.
                    communicationObject.Closed -= new EventHandler(EventService_Closed);

                    if (_dictionaryCallbacksByUser.ContainsKey(stringUserId))
                        {
                        // Forward iteration works here because only list contents change, never
                        // the SortedList's keys.
                        for (int count = 0; count < _dictionaryCallbacksByUser[stringUserId].Count; count++)
                        {
                            if (_dictionaryCallbacksByUser[stringUserId].Values[count].Contains(callbackSource))
                            {
                                _dictionaryCallbacksByUser[stringUserId].Values[count].Remove(callbackSource);
                            }
                        }

                        // With the entry gone, a later Subscribe on this channel registers it
                        // again and reattaches the Closed handler.
                        if (_hashTableCallbacks.ContainsKey(callbackSource))
                        {
                            _hashTableCallbacks.Remove(callbackSource);
                    }
                }

                    System.Console.WriteLine(string.Format("Un-subAll User:{0} Session:{1}", stringUserId, callbackSource.GetHashCode()));

                }
                catch (Exception exception)
                {
                    System.Console.WriteLine("Un-subAll error: {0}", exception.ToString());
                }
            }
        }

        //Mapped to the CoordinatorEvent call on the ICoordinatorService interface of the Client
        public void CoordinatorEvent(ref CoordinatorData coordinatorData)
        {
            //Two step operation 1) Copy data to thread data parameter below and 2) Thread coordinatorData object processing
            //   When all Threads Completed 3) Copy data back to coordinatorData object to return function values
            try
            {
                //No Guid Required
                ICoordinatorServiceCallback callbackSource = OperationContext.Current.GetCallbackChannel<ICoordinatorServiceCallback>();
                // Recipients are found through the sender's own identity, not through any field of
                // coordinatorData; a sender with no entry in the table dispatches nothing.
                string stringUserId = OperationContext.Current.ServiceSecurityContext.PrimaryIdentity.Name;

                //The lock is held until the thread below has dispatched the event
                lock (_dictionaryCallbacksByUser)
                if (_dictionaryCallbacksByUser.ContainsKey(stringUserId))
                {
                    //Note: Datasets are marshalled by value not by reference
                    ParameterData parameterData = new ParameterData(callbackSource, coordinatorData, stringUserId);
                    // The worker is started and joined while the lock is held, so dispatch sees a
                    // stable table and the caller waits until every listener has returned or
                    // failed.
                    Thread thread = new Thread(()=>ExecuteCoordinatorEvent(parameterData));
                    thread.Start();
                    thread.Join();

                    //Thread had to finish and data changed, however coordinatorData has no Set Indexers so can      
                    for (int count = coordinatorData.Data.Count; count < parameterData.CoordinatorData.Data.Count; count++)
                    {
                        // Only items past the caller's original count are appended: if Data had 2
                        // items and the returned list has 5, items at indices 2 to 4 are added. If
                        // no listener replaced the object, both sides are the same list and
                        // nothing is copied; a null Data throws and is logged.
                        coordinatorData.Data.Add(parameterData.CoordinatorData.Data[count]);
                    }
                }
            }
            catch (Exception exception)
            {
                System.Console.WriteLine("CoordinatorEvent error: {0}", exception.ToString());
            }
        }

        /// <summary>
        /// Runs on the worker thread from CoordinatorEvent and reads the shared table without
        /// taking the lock itself, relying on the caller holding it until Join returns.
        /// </summary>
        private void ExecuteCoordinatorEvent(object objectCoordinatorData)
        {
            try
            {
                ParameterData parameterData = objectCoordinatorData as ParameterData;

                // Same key format as Subscribe, with invariant-culture digits.
                StringBuilder stringBuilderKey = new StringBuilder();
                stringBuilderKey.Append(((int)parameterData.CoordinatorData.TargetApplication).ToString(CultureInfo.InvariantCulture));
                stringBuilderKey.Append('|');
                stringBuilderKey.Append(((int)parameterData.CoordinatorData.TargetOperation).ToString(CultureInfo.InvariantCulture));

                //Dispatch event to all channels that are listening
                if (_dictionaryCallbacksByUser.ContainsKey(parameterData.UserId))    //Key == First Version with the ID - NO LINQ
                {
                    if (_dictionaryCallbacksByUser[parameterData.UserId].ContainsKey(stringBuilderKey.ToString()))
                    {
                        //Callback possibly disposed (closed)
                        CoordinatorData coordinatorData = parameterData.CoordinatorData;

                        try
                        {
                            // Count is read on each pass, and the lock held by the caller keeps
                            // the list from changing during the loop.
                            for (int i = 0; i < _dictionaryCallbacksByUser[parameterData.UserId][stringBuilderKey.ToString()].Count; i++)
                            {
                                ICoordinatorServiceCallback callbackItem = _dictionaryCallbacksByUser[parameterData.UserId][stringBuilderKey.ToString()][i];

                                // Reference comparison skips the sender's own channel, so the
                                // event goes only to the other subscribers.
                                if (callbackItem != parameterData.Callback)
                                {
                                    // A failing listener, such as a closed channel, is ignored
                                    // here so the rest of the list is still served.
                                    try
                                    {
                                        //Callback possibly disposed (closed)
                                        System.Console.WriteLine(string.Format("Req    User:{0} Session:{1} Application-{2} Operation-{3}", parameterData.UserId, callbackItem.GetHashCode(), parameterData.CoordinatorData.TargetApplication, parameterData.CoordinatorData.TargetOperation));

                                        // Passing by ref lets each listener return updated data,
                                        // and the next listener receives what the previous one
                                        // returned, so additions to Data accumulate along the
                                        // list.
                                        callbackItem.PostCoordinatorEvent(ref coordinatorData);

                                        System.Console.WriteLine(string.Format("ReqOK  User:{0} Session:{1} Application-{2} Operation-{3}", parameterData.UserId, callbackItem.GetHashCode(), parameterData.CoordinatorData.TargetApplication, parameterData.CoordinatorData.TargetOperation));
                                    }
                                    catch { }
                                }
                            }
                        }
                        catch (Exception exception)
                        {
                            System.Console.WriteLine("ExecuteCoordinatorEvent Callback Scan error: {0}", exception.ToString());
                        }

                        // Hands the possibly replaced object back to CoordinatorEvent through the
                        // shared ParameterData.
                        parameterData.CoordinatorData = coordinatorData;
                    }
                }
            }
            catch (Exception exception)
            {
                System.Console.WriteLine("ExecuteCoordinatorEvent error: {0}", exception.ToString());
            }
        }


    }

    /// <summary>
    ///     Boxed parameter to ExecuteCoordinatorEvent() containing the data a new Thread needs to run:
    /// </summary>
    /// <remarks>
    ///     Thread can take only one object parameter.  Box all thread parameter into one class
    /// </remarks>
    public sealed class ParameterData
    {
        #region Member variables

        /// <summary>
        /// The sender's channel, compared by reference during dispatch so it is skipped.
        /// </summary>
        ICoordinatorServiceCallback _callback;
        CoordinatorData _coordinatorData;
        string _stringUserId;

        #endregion

        #region Constructor & Properties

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
        /// Settable so the worker thread can return the object produced by the last listener.
        /// </summary>
        public CoordinatorData CoordinatorData
        {
            get { return _coordinatorData; }
            set { _coordinatorData = value; }
        }

        /// <summary>
        /// Read-only: the identity is fixed in the constructor and used for the table lookup.
        /// </summary>
        public string UserId
        {
            get { return _stringUserId; }
        }

        #endregion
    }

    /// <summary>
    /// Debug-only file logging; calls to its Conditional methods are dropped from callers compiled
    /// without DEBUG.
    /// </summary>
    public static class Log
    {
        #region Member Variables

        private const string LOG_FILE_NAME = "MCSL_" + "02052014" + ".txt";
        /// <summary>
        /// Size limit, in bytes, checked before each write.
        /// </summary>
        private const int FILE_SIZE = 1000000;

        private const string LOG_LINE_TEMPLATE_EXCEPTION = "#{0}  {1}   {2}   {3}";
        private const string LOG_LINE_TEMPLATE = "#{0}  {1}   {2}   {3}";
        /// <summary>
        /// Serializes file access from concurrent sessions.
        /// </summary>
        private static object _lockingObject;
        #endregion

        /// <summary>
        /// Creates the shared locking object of the Log class.
        /// </summary>
        static Log()
        {
            _lockingObject = new object();
        }

        // Delegated file write implementation

        /// <summary>
        /// Write to the log file in the temporary folder
        /// </summary>
        /// <param name="stringToLog"></param>
        [Conditional("DEBUG")]
        public static void LogString(string stringToLog)
        {
            lock (_lockingObject)
            {
                FileInfo tempFile = new FileInfo(Path.Combine(Path.GetTempPath(), LOG_FILE_NAME));

                // Once the file grows past FILE_SIZE bytes it is deleted, then the code waits half
                // a second before recreating it, so the log restarts from empty.
                if (tempFile.Exists && tempFile.Length > FILE_SIZE)
                {
                    tempFile.Delete();
                    Thread.Sleep(500);
                }

                if (!tempFile.Exists)
                {
                    using (FileStream stream = tempFile.Create())
                    {
                        stream.Flush();
                    }
                }

                // AppendText writes at the end, so lines accumulate until the size check next
                // trips.
                using (StreamWriter output = tempFile.AppendText())
                {
                    output.WriteLine(stringToLog);
                    output.Flush();
                }

            }
        }

        /// <summary>
        /// Standard log exception method
        /// </summary>
        /// <param name="ex"></param>
        /// <param name="stringAppCategory"></param>
        [Conditional("DEBUG")]
        public static void LogString(Exception ex, string stringAppCategory)
        {
            string.Format(Log.LOG_LINE_TEMPLATE_EXCEPTION, stringAppCategory, DateTime.Now, System.Environment.UserName.GetHashCode(), ex.ToString());
        }

        /// <summary>
        /// Standard log message method
        /// </summary>
        /// <param name="stringToLog"></param>
        /// <param name="stringAppCategory"></param>
        [Conditional("DEBUG")]
        public static void LogString(string stringToLog, string stringAppCategory)
        {
        }
    }
}
