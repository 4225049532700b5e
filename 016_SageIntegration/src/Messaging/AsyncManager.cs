/*
 * Keeps one process-wide registry of asynchronous workers keyed by tracking id, plus a base class
 * that runs work on its own thread. Begin registers the worker through AsyncManager.Current, which
 * makes up a GUID id if none is given, and then runs OnExecute on a new thread. Later requests
 * carrying that id reach the worker's OnProcess through AsyncManager.Process. Remove drops the
 * worker and disposes it. Every access to the registry holds its lock.
 */
using System;
using System.Diagnostics;
using System.Collections.Generic;

using System.Web;
using System.Threading;

using Sage.Common.Syndication;
using Sage.Common.Syndication.Resource;

using Sage.Integration.Messaging.Model;


namespace Sage.Integration.Messaging
{
    //
    // Maintains list of async workers

    public class AsyncManager
    {
        #region Public methods

        public static AsyncManager Current
        {
            get { return _oCurrent; }
        }

        #endregion

        #region Constructors

        protected AsyncManager()
        {
            _oTrackingToWorker = new Dictionary<string, IAsyncWorker>();
        }

        #endregion

        #region Public methods

        /// <summary>
        /// A null or empty id becomes a new GUID string, and the id actually used is returned.
        /// Adding an id that already exists replaces the earlier worker without disposing it.
        /// </summary>
        public string Add(string trackingId, IAsyncWorker worker)
        {
            lock (_oTrackingToWorker)
            {
                //
                // Ensure have tracking id

                if (string.IsNullOrEmpty(trackingId)) trackingId = Guid.NewGuid().ToString();

                //
                // Store in dictionary

                _oTrackingToWorker[trackingId] = worker;
            
                return trackingId;
            }
        }

        /// <summary>
        /// An empty or unknown id is ignored. Disposal happens only when the worker implements
        /// IDisposable.
        /// </summary>
        public void Remove(IRequest request)
        {
            lock (_oTrackingToWorker)
            {
                IAsyncWorker worker;
                string trackingId = GetTrackingId(request);

                if (!string.IsNullOrEmpty(trackingId) && _oTrackingToWorker.TryGetValue(trackingId, out worker))
                {
                    _oTrackingToWorker.Remove(trackingId);

                    IDisposable disposable = worker as IDisposable;

                    if (disposable != null) disposable.Dispose();
                }
            }
        }

        /// <summary>
        /// The lock stays held while the worker processes, so every other Add, Remove or Process
        /// call, for any id, waits. An empty or unknown id throws InvalidOperationException.
        /// </summary>
        public void Process(IRequest request)
        {
            lock (_oTrackingToWorker)
            {
                IAsyncWorker worker;
                string trackingId = GetTrackingId(request);

                if (string.IsNullOrEmpty(trackingId) || !_oTrackingToWorker.TryGetValue(trackingId, out worker))
                    throw new InvalidOperationException();

                worker.Process(request);
            }
        }

        /// <summary>
        /// The URI's TrackingID wins. Otherwise the predicate of the last path segment is used.
        /// </summary>
        private string GetTrackingId(IRequest request)
        {
            string tracking = request.Uri.TrackingID;

            if (string.IsNullOrEmpty(tracking)) tracking = request.Uri.LastPathSegment.Predicate;

            return tracking;
        }

        #endregion

        #region Private fields

        private static AsyncManager  _oCurrent = new AsyncManager();
        private Dictionary<string, IAsyncWorker> _oTrackingToWorker;

        #endregion 
   }

    //
    // This class encapsutes a path based request which is processed asynchronously. 
    //

    public abstract class AsyncWorker : IAsyncWorker
    {
        #region Constructors

        public AsyncWorker(IRequest request, string trackingId)
        {
            _oRequest = request;
            _strTrackingId = trackingId;
            _oEventComplete  = new ManualResetEvent(false);
        }
  
        #endregion

        #region Public properties

        public string TrackingId
        {
            get { return _strTrackingId; }
        }

        public bool IsComplete
        {
            // A zero timeout makes this a non-blocking check.
            get { return _oEventComplete.WaitOne(0); }
        }

        public Exception Exception
        {
            get { return _oException; }
        }

        #endregion

        #region Public methods

        /// <summary>
        /// The id returned by Add replaces the stored one before the thread starts, so TrackingId
        /// is final once Begin returns.
        /// </summary>
        public void Begin()
        {
            //
            // Add to async manger

            _strTrackingId = AsyncManager.Current.Add(_strTrackingId, this);

            //
            // Run task on thread

            Thread thread = new Thread(new ThreadStart(ThreadProc));

            thread.Start();
        }

        /// <summary>
        /// Binds the request to this thread's context. A failure is kept in Exception instead of
        /// escaping the thread, and completion is signalled in finally, so IsComplete becomes true
        /// after success or failure.
        /// </summary>
        private void ThreadProc()
        {
            //
            // Create context for request

            Request.Current = _oRequest;

            try
            {
                OnExecute();
            }
            catch (Exception e)
            {
                _oException = e;
            }
            finally
            {
                //
                // Signal completion

                _oEventComplete.Set();
            }
        }

        #endregion

        #region IAsyncWorker Members

        void IAsyncWorker.Process(IRequest request)
        {
            OnProcess(request);
        }

        #endregion

        #region Protected methods

        protected abstract void OnProcess(IRequest request);
        protected abstract void OnExecute();

        #endregion

        #region Private fields

        private string _strTrackingId;
        private ManualResetEvent _oEventComplete;
        private IRequest _oRequest;
        private Exception _oException;

        #endregion
    }
}
