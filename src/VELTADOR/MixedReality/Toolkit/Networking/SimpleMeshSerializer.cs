using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace VELTADOR.MixedReality.Toolkit.Networking {
/// <summary>
/// Each section is an int32 vertex count, an int32 index count, then three floats per vertex and
/// one int32 per index. For example, 4 vertices and 6 indices take 8 + 48 + 24 = 80 bytes.
/// </summary>
public static class SimpleMeshSerializer
{
    // The first 4 bytes of a section represent the number of vertices
    // The next 4 bytes of a section represent the number of triangle indices
    private static int HeaderSize = 8;

    /// <summary>
    /// Serialize a mesh, no transformations are done.
    /// </summary>
    public static byte[] Serialize(Mesh mesh)
    {
        byte[] meshBytes;
        using (MemoryStream stream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                WriteMesh(writer, mesh);
                // Writing leaves Position at the end, so the stream is rewound before its contents
                // are copied out.
                stream.Position = 0;
                meshBytes = new byte[stream.Length];
                stream.Read(meshBytes, 0, meshBytes.Length);
                return meshBytes;
            }
        }
    }

    /// <summary>
    /// Serialize a set of meshes into a continuous byte array. Frequently this is used to
    /// serialize a set of meshes representing a full MR environment. The optional secondarySpace argument
    /// supports serializing the meshes to an alternate coordinate system. This is used for example to calculate
    /// spatial anchors via Unity's common coordinate system space API. That API takes a single set of meshes
    /// expressed in world space and returns the equivalent set of meshes expressed relative to the spatial anchor.
    /// </summary>
    public static byte[] Serialize(IEnumerable<MeshFilter> meshes, Transform secondarySpace = null)
    {
        byte[] meshBytes = null;
        using (MemoryStream stream = new MemoryStream())
        {
            using (BinaryWriter writer = new BinaryWriter(stream))
            {
                foreach (var meshFilter in meshes)
                {
                    // Each filter becomes its own section, with vertices moved to world space or
                    // into secondarySpace.
                    WriteMesh(writer, meshFilter.sharedMesh, meshFilter.transform, secondarySpace);
                }

                stream.Position = 0;
                meshBytes = new byte[stream.Length];
                stream.Read(meshBytes, 0, meshBytes.Length);
                return meshBytes;
            }
        }
    }
    /// <summary>
    /// Deserialize a byte array that represents sections of mesh data. Keep in mind that this does
    /// not reform mesh structures. It reforms a single list of mesh sections. Render the mesh
    /// to verify that it is meaningful.
    /// </summary>
    public static Mesh Deserialize(byte[] data)
    {
        Mesh mesh = null;
        using (MemoryStream stream = new MemoryStream(data))
        {
            using (BinaryReader reader = new BinaryReader(stream))
            {
                // Reading continues while a whole header remains, and only the last section's mesh
                // is returned. Data shorter than 8 bytes returns null, and 1 to 7 trailing bytes
                // are ignored.
                while (reader.BaseStream.Length - reader.BaseStream.Position >= HeaderSize)
                {
                    mesh = ReadMesh(reader);
                }
                return mesh;
            }
        }
    }

    /// <summary>
    /// Serializes the required mesh information into a byte stream. Supports inserting the 
    /// transformed point into a secondary space, which is a requirement for SpatialAnchors.
    /// </summary>
    private static void WriteMesh(BinaryWriter writer, Mesh mesh, Transform transform = null, Transform secondarySpace = null)
    {
        // The header counts must match what follows, because the reader sizes its arrays from
        // them.
        WriteMeshHeader(writer, mesh.vertexCount, mesh.triangles.Length);
        WriteVertices(writer, mesh.vertices, transform, secondarySpace);
        WriteTriangleIndicies(writer, mesh.triangles);
    }

    /// <summary>
    /// Deserializes a mesh from the input reader stream.
    /// </summary>
    private static Mesh ReadMesh(BinaryReader reader)
    {
        int vertexCount;
        int triangleIndexCount;
        ReadMeshHeader(reader, out vertexCount, out triangleIndexCount);

        // Counts are checked against the remaining bytes before any allocation, using long
        // arithmetic so large counts cannot overflow. For example, 1000 vertices and 3000 indices
        // need 12000 + 12000 = 24000 bytes.
        long remaining = reader.BaseStream.Length - reader.BaseStream.Position;
        if (vertexCount < 0 || triangleIndexCount < 0 ||
            (long)vertexCount * 12 + (long)triangleIndexCount * 4 > remaining)
        {
            throw new InvalidDataException("Mesh section header does not match the available data.");
        }

        Vector3[] vertices = ReadVertices(reader, vertexCount);
        int[] triangles = ReadTriangleIndicies(reader, triangleIndexCount);

        Mesh mesh = new Mesh();
        // Vertices are assigned before triangles so that the indices are checked against the new
        // vertex count.
        mesh.vertices = vertices;
        mesh.triangles = triangles;
        // Normals are not part of the format, so they are rebuilt from the triangles.
        mesh.RecalculateNormals();

        return mesh;
    }

    private static void WriteMeshHeader(BinaryWriter writer, int vertexCount, int triangleIndexCount)
    {
        writer.Write(vertexCount);
        writer.Write(triangleIndexCount);
    }

    private static void ReadMeshHeader(BinaryReader reader, out int vertexCount, out int triangleIndexCount)
    {
        vertexCount = reader.ReadInt32();
        triangleIndexCount = reader.ReadInt32();
    }
    private static void WriteVertices(BinaryWriter writer, Vector3[] vertices, Transform transform = null, Transform secondarySpace = null)
    {
        // Without a transform, vertices are written as stored in the mesh and secondarySpace is
        // ignored.
        if (transform != null)
        {
            for (int i = 0, count = vertices.Length; i < count; ++i)
            {
                var spacepoint = transform.TransformPoint(vertices[i]);

                if (secondarySpace != null)
                {
                    // The world-space point is re-expressed relative to secondarySpace.
                    spacepoint = secondarySpace.InverseTransformPoint(spacepoint);
                }

                writer.Write(spacepoint.x);
                writer.Write(spacepoint.y);
                writer.Write(spacepoint.z);
            }
        }
        else
        {
            foreach (Vector3 vertex in vertices)
            {
                writer.Write(vertex.x);
                writer.Write(vertex.y);
                writer.Write(vertex.z);
            }
        }
    }

    private static Vector3[] ReadVertices(BinaryReader reader, int vertexCount)
    {
        Vector3[] vertices = new Vector3[vertexCount];
        for (var i = 0; i < vertices.Length; ++i)
        {
            vertices[i] = new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }

        return vertices;
    }

    private static void WriteTriangleIndicies(BinaryWriter writer, int[] triangleIndices)
    {
        foreach (int ti in triangleIndices)
        {
            writer.Write(ti);
        }
    }

    private static int[] ReadTriangleIndicies(BinaryReader reader, int triangleIndexCount)
    {
        int[] triangleIndicies = new int[triangleIndexCount];
        for (var i = 0; i < triangleIndicies.Length; ++i)
        {
            triangleIndicies[i] = reader.ReadInt32();
        }

        return triangleIndicies;
    }
}
}
