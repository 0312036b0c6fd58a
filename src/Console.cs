/*
 * Collects ConsoleMessage broadcasts from the Messenger singleton into a lock-free queue, because
 * network code broadcasts them from socket threads. Update then moves them into the on-screen text
 * on the main thread.
 */
using TMPro;
using UnityEngine;
using DesignPatterns;
using DataStructures;

public class Console : MonoBehaviour
{
    private bool device;
    private LockFreeQueue<ConsoleMessage> messages = new LockFreeQueue<ConsoleMessage>();
    public TextMeshProUGUI text;
    string consoleText = "Console:";

    public void Quit()
    {
        Application.Quit();
    }
    void Init() 
    {
        Singleton<Messenger>.Instance.AddListener<ConsoleMessage>(OnConsoleLog);
    }
    private void Awake()
    {
        Init();
    }

    void OnConsoleLog(ConsoleMessage message) 
    {
        messages.Enqueue(message);
    }

    protected virtual void Update()
    {
        ConsoleMessage message;
        // Takes at most one message per frame, so a burst of five messages takes five frames to
        // appear.
        if (messages.Dequeue(out message)) 
        {
            consoleText += "\n" + message.Data0;
        }

        if (isActiveAndEnabled) 
        {
            text.text = consoleText;
        }
    }
}
