/*
 * Runs a two-socket TCP link that carries type-tagged packets between a client device and a
 * server, split into ChunkSize pieces each prefixed with a 4-byte length. The static Source flag
 * picks the role: the server listens on both ports, and the client connects to them with the port
 * numbers swapped, so each side's output reaches the other's input. Connect builds the ports once,
 * and SendMesh and SendString queue packets that a background loop writes. Received packets
 * collect in a static queue that Update drains on the main thread into NetworkDataHandlers, which
 * dispatches by type tag.
 */
using UnityEngine;
using System.Net.Sockets;
using System.Net;
using System.Threading.Tasks;
using TMPro;
using Microsoft.MixedReality.Toolkit.SpatialAwareness;
using DesignPatterns;
using DataStructures;
using System.Collections.Generic;
using System;
using System.Linq;
using System.Text;


namespace VELTADOR.MixedReality.Toolkit.Networking
{
    public class TCP_connection : Singleton<TCP_connection>
    {
        private string ip = "";
        /// <summary>
        /// Shared by the nested ports, which read it to choose between connecting and listening;
        /// true means client.
        /// </summary>
        private static bool device = false;
        private TCP_input_port input_port;
        private TCP_output_port output_port;
        private bool connected;
        // Packets come in on socket threads; Update hands them on in the main thread, where meshes may be made
        private static LockFreeQueue<byte[]> received = new LockFreeQueue<byte[]>();
        [SerializeField] public TextMeshProUGUI IP_UI;

        /// <summary>
        /// Both ends must use the same value, because a receiver rejects any piece longer than this
        /// and treats the first shorter piece as the end of a packet.
        /// </summary>
        public static int chunk_size = 1024;

        private TCP_connection() : base() { }
        /// <summary>
        /// Message handler registered in Awake; unlike the IP setter, it updates the label in both
        /// roles.
        /// </summary>
        private void SetIP(IPchangedMessage message)
        {
            IP = message.Data0;
            IP_UI.text = "IP: " + IP;
        }

        public override void Awake()
        {
            base.Awake();
            Singleton<Messenger>.Instance.AddListener<IPchangedMessage>(SetIP);
        }

        private void Update()
        {
            byte[] packet;
            // Drains every queued packet each frame; handling packets here on the main thread lets
            // mesh callbacks create Unity objects.
            while (received.Dequeue(out packet))
            {
                NetworkDataHandlers.HandleNetworkData(packet);
            }
        }
        public string IP
        {
            get
            {
                return ip;
            }
            set
            {
                ip = value;
                // Only the client announces the new address on the console and the label.
                if (device)
                {
                    Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage("[ IP set: " + ip + " ]"));
                    IP_UI.text = "IP: " + ip;
                }

            }
        }

        public string inPort { get { return "10000"; } }
        public string outPort { get { return "11000"; } }

        public static int ChunkSize { get { return chunk_size; } set { chunk_size = value; } }

        public static bool Source { get { return device; } set { device = value; } }

        /// <summary>
        /// Must run before the ports connect, because it fills the handler table and gives each
        /// port its address and port number. On the server, input listens on 10000 and output on
        /// 11000; on the client, input connects to 11000 and output to 10000, which pairs client
        /// output with server input.
        /// </summary>
        public void Init()
        {
            string message = string.Empty;
            if (device)
            {
                message = "[ CLIENT INITIALIZING... ]";
            }
            else
            {
                message = "[ SERVER INITIALIZING... ]";
            }

            NetworkDataHandlers.Init();

            Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage(message));

            input_port = new TCP_input_port();
            output_port = new TCP_output_port();

