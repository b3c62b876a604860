// Stand-in for Valheim (assembly_valheim): ZInput, the keys held down. The host holds them with SetKey (stand-in only).
using System.Collections.Generic;
using UnityEngine;

public class ZInput
{
    private static readonly HashSet<KeyCode> s_held = new HashSet<KeyCode>();

    public static bool GetKey(KeyCode key, bool logWarning = true)
    {
        return s_held.Contains(key);
    }

    public static void SetKey(KeyCode key, bool down)
    {
        if (down)
            s_held.Add(key);
        else
            s_held.Remove(key);
    }
}
