// Stand-in for Valheim (assembly_valheim): the vanilla prefabs the jobs use (stand-in only), with placeholder box shapes.
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// Builds the four templates once under one parent. Each has a persistent ZNetView, a Piece, a
/// WearNTear and a box collider whose bottom sits at the pivot. Every call appends the same
/// children again to the given list.
/// </summary>
public static class VanillaPrefabs
{
    private static GameObject s_root;

    // Called by ZNetScene.Awake. The prefabs sit under an inactive parent so they never wake.
    public static void AddTo(List<GameObject> prefabs)
    {
        if (s_root == null)
        {
            s_root = new GameObject("VanillaPrefabs");
            s_root.SetActive(false);
            BuildChair();
            BuildBed();
            BuildChest();
            BuildGuardStone();
        }
        for (int i = 0; i < s_root.transform.childCount; i++)
            prefabs.Add(s_root.transform.GetChild(i).gameObject);
    }

    private static GameObject NewPiece(string name, Vector3 size)
    {
        GameObject go = new GameObject(name);
        go.transform.SetParent(s_root.transform, false);
        go.layer = LayerMask.NameToLayer("piece");
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Piece>();
        go.AddComponent<WearNTear>();
        BoxCollider box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
        return go;
    }

    private static Transform Child(GameObject parent, string name, Vector3 localPosition)
    {
        GameObject child = new GameObject(name);
        child.layer = parent.layer;
        child.transform.SetParent(parent.transform, false);
        child.transform.localPosition = localPosition;
        return child.transform;
    }

    private static void BuildChair()
    {
        GameObject go = NewPiece("piece_chair", new Vector3(0.6f, 0.5f, 0.6f));
        go.AddComponent<Chair>().m_attachPoint = Child(go, "attachpoint", new Vector3(0f, 0.5f, 0f));
    }

    private static void BuildBed()
    {
        GameObject go = NewPiece("bed", new Vector3(1.2f, 0.5f, 2.2f));
        go.AddComponent<Bed>().m_spawnPoint = Child(go, "spawnpoint", new Vector3(0f, 0.5f, 0f));
    }

    private static void BuildChest()
    {
        GameObject go = NewPiece("piece_chest_wood", new Vector3(1.5f, 0.8f, 0.9f));
        Container container = go.AddComponent<Container>();
        container.m_closed = Child(go, "closed", Vector3.zero).gameObject;
        container.m_open = Child(go, "open", Vector3.zero).gameObject;
        container.m_open.SetActive(false);
        BoxCollider closedLid = Child(container.m_closed, "lid", new Vector3(0f, 0.85f, 0f)).gameObject.AddComponent<BoxCollider>();
        closedLid.size = new Vector3(1.5f, 0.1f, 0.9f);
        Transform openLid = Child(container.m_open, "lid", new Vector3(0f, 1.25f, -0.45f));
        openLid.localRotation = Quaternion.Euler(-80f, 0f, 0f);
        openLid.gameObject.AddComponent<BoxCollider>().size = new Vector3(1.5f, 0.1f, 0.9f);
    }

    private static void BuildGuardStone()
    {
        GameObject go = NewPiece("guard_stone", new Vector3(0.6f, 1.6f, 0.6f));
        PrivateArea area = go.AddComponent<PrivateArea>();
        area.m_name = "Guard stone";
        area.m_radius = 32f;
    }
}