            input_port.IP = IP;
            output_port.IP = IP;
            if (!device)
            {
                input_port.Port = inPort;
                output_port.Port = outPort;
            }
            else
            {
                input_port.Port = outPort;
                output_port.Port = inPort;
            }
        }


        public void Connect()
        {
            if (connected)
                return;

            // Set before Init, so a second call returns at once even if the first connection
            // attempt later fails.
            connected = true;
            Init();

            input_port.Connect();
            output_port.Connect();
        }

        /// <summary>
        /// Packet layout: a 2-byte type tag, then the 4-byte mesh id that HandleMesh reads, then
        /// the SimpleMeshSerializer bytes of the untransformed shared mesh. Any exception is
        /// reported on the console and gives a false result.
        /// </summary>
        public bool SendMesh(SpatialAwarenessMeshObject mesh)
        {
            bool ok = true;
            try
            {
                List<byte> bytes = new List<byte>();

                // Building packet header
                bytes.AddRange(BitConverter.GetBytes((Int16)NetworkDataType.Mesh));
                bytes.AddRange(BitConverter.GetBytes(mesh.Id));
                bytes.AddRange(SimpleMeshSerializer.Serialize(mesh.Filter.sharedMesh));

                // SendData only queues the pieces and the output loop writes them, so true means
                // queued, not delivered.
                output_port.SendData(bytes.ToArray());
            }
            catch (Exception e)
            {

                Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage("[ ERROR ]:" + "\n" + e.Message));
                ok = false;
            }
            return ok;
        }
        public void SendString(string message)
        {
            List<byte> bytes = new List<byte>();

            // Building packet header
            bytes.AddRange(BitConverter.GetBytes((Int16)NetworkDataType.String));
            bytes.AddRange(Encoding.ASCII.GetBytes(message));

            output_port.SendData(bytes.ToArray());
        }

        /// <summary>
        /// Receiving side of the link: it reassembles length-prefixed pieces into packets and
        /// pushes each packet into the shared received queue.
        /// </summary>
        private class TCP_input_port
        {
            private TcpListener tcp_listener;
            private TcpClient client;
            private bool connected = false, receiving = false;
            public string IP { get; set; }
            public string Port { get; set; }


            public void Connect()
            {
                // Starts connecting without waiting; if the task faults, the message of its inner
                // exception is broadcast to the console.
                _ = ConnectAsync().ContinueWith(task => Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage("[ ERROR ]:" + "\n" + task.Exception.InnerException.Message)), TaskContinuationOptions.OnlyOnFaulted);
            }
            private async Task ConnectAsync()
            {
                if (device)
                {
                    Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage("\t[ INPUT PORT CONNECTING... \tIP:" + IP + "\n\tPort:" + Port + " ]"));
                    client = new TcpClient();

                    // Connecting
                    await client.ConnectAsync(IP, int.Parse(Port));

                    Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage("\t[ INPUT PORT CONNECTED ]"));
                    connected = true;


                    // The read loop runs until disconnection, so it is started on a pool thread.
                    _ = Task.Run(() => Communicate());
                }
                else
                {
                    // Connecting
                    tcp_listener = new TcpListener(IPAddress.Any, int.Parse(Port));
                    tcp_listener.Start();
                    Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage("\t[ SERVER INPUT PORT LISTENING: " + Port + " ]"));
                    // Accepts one client; OnClientConnect then runs the read loop on the accept
                    // callback's thread.
                    tcp_listener.BeginAcceptTcpClient(OnClientConnect, this);
                   
                }
            }

            /// <summary>
            /// While connected, reads frames made of a 4-byte length and that many bytes. Any
            /// length outside 0 to ChunkSize, including the -1 that ReadInt returns at stream end,
            /// closes the client.
            /// </summary>
            private void Communicate()
            {
                var stream = client.GetStream();
                List<byte> packet = new List<byte>();
                while (connected)
                {



                    // A frame is started only once bytes are waiting; the reads inside then block
                    // until the frame is complete.
                    if (stream.DataAvailable)
                    {
                        int payloadSize = ReadInt(stream);

                        if (payloadSize < 0 || payloadSize > ChunkSize)
                        {
                            Debug.Log("[ Invalid payload size: " + payloadSize + " ]");
                            connected = false;
                            client.Close();
                            break;
                        }

                        byte[] buffer = new byte[payloadSize];

                        int i = 0;
                        // Read may return fewer bytes than asked for, so it loops; a zero return
                        // means the peer closed mid-frame.
                        while (i != payloadSize)
                        {
                            int read = stream.Read(buffer, i, payloadSize - i);
                            if (read == 0)
                                break;
                            i += read;
                        }

                        if (i != payloadSize)
                        {
                            Debug.Log("[ Reading mesh failed ]");
                            connected = false;
                            client.Close();
                            break;
                        }
                        // A packet goes out in ChunkSize pieces and ends with the first shorter one
                        packet.AddRange(buffer);
                        // Example with ChunkSize 1024: pieces of 1024, 1024 and 452 bytes give one
                        // 2500-byte packet when the 452-byte piece arrives. A zero-length piece
                        // also ends a packet.
                        if (payloadSize < ChunkSize)
                        {
                            received.Enqueue(packet.ToArray());
                            packet.Clear();
                        }

                    }
                }
            }


            private void OnClientConnect(IAsyncResult result)
            {
                Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage("[ INPUT PORT CONNECTED ]"));
                if (result.IsCompleted)
                {
                    client = tcp_listener.EndAcceptTcpClient(result);

                    if (client != null)
                    {
                        connected = true;
                        Communicate();

                    }
                }

            }

            /// <summary>
            /// Returns the next four bytes as an int, or -1 if the stream ends first, which
            /// Communicate rejects as an invalid size.
            /// </summary>
            private int ReadInt(System.IO.Stream stream)
            {
                byte[] buffer = new byte[4];
                int i = 0;
                while (i != 4)
                {
                    int read = stream.Read(buffer, i, 4 - i);
                    if (read == 0)
                        return -1;
                    i += read;
                }

                return BitConverter.ToInt32(buffer, 0);
            }
        }

        /// <summary>
        /// Sending side: SendData splits a packet into ChunkSize pieces on a lock-free queue, and
        /// Communicate writes each piece with a 4-byte length prefix once a peer is connected.
        /// </summary>
        private class TCP_output_port
        {
            private TcpListener tcp_listener;
            private TcpClient client;
            public string IP { get; set; }
            public string Port { get; set; }
            private bool connected = false, sending = false;
            private byte[] lastPacket;
            /// <summary>
            /// Filled on the caller's thread and drained on the Communicate thread, so packets sent
            /// before a peer connects wait here.
            /// </summary>
            private LockFreeQueue<byte[]> packets = new LockFreeQueue<byte[]>();

            public void Connect()
            {
                _ = ConnectAsync().ContinueWith(task => Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage("[ ERROR ]:" + "\n" + task.Exception.InnerException.Message)), TaskContinuationOptions.OnlyOnFaulted);
            }

            public async Task ConnectAsync()
            {
                if (device)
                {
                    Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage("\t[ OUTPUT PORT CONNECTING... \tIP:" + IP + "\n\tPort:" + Port + " ]"));
                    client = new TcpClient();

                    // Connecting
                    await client.ConnectAsync(IP, int.Parse(Port));

                    Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage("\t[ OUTPUT PORT CONNECTED ]"));
                    connected = true;


                    _ = Task.Run(() => Communicate());

                }
                else
                {
                    // Connecting
                    tcp_listener = new TcpListener(IPAddress.Any, int.Parse(Port));
                    tcp_listener.Start();
                    Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage("\t[ SERVER OUTPUT PORT LISTENING: " + Port + " ]"));
                    tcp_listener.BeginAcceptTcpClient(OnClientConnect, this);
                }
            }

            private void Communicate()
            {
                var stream = client.GetStream();
                // Polls the queue while connected; each piece goes out as its length from
                // BitConverter, then its bytes.
                while (connected)
                {
                    byte[] values;
                    if (packets.Dequeue(out values))
                    {

                        lastPacket = BitConverter.GetBytes(values.Length);

                        stream.Write(lastPacket, 0, lastPacket.Length);

                        stream.Write(values, 0, values.Length);
                        stream.Flush();
                    }
                }
            }

            private void OnClientConnect(IAsyncResult result)
            {
                Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage("[ OUTPUT PORT CONNECTED ]"));
                if (result.IsCompleted)
                {
                    client = tcp_listener.EndAcceptTcpClient(result);


                    if (client != null)
                    {
                        connected = true;
                        Communicate();

                    }
                }

            }
            public void SendData(byte[] buffer)
            {
                try
                {
                    // Example with ChunkSize 1024: 2500 bytes give chunks 2 and remainder 452, so
                    // pieces of 1024, 1024 and 452 bytes are queued. A 2048-byte packet queues
                    // 1024, 1024 and an empty piece, which the receiver needs to end the packet.
                    var chunks = buffer.Length / ChunkSize;
                    var remainder = buffer.Length % ChunkSize;


                    for (int i = 0; i < chunks; i++)
                    {
                        packets.Enqueue(buffer.ToList().GetRange(i * ChunkSize, ChunkSize).ToArray());
                    }

                    packets.Enqueue(buffer.ToList().GetRange(chunks * ChunkSize, remainder).ToArray());
                }
                catch (Exception ex)
                {
                    Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage(ex.Message));
                }

            }

        }
        /// <summary>
        /// Maps the leading 2-byte type tag of a packet to a handler. Init must run before the
        /// first packet arrives; mesh subscribers collect in a multicast delegate that can be added
        /// to before Init.
        /// </summary>
        public class NetworkDataHandlers
        {
            public delegate void MeshCallback(Mesh mesh, int Id);

            delegate void Handler(byte[] data);

            private static Dictionary<Int16, Handler> handlers;

            private static Int16 inputType;
            private static MeshCallback callback_;

            public static void Init()
            {
                handlers = new Dictionary<short, Handler> {
                    {(Int16)NetworkDataType.Mesh, HandleMesh },
                    {(Int16)NetworkDataType.String, HandleString },
                };
            }

            public static void HandleNetworkData(byte[] buffer)
            {


                inputType = BitConverter.ToInt16(buffer, 0);

                Debug.Log((NetworkDataType)inputType);

                // A tag with no registered handler throws KeyNotFoundException; the handler
                // receives the bytes that follow the tag.
                handlers[inputType].Invoke(buffer.Skip(2).ToArray());
            }

            public static void SubscribeToMeshHandler(MeshCallback callback)
            {
                callback_ += callback;
            }

            static void HandleString(byte[] buffer)
            {
                var message = "[ Message: ] " + Encoding.ASCII.GetString(buffer);
                Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage(message));
                Debug.Log(message);
            }

            /// <summary>
            /// Reads the 4-byte id that SendMesh wrote, then deserializes the rest; Deserialize
            /// returns the last mesh section in the data, or null if fewer than 8 bytes remain.
            /// </summary>
            static void HandleMesh(byte[] buffer)
            {
                int id = BitConverter.ToInt32(buffer, 0);
                buffer = buffer.Skip(4).ToArray();
                var mesh = SimpleMeshSerializer.Deserialize(buffer);


                // Nothing happens if no observer has subscribed.
                callback_?.Invoke(mesh, id);
            }

        }

    }
}
