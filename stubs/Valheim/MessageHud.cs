// Stand-in for Valheim (assembly_valheim): MessageHud. Shows a message by printing it as one line: [message] text.
using UnityEngine;

public class MessageHud : MonoBehaviour
{
    /// <summary>
    /// Only Center is declared in this stub; the game's enum also has other placements, such as
    /// TopLeft.
    /// </summary>
    public enum MessageType
    {
        Center = 2
    }

    private static MessageHud s_instance;

    // The hud is part of the game's GUI; made on first use here.
    public static MessageHud instance
    {
        get
        {
            if (s_instance == null)
                s_instance = new GameObject("MessageHud").AddComponent<MessageHud>();
            return s_instance;
        }
    }

    private void Awake()
    {
        s_instance = this;
    }

    /// <summary>
    /// Type and icon are ignored here, unlike the game's on-screen hud.
    /// </summary>
    public void ShowMessage(MessageType type, string text, int amount = 0, Sprite icon = null)
    {
        if (string.IsNullOrEmpty(text))
            return;
        System.Console.WriteLine("[message] " + (amount > 1 ? text + " x" + amount : text));
    }
}
