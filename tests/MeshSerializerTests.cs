/*
 * Sends meshes through SimpleMeshSerializer and back. It checks that vertices and triangle indices
 * survive, that filters are written in world space or relative to a secondary transform, and that
 * truncated data is refused.
 */
using System.IO;
using System.Linq;
using UnityEngine;
using VELTADOR.MixedReality.Toolkit.Networking;
using Xunit;

public class MeshSerializerTests
{
    static Mesh Triangle() => new Mesh { vertices = new[] { new Vector3(1, 2, 3), new Vector3(4, 5, 6), new Vector3(7, 8, 9) }, triangles = new[] { 0, 1, 2 } };

    [Fact]
    public void MeshComesBackWithItsVerticesAndTriangleIndices()
    {
        var mesh = Triangle();

        var back = SimpleMeshSerializer.Deserialize(SimpleMeshSerializer.Serialize(mesh));

        Assert.Equal(mesh.vertices, back.vertices);
        Assert.Equal(mesh.triangles, back.triangles);
    }

    [Fact]
    public void MeshFiltersAreWrittenInWorldSpaceOrInTheSecondarySpace()
    {
        var filter = new GameObject().AddComponent<MeshFilter>();
        filter.sharedMesh = Triangle();
        filter.transform.position = new Vector3(10, 0, 0);
        var secondarySpace = new GameObject().transform;
        secondarySpace.position = new Vector3(0, 0, 5);

        var world = SimpleMeshSerializer.Deserialize(SimpleMeshSerializer.Serialize(new[] { filter }));
        var secondary = SimpleMeshSerializer.Deserialize(SimpleMeshSerializer.Serialize(new[] { filter }, secondarySpace));

        // The vertex (1, 2, 3) moved by the filter's position (10, 0, 0) gives (11, 2, 3) in world
        // space.
        Assert.Equal(new Vector3(11, 2, 3), world.vertices[0]);
        // Relative to the secondary space at (0, 0, 5), the world point (11, 2, 3) becomes (11, 2,
        // -2).
        Assert.Equal(new Vector3(11, 2, -2), secondary.vertices[0]);
    }

    [Fact]
    public void SectionHeaderThatDoesNotMatchItsDataIsRefused()
    {
        var data = SimpleMeshSerializer.Serialize(Triangle());

        // Dropping the last four bytes leaves a section header that counts more data than follows
        // it.
        Assert.Throws<InvalidDataException>(() => SimpleMeshSerializer.Deserialize(data.Take(data.Length - 4).ToArray()));
    }
}
