// Stand-in for Valheim (assembly_valheim): TextInput, the text prompt; it opens showing the receiver's current text. The host answers it with Answer (stand-in only).
using UnityEngine;

public class TextInput : MonoBehaviour
{
    private static TextInput s_instance;
    private TextReceiver m_queuedSign;
    private int m_charLimit;

    // The prompt is part of the game's GUI; made on first use here.
    public static TextInput instance
    {
        get
        {
            if (s_instance == null)
                s_instance = new GameObject("TextInput").AddComponent<TextInput>();
            return s_instance;
        }
    }

    private void Awake()
    {
        s_instance = this;
    }

    public void RequestText(TextReceiver sign, string topic, int charLimit)
    {
        m_queuedSign = sign;
        m_charLimit = charLimit;
        System.Console.WriteLine("[text] " + topic + ": " + sign.GetText());
    }

    // Stand-in only: the player types text and presses Enter. False when no prompt is open.
    public bool Answer(string text)
    {
        TextReceiver receiver = m_queuedSign;
        m_queuedSign = null;
        if (receiver == null || (receiver is Object unityObject && unityObject == null))
            return false;
        text = text ?? "";
        receiver.SetText(m_charLimit > 0 && text.Length > m_charLimit ? text.Substring(0, m_charLimit) : text);
        return true;
    }
}
