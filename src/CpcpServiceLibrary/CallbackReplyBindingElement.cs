/*
 * Each duplex session channel from the inner listener is wrapped so that a background thread
 * started on open is the only reader of the session. That thread sorts each incoming message into
 * one of two places. A message whose RelatesTo matches the MessageId of a request sent through
 * Send goes to a queue kept for that id. Every other message goes to a shared request queue, which
 * the dispatcher drains through TryReceive, Receive and their async forms. Send and Receive are
 * linked through a thread-static id, so a Receive finds its reply only when it runs on the thread
 * that made the matching Send, right after it.
 */
using System;
using System.Collections.Concurrent;
using System.ServiceModel;
using System.ServiceModel.Channels;
using System.Threading;
using System.Xml;

namespace CpcpServiceLibrary
{
    //
    // Mono's WCF dispatcher hands a client's reply to a callback (a request that the service sends back to the
    // client, such as appReceiveDataCallback) to the service as if it were a new request, and the callback waits
    // until it times out. Under Mono the start puts this element on top of the endpoint's binding: each session
    // channel is read by one pump that hands callback replies to the callbacks waiting for them and everything
    // else to the dispatcher.
    //
    internal class CallbackReplyBindingElement : BindingElement
    {
        /// <summary>
        /// The element holds no settings, so a fresh instance is a complete copy.
        /// </summary>
        public override BindingElement Clone()
        {
            return new CallbackReplyBindingElement();
        }

        public override T GetProperty<T>(BindingContext context)
        {
            return context.GetInnerProperty<T>();
        }

        /// <summary>
        /// Only IDuplexSessionChannel is accepted, and the inner stack must be able to build it
        /// too; this keeps the cast in BuildChannelListener valid, since Listener only implements
        /// IChannelListener&lt;IDuplexSessionChannel&gt;.
        /// </summary>
        public override bool CanBuildChannelListener<TChannel>(BindingContext context)
        {
            return typeof(TChannel) == typeof(IDuplexSessionChannel) && context.CanBuildInnerChannelListener<TChannel>();
        }

        public override IChannelListener<TChannel> BuildChannelListener<TChannel>(BindingContext context)
        {
            // A Binding implements IDefaultCommunicationTimeouts, so the listener and its channels
            // take their default send and receive timeouts from the endpoint's binding.
            return (IChannelListener<TChannel>)new Listener(context.BuildInnerChannelListener<IDuplexSessionChannel>(), context.Binding);
        }

        /// <summary>
        /// Forwards every listener operation to the inner listener and wraps each accepted channel;
        /// it keeps no state of its own.
        /// </summary>
        private class Listener : ChannelListenerBase<IDuplexSessionChannel>
        {
            private readonly IChannelListener<IDuplexSessionChannel> inner;

            public Listener(IChannelListener<IDuplexSessionChannel> inner, IDefaultCommunicationTimeouts timeouts) : base(timeouts)
            {
                this.inner = inner;
            }

            public override Uri Uri
            {
                get { return inner.Uri; }
            }

            public override T GetProperty<T>()
            {
                return inner.GetProperty<T>();
            }

            private IDuplexSessionChannel Wrap(IDuplexSessionChannel channel)
            {
                // A null from the inner listener (no channel accepted) stays null instead of being
                // wrapped.
                return channel == null ? null : new Channel(this, channel);
            }

            protected override IDuplexSessionChannel OnAcceptChannel(TimeSpan timeout)
            {
                return Wrap(inner.AcceptChannel(timeout));
            }

            protected override IAsyncResult OnBeginAcceptChannel(TimeSpan timeout, AsyncCallback callback, object state)
            {
                // The inner IAsyncResult is handed back as is; OnEndAcceptChannel passes it to the
                // inner EndAcceptChannel and wraps there, so sync and async accepts both yield
                // wrapped channels.
                return inner.BeginAcceptChannel(timeout, callback, state);
            }

            protected override IDuplexSessionChannel OnEndAcceptChannel(IAsyncResult result)
            {
                return Wrap(inner.EndAcceptChannel(result));
            }

            protected override bool OnWaitForChannel(TimeSpan timeout)
            {
                return inner.WaitForChannel(timeout);
            }

            protected override IAsyncResult OnBeginWaitForChannel(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return inner.BeginWaitForChannel(timeout, callback, state);
            }

            protected override bool OnEndWaitForChannel(IAsyncResult result)
            {
                return inner.EndWaitForChannel(result);
            }

            protected override void OnOpen(TimeSpan timeout)
            {
                inner.Open(timeout);
            }

            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return inner.BeginOpen(timeout, callback, state);
            }

            protected override void OnEndOpen(IAsyncResult result)
            {
                inner.EndOpen(result);
            }

            protected override void OnClose(TimeSpan timeout)
            {
                inner.Close(timeout);
            }

            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return inner.BeginClose(timeout, callback, state);
            }

