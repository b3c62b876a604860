// Stand-in for Valheim (assembly_valheim): ZPackage, the game's binary message/save buffer. Only what the mod, the host and the tests use.
using System.IO;
using UnityEngine;

/// <summary>
/// Writes and reads share one MemoryStream and so one position: a package built from bytes is
/// rewound to 0, and a written package must be set back with SetPos(0) before reading, as
/// ZRoutedRpc does. Size, SetPos and GetArray flush the writer first, and byte arrays and nested
/// packages carry an Int32 length in front.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly BinaryWriter m_writer;
    private readonly BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data)
        : this()
    {
        m_writer.Write(data);
        m_stream.Position = 0L;
    }

    public int Size()
    {
        m_writer.Flush();
        return (int)m_stream.Length;
    }

    public int GetPos()
    {
        return (int)m_stream.Position;
    }

    public void SetPos(int pos)
    {
        m_writer.Flush();
        m_stream.Position = pos;
    }

    public byte[] GetArray()
    {
        m_writer.Flush();
        return m_stream.ToArray();
    }

    public void Write(ZPackage pkg)
    {
        byte[] array = pkg.GetArray();
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte[] array)
    {
        m_writer.Write(array.Length);
        m_writer.Write(array);
    }

    public void Write(byte data) { m_writer.Write(data); }
    public void Write(bool data) { m_writer.Write(data); }
    public void Write(short data) { m_writer.Write(data); }
    public void Write(ushort data) { m_writer.Write(data); }
    public void Write(int data) { m_writer.Write(data); }
    public void Write(uint data) { m_writer.Write(data); }
    public void Write(long data) { m_writer.Write(data); }
    public void Write(ulong data) { m_writer.Write(data); }
    public void Write(float data) { m_writer.Write(data); }
    public void Write(double data) { m_writer.Write(data); }
    public void Write(string data) { m_writer.Write(data ?? string.Empty); }

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v3)
    {
        m_writer.Write(v3.x);
        m_writer.Write(v3.y);
        m_writer.Write(v3.z);
    }

    public void Write(Vector2i v2)
    {
        m_writer.Write(v2.x);
        m_writer.Write(v2.y);
    }

    public void Write(Quaternion q)
    {
        m_writer.Write(q.x);
        m_writer.Write(q.y);
        m_writer.Write(q.z);
        m_writer.Write(q.w);
    }

    public ZPackage ReadPackage()
    {
        return new ZPackage(m_reader.ReadBytes(m_reader.ReadInt32()));
    }

    public byte[] ReadByteArray()
    {
        return m_reader.ReadBytes(m_reader.ReadInt32());
    }

    public byte ReadByte() { return m_reader.ReadByte(); }
    public bool ReadBool() { return m_reader.ReadBoolean(); }
    public short ReadShort() { return m_reader.ReadInt16(); }
    public ushort ReadUShort() { return m_reader.ReadUInt16(); }
    public int ReadInt() { return m_reader.ReadInt32(); }
    public uint ReadUInt() { return m_reader.ReadUInt32(); }
    public long ReadLong() { return m_reader.ReadInt64(); }
    public ulong ReadULong() { return m_reader.ReadUInt64(); }
    public float ReadSingle() { return m_reader.ReadSingle(); }
    public double ReadDouble() { return m_reader.ReadDouble(); }
    public string ReadString() { return m_reader.ReadString(); }

    public ZDOID ReadZDOID()
    {
        long user = m_reader.ReadInt64();
        return new ZDOID(user, m_reader.ReadUInt32());
    }

    public Vector3 ReadVector3()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        return new Vector3(x, y, m_reader.ReadSingle());
    }

    public Vector2i ReadVector2i()
    {
        int x = m_reader.ReadInt32();
        return new Vector2i(x, m_reader.ReadInt32());
    }

    public Quaternion ReadQuaternion()
    {
        float x = m_reader.ReadSingle();
        float y = m_reader.ReadSingle();
        float z = m_reader.ReadSingle();
        return new Quaternion(x, y, z, m_reader.ReadSingle());
    }
}
