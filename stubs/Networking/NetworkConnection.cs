// Stand-in for UNet's connection and transport (UnityEngine.Networking): one TCP socket on 127.0.0.1 per peer,
// every frame held back Transport.latency seconds before it is written, all channels reliable and ordered.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net.Sockets;
using System.Threading;

namespace UnityEngine.Networking
{
    public class NetworkConnection
    {
        private readonly Transport transport;
        internal readonly Dictionary<short, NetworkMessageDelegate> handlers;

        internal NetworkConnection(int connectionId, TcpClient socket, Dictionary<short, NetworkMessageDelegate> handlers)
        {
            this.connectionId = connectionId;
            this.handlers = handlers;
            transport = new Transport(socket);
        }

        public int connectionId { get; }
        public bool isReady { get; internal set; }
        public bool isConnected => !transport.closed;

        public virtual bool SendByChannel(short msgType, MessageBase msg, int channelId)
        {
            NetworkWriter writer = new NetworkWriter();
            writer.StartMessage(msgType);
            msg.Serialize(writer);
            writer.FinishMessage();
            return SendWriter(writer, channelId);
        }

        public virtual bool SendWriter(NetworkWriter writer, int channelId) => SendBytes(writer.AsArray(), writer.Position, channelId);

        public virtual bool SendBytes(byte[] bytes, int numBytes, int channelId) => TransportSend(bytes, numBytes, channelId, out _);

        /// <summary>
        /// channelId is ignored here: every frame goes down one TCP stream, whereas UNet sends it
        /// with the quality of service configured for that channel.
        /// </summary>
        public virtual bool TransportSend(byte[] bytes, int numBytes, int channelId, out byte error)
        {
            error = 0;
            if (transport.closed)
            {
                error = 6; // UNet's WrongConnection
                return false;
            }
            transport.Send(bytes.AsSpan(0, numBytes).ToArray());
            return true;
        }

        public void Disconnect() => transport.Close();

        /// <summary>
        /// Hands each frame that arrived to its handler; returns false once the other side has closed and every
        /// frame before that was handled.
        /// </summary>
        internal bool Deliver()
        {
            while (transport.incoming.TryDequeue(out byte[] frame))
            {
                if (frame == null) return false;
                short msgType = BitConverter.ToInt16(frame, 2);
                if (!handlers.TryGetValue(msgType, out NetworkMessageDelegate handler))
                {
                    Debug.Log($"[net] message type {msgType} has no handler; dropped");
                    continue;
                }
                NetworkMessage message = new NetworkMessage { conn = this, reader = new NetworkReader(frame.AsSpan(4).ToArray()) };
                try
                {
                    handler(message);
                }
                catch (Exception e)
                {
                    Debug.LogException(e);
                }
            }
            return true;
        }

        public override string ToString() => $"connection {connectionId}";

        private sealed class Transport
        {
            private readonly BlockingCollection<(double due, byte[] frame)> outgoing = new BlockingCollection<(double, byte[])>();
            private readonly TcpClient socket;
            private readonly NetworkStream stream;
            internal readonly ConcurrentQueue<byte[]> incoming = new ConcurrentQueue<byte[]>();
            internal volatile bool closed;

            internal Transport(TcpClient socket)
            {
                this.socket = socket;
                socket.NoDelay = true;
                stream = socket.GetStream();
                new Thread(SendLoop) { IsBackground = true }.Start();
                new Thread(ReceiveLoop) { IsBackground = true }.Start();
            }

            internal void Send(byte[] frame) => Enqueue(frame);

            /// <summary>The close is held back like a frame, so what was sent before it still arrives.</summary>
            internal void Close()
            {
                closed = true;
                Enqueue(null);
            }

            private void Enqueue(byte[] frame)
            {
                try
                {
                    outgoing.Add((NetworkTransport.time + NetworkTransport.latency, frame));
                }
                catch (InvalidOperationException)
                {
                    // The socket is already gone.
                }
            }

            private void SendLoop()
            {
                try
                {
                    foreach ((double due, byte[] frame) in outgoing.GetConsumingEnumerable())
                    {
                        double wait = due - NetworkTransport.time;
                        if (wait > 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
                        if (frame == null) break;
                        stream.Write(frame);
                    }
                }
                catch (IOException)
                {
                }
                catch (ObjectDisposedException)
                {
                }
                outgoing.CompleteAdding();
                socket.Close();
            }

            private void ReceiveLoop()
            {
                try
                {
                    byte[] header = new byte[4];
                    while (true)
                    {
                        stream.ReadExactly(header);
                        byte[] frame = new byte[4 + BitConverter.ToUInt16(header, 0)];
                        header.CopyTo(frame, 0);
                        stream.ReadExactly(frame, 4, frame.Length - 4);
                        incoming.Enqueue(frame);
                    }
                }
                catch (Exception e) when (e is IOException || e is ObjectDisposedException || e is EndOfStreamException)
                {
                }
                closed = true;
                incoming.Enqueue(null);
                Close();
            }
        }
    }

    public static class NetworkTransport
    {
        /// <summary>Seconds every frame is held back before it is written.</summary>
        public static float latency = 0.05f;

        private static readonly Stopwatch clock = Stopwatch.StartNew();

        /// <summary>Real seconds since start, the clock frames are held back by.</summary>
        public static double time => clock.Elapsed.TotalSeconds;
    }
}
