/*
 * Tests checking that an RFID tag with a wrap suffix gives the product's Cap and Body children
 * their mesh geometry from a wrap file, and how the OBJ reader mirrors, scales and triangulates
 * plain files and reads zero-based index ranges. Every test first fires a tag change through the
 * registered trigger, then advances two frames, and only then reads meshes from the scene
 * hierarchy.
 */
using System.IO;
using System.Linq;
using QuareRix.Base.Scripts;
using QuareRix.Base.Scripts.Common;
using QuareRix.Base.Scripts.Common.Triggers;
using UnityEngine;
using UnityEngine.StandIn;
using Xunit;

public class WrapTests : StandInTest
{
    /// <summary>
    /// Tag changes reach the event manager only through this instance, because the constructor
    /// registers it.
    /// </summary>
    private readonly RFIDTagChangedTrigger m_tags = new RFIDTagChangedTrigger();

    /// <summary>
    /// xUnit creates a new instance for each test, so each test registers its own trigger and
    /// starts the "wraps" scene again.
    /// </summary>
    public WrapTests()
    {
        EventManager.Instance.RegisterTrigger(m_tags);
        Player.Start("wraps");
        Frames(2);
    }

    private static Mesh MeshOf(string _path)
    {
        return Find<MeshFilter>(_path).sharedMesh;
    }

    [Fact]
    public void WrapFilesHoldEachChildsMeshesAsZeroBasedGroups()
    {
        string[] lLines = File.ReadAllLines("Wraps/A_W01.obj");
        Assert.Equal("#quarerix", lLines[1]);
        // Each named group follows its own "g default" line.
        Assert.Equal(new[] { "g default", "g Cap", "g default", "g Body" }, lLines.Where(l => l.StartsWith("g ")));
        // Indices are zero-based: Cap uses vertices 0 to 3 and Body uses 4 to 7, and each group's
        // quad becomes two triangles.
        Assert.Equal(new[] { "f 0/0/0 2/0/0 1/0/0", "f 0/0/0 3/0/0 2/0/0", "f 4/0/0 6/0/0 5/0/0", "f 4/0/0 7/0/0 6/0/0" }, lLines.Where(l => l.StartsWith("f ")));
        Assert.Contains("v 3 3 0", lLines);
    }

    [Fact]
    public void ATagWithAWrapSuffixShowsTheObjectWithThatWrap()
    {
        File.WriteAllText("Wraps/A_W01.wrap", "{\"geometry\": \"A_W01.obj\", \"groupmap\": {\"Cap\": \"Cap\"}}");
        m_tags.TriggerRFIDTagChanged("A§B_W01");
        Frames(2);
        Assert.True(GameObject.Find("Objects/Product").activeSelf);
        // Aggregate keeps the vertex with the largest x+y, which is the Cap's far corner, (2,2,0).
        Assert.Equal(new Vector3(2, 2, 0), MeshOf("Objects/Product/Cap").vertices.Aggregate((a, b) => a.x + a.y > b.x + b.y ? a : b));
        Assert.Equal(new Vector3(3, 3, 0), MeshOf("Objects/Product/Body").vertices[2]);
        Assert.Equal("A§B_W01", Find<SubmeshPositionManagerAction>("Objects/Product").m_shiftXTag);
        Assert.Equal(new[] { 0, 2, 1, 0, 3, 2 }, MeshOf("Objects/Product/Body").triangles);

        // Mapping Cap to the file's Body group gives the Cap child the Body geometry, so vertex 2
        // becomes (3,3,0), as in the Body child above.
        File.WriteAllText("Wraps/A_W03.wrap", "{\"geometry\": \"A_W01.obj\", \"groupmap\": {\"Cap\": \"Body\"}}");
        m_tags.TriggerRFIDTagChanged("A§B_W03");
        Frames(2);
        Assert.Equal(new Vector3(3, 3, 0), MeshOf("Objects/Product/Cap").vertices[2]);
    }

