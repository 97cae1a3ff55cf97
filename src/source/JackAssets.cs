/*
 * Reads the two binary asset kinds into plain arrays through AssetReader, which checks the magic
 * and version 1 first and reports a short file as InvalidDataException. The data classes only
 * declare the layout and fill it in read order. SkinPartition then sorts one body LOD's triangles
 * into a body set and a head set by skin weight.
 */
using System;
using System.IO;
using System.Linq;

namespace JackSkellington;

// Little-endian: uint magic "CSKN"/"JHED", int version 1, then the public fields below in declaration order (arrays: int count
// + items). Parents: -1 root. Vertex: position, normal, uv (jhead: no uv); Bones, Weights: 4 per vertex.
// Indices, Materials: per submesh. Samples per frame: root xyz, then xyzw per bone.
sealed class AssetReader : BinaryReader
{
    AssetReader(string path) : base(File.OpenRead(path)) { }
    /// <summary>
    /// Reads an Int32 count, then calls item that many times; ToArray runs the calls in turn, so
    /// the items come off the stream in order.
    /// </summary>
    public T[] A<T>(Func<T> item) => Enumerable.Range(0, ReadInt32()).Select(_ => item()).ToArray();
    public float[] F() => A(ReadSingle);
    public int[] I() => A(ReadInt32);
    public static T Read<T>(string path, uint magic, Func<AssetReader, T> read)
    {
        try { using var r = new AssetReader(path); if (r.ReadUInt32() != magic || r.ReadInt32() != 1) throw new InvalidDataException("Not a Jack asset: " + path); return read(r); }
        catch (EndOfStreamException e) { throw new InvalidDataException("Truncated " + path, e); }
    }
}

sealed class CharacterAssetData
{
    public sealed class Material { public string Name, Albedo, Normal; public float[] Color; }
    public sealed class Lod { public float[] Vertices, Weights; public int[] Bones, Materials; public int[][] Indices; }
    public sealed class Clip { public float Duration; public int Frames; public float[] Samples; }
    public string[] BoneNames; public int[] Parents; public float[][] LocalPositions, BindPositions; public Material[] Materials; public Lod[] Lods; public Clip[] Clips;
    /// <summary>
    /// Object initializers assign in written order, so this order is the file's field order, and
    /// reordering the members breaks reading.
    /// </summary>
    public static CharacterAssetData Read(string path) => AssetReader.Read(path, 0x4E4B5343, r =>
        new CharacterAssetData { BoneNames = r.A(r.ReadString), Parents = r.I(), LocalPositions = r.A(r.F), BindPositions = r.A(r.F),
            Materials = r.A(() => new Material { Name = r.ReadString(), Albedo = r.ReadString(), Normal = r.ReadString(), Color = r.F() }),
            Lods = r.A(() => new Lod { Vertices = r.F(), Weights = r.F(), Bones = r.I(), Materials = r.I(), Indices = r.A(r.I) }),
            Clips = r.A(() => new Clip { Duration = r.ReadSingle(), Frames = r.ReadInt32(), Samples = r.F() }) });
}

sealed class HeadAssetData
{
    public sealed class Material { public float[] Color, Emission; }
    public sealed class Lod { public float[] Vertices; public int[] Materials; public int[][] Indices; }
    public Material[] Materials; public Lod[] Lods;
    public static HeadAssetData Read(string path) => AssetReader.Read(path, 0x4445484A, r =>
        new HeadAssetData { Materials = r.A(() => new Material { Color = r.F(), Emission = r.F() }), Lods = r.A(() => new Lod { Vertices = r.F(), Materials = r.I(), Indices = r.A(r.I) }) });
}

sealed class SkinPartition
{
    public int[][] Body, Head;
    // Head: over half the triangle's summed skin weight is on bone 5 or its descendants.
    public static SkinPartition Split(CharacterAssetData body, int level)
    {
        var head = new bool[body.Parents.Length];
        for (var i = 0; i < head.Length; i++) for (var b = i; b >= 0 && !head[i]; b = body.Parents[b]) head[i] = b == 5;
        // There are eight floats and four bone slots per vertex, so slot k belongs to vertex k /
        // 4.
        var lod = body.Lods[level]; var score = new float[lod.Vertices.Length / 8];
        for (var k = 0; k < lod.Bones.Length; k++) score[k / 4] += head[lod.Bones[k]] ? lod.Weights[k] : -lod.Weights[k];
        // Both outputs keep one array per submesh in the same order, so entry i still matches the
        // LOD's Materials[i].
        int[][] Pick(bool h) => lod.Indices.Select(s => Enumerable.Range(0, s.Length / 3)
            .Where(t => score[s[3 * t]] + score[s[3 * t + 1]] + score[s[3 * t + 2]] > 0 == h).SelectMany(t => s.Skip(3 * t).Take(3)).ToArray()).ToArray();
        return new SkinPartition { Body = Pick(false), Head = Pick(true) };
    }
}
