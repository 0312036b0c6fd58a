/*
 * Checks the scene scripts without any network. It covers the messenger's type routing under
 * parallel broadcasts, the console's pacing and its quit, the keyboard's path to the connection's
 * address, and the visibility toggle. Frames are run by hand with Application.RunFrame wherever a
 * script acts in its Update.
 */
using System.Collections.Concurrent;
using System.Linq;
using System.Threading.Tasks;
using DesignPatterns;
using UnityEngine;
using Xunit;

public class SceneTests
{
    [Fact]
    public void MessageReachesOnlyTheListenersOfItsTypeFromAnyThread()
    {
        var consoleMessages = new ConcurrentQueue<string>();
        var ipMessages = new ConcurrentQueue<string>();
        // The Messenger is a process-wide singleton, so these listeners stay registered after the
        // test ends.
        Singleton<Messenger>.Instance.AddListener<ConsoleMessage>(message => consoleMessages.Enqueue(message.Data0));
        Singleton<Messenger>.Instance.AddListener<IPchangedMessage>(message => ipMessages.Enqueue(message.Data0));

        // A hundred broadcasts run on pool threads at once, and the count checks that none is lost
        // while listeners are looked up.
        Parallel.For(0, 100, i => Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage("from a thread")));

        Assert.Equal(100, consoleMessages.Count(text => text == "from a thread"));
        // No IPchangedMessage listener is called, because routing goes by the message's exact
        // type.
        Assert.Empty(ipMessages);
    }

    [Fact]
    public void ConsoleAppendsOneMessagePerFrameAndQuitEndsTheApplication()
    {
        var console = Scene.NewConsole();
        Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage("first"));
        Singleton<Messenger>.Instance.Broadcast(new ConsoleMessage("second"));

        // Both messages are queued before the first frame, yet each frame appends only one, under
        // the "Console:" header line.
        Application.RunFrame();
        Assert.Equal("Console:\nfirst", console.text.text);
        Application.RunFrame();
        Assert.Equal("Console:\nfirst\nsecond", console.text.text);

        console.Quit();
        Assert.True(Application.QuitRequested);
    }

    [Fact]
    public void TypedAddressBecomesTheConnectionsIPAndLabel()
    {
        var connection = Scene.Connection();
        var keyboard = new GameObject().AddComponent<KeyboardInput>();

        // The keyboard is opened through the script, then typed into and closed as Done. The
        // script sees the result only in the next frame's Update.
        keyboard.OpenSystemKeyboard();
        TouchScreenKeyboard.TypeAndClose("127.0.0.1");
        Application.RunFrame();

        Assert.Equal("127.0.0.1", connection.IP);
        Assert.Equal("IP: 127.0.0.1", connection.IP_UI.text);
    }

    [Fact]
    public void VisibilityChangeHidesTheFirstChildThenShowsItAgain()
    {
        var panel = new GameObject();
        var child = new GameObject();
        child.transform.SetParent(panel.transform, false);
        var visibility = panel.AddComponent<VisibilityChange>();

        // The toggle acts on the first child of the panel that holds the script, and a second call
        // restores it.
        visibility.OnVisibilityChanged();
        Assert.False(child.activeSelf);
        visibility.OnVisibilityChanged();
        Assert.True(child.activeSelf);
    }
}
