// Stand-in for the game's assembly (assembly_valheim), written from the plug-ins' calls: object ids,
// ZDOs, packages, routed and per-object RPCs of a listen host that is server and local player at once.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;
using UnityEngine;

public struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new ZDOID(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }

    public uint ID { get; }

    public bool IsNone()
    {
        return UserID == 0L && ID == 0u;
    }

    public static bool operator ==(ZDOID a, ZDOID b)
    {
        return a.UserID == b.UserID && a.ID == b.ID;
    }

    public static bool operator !=(ZDOID a, ZDOID b)
    {
        return !(a == b);
    }

    public bool Equals(ZDOID other)
    {
        return this == other;
    }

    public override bool Equals(object other)
    {
        return other is ZDOID id && this == id;
    }

    public override int GetHashCode()
    {
        return UserID.GetHashCode() ^ ((int)ID * 397);
    }

    public override string ToString()
    {
        return UserID.ToString(CultureInfo.InvariantCulture) + ":" + ID.ToString(CultureInfo.InvariantCulture);
    }
}

public class ZDO
{
    public ZDOID m_uid;
    private Vector3 m_position;
    private long m_owner;
    /// <summary>
    /// Only float values are kept in this stub. The game's ZDO also stores ints, longs, strings,
    /// vectors and other types under its keys.
    /// </summary>
    private readonly Dictionary<string, float> m_floats = new Dictionary<string, float>();

    internal ZDO(ZDOID uid, Vector3 position)
    {
        m_uid = uid;
        m_position = position;
        m_owner = uid.UserID;
    }

    public Vector3 GetPosition()
    {
        return m_position;
    }

    public void SetPosition(Vector3 pos)
    {
        m_position = pos;
    }

    public bool IsOwner()
    {
        return m_owner == ZNet.GetUID();
    }

    public float GetFloat(string key, float defaultValue)
    {
        float value;
        return m_floats.TryGetValue(key, out value) ? value : defaultValue;
    }

