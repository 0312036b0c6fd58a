// The host's part, played in a terminal: what Unity and MRTK do for these scripts, and no more. It builds the
// scene's objects, registers the observer with a spatial awareness system, runs frames until the application
// quits, takes each typed line as a click in the scene's UI, and prints what the screen shows when it changes.
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using Microsoft.MixedReality.Toolkit.SpatialAwareness;
using TMPro;
using UnityEngine;
using VELTADOR.MixedReality.Toolkit.Networking;
using VELTADOR.MixedReality.Toolkit.SpatialAwareness;

int sourceAt = Array.IndexOf(args, "--source");
bool source = sourceAt >= 0;

// The scene
var connection = new GameObject("TCP_connection").AddComponent<TCP_connection>();
connection.IP_UI = new GameObject("IP label").AddComponent<TextMeshProUGUI>();
var panel = new GameObject("Console panel");
var consoleObject = new GameObject("Console");
consoleObject.transform.SetParent(panel.transform, false);
var console = consoleObject.AddComponent<Console>();
console.text = consoleObject.AddComponent<TextMeshProUGUI>();
var visibility = panel.AddComponent<VisibilityChange>();
var keyboard = new GameObject("IP button").AddComponent<KeyboardInput>();

// MRTK: the spatial awareness system and the observer, with its profile filled as Unity's serializer fills the asset
var spatialAwarenessSystem = new MixedRealitySpatialAwarenessSystem();
spatialAwarenessSystem.Register(new MeshReport());
var profile = new RemoteMeshObserverProfile();
typeof(RemoteMeshObserverProfile).GetField("iP", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(profile, source ? args[sourceAt + 1] : string.Empty);
typeof(RemoteMeshObserverProfile).GetField("source", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(profile, source);
BaseSpatialMeshObserver observer = source
    ? new RemoteSourceMeshObserver(spatialAwarenessSystem, "Remote Source Mesh Observer", profile: profile)
    : new RemoteTargetMeshObserver(spatialAwarenessSystem, "Remote Target Mesh Observer", profile: profile);
observer.Initialize();

var lines = new BlockingCollection<string>();
new Thread(() =>
{
    for (string line; (line = System.Console.ReadLine()) != null;) lines.Add(line);
    lines.CompleteAdding();
}) { IsBackground = true }.Start();

string shownText = string.Empty, shownLabel = null;
bool? shown = null;
while (!Application.QuitRequested)
{
    while (lines.TryTake(out string line)) Click(line);
    if (lines.IsCompleted) console.Quit();
    Application.RunFrame();
    Show();
    Thread.Sleep(30);
}

void Click(string line)
{
    string[] words = line.Split(' ', 2);
    string rest = words.Length > 1 ? words[1] : string.Empty;
    switch (words[0])
    {
        case "connect": connection.Connect(); break;
        case "ip": keyboard.OpenSystemKeyboard(); TouchScreenKeyboard.TypeAndClose(rest); break;
        case "toggle": visibility.OnVisibilityChanged(); break;
        case "say": connection.SendString(rest); break;
        case "mesh": SendMesh(rest.Split('/')); break;
        case "quit": console.Quit(); break;
    }
}

// "<id> <x y z x y z ...>" and "<triangle indices ...>": a mesh as the device's own observer would give it
void SendMesh(string[] parts)
{
    string[] words = parts[0].Split(' ', StringSplitOptions.RemoveEmptyEntries);
    int id = int.Parse(words[0]);
    float[] numbers = words.Skip(1).Select(n => float.Parse(n, CultureInfo.InvariantCulture)).ToArray();
    var mesh = new Mesh
    {
        vertices = Enumerable.Range(0, numbers.Length / 3).Select(i => new Vector3(numbers[3 * i], numbers[3 * i + 1], numbers[3 * i + 2])).ToArray(),
        triangles = parts[1].Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(int.Parse).ToArray()
    };
    connection.SendMesh(SpatialAwarenessMeshObject.Create(mesh, observer.MeshPhysicsLayer, "Spatial Mesh " + id, id));
}

void Show()
{
    string text = console.text.text ?? string.Empty;
    foreach (string line in text.Substring(shownText.Length).Split('\n', StringSplitOptions.RemoveEmptyEntries))
        System.Console.WriteLine("console: " + line);
    shownText = text;
    if (connection.IP_UI.text != shownLabel) System.Console.WriteLine("label: " + (shownLabel = connection.IP_UI.text));
    if (consoleObject.activeSelf != shown) System.Console.WriteLine("console shown: " + (shown = consoleObject.activeSelf));
}

class MeshReport : IMixedRealitySpatialAwarenessObservationHandler
{
    public void OnObservationAdded(MixedRealitySpatialAwarenessEventData eventData) => Print("added", eventData);
    public void OnObservationUpdated(MixedRealitySpatialAwarenessEventData eventData) => Print("updated", eventData);

    static void Print(string kind, MixedRealitySpatialAwarenessEventData eventData)
    {
        Mesh mesh = eventData.SpatialObject.Filter.sharedMesh;
        System.Console.WriteLine($"mesh {kind}: id {eventData.Id}, {mesh.vertexCount} vertices, {mesh.triangles.Length} triangle indices");
    }
}
