/*
 * Opens the system number-pad keyboard and, once the user finishes, broadcasts the entered text as
 * an IPchangedMessage, which TCP_connection uses to set its address.
 */
using TMPro;
using UnityEngine;
using DesignPatterns;

public class KeyboardInput : MonoBehaviour
{
    private TouchScreenKeyboard keyboard;
    private string keyboardText = "";
    private TextMeshProUGUI text;
    
    private void Awake()
    {
        if (null != GetComponent<TextMeshProUGUI>()) 
        {
            text = GetComponent<TextMeshProUGUI>();
        }
    }
    public void OpenSystemKeyboard() 
    {
        keyboard = TouchScreenKeyboard.Open("", TouchScreenKeyboardType.NumberPad, false, false, false, false);
    }

    void Update()
    {
        if (keyboard != null && !TouchScreenKeyboard.visible && keyboard.status == TouchScreenKeyboard.Status.Done)
        {
            keyboardText = keyboard.text;
            Singleton<Messenger>.Instance.Broadcast(new IPchangedMessage(keyboardText));
            // Clearing the reference stops the polling, so each keyboard opening broadcasts its
            // text once.
            keyboard = null;
        }
    }
}