            protected override void OnEndClose(IAsyncResult result)
            {
                inner.EndClose(result);
            }

            protected override void OnAbort()
            {
                inner.Abort();
            }
        }

        private class Channel : ChannelBase, IDuplexSessionChannel
        {
            /// <summary>
            /// An out parameter cannot be expressed with Func, so this delegate type lets
            /// TryReceive be run through BeginInvoke and EndInvoke.
            /// </summary>
            private delegate bool TryReceiveHandler(TimeSpan timeout, out Message message);

            // The callback request that this thread sent last, whose reply its next Receive waits for
            [ThreadStatic]
            private static UniqueId awaited;

            private readonly IDuplexSessionChannel inner;
            /// <summary>
            /// Messages meant for the dispatcher; the pump completes adding when it stops, which
            /// lets a blocked TryTake return and marks the end of the session.
            /// </summary>
            private readonly BlockingCollection<Message> requests = new BlockingCollection<Message>();
            /// <summary>
            /// One queue per outgoing request, keyed by its MessageId; Send adds the entry and
            /// Receive removes it, whether or not a reply came.
            /// </summary>
            private readonly ConcurrentDictionary<UniqueId, BlockingCollection<Message>> replies =
                new ConcurrentDictionary<UniqueId, BlockingCollection<Message>>();
            /// <summary>
            /// The exception that stopped the pump; it is written before requests is completed, so
            /// TryReceive sees it once the queue is both completed and empty.
            /// </summary>
            private Exception failure;

            public Channel(ChannelManagerBase manager, IDuplexSessionChannel inner) : base(manager)
            {
                this.inner = inner;
            }

            public EndpointAddress LocalAddress
            {
                get { return inner.LocalAddress; }
            }

            public EndpointAddress RemoteAddress
            {
                get { return inner.RemoteAddress; }
            }

            public Uri Via
            {
                get { return inner.Via; }
            }

            public IDuplexSession Session
            {
                get { return inner.Session; }
            }

            public override T GetProperty<T>()
            {
                return inner.GetProperty<T>();
            }

            private static int Milliseconds(TimeSpan timeout)
            {
                // Example: TimeSpan.MaxValue has far more than int.MaxValue milliseconds and
                // becomes Timeout.Infinite (-1), while 2.5 seconds becomes 2500.
                return timeout.TotalMilliseconds >= int.MaxValue ? Timeout.Infinite : (int)timeout.TotalMilliseconds;
            }

            // Reads the session until it ends or idles out, as Mono's dispatcher does: replies to waiting callbacks
            // go to them, the rest to the dispatcher
            private void Pump()
            {
                try
                {
                    Message message;
                    // The loop ends when no message arrives within DefaultReceiveTimeout
                    // (TryReceive returns false) or when the session ends (a null message).
                    while (inner.TryReceive(DefaultReceiveTimeout, out message) && message != null)
                    {
                        BlockingCollection<Message> waiting;
                        // A reply whose id has no entry, because Receive already removed it or it
                        // was never registered, goes to requests like any other message.
                        if (message.Headers.RelatesTo != null && replies.TryGetValue(message.Headers.RelatesTo, out waiting))
                        {
                            waiting.Add(message);
                        }
                        else
                        {
                            requests.Add(message);
                        }
                    }
                }
                catch (Exception e)
                {
                    // The exception is stored instead of rethrown because an unhandled exception
                    // on this background thread would end the process; TryReceive throws it on the
                    // dispatcher's side.
                    failure = e;
                }
                // Runs however the loop ended, so waiting TryTake calls return and WaitForMessage
                // sees IsCompleted.
                requests.CompleteAdding();
            }

            public void Send(Message message, TimeSpan timeout)
            {
                // Only outgoing requests (no RelatesTo) that carry a MessageId get a reply queue;
                // replies that the service sends to client requests pass straight through.
                if (message.Headers.RelatesTo == null && message.Headers.MessageId != null)
                {
                    // The entry is created before the message goes out, so a reply that arrives
                    // before inner.Send returns still finds its queue.
                    replies[message.Headers.MessageId] = new BlockingCollection<Message>();
                    // Set on the caller's thread; the next Receive on the same thread reads it.
                    awaited = message.Headers.MessageId;
                }
                inner.Send(message, timeout);
            }

            public void Send(Message message)
            {
                Send(message, DefaultSendTimeout);
            }

            public IAsyncResult BeginSend(Message message, TimeSpan timeout, AsyncCallback callback, object state)
            {
                // Async sends register no reply queue, so replies to them arrive through requests.
                return inner.BeginSend(message, timeout, callback, state);
            }

            public IAsyncResult BeginSend(Message message, AsyncCallback callback, object state)
            {
                return inner.BeginSend(message, callback, state);
            }

            public void EndSend(IAsyncResult result)
            {
                inner.EndSend(result);
            }

            public bool TryReceive(TimeSpan timeout, out Message message)
            {
                if (requests.TryTake(out message, Milliseconds(timeout)))
                {
                    return true;
                }
                // The failure is thrown only after the queue is completed and drained, so messages
                // read before the failure are still delivered first.
                if (requests.IsCompleted && failure != null)
                {
                    throw failure;
                }
                return false;
            }

            public Message Receive(TimeSpan timeout)
            {
                Message message;
                // Read and cleared at once, so a Send is matched with only the next Receive; any
                // later Receive on this thread reads from requests.
                UniqueId reply = awaited;
                BlockingCollection<Message> waiting;
                awaited = null;
                if (reply != null && replies.TryGetValue(reply, out waiting))
                {
                    bool taken = waiting.TryTake(out message, Milliseconds(timeout));
                    // The entry goes even on timeout; a reply that comes later finds no entry, and
                    // the pump puts it in requests.
                    replies.TryRemove(reply, out waiting);
                    if (taken)
                    {
                        return message;
                    }
                }
                else if (TryReceive(timeout, out message))
                {
                    return message;
                }
                // Reached when the awaited reply did not come in time or no request arrived in
                // time; a Receive that awaits a reply never falls back to requests.
                throw new TimeoutException("No message within " + timeout);
            }

            public Message Receive()
            {
                return Receive(DefaultReceiveTimeout);
            }

            public IAsyncResult BeginTryReceive(TimeSpan timeout, AsyncCallback callback, object state)
            {
                Message message;
                TryReceiveHandler handler = TryReceive;
                // BeginInvoke runs TryReceive on a thread-pool thread; the out argument here is a
                // placeholder, and the real message comes back through EndTryReceive.
                return handler.BeginInvoke(timeout, out message, callback, state);
            }

            public bool EndTryReceive(IAsyncResult result, out Message message)
            {
                // AsyncResult.AsyncDelegate returns the delegate that BeginInvoke ran, so
                // EndInvoke can be called without storing it in a field.
                TryReceiveHandler handler = (TryReceiveHandler)((System.Runtime.Remoting.Messaging.AsyncResult)result).AsyncDelegate;
                return handler.EndInvoke(out message, result);
            }

            public IAsyncResult BeginReceive(TimeSpan timeout, AsyncCallback callback, object state)
            {
                // Receiving reuses the TryReceive path; EndReceive turns a false result into a
                // TimeoutException.
                return BeginTryReceive(timeout, callback, state);
            }

            public IAsyncResult BeginReceive(AsyncCallback callback, object state)
            {
                return BeginTryReceive(DefaultReceiveTimeout, callback, state);
            }

            public Message EndReceive(IAsyncResult result)
            {
                Message message;
                if (!EndTryReceive(result, out message))
                {
                    throw new TimeoutException("No message received");
                }
                return message;
            }

            public bool WaitForMessage(TimeSpan timeout)
            {
                // Polls until a message is queued or the queue is completed, so after the session
                // ends a caller still gets true and then sees the end or the failure through
                // TryReceive.
                return SpinWait.SpinUntil(() => requests.Count > 0 || requests.IsCompleted, timeout);
            }

            public IAsyncResult BeginWaitForMessage(TimeSpan timeout, AsyncCallback callback, object state)
            {
                Func<TimeSpan, bool> handler = WaitForMessage;
                return handler.BeginInvoke(timeout, callback, state);
            }

            public bool EndWaitForMessage(IAsyncResult result)
            {
                return ((Func<TimeSpan, bool>)((System.Runtime.Remoting.Messaging.AsyncResult)result).AsyncDelegate).EndInvoke(result);
            }

            protected override void OnOpen(TimeSpan timeout)
            {
                inner.Open(timeout);
                // The pump starts only once the inner channel has opened; there is one pump thread
                // per channel, and being a background thread it does not keep the process alive.
                new Thread(Pump) { IsBackground = true }.Start();
            }

            protected override IAsyncResult OnBeginOpen(TimeSpan timeout, AsyncCallback callback, object state)
            {
                Action<TimeSpan> handler = OnOpen;
                // The async open runs the synchronous OnOpen on a thread-pool thread, and
                // OnEndOpen collects its result.
                return handler.BeginInvoke(timeout, callback, state);
            }

            protected override void OnEndOpen(IAsyncResult result)
            {
                ((Action<TimeSpan>)((System.Runtime.Remoting.Messaging.AsyncResult)result).AsyncDelegate).EndInvoke(result);
            }

            protected override void OnClose(TimeSpan timeout)
            {
                // Closing the inner channel ends the pump's pending read, by a null message or an
                // exception, and the pump then completes requests.
                inner.Close(timeout);
            }

            protected override IAsyncResult OnBeginClose(TimeSpan timeout, AsyncCallback callback, object state)
            {
                return inner.BeginClose(timeout, callback, state);
            }

            protected override void OnEndClose(IAsyncResult result)
            {
                inner.EndClose(result);
            }

            protected override void OnAbort()
            {
                inner.Abort();
            }
        }
    }
}
