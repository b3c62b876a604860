// Stand-in for Valheim (assembly_valheim): ItemDrop and its ItemData (only named by Interactable.UseItem).
using UnityEngine;

public class ItemDrop : MonoBehaviour
{
    public class ItemData
    {
    }
}
