using System;
using System.Collections.Concurrent;
using XTRemote.Collections;

namespace XTRemote.Server
{
    /// <summary>
    /// Sends messages through a DataClient one at a time and hands each reply to the callback
    /// given with the message of the same Uid, once. Replies nobody waits for are ignored.
    /// </summary>
    internal sealed class MessageAggregator : IDisposable
    {
        private readonly DataClient client;
        private readonly ConcurrentDictionary<string, Action<MessageResult>> callbacks = new ConcurrentDictionary<string, Action<MessageResult>>();
        private readonly SendQueue queue;

        internal MessageAggregator(DataClient client)
        {
            this.client = client ?? throw new ArgumentNullException(nameof(client));
            queue = new SendQueue(client);
            client.MessageReceived += OnMessageReceived;
        }

        internal void Send(Message message, Action<MessageResult> callback)
        {
            if (message == null) throw new ArgumentNullException(nameof(message));
            if (callback == null) throw new ArgumentNullException(nameof(callback));
            callbacks[message.Uid] = callback;
            queue.Enqueue(message);
        }

        private void OnMessageReceived(DataClient sender, DataMessageReceivedEventArgs args)
        {
            if (args.Message?.Uid != null && callbacks.TryRemove(args.Message.Uid, out Action<MessageResult> callback))
                callback(args.Message);
        }

        public void Dispose()
        {
            client.MessageReceived -= OnMessageReceived;
            callbacks.Clear();
            queue.Dispose();
        }

        private sealed class SendQueue : ProducerConsumerQueue<Message>
        {
            private readonly DataClient client;

            internal SendQueue(DataClient client) => this.client = client;

            /// <summary>
            /// A failed send is logged, so the queue goes on with the next message.
            /// </summary>
            protected override void OnDequeue(Message item)
            {
                try
                {
                    client.SendMessage(item);
                }
                catch (Exception e)
                {
                    Log.Logger.Add(e);
                }
            }
        }
    }
}