    public void Set(string key, float value)
    {
        m_floats[key] = value;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;
    private readonly Dictionary<ZDOID, ZDO> m_objects = new Dictionary<ZDOID, ZDO>();
    private uint m_nextUid = 2u;

    public ZDOMan(long sessionID)
    {
        s_sessionID = sessionID;
        instance = this;
    }

    public static long GetSessionID()
    {
        return s_sessionID;
    }

    public ZDO GetZDO(ZDOID id)
    {
        ZDO zdo;
        return m_objects.TryGetValue(id, out zdo) ? zdo : null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public ZDO CreateNewZDO(ZDOID uid, Vector3 position)
    {
        if (uid.IsNone()) throw new ArgumentException("A ZDO cannot have the id None.", "uid");
        if (m_objects.ContainsKey(uid)) throw new InvalidOperationException("A ZDO with id " + uid + " already exists.");
        ZDO zdo = new ZDO(uid, position);
        m_objects.Add(uid, zdo);
        return zdo;
    }

    /// <summary>The next id of this session that no ZDO uses yet; id 1 of each peer is its player.</summary>
    public uint NextID()
    {
        while (m_objects.ContainsKey(new ZDOID(s_sessionID, m_nextUid))) m_nextUid++;
        return m_nextUid++;
    }
}

public class ZNetPeer
{
    public long m_uid;
    public ZDOID m_characterID;

    public ZNetPeer(long uid, ZDOID characterID)
    {
        m_uid = uid;
        m_characterID = characterID;
    }
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;
    private readonly List<ZNetPeer> m_peers = new List<ZNetPeer>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    public bool IsServer()
    {
        // Always true in this stub, whatever role the process has; the game's ZNet reports whether
        // this instance really is the server.
        return true;
    }

    public static long GetUID()
    {
        return ZDOMan.GetSessionID();
    }

    /// <summary>The server's peer, seen from a client; this process is the server, so none.</summary>
    public ZNetPeer GetServerPeer()
    {
        return null;
    }

    public List<ZNetPeer> GetPeers()
    {
        return m_peers;
    }

    public void AddPeer(ZNetPeer peer)
    {
        if (peer == null) throw new ArgumentNullException("peer");
        RemovePeer(peer.m_uid);
        m_peers.Add(peer);
    }

    public void RemovePeer(long uid)
    {
        m_peers.RemoveAll(peer => peer.m_uid == uid);
    }
}

/// <summary>
/// A byte buffer written at its end and read from a read position. It also keeps the typed items
/// written, to show them in the host's input syntax.
/// </summary>
public class ZPackage
{
    private readonly MemoryStream m_stream = new MemoryStream();
    private readonly List<string> m_items = new List<string>();
    private int m_readPos;

    public ZPackage()
    {
    }

    private ZPackage(ZPackage source)
    {
        byte[] data = source.GetArray();
        m_stream.Write(data, 0, data.Length);
        m_items.AddRange(source.m_items);
    }

    public void Write(int data)
    {
        WriteBytes(BitConverter.GetBytes(data), "i:" + data.ToString(CultureInfo.InvariantCulture));
    }

    public void Write(long data)
    {
        WriteBytes(BitConverter.GetBytes(data), "l:" + data.ToString(CultureInfo.InvariantCulture));
    }

    public void Write(uint data)
    {
        WriteBytes(BitConverter.GetBytes(data), "u:" + data.ToString(CultureInfo.InvariantCulture));
    }

    public void Write(bool data)
    {
        WriteBytes(new[] { data ? (byte)1 : (byte)0 }, "b:" + (data ? "true" : "false"));
    }

    public void Write(float data)
    {
        WriteBytes(BitConverter.GetBytes(data), "f:" + FormatFloat(data));
    }

    public void Write(Vector3 data)
    {
        WriteBytes(BitConverter.GetBytes(data.x), null);
        WriteBytes(BitConverter.GetBytes(data.y), null);
        WriteBytes(BitConverter.GetBytes(data.z), FormatArgument(data));
    }

    public void Write(ZDOID data)
    {
        WriteBytes(BitConverter.GetBytes(data.UserID), null);
        WriteBytes(BitConverter.GetBytes(data.ID), FormatArgument(data));
    }

    /// <summary>A package inside a package, as ZRpc sends one: its length, then its bytes.</summary>
    internal void WritePackage(ZPackage package)
    {
        byte[] data = package.GetArray();
        WriteBytes(BitConverter.GetBytes(data.Length), null);
        WriteBytes(data, package.ToString());
    }

    private void WriteBytes(byte[] data, string item)
    {
        m_stream.Position = m_stream.Length;
        m_stream.Write(data, 0, data.Length);
        if (item != null) m_items.Add(item);
    }

    public int ReadInt()
    {
        return BitConverter.ToInt32(ReadBytes(4), 0);
    }

    public long ReadLong()
    {
        return BitConverter.ToInt64(ReadBytes(8), 0);
    }

    public uint ReadUInt()
    {
        return BitConverter.ToUInt32(ReadBytes(4), 0);
    }

    public bool ReadBool()
    {
        return ReadBytes(1)[0] != 0;
    }

    public float ReadSingle()
    {
        return BitConverter.ToSingle(ReadBytes(4), 0);
    }

    public Vector3 ReadVector3()
    {
        float x = ReadSingle();
        float y = ReadSingle();
        float z = ReadSingle();
        return new Vector3(x, y, z);
    }

    private byte[] ReadBytes(int count)
    {
        if (m_readPos + count > m_stream.Length)
            throw new EndOfStreamException("ZPackage: reading " + count + " bytes at " + m_readPos + " of " + m_stream.Length + ".");
        byte[] data = new byte[count];
        Buffer.BlockCopy(m_stream.GetBuffer(), m_readPos, data, 0, count);
        m_readPos += count;
        return data;
    }

    public int Size()
    {
        return (int)m_stream.Length;
    }

    public byte[] GetArray()
    {
        return m_stream.ToArray();
    }

    /// <summary>A copy of the bytes (and of the items written), read from the start.</summary>
    public ZPackage Clone()
    {
        return new ZPackage(this);
    }

    public override string ToString()
    {
        return "p:[" + string.Join(" ", m_items.ToArray()) + "]";
    }

    internal static string FormatFloat(float value)
    {
        return value.ToString("0.###", CultureInfo.InvariantCulture);
    }

    /// <summary>One value in the host's input syntax: i: l: u: f: b: v:x,y,z z:uid:id p:[...].</summary>
    internal static string FormatArgument(object value)
    {
        if (value == null) return "null";
        if (value is int) return "i:" + ((int)value).ToString(CultureInfo.InvariantCulture);
        if (value is long) return "l:" + ((long)value).ToString(CultureInfo.InvariantCulture);
        if (value is uint) return "u:" + ((uint)value).ToString(CultureInfo.InvariantCulture);
        if (value is float) return "f:" + FormatFloat((float)value);
        if (value is bool) return "b:" + ((bool)value ? "true" : "false");
        if (value is Vector3)
        {
            Vector3 vector = (Vector3)value;
            return "v:" + FormatFloat(vector.x) + "," + FormatFloat(vector.y) + "," + FormatFloat(vector.z);
        }
        if (value is ZDOID) return "z:" + value;
        return value.ToString();
    }
}

public static class ZRpc
{
    /// <summary>Writes each parameter by its type; a package goes as its length and its bytes.</summary>
    public static void Serialize(object[] parameters, ref ZPackage pkg)
    {
        if (pkg == null) pkg = new ZPackage();
        if (parameters == null) return;
        foreach (object parameter in parameters)
        {
            if (parameter is int) pkg.Write((int)parameter);
            else if (parameter is long) pkg.Write((long)parameter);
            else if (parameter is uint) pkg.Write((uint)parameter);
            else if (parameter is bool) pkg.Write((bool)parameter);
            else if (parameter is float) pkg.Write((float)parameter);
            else if (parameter is Vector3) pkg.Write((Vector3)parameter);
            else if (parameter is ZDOID) pkg.Write((ZDOID)parameter);
            else if (parameter is ZPackage) pkg.WritePackage((ZPackage)parameter);
            else throw new NotSupportedException("ZRpc cannot serialize " + (parameter == null ? "null" : parameter.GetType().Name) + ".");
        }
    }
}

/// <summary>
/// Routed calls. Nothing really travels: calls that reach this process run its handler, calls that
/// reach other peers are counted and shown as one line.
/// </summary>
public class ZRoutedRpc
{
    public static ZRoutedRpc instance;
    public int m_sentToPeers;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    public ZRoutedRpc(bool server)
    {
        // The server flag is ignored in this stub, which always acts as the host. The game's
        // ZRoutedRpc keeps it to choose how calls are routed.
        instance = this;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        Add(name, 1, (sender, args) => f(sender, (T)args[0]));
    }

    public void Register<T1, T2, T3, T4, T5>(string name, Action<long, T1, T2, T3, T4, T5> f)
    {
        Add(name, 5, (sender, args) => f(sender, (T1)args[0], (T2)args[1], (T3)args[2], (T4)args[3], (T5)args[4]));
    }

    private void Add(string name, int count, Action<long, object[]> call)
    {
        if (name == null) throw new ArgumentNullException("name");
        m_functions[name] = (sender, args) =>
        {
            if (args.Length != count)
                throw new ArgumentException(name + " takes " + count + " parameters, got " + args.Length + ".");
            call(sender, args);
        };
    }

    /// <summary>Target 0 reaches every peer and this one, this process's uid only this one, another uid only that peer.</summary>
    public void InvokeRoutedRPC(long targetPeerID, string methodName, params object[] parameters)
    {
        if (parameters == null) parameters = new object[0];
        long self = ZNet.GetUID();
        int reached = 0;
        if (targetPeerID != self && ZNet.instance != null)
        {
            foreach (ZNetPeer peer in ZNet.instance.GetPeers())
            {
                if (peer == null || peer.m_uid == self) continue;
                if (targetPeerID == 0L || peer.m_uid == targetPeerID) reached++;
            }
        }
        if (reached > 0)
        {
            m_sentToPeers += reached;
            StringBuilder line = new StringBuilder("[Net] -> ");
            line.Append(targetPeerID == 0L ? "all peers" : "peer " + targetPeerID.ToString(CultureInfo.InvariantCulture));
            line.Append(": ").Append(methodName);
            foreach (object parameter in parameters) line.Append(' ').Append(ZPackage.FormatArgument(parameter));
            Console.Out.WriteLine(line.ToString());
        }
        if (targetPeerID == 0L || targetPeerID == self) Deliver(self, methodName, parameters, false);
    }

    /// <summary>To the server, which is this process.</summary>
    public void InvokeRoutedRPC(string methodName, params object[] parameters)
    {
        InvokeRoutedRPC(ZNet.GetUID(), methodName, parameters);
    }

    /// <summary>For the host: a call that another peer sent to this process.</summary>
    public void HandleRoutedRPC(long sender, string methodName, params object[] parameters)
    {
        Deliver(sender, methodName, parameters ?? new object[0], true);
    }

    private void Deliver(long sender, string methodName, object[] parameters, bool reportMissing)
    {
        Action<long, object[]> function;
        if (methodName == null || !m_functions.TryGetValue(methodName, out function))
        {
            if (reportMissing) Console.Out.WriteLine("[Net] no handler for " + methodName);
            return;
        }
        object[] copy = new object[parameters.Length];
        for (int index = 0; index < parameters.Length; index++)
        {
            ZPackage package = parameters[index] as ZPackage;
            copy[index] = package == null ? parameters[index] : package.Clone();
        }
        try
        {
            function(sender, copy);
        }
        catch (Exception exception)
        {
            Console.Out.WriteLine("[Error:ZRoutedRpc] " + methodName + ": " + exception.GetType().FullName + ": " + exception.Message);
        }
    }
}

public class ZNetView : MonoBehaviour
{
    /// <summary>For the host: the ZDO the next view to wake takes, instead of making its own.</summary>
    public static ZDO m_initZDO;
    private ZDO m_zdo;
    private readonly Dictionary<string, Action<long, object[]>> m_functions = new Dictionary<string, Action<long, object[]>>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        if (m_initZDO != null)
        {
            m_zdo = m_initZDO;
            m_initZDO = null;
        }
        else if (ZDOMan.instance != null)
        {
            m_zdo = ZDOMan.instance.CreateNewZDO(new ZDOID(ZNet.GetUID(), ZDOMan.instance.NextID()), transform.position);
        }
        if (ZNetScene.instance != null) ZNetScene.instance.AddInstance(this);
    }

    private void OnDestroy()
    {
        if (ZNetScene.instance != null) ZNetScene.instance.RemoveInstance(this);
    }

    private void Update()
    {
        if (m_zdo != null && m_zdo.IsOwner()) m_zdo.SetPosition(transform.position);
    }

    public bool IsValid()
    {
        return m_zdo != null;
    }

    public bool IsOwner()
    {
        return m_zdo != null && m_zdo.IsOwner();
    }

    public ZDO GetZDO()
    {
        return m_zdo;
    }

    public void Register<T>(string name, Action<long, T> f)
    {
        m_functions[name] = (sender, args) => f(sender, (T)args[0]);
    }

    public void Register<T1, T2>(string name, Action<long, T1, T2> f)
    {
        m_functions[name] = (sender, args) => f(sender, (T1)args[0], (T2)args[1]);
    }

    /// <summary>Runs the object's own RPC; the owner is this process, so the call stays here.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InvokeRPC(string method, params object[] parameters)
    {
        Action<long, object[]> function;
        if (!m_functions.TryGetValue(method, out function))
        {
            Console.Out.WriteLine("[Net] no handler for " + method + " on " + name);
            return;
        }
        function(ZNet.GetUID(), parameters ?? new object[0]);
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    private readonly Dictionary<ZDOID, ZNetView> m_instances = new Dictionary<ZDOID, ZNetView>();

    private void Awake()
    {
        instance = this;
    }

    private void OnDestroy()
    {
        if (ReferenceEquals(instance, this)) instance = null;
    }

    internal void AddInstance(ZNetView view)
    {
        if (view.IsValid()) m_instances[view.GetZDO().m_uid] = view;
    }

    internal void RemoveInstance(ZNetView view)
    {
        ZNetView known;
        if (view.IsValid() && m_instances.TryGetValue(view.GetZDO().m_uid, out known) && ReferenceEquals(known, view))
            m_instances.Remove(view.GetZDO().m_uid);
    }

    public GameObject FindInstance(ZDOID id)
    {
        ZNetView view;
        if (!m_instances.TryGetValue(id, out view) || view == null) return null;
        return view.gameObject;
    }
}

public static class ZLog
{
    public static void Log(object o)
    {
        // Writes straight to standard output with a fixed prefix, unlike the game's ZLog, which
        // logs through Unity's Debug.Log.
        Console.Out.WriteLine("[ZLog] " + o);
    }
}
