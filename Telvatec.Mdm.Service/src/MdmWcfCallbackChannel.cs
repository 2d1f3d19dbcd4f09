using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;
using System.ServiceModel;

namespace Telvatec.Mdm.Service
{
    /// <summary>
    /// The callback channel of the calling client session: the same object on every call of that
    /// session, equal only to itself, as the subscriber lists need to find a client again. Mono
    /// hands out a new proxy on each GetCallbackChannel call, and its proxies are not even equal to
    /// themselves, so this keeps one wrapper per open session that compares by reference and hands
    /// every other call on to Mono's proxy.
    /// </summary>
    internal static class MdmWcfCallbackChannel
    {
        private static readonly Dictionary<string, object> _channels = new Dictionary<string, object>();

        public static T Get<T>()
        {
            OperationContext context = OperationContext.Current;
            string session = context.SessionId;
            if (session == null)
            {
                return context.GetCallbackChannel<T>();
            }
            lock (_channels)
            {
                object channel;
                if (!_channels.TryGetValue(session, out channel) || ((ICommunicationObject)channel).State != CommunicationState.Opened)
                {
                    // Channels of ended sessions are dropped whenever a new one is kept.
                    foreach (string ended in _channels.Where(pair => ((ICommunicationObject)pair.Value).State != CommunicationState.Opened).Select(pair => pair.Key).ToList())
                    {
                        _channels.Remove(ended);
                    }
                    channel = new SessionChannel(typeof(T), context.GetCallbackChannel<T>()).GetTransparentProxy();
                    _channels[session] = channel;
                }
                return (T)channel;
            }
        }

        private sealed class SessionChannel : RealProxy, IRemotingTypeInfo
        {
            private readonly object _channel;

            public SessionChannel(Type type, object channel)
                : base(type)
            {
                _channel = channel;
            }

            public string TypeName { get; set; }

            public bool CanCastTo(Type fromType, object o)
            {
                return fromType.IsInstanceOfType(_channel);
            }

            public override IMessage Invoke(IMessage msg)
            {
                IMethodCallMessage call = (IMethodCallMessage)msg;
                try
                {
                    object result;
                    if (call.MethodName == "Equals" && call.ArgCount == 1)
                    {
                        result = ReferenceEquals(GetTransparentProxy(), call.Args[0]);
                    }
                    else if (call.MethodName == "GetHashCode" && call.ArgCount == 0)
                    {
                        result = RuntimeHelpers.GetHashCode(this);
                    }
                    else
                    {
                        result = call.MethodBase.Invoke(_channel, call.Args);
                    }
                    return new ReturnMessage(result, null, 0, call.LogicalCallContext, call);
                }
                catch (TargetInvocationException ex)
                {
                    return new ReturnMessage(ex.InnerException, call);
                }
            }
        }
    }
}
