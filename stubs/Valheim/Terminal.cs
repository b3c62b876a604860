// Stand-in for Valheim (assembly_valheim): Terminal, the console window. AddString shows a line: [console] text.
using UnityEngine;

public class Terminal : MonoBehaviour
{
    public void AddString(string text)
    {
        System.Console.WriteLine("[console] " + text);
    }
}
