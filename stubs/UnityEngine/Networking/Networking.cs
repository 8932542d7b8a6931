// Stand-in for the host engine's networking (UNet): one host that is both server and local client.
using System.Collections.Generic;
using System.IO;

namespace UnityEngine.Networking
{
    /// <summary>Every authority check is true: the host owns all its objects.</summary>
    public class NetworkBehaviour : MonoBehaviour
    {
        public void SetDirtyBit(uint dirtyBit) { }
        public bool isLocalPlayer => true;
        public virtual bool OnSerialize(NetworkWriter writer, bool initialState) => false;
        public virtual void OnDeserialize(NetworkReader reader, bool initialState) { }
    }

    public sealed class NetworkIdentity : MonoBehaviour
    {
        uint id;
        public bool hasAuthority => true;
        /// <summary>Gives the object its id once; on the host every live networked object counts as spawned.</summary>
        internal uint Spawned()
        {
            if (id == 0) NetworkServer.spawned[id = ++NetworkServer.lastId] = this;
            return id;
        }
        void OnDestroy() => NetworkServer.spawned.Remove(id);
    }

    public static class NetworkServer
    {
        internal static uint lastId;
        internal static readonly Dictionary<uint, NetworkIdentity> spawned = new Dictionary<uint, NetworkIdentity>();
        public static bool active => true;
        public static void Spawn(GameObject obj)
        {
            var id = obj ? obj.GetComponent<NetworkIdentity>() : null;
            if (id) id.Spawned();
            else Debug.LogError("SpawnObject " + obj + " has no NetworkIdentity. Please add a NetworkIdentity to " + obj);
        }
        public static void Destroy(GameObject obj) => Object.Destroy(obj);
        /// <summary>The live object with this id, or null.</summary>
        internal static GameObject Find(uint id) => spawned.TryGetValue(id, out var n) && n ? n.gameObject : null;
    }

    /// <summary>Little-endian bytes; a GameObject goes as its netId.</summary>
    public class NetworkWriter
    {
        readonly MemoryStream stream = new MemoryStream();
        readonly BinaryWriter w;
        public NetworkWriter() { w = new BinaryWriter(stream); }
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
        public void Write(bool value) => w.Write(value);
        public void Write(byte value) => w.Write(value);
        public void Write(int value) => w.Write(value);
        public void Write(uint value) => w.Write(value);
        public void Write(float value) => w.Write(value);
        public void Write(Vector3 value) { w.Write(value.x); w.Write(value.y); w.Write(value.z); }
        public void Write(Quaternion value) { w.Write(value.x); w.Write(value.y); w.Write(value.z); w.Write(value.w); }
        public void Write(GameObject value)
        {
            var id = value ? value.GetComponent<NetworkIdentity>() : null;
            if (value && !id) Debug.LogError("NetworkWriter " + value + " has no NetworkIdentity");
            w.Write(id ? id.Spawned() : 0u);
        }
    }

    public class NetworkReader
    {
        readonly BinaryReader r;
        public NetworkReader(byte[] buffer) { r = new BinaryReader(new MemoryStream(buffer)); }
        public NetworkReader(NetworkWriter writer) : this(writer.ToArray()) { }
        public bool ReadBoolean() => r.ReadBoolean();
        public byte ReadByte() => r.ReadByte();
        public int ReadInt32() => r.ReadInt32();
        public uint ReadUInt32() => r.ReadUInt32();
        public float ReadSingle() => r.ReadSingle();
        public Vector3 ReadVector3() => new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        public Quaternion ReadQuaternion() => new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        /// <summary>The object written there, or null when it was none, is unknown or is gone.</summary>
        public GameObject ReadGameObject() => NetworkServer.Find(r.ReadUInt32());
    }
}
