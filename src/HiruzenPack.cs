/*
 * Decodes a packed model file into a dictionary of ModelData keyed by each model's stored key. The
 * header and version are checked first, then two sets of pool heads and two word arrays, which are
 * split into float and int pools after their deltas are undone. Models follow, and their meshes
 * and animation tracks point into those pools by index. A later model with the same key replaces
 * an earlier one, and any bytes left after the last model reject the whole file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;

namespace HiruzenMod;

/// <summary>Decodes HiruzenModels.bin, the packed model file: pools of floats and ints stored as byte planes,
/// optionally delta-coded, followed by the models with their bones, meshes and animation clips. Meshes and
/// tracks refer to the pools by index. Little-endian throughout.</summary>
public static class HiruzenPack
{
    public static Dictionary<string, ModelData> Load(string file)
    {
        byte[] data = File.ReadAllBytes(file);
        // The file is read whole so that the final position can be compared with its length.
        // ReadString reads length-prefixed strings, decoded as UTF-8.
        using (var r = new BinaryReader(new MemoryStream(data, false), Encoding.UTF8))
        {
            if (r.ReadByte() != 'H' || r.ReadByte() != 'Z' || r.ReadByte() != 'P' || r.ReadByte() != '1')
                throw new InvalidDataException("HiruzenModels.bin: bad magic");
            int version = r.ReadInt32();
            if (version != 1) throw new InvalidDataException("HiruzenModels.bin: version " + version);

            // Pool i takes the next poolLen[i] consecutive words of its word array. For example,
            // lengths 6 and 4 give words 0–5 and 6–9.
            ReadHeads(r, out var poolLen, out var poolStride);        // float pool heads
            ReadHeads(r, out var intPoolLen, out var intPoolStride);      // int pool heads
            uint[] floatPlanes = ReadPlanes(r), intPlanes = ReadPlanes(r);

            var floats = new float[poolLen.Length][];
            int at = 0;
            for (int i = 0; i < poolLen.Length; i++)
            {
                // Undelta rewrites the shared word array in place before the copy, so each pool
                // receives decoded words. BlockCopy moves raw bits, so float words are
                // reinterpreted, not converted.
                Undelta(floatPlanes, at, poolLen[i], poolStride[i]);
                var pool = new float[poolLen[i]];
                Buffer.BlockCopy(floatPlanes, at * 4, pool, 0, poolLen[i] * 4);
                floats[i] = pool;
                at += poolLen[i];
            }
            var ints = new int[intPoolLen.Length][];
            at = 0;
            for (int i = 0; i < intPoolLen.Length; i++)
            {
                Undelta(intPlanes, at, intPoolLen[i], intPoolStride[i]);
                var pool = new int[intPoolLen[i]];
                Buffer.BlockCopy(intPlanes, at * 4, pool, 0, intPoolLen[i] * 4);
                ints[i] = pool;
                at += intPoolLen[i];
            }

            var models = new Dictionary<string, ModelData>();
            int nModels = r.ReadInt32();
            for (int m = 0; m < nModels; m++)
            {
                string key = r.ReadString();
                var model = new ModelData();
                model.bones = new BoneData[r.ReadInt32()];
                for (int i = 0; i < model.bones.Length; i++)
                {
                    var bone = new BoneData { name = r.ReadString(), parent = r.ReadInt32() };
                    // The rest pose is always 3 position, 4 rotation and 3 scale floats read
                    // inline, not from a pool.
                    bone.rest = new PoseData { p = Floats(r, 3), q = Floats(r, 4), s = Floats(r, 3) };
                    model.bones[i] = bone;
                }
                model.meshes = new MeshData[r.ReadInt32()];
                for (int i = 0; i < model.meshes.Length; i++)
                {
                    var md = new MeshData { name = r.ReadString() };
                    if (r.ReadByte() != 0) md.texture = r.ReadString();     // absent = color wash
                    // The colour is a counted list of inline floats, so its length can differ per
                    // mesh.
                    md.color = Floats(r, r.ReadInt32());
                    // A negative index leaves the attribute null, and an index past the pool count
                    // throws.
                    md.v = PoolF(floats, r.ReadInt32());
                    md.n = PoolF(floats, r.ReadInt32());
                    md.uv = PoolF(floats, r.ReadInt32());
                    md.bw = PoolF(floats, r.ReadInt32());
                    md.bi = PoolI(ints, r.ReadInt32());
                    md.tri = PoolI(ints, r.ReadInt32());
                    model.meshes[i] = md;
                }
                model.clips = new ClipData[r.ReadInt32()];
                for (int c = 0; c < model.clips.Length; c++)
                {
                    var clip = new ClipData { name = r.ReadString(), duration = r.ReadSingle(), loop = r.ReadByte() != 0 };
                    int length = r.ReadInt32(), bones = r.ReadInt32();
                    clip.frames = new FrameData[length];
                    for (int f = 0; f < length; f++)
                    {
                        // Every pose gets zeroed arrays up front because the track loop below
                        // writes into them component by component.
                        var frame = new FrameData { bones = new PoseData[bones] };
                        for (int b = 0; b < bones; b++) frame.bones[b] = new PoseData { p = new float[3], q = new float[4], s = new float[3] };
                        clip.frames[f] = frame;
                    }
                    // Tracks are stored bone by bone, ten components each: position, rotation, scale.
                    for (int b = 0; b < bones; b++)
                        for (int k = 0; k < 10; k++)
                        {
                            // Kind 0 holds one constant for every frame. Any other kind reads a
                            // float pool index, and that pool must have exactly one value per
                            // frame.
                            byte kind = r.ReadByte();
                            float constant = 0; float[] track = null;
                            if (kind == 0) constant = r.ReadSingle();
                            else { track = floats[r.ReadInt32()]; if (track.Length != length) throw new InvalidDataException("HiruzenModels.bin: track length " + clip.name); }
                            for (int f = 0; f < length; f++)
                            {
                                var pose = clip.frames[f].bones[b];
                                float v = track == null ? constant : track[f];
                                // k 0–2 fill position, 3–6 fill rotation and 7–9 fill scale. For
                                // example, k = 5 writes q[2].
                                if (k < 3) pose.p[k] = v; else if (k < 7) pose.q[k - 3] = v; else pose.s[k - 7] = v;
                            }
                        }
                    model.clips[c] = clip;
                }
                models[key] = model;
            }
            if (r.BaseStream.Position != data.Length) throw new InvalidDataException("HiruzenModels.bin: trailing bytes");
            return models;
        }
    }

    private static void ReadHeads(BinaryReader r, out int[] len, out int[] stride)
    {
        int n = r.ReadInt32();
        len = new int[n]; stride = new int[n];
        for (int i = 0; i < n; i++) { len[i] = r.ReadInt32(); stride[i] = r.ReadInt32(); }
    }

    private static uint[] ReadPlanes(BinaryReader r)
    {
        int n = r.ReadInt32();
        // ReadBytes returns fewer bytes at the end of the stream, and this check turns that into
        // an error.
        var raw = r.ReadBytes(n * 4);
        if (raw.Length != n * 4) throw new EndOfStreamException("HiruzenModels.bin");
        var words = new uint[n];
        for (int i = 0; i < n; i++)
            words[i] = raw[i] | (uint)raw[n + i] << 8 | (uint)raw[2 * n + i] << 16 | (uint)raw[3 * n + i] << 24;
        return words;
    }

    // A pool with a positive stride is stored as deltas: each word adds the one stride slots before it,
    // on the raw bits for floats.
    private static void Undelta(uint[] w, int start, int length, int stride)
    {
        if (stride <= 0) return;
        // The loop runs forward, so each sum builds on an already-decoded word, and the first
        // stride words stay as stored. With stride 1, words 5, 2, 3 become 5, 7, 10. Uint addition
        // wraps on overflow.
        for (int i = start + stride; i < start + length; i++) w[i] += w[i - stride];
    }

    private static float[] Floats(BinaryReader r, int n)
    {
        var a = new float[n];
        for (int i = 0; i < n; i++) a[i] = r.ReadSingle();
        return a;
    }

    private static float[] PoolF(float[][] pool, int index) => index < 0 ? null : pool[index];
    private static int[] PoolI(int[][] pool, int index) => index < 0 ? null : pool[index];
}
