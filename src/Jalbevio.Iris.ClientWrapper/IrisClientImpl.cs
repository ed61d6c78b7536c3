/*
 * Adapts the core client's parameterless callbacks to IIrisClientImplListener by tagging each with
 * this client's Name before forwarding it. The shorter constructors fill in GroupType.Single,
 * empty credentials, or both, and chain to the full constructor. That constructor passes
 * everything to IrisClientBase and stores the listener. Each override checks Listener for null
 * first, so a client built with a null listener drops its callbacks. Because Listener has a public
 * setter, it can be attached or replaced after construction.
 */
using System;
using Jalbevio.Iris.Client.Core;

namespace Jalbevio.Iris.ClientWrapper
{
    public class IrisClientImpl : IrisClientBase
    {
        public IIrisClientImplListener Listener { get; set; }

        /// <summary>
        /// Without a group type this defaults to GroupType.Single; without credentials it passes empty
        /// strings for username and password.
        /// </summary>
        public IrisClientImpl(String name, String clientType, IIrisClientImplListener listener)
            : this(name, clientType, listener, GroupType.Single, "", "")
        {
        }

        /// <summary>
        /// Takes credentials but no group type, so the group defaults to GroupType.Single.
        /// </summary>
        public IrisClientImpl(String name, String clientType, IIrisClientImplListener listener, string username, string password)
            : this(name, clientType, listener, GroupType.Single, username, password)
        {
        }

        public IrisClientImpl(String name, String clientType, IIrisClientImplListener listener, GroupType groupType)
            : this(name, clientType, listener, groupType, "", "")
        {
        }

        public IrisClientImpl(String name, String clientType, IIrisClientImplListener listener, GroupType groupType, string username, string password)
            : base(name, clientType, groupType, username, password)
        {
            // Assigned only after the base constructor returns, so any callback raised inside that
            // constructor finds Listener null and is dropped.
            Listener = listener;
        }

        public override void OnDeregistered()
        {
            if (Listener != null)
            {
                Listener.OnDeregistered(Name);
            }
        }

        public override void OnError(Error err)
        {
            if (Listener != null)
            {
                Listener.OnError(Name, err);
            }
        }

        public override void OnMessage(Message msg)
        {
            if (Listener != null)
            {
                Listener.OnMessage(Name, msg);
            }
        }

        public override void OnRegistered()
        {
            if (Listener != null)
            {
                Listener.OnRegistered(Name);
            }
        }

        public override void OnEvent(Message message)
        {
            if (Listener != null)
            {
                Listener.OnEvent(Name, message);
            }
        }
    }
}
