using System;
using System.Reflection;
using System.Threading;
using TMPro;
using UnityEngine;
using VELTADOR.MixedReality.Toolkit.Networking;
using VELTADOR.MixedReality.Toolkit.SpatialAwareness;
using Xunit;

// The singletons, NetworkDataHandlers and the fixed ports are static, so no two tests run at once.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Builds what a loaded scene would hold, as the host does.
static class Scene
{
    // The scene's connection; the first one found becomes the singleton, so it is asked for first.
    public static TCP_connection Connection()
    {
        var connection = Singleton<TCP_connection>.Instance;
        connection.IP_UI ??= connection.gameObject.AddComponent<TextMeshProUGUI>();
        return connection;
    }

    public static Console NewConsole()
    {
        var console = new GameObject().AddComponent<Console>();
        console.text = console.gameObject.AddComponent<TextMeshProUGUI>();
        return console;
    }

    // As Unity's serializer fills a profile asset.
    public static RemoteMeshObserverProfile Profile(string ip, bool source)
    {
        var profile = new RemoteMeshObserverProfile();
        typeof(RemoteMeshObserverProfile).GetField("iP", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(profile, ip);
        typeof(RemoteMeshObserverProfile).GetField("source", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(profile, source);
        return profile;
    }

    public static void RunFramesUntil(Func<bool> done)
    {
        for (int frame = 0; frame < 1000; frame++)
        {
            Application.RunFrame();
            if (done()) return;
            Thread.Sleep(20);
        }
        Assert.Fail("not done after 1000 frames");
    }
}