    [Fact]
    public void OnlyExactlyOneSuffixIsAWrapAndATagWithoutOneClearsIt()
    {
        File.WriteAllText("Wraps/A_W02.wrap", "{\"geometry\": \"A_W01.obj\"}");
        // A doubled suffix does not count as a wrap, so no active Product is found.
        m_tags.TriggerRFIDTagChanged("A§B_W02_W02");
        Frames(2);
        Assert.Null(GameObject.Find("Objects/Product"));
        m_tags.TriggerRFIDTagChanged("A§B");
        Frames(2);
        Assert.Equal(new Vector3(1, 1, 0), MeshOf("Objects/Product/Cap").vertices[2]);
        Assert.Equal("A§B", Find<SubmeshPositionManagerAction>("Objects/Product").m_shiftXTag);
        m_tags.TriggerRFIDTagChanged("A§B_W02");
        Frames(2);
        Assert.Equal(new Vector3(2, 2, 0), MeshOf("Objects/Product/Cap").vertices[2]);
        Assert.Equal("A§B_W02", Find<SubmeshPositionManagerAction>("Objects/Product").m_shiftXTag);
    }

    [Fact]
    public void PlainObjFilesAreMirroredScaledAndTriangulated()
    {
        File.WriteAllText("plain.obj", string.Join("\n", "v 100 0 0", "v 200 0 0", "v 200 100 0", "v 100 100 50",
            "vt 0 0", "vt 1 0", "vt 1 1", "vt 0 1", "vn 0 0 2", "g default Lid_mesh", "f 1/1/1 2/2/1 3/3/1 4/4/1", "g other", "f 1/1/1 2/2/1 3/3/1"));
        var lReader = new ObjFileGeometryReader("plain.obj");
        var lMesh = new Mesh();
        lReader.UpdateMeshWithGroup(lMesh, "Lid_mesh");
        // X is negated and divided by 100, so "v 100 0 0" becomes (-1,0,0).
        Assert.Equal(new[] { new Vector3(-1, 0, 0), new Vector3(-2, 1, 0), new Vector3(-2, 0, 0), new Vector3(-1, 1, 0.5f) }, lMesh.vertices);
        // The quad is fanned into two triangles with reversed winding.
        Assert.Equal(new[] { 0, 1, 2, 0, 3, 1 }, lMesh.triangles);
        // The file normal (0,0,2) is expected back at unit length.
        Assert.Equal(new Vector3(0, 0, 1), lMesh.normals[0]);
        Assert.Equal(new Vector2(1, 1), lMesh.uv[1]);

        // An unknown group leaves the mesh as it was.
        lReader.UpdateMeshWithGroup(lMesh, "missing");
        Assert.Equal(4, lMesh.vertexCount);
    }

    [Fact]
    public void QuarerixGroupsTakeTheirIndexRangeFromZero()
    {
        // Thirteen vertices numbered 0 to 12, and the second group uses only 10 to 12.
        File.WriteAllText("range.obj", "#quarerix\n" + string.Concat(Enumerable.Range(0, 13).Select(i => "v " + i + " 0 0\nvt 0 0\nvn 0 1 0\n"))
            + "g first\nf 0/0/0 1/0/0 2/0/0\ng second\nf 10/0/0 12/0/0 11/0/0\n");
        var lMesh = new Mesh();
        new ObjFileGeometryReader("range.obj").UpdateMeshWithGroup(lMesh, "second");
        Assert.Equal(new[] { 10f, 11f, 12f }, lMesh.vertices.Select(v => v.x));
        // Indices are rebased to the group's lowest index: 10→0, 12→2, 11→1.
        Assert.Equal(new[] { 0, 2, 1 }, lMesh.triangles);
    }

    [Fact]
    public void ReverseNormalsTurnsTheMeshInsideOut()
    {
        Mesh lInside = MeshOf("Room/Inside");
        Assert.Equal(Vector3.forward, lInside.normals[0]);
        // Each triangle is listed with reversed order compared with a forward-facing mesh.
        Assert.Equal(new[] { 2, 0, 1, 3, 0, 2 }, lInside.triangles);
    }
}
