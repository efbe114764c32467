/*
 * Defines the sink interfaces and a Logger that forwards each call notification to every
 * registered ILoggable, such as a Journaler, through one multicast delegate per notification kind.
 * Sinks are called in the order they were added, and notifications are dropped while no sink is
 * registered.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Collections.Generic;

namespace DraveVia
{
    /// <summary>
    /// Values that write their own XML content into a journal argument, as JournalArrayObject does.
    /// </summary>
    internal interface IJournible
    {
        void ReadXml(JournalXmlReader reader);
        void WriteXml(System.Xml.XmlWriter writer, Journaler journaler);
    }

    /// <summary>
    /// Enter and leave notifications for plain and frustum calls; Journaler uses parent to key its
    /// per-object state.
    /// </summary>
    internal interface ILoggable
    {
        void FunctionEnter(object parent, MethodBase method, params Object[] args);
        void FrustumFunctionEnter(object parent, MethodBase method);
        void FrustumFunctionCall(object parent, MethodBase method, params Object[] args);
        void FunctionLeave(object parent, MethodBase method, Object retVal, params Object[] args);
        void FrustumFunctionLeave(object parent, MethodBase method, Object retVal, params Object[] args);
    }

    internal class Logger
    {
        private List<ILoggable> activeLogs = new List<ILoggable>();
        private delegate void FunctionEnterArgsDelegate(object parent, MethodBase method, params Object[] args);
        private delegate void FunctionEnterDelegate(object parent, MethodBase method);
        private delegate void FunctionLeaveDelegate(object parent, MethodBase method, Object retVal, params Object[] args);
        private FunctionEnterArgsDelegate functionEnter;
        private FunctionEnterDelegate frustumFunctionEnter;
        private FunctionEnterArgsDelegate frustumFunctionCall;
        private FunctionLeaveDelegate functionLeave;
        private FunctionLeaveDelegate frustumFunctionLeave;
        /// <summary>
        /// Guards every dispatch: the delegates are null until a sink is added, and invoking a null
        /// delegate would throw.
        /// </summary>
        private bool IsActive { get; set; }

        public Logger()
        {
            this.IsActive = false;
        }
        /// <summary>
        /// Throws if the sink is already registered; otherwise appends each of its five callbacks
        /// to the matching multicast delegate.
        /// </summary>
        public void Add(ILoggable loggable)
        {
            if (this.activeLogs.Contains(loggable))
            {
                throw new Exception("Already logging to " + loggable.ToString());
            }
            this.activeLogs.Add(loggable);
            this.functionEnter += loggable.FunctionEnter;
            this.frustumFunctionEnter += loggable.FrustumFunctionEnter;
            this.frustumFunctionCall += loggable.FrustumFunctionCall;
            this.functionLeave += loggable.FunctionLeave;
            this.frustumFunctionLeave += loggable.FrustumFunctionLeave;
            this.IsActive = true;
        }
        /// <summary>
        /// Throws if the sink is not registered; removes its callbacks and marks the Logger
        /// inactive once no sink remains, since the delegates are then null.
        /// </summary>
        public void Remove(ILoggable loggable)
        {
            if (!this.activeLogs.Contains(loggable))
            {
                throw new Exception("Not currently logging to " + loggable.ToString());
            }
            this.functionEnter -= loggable.FunctionEnter;
            this.frustumFunctionEnter -= loggable.FrustumFunctionEnter;
            this.frustumFunctionCall -= loggable.FrustumFunctionCall;
            this.functionLeave -= loggable.FunctionLeave;
            this.frustumFunctionLeave -= loggable.FrustumFunctionLeave;
            this.activeLogs.Remove(loggable);
            if (this.activeLogs.Count == 0)
            {
                this.IsActive = false;
            }
        }
        /// <summary>
        /// Each dispatch method invokes every registered sink's callback in registration order; an
        /// exception from one sink stops the ones after it.
        /// </summary>
        public void FunctionEnter(object parent, MethodBase method, params Object[] args)
        {
            if (this.IsActive)
            {
                this.functionEnter(parent, method, args);
            }
        }
        public void FrustumFunctionEnter(object parent, MethodBase method)
        {
            if (this.IsActive)
            {
                this.frustumFunctionEnter(parent, method);
            }
        }
        public void FrustumFunctionCall(object parent, MethodBase method, params Object[] args)
        {
            if (this.IsActive)
            {
                this.frustumFunctionCall(parent, method, args);
            }
        }
        public void FunctionLeave(object parent, MethodBase method, Object retVal, params Object[] args)
        {
            if (this.IsActive)
            {
                this.functionLeave(parent, method, retVal, args);
            }
        }
        public void FrustumFunctionLeave(object parent, MethodBase method, Object retVal, params Object[] args)
        {
            if (this.IsActive)
            {
                this.frustumFunctionLeave(parent, method, retVal, args);
            }
        }
    }

    /// <summary>
    /// Gives the task count for which Journaler opens one in-memory writer per task.
    /// </summary>
    internal interface IMultipleTasks
    {
        int NumberOfTasks { get; }
    }
}
