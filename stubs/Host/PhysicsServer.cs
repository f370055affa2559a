// Stand-in for the PhysicsServer host (Agilent.Physics.PhysicsServer). It serves a request the way the host
// does: raises NewRequest, builds the algorithm with the builder the factory registered under the request
// name, registers the client's complete handler, runs Execute then FireComplete, and hands back what the
// client received. Tests and the example program use it.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace Agilent.Physics
{
    public class NewRequestEventArgs : EventArgs
    {
        public NewRequestEventArgs(IPhysicsParameters parameters)
        {
            Parameters = parameters;
        }

        public IPhysicsParameters Parameters { get; private set; }
    }

    public partial class PhysicsServer
    {
        public delegate void NewRequestEventHandler(object sender, NewRequestEventArgs args);

        /// <summary>Raised before each request is executed.</summary>
        public event NewRequestEventHandler NewRequest;

        /// <summary>Whether the host runs several request queues.</summary>
        public static bool MultiQueueEnabled { get; set; }

        private readonly Dictionary<Guid, AbortHandler> m_RunningRequests = new Dictionary<Guid, AbortHandler>();

        private PhysicsAlgorithmBuilder GetBuilder(string requestName)
        {
            Hashtable builders = SAHardwareControlFactory.Instance.AlgorithmBuilders;
            PhysicsAlgorithmBuilder builder = builders == null ? null : builders[requestName] as PhysicsAlgorithmBuilder;
            if (builder == null)
            {
                throw new ArgumentException("Unknown request: " + requestName);
            }
            return builder;
        }

        /// <summary>The algorithm that serves client requests of this name.</summary>
        public IPhysicsAlgorithm GetAlgorithm(string requestName)
        {
            return RememberRequestName(GetBuilder(requestName).ConstructAlgorithm(this), requestName);
        }

        public IPhysicsAlgorithm InitializeAlgorithmForInternalUse(string requestName)
        {
            return GetBuilder(requestName).ConstructAlgorithmForInternalUse(this, null);
        }

        /// <summary>Serves one request for a client and returns the complete event arguments it received.</summary>
        public object Serve(string requestName, IPhysicsParameters parameters)
        {
            return Serve(GetAlgorithm(requestName), parameters);
        }

        public object Serve(IPhysicsAlgorithm algorithm, IPhysicsParameters parameters)
        {
            if (parameters.Guid == Guid.Empty)
            {
                parameters.Guid = Guid.NewGuid();
            }
            ClientHandler client = new ClientHandler();
            Delegate handler = Register(algorithm, "AddCompleteEventHandler", client, parameters.Guid);

            PhysicsAlgorithm physicsAlgorithm = algorithm as PhysicsAlgorithm;
            AbortHandler abortHandler = new AbortHandler();
            lock (m_RunningRequests)
            {
                m_RunningRequests[parameters.Guid] = abortHandler;
            }
            try
            {
                using (PhysicsAlgorithm.Lock())
                {
                    if (physicsAlgorithm != null)
                    {
                        physicsAlgorithm.m_currentAbortHandler = abortHandler;
                        physicsAlgorithm.SyncWithHWRequired = true;
                        physicsAlgorithm.ClearErrorInfo();
                    }
                    parameters.Algorithm = algorithm;
                    NewRequest?.Invoke(this, new NewRequestEventArgs(parameters));
                    algorithm.Execute(parameters);
                    PhysicsAlgorithm.m_PreviousAlgorithm = algorithm;
                    algorithm.FireComplete();
                }
            }
            finally
            {
                lock (m_RunningRequests)
                {
                    m_RunningRequests.Remove(parameters.Guid);
                }
                Unregister(algorithm, "RemoveCompleteEventHandler", handler, parameters.Guid);
            }
            return client.Received;
        }

        /// <summary>Previews a request's settings without executing it.</summary>
        public EventArgs Preview(string requestName, IPhysicsParameters parameters)
        {
            return GetAlgorithm(requestName).PreviewSettings(parameters);
        }

        /// <summary>A client's abort of its request.</summary>
        public void Abort(string requestName, IPhysicsParameters parameters)
        {
            GetAlgorithm(requestName).Abort(parameters);
        }

        /// <summary>Raised when an algorithm has taken a client's abort.</summary>
        public event NewRequestEventHandler RequestAborted;

        public void OnRequestAborted(IPhysicsAlgorithm algorithm, IPhysicsParameters parameters)
        {
            RequestAborted?.Invoke(algorithm, new NewRequestEventArgs(parameters));
        }

        /// <summary>Raises the abort flag of the executing request made with these parameters.</summary>
        public void AbortParameter(IPhysicsParameters parameters)
        {
            lock (m_RunningRequests)
            {
                foreach (KeyValuePair<Guid, AbortHandler> running in m_RunningRequests)
                {
                    if (parameters == null || running.Key == parameters.Guid)
                    {
                        running.Value.RequestAbort();
                    }
                }
            }
        }

        /// <summary>
        /// Registers a client handler, typed as the algorithm's own (object sender, object args) delegate,
        /// through the algorithm's Add...EventHandler(handler, guid) method.
        /// </summary>
        public static Delegate Register(object algorithm, string addMethodName, ClientHandler client, Guid guid)
        {
            MethodInfo add = FindHandlerMethod(algorithm, addMethodName);
            if (add == null)
            {
                return null;
            }
            Type handlerType = add.GetParameters()[0].ParameterType;
            Delegate handler = Delegate.CreateDelegate(handlerType, client, typeof(ClientHandler).GetMethod("Receive"));
            add.Invoke(algorithm, new object[] { handler, guid });
            return handler;
        }

        public static void Unregister(object algorithm, string removeMethodName, Delegate handler, Guid guid)
        {
            MethodInfo remove = FindHandlerMethod(algorithm, removeMethodName);
            if (remove != null && handler != null)
            {
                remove.Invoke(algorithm, new object[] { handler, guid });
            }
        }

        private static MethodInfo FindHandlerMethod(object algorithm, string name)
        {
            foreach (MethodInfo method in algorithm.GetType().GetMethods())
            {
                ParameterInfo[] parameters = method.GetParameters();
                if (method.Name == name && parameters.Length == 2 &&
                    typeof(Delegate).IsAssignableFrom(parameters[0].ParameterType) && parameters[1].ParameterType == typeof(Guid))
                {
                    return method;
                }
            }
            return null;
        }

        /// <summary>A client's event sink: keeps every event argument it receives.</summary>
        public class ClientHandler
        {
            private readonly List<object> m_AllReceived = new List<object>();

            public object Received { get; private set; }

            public List<object> AllReceived
            {
                get { lock (m_AllReceived) { return new List<object>(m_AllReceived); } }
            }

            public void Receive(object sender, object args)
            {
                lock (m_AllReceived)
                {
                    Received = args;
                    m_AllReceived.Add(args);
                }
            }
        }
    }
}
