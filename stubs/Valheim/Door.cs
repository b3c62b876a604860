// Stand-in for Valheim (assembly_valheim): Door. The mod only tells doors apart from other pieces.
using UnityEngine;

public class Door : MonoBehaviour
{
}
