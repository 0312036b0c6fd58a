/*
 * Runs two TCP_connection objects against each other over loopback and checks three things:
 * strings reach the console, and meshes reach the spatial awareness system as an added event
 * followed by an updated event. A second test uses raw listeners in place of the editor. It checks
 * how the device reports a refused connection and how it treats a length prefix that is split
 * across writes or too large. Anything that arrives on a socket is checked only after frames have
 * run, through RunFramesUntil, because the scripts hand it on in Update.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Microsoft.MixedReality.Toolkit;
using Microsoft.MixedReality.Toolkit.SpatialAwareness;
using TMPro;
using UnityEngine;
using VELTADOR.MixedReality.Toolkit.Networking;
using VELTADOR.MixedReality.Toolkit.SpatialAwareness;
using Xunit;

public class LinkTests
{
    class MeshEvents : IMixedRealitySpatialAwarenessObservationHandler
    {
        /// <summary>
        /// Each event is stored with the id of the thread that raised it, so the test can check
        /// that mesh events come from the thread that runs the frames.
        /// </summary>
        public readonly ConcurrentQueue<(string Kind, int Id, SpatialAwarenessMeshObject Mesh, int Thread)> Seen = new ConcurrentQueue<(string, int, SpatialAwarenessMeshObject, int)>();

        public void OnObservationAdded(MixedRealitySpatialAwarenessEventData eventData) => Seen.Enqueue(("added", eventData.Id, eventData.SpatialObject, Environment.CurrentManagedThreadId));
        public void OnObservationUpdated(MixedRealitySpatialAwarenessEventData eventData) => Seen.Enqueue(("updated", eventData.Id, eventData.SpatialObject, Environment.CurrentManagedThreadId));
    }

    // The editor listens on the fixed ports for the life of the process; the device is the scene's connection.
    [Fact]
    public void DeviceAndEditorExchangeStringsAndMeshes()
    {
        var console = Scene.NewConsole();
        var events = new MeshEvents();
        var spatialAwarenessSystem = new MixedRealitySpatialAwarenessSystem();
        spatialAwarenessSystem.Register(events);
        var device = Scene.Connection();
        var editor = new GameObject().AddComponent<TCP_connection>();
        editor.IP_UI = editor.gameObject.AddComponent<TextMeshProUGUI>();

        // The target observer gets a default profile. The source observer's profile carries the
        // loopback address and the source flag.
        var target = new RemoteTargetMeshObserver(spatialAwarenessSystem, profile: new RemoteMeshObserverProfile());
        target.Initialize();
        editor.Connect();
        var source = new RemoteSourceMeshObserver(spatialAwarenessSystem, profile: Scene.Profile("127.0.0.1", true));
        source.Initialize();
        device.Connect();
        // The static Source flag is cleared, as ConnectDevice also does after its Connect, so that
        // connections made later in this process start without it.
        TCP_connection.Source = false;

        // Only the source profile holds this address, and the scene's connection now shows it on
        // its label.
        Assert.Equal("IP: 127.0.0.1", device.IP_UI.text);
        Assert.False(source.CheckCapability(MixedRealityCapability.SpatialAwarenessMesh));
        device.SendString("from the device");
        editor.SendString("from the editor");
        // A packet of exactly one chunk is followed by an empty one.
        string whole = new string('x', TCP_connection.ChunkSize - 2);
        // The two-byte type tag plus ChunkSize - 2 ASCII characters gives a packet exactly
        // ChunkSize bytes long.
        device.SendString(whole);
        // Messages from both ends, plus the IP notice, reach the console only once frames have
        // passed them on.
        Scene.RunFramesUntil(() => console.text.text.Contains("[ IP set: 127.0.0.1 ]")
            && console.text.text.Contains("[ Message: ] from the device") && console.text.text.Contains("[ Message: ] from the editor")
            && console.text.text.Contains("[ Message: ] " + whole));

        // 300 vertices and indices make a packet of five chunks.
        var mesh = new Mesh { vertices = Enumerable.Range(0, 300).Select(i => new Vector3(i, -i, i / 2f)).ToArray(), triangles = Enumerable.Range(0, 300).ToArray() };
        // Both sends use id 7, so the receiver sees the same mesh twice.
        Assert.True(device.SendMesh(SpatialAwarenessMeshObject.Create(mesh, 0, "sent", 7)));
        Assert.True(device.SendMesh(SpatialAwarenessMeshObject.Create(mesh, 0, "sent again", 7)));
        Scene.RunFramesUntil(() => events.Seen.Count == 2);

        var seen = events.Seen.ToArray();
        // The first arrival of id 7 is reported as added and the second as updated.
        Assert.Equal(new[] { ("added", 7), ("updated", 7) }, seen.Select(e => (e.Kind, e.Id)));
        Assert.Equal(mesh.vertices, seen[0].Mesh.Filter.sharedMesh.vertices);
        Assert.Equal(mesh.triangles, seen[0].Mesh.Filter.sharedMesh.triangles);
        // Received meshes are placed under the target observer's ObservedObjectParent.
        Assert.Same(target.ObservedObjectParent.transform, seen[1].Mesh.Filter.transform.parent);
        // Made in the main thread, and the updated mesh's game object replaces the old one.
        Assert.All(seen, e => Assert.Equal(Environment.CurrentManagedThreadId, e.Thread));
        Assert.Equal(1, target.ObservedObjectParent.transform.childCount);
    }

    // The editor side above holds the fixed ports on IPv4, so this server plays on IPv6's loopback.
    [Fact]
    public void DeviceReportsARefusedConnectionAndChecksLengthPrefixes()
    {
        var console = Scene.NewConsole();
        Scene.Connection();
        // Nothing listens on IPv6 loopback yet, so this connect is refused, and the error appears
        // in the console after frames run.
        ConnectDevice();
        Scene.RunFramesUntil(() => console.text.text.Contains("[ ERROR ]:"));

        // The device reads from port 11000 and writes to port 10000, so the test writes into the
        // socket accepted on toDevice.
        var toDevice = new TcpListener(IPAddress.IPv6Loopback, 11000);
        var fromDevice = new TcpListener(IPAddress.IPv6Loopback, 10000);
        toDevice.Start();
        fromDevice.Start();
        ConnectDevice();
        // Each accept blocks until the device from ConnectDevice has connected to that port.
        using var input = toDevice.AcceptTcpClient();
        using var output = fromDevice.AcceptTcpClient();
        var stream = input.GetStream();
        // A read timeout makes the final Read fail the test instead of hanging if the device never
        // closes the socket.
        stream.ReadTimeout = 20000;

        // A length prefix in two segments
        byte[] packet = BitConverter.GetBytes((short)NetworkDataType.String).Concat(Encoding.ASCII.GetBytes("split")).ToArray();
        byte[] prefix = BitConverter.GetBytes(packet.Length);
        stream.Write(prefix, 0, 2);
        Thread.Sleep(200);
        stream.Write(prefix, 2, 2);
        stream.Write(packet);
        Scene.RunFramesUntil(() => console.text.text.Contains("[ Message: ] split"));

        // A length one byte over ChunkSize makes the device close the connection, and Read
        // returning 0 shows that the stream has ended.
        stream.Write(BitConverter.GetBytes(TCP_connection.ChunkSize + 1));
        Assert.Equal(0, stream.Read(new byte[1]));
        toDevice.Stop();
        fromDevice.Stop();
    }

    /// <summary>
    /// Builds a new connection rather than the singleton. It targets "::1" and sets Source only
    /// around its Connect.
    /// </summary>
    static void ConnectDevice()
    {
        var device = new GameObject().AddComponent<TCP_connection>();
        device.IP_UI = device.gameObject.AddComponent<TextMeshProUGUI>();
        TCP_connection.Source = true;
        device.IP = IPAddress.IPv6Loopback.ToString();
        device.Connect();
        TCP_connection.Source = false;
    }
}
