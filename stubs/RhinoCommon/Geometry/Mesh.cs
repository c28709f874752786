// Stand-in for RhinoCommon's Mesh and its lists: the mesh geometry is computed for real. Its remesher,
// QuadRemeshAsync, is a plain stand-in of the host's one: it splits faces into quads (see SplitIntoQuads).
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Rhino.DocObjects;
using Rhino.Geometry.Collections;

namespace Rhino.Geometry
{
    public enum MeshType
    {
        /// <summary>
        /// The only member here; RhinoCommon's MeshType also has Default, Analysis, Preview and
        /// Any.
        /// </summary>
        Render
    }

    // Carries nothing: a polysurface here already holds its face meshes
    public class MeshingParameters
    {
        public static MeshingParameters QualityRenderMesh { get; } = new MeshingParameters();
    }

    [Flags]
    public enum QuadRemeshSymmetryAxis
    {
        None = 0,
        X = 1,
        Y = 2,
        Z = 4
    }

    public class QuadRemeshParameters
    {
        public int TargetQuadCount { get; set; }
        public bool AdaptiveQuadCount { get; set; }
        public double AdaptiveSize { get; set; }
        public bool DetectHardEdges { get; set; }
        public int PreserveMeshArrayEdgesMode { get; set; }
        public int GuideCurveInfluence { get; set; }
        public QuadRemeshSymmetryAxis SymmetryAxis { get; set; }
    }

    // A triangle repeats its third corner as the fourth
    public struct MeshFace
    {
        public MeshFace(int a, int b, int c, int d)
        {
            A = a;
            B = b;
            C = c;
            D = d;
        }

        public int A { get; }
        public int B { get; }
        public int C { get; }
        public int D { get; }

        public bool IsTriangle => C == D;

        public bool IsQuad => C != D;

        internal int[] Corners => IsQuad ? new[] { A, B, C, D } : new[] { A, B, C };

        internal MeshFace Remapped(Func<int, int> map) => new MeshFace(map(A), map(B), map(C), map(D));
    }

    public class AreaMassProperties
    {
        public double Area { get; private set; }

        /// <summary>
        /// Only Area is set, summed over the mesh's triangles; RhinoCommon's result also holds the
        /// centroid, and its Compute gives null on error.
        /// </summary>
        public static AreaMassProperties Compute(Mesh mesh)
        {
            return new AreaMassProperties { Area = mesh.Triangles().Sum(t => Vector3d.CrossProduct(t.Item2 - t.Item1, t.Item3 - t.Item1).Length / 2) };
        }
    }

    public class Mesh : GeometryBase
    {
        private const int MaximumFaceCount = 1 << 20;

        public Mesh()
        {
            Vertices = new MeshVertexList(this);
            Normals = new MeshVertexNormalList(this);
            FaceNormals = new MeshFaceNormalList(this);
        }

        public override ObjectType ObjectType => ObjectType.Mesh;

        public MeshVertexList Vertices { get; }

        public MeshFaceList Faces { get; } = new MeshFaceList();

        public MeshVertexNormalList Normals { get; }

        public MeshFaceNormalList FaceNormals { get; }

        public MeshTextureCoordinateList TextureCoordinates { get; } = new MeshTextureCoordinateList();

        public MeshTopologyEdgeList TopologyEdges => new MeshTopologyEdgeList(this);

        public bool IsValid => Faces.Count > 0 && Faces.m_faces.All(f => f.Corners.All(i => i >= 0 && i < Vertices.Count));

        // Every edge shared by two faces
        public bool IsClosed => Faces.Count > 0 && Edges().GroupBy(e => e).All(g => g.Count() == 2);

        public static Mesh CreateFromSubD(SubD subd, int displayDensity)
        {
            // The control net is copied as it stands and displayDensity is ignored; RhinoCommon's
            // CreateFromSubD meshes the subdivided surface at that density, so face counts differ.
            return subd.ControlNet.DuplicateMesh();
        }

        public static Mesh[] CreateFromBrep(Brep brep, MeshingParameters meshingParameters)
        {
            // Copies the face meshes the polysurface already holds and ignores the parameters;
            // RhinoCommon meshes each brep face from its surface.
            return brep.FaceMeshes.Select(m => m.DuplicateMesh()).ToArray();
        }

        public BoundingBox GetBoundingBox(bool accurate)
        {
            var box = BoundingBox.Unset;
            foreach (var point in Vertices.m_points)
            {
                box.Union(point);
            }
            return box;
        }

        public bool Transform(Transform xform)
        {
            // Only vertex positions move: vertex and face normals stay as they were, where
            // RhinoCommon's Transform turns them with the mesh.
            for (var i = 0; i < Vertices.Count; i++)
            {
                Vertices.m_points[i] = xform * Vertices.m_points[i];
            }
            return true;
        }

        public bool Translate(Vector3d translationVector)
        {
            return Transform(Rhino.Geometry.Transform.Translation(translationVector));
        }

        public Mesh DuplicateMesh()
        {
            var mesh = new Mesh();
            mesh.Append(this);
            // Face normals and texture coordinates are not copied here, unlike RhinoCommon's
            // DuplicateMesh, which copies the whole mesh.
            mesh.Normals.m_normals.AddRange(Normals.m_normals);
            return mesh;
        }

        public void Append(Mesh other)
        {
            // Only vertices and faces are appended, so afterwards the normal count can differ from
            // the vertex count; RhinoCommon's Append carries normals over too.
            var offset = Vertices.Count;
            Vertices.m_points.AddRange(other.Vertices.m_points);
            Faces.m_faces.AddRange(other.Faces.m_faces.Select(f => f.Remapped(i => i + offset)));
        }

        public bool Compact()
        {
            Faces.CullDegenerateFaces();
            Vertices.CullUnused();
            return true;
        }

        // The sign of the enclosed volume, 0 when open
        public int SolidOrientation()
        {
            if (!IsClosed)
            {
                return 0;
            }
            var volume = Triangles().Sum(t => Vector3d.Dot(t.Item1 - Point3d.Origin, Vector3d.CrossProduct(t.Item2 - Point3d.Origin, t.Item3 - Point3d.Origin)));
            return Math.Sign(volume);
        }

        public bool Flip(bool vertexNormals, bool faceNormals, bool faceOrientation)
        {
            if (faceOrientation)
            {
                for (var i = 0; i < Faces.Count; i++)
                {
                    var f = Faces[i];
                    Faces.m_faces[i] = f.IsQuad ? new MeshFace(f.A, f.D, f.C, f.B) : new MeshFace(f.A, f.C, f.B, f.B);
                }
            }
            if (vertexNormals)
            {
                Normals.m_normals = Normals.m_normals.Select(n => new Vector3f(-n.X, -n.Y, -n.Z)).ToList();
            }
            if (faceNormals)
            {
                FaceNormals.m_normals = FaceNormals.m_normals.Select(n => new Vector3f(-n.X, -n.Y, -n.Z)).ToList();
            }
            return true;
        }

        // Welds vertices closer than the distance
        public bool HealNakedEdges(double distance)
        {
            Weld(distance);
            return IsClosed;
        }

        // The nearest vertex within the distance
        public int ClosestPoint(Point3d testPoint, out Point3d pointOnMesh, double maximumDistance)
        {
            // The result here is the nearest vertex and its index, where RhinoCommon's gives the
            // index of the nearest face and the nearest point anywhere on it; a maximumDistance of
            // zero finds only a vertex at the test point, while RhinoCommon reads zero or less as
            // no limit.
            pointOnMesh = Point3d.Unset;
            var nearest = -1;
            for (var i = 0; i < Vertices.Count; i++)
            {
                var distance = (Vertices.m_points[i] - testPoint).Length;
                if (distance <= maximumDistance && (nearest < 0 || distance < (pointOnMesh - testPoint).Length))
                {
                    nearest = i;
                    pointOnMesh = Vertices.m_points[i];
                }
            }
            return nearest;
        }

        // The host's remesher stands in here as this task: each pass splits every face into quads, until there are
        // at least TargetQuadCount of them, or until another pass would pass MaximumFaceCount, which this machine's
        // memory holds. The other parameters, the face blocks and the guide curves are not used.
        public Task<Mesh> QuadRemeshAsync(IEnumerable<int> faceBlocks, QuadRemeshParameters parameters, IEnumerable<Curve> guideCurves, IProgress<int> progress, CancellationToken cancelToken)
        {
            var input = DuplicateMesh();
            return Task.Run(() =>
            {
                var mesh = input;
                do
                {
                    cancelToken.ThrowIfCancellationRequested();
                    mesh = mesh.SplitIntoQuads();
                    progress?.Report(Math.Min(100, 100 * mesh.Faces.Count / Math.Max(1, parameters.TargetQuadCount)));
                }
                while (mesh.Faces.Count > 0 && mesh.Faces.Count < parameters.TargetQuadCount && mesh.Faces.Count * 4 <= MaximumFaceCount);
                return mesh;
            }, cancelToken);
        }

        // Every quad into four and every triangle into three quads, through the face centre and the edge midpoints,
        // which the faces beside an edge share
        private Mesh SplitIntoQuads()
        {
            var result = new Mesh();
            var points = result.Vertices.m_points;
            points.AddRange(Vertices.m_points);
            var midpoints = new Dictionary<(int, int), int>();
            int Midpoint(int a, int b)
            {
                var key = (Math.Min(a, b), Math.Max(a, b));
                if (!midpoints.TryGetValue(key, out var index))
                {
                    index = midpoints[key] = points.Count;
                    points.Add(Point3d.Average(points[a], points[b]));
                }
                return index;
            }
            foreach (var face in Faces.m_faces)
            {
                var corners = face.Corners;
                var centre = points.Count;
                points.Add(Point3d.Average(corners.Select(i => points[i]).ToArray()));
                for (var i = 0; i < corners.Length; i++)
                {
                    var previous = corners[(i + corners.Length - 1) % corners.Length];
                    var next = corners[(i + 1) % corners.Length];
                    result.Faces.AddFace(corners[i], Midpoint(corners[i], next), centre, Midpoint(previous, corners[i]));
                }
            }
            return result;
        }

        internal Vector3d FaceNormal(MeshFace face)
        {
            var p = Vertices.m_points;
            return face.IsQuad ? Vector3d.CrossProduct(p[face.C] - p[face.A], p[face.D] - p[face.B]) : Vector3d.CrossProduct(p[face.B] - p[face.A], p[face.C] - p[face.A]);
        }

        internal static Vector3f UnitVector(Vector3d vector)
        {
            var length = vector.Length;
            return length > 0 ? new Vector3f((float)(vector.X / length), (float)(vector.Y / length), (float)(vector.Z / length)) : new Vector3f();
        }

        internal IEnumerable<(int, int)> Edges()
        {
            foreach (var corners in Faces.m_faces.Select(f => f.Corners))
            {
                for (var i = 0; i < corners.Length; i++)
                {
                    var next = corners[(i + 1) % corners.Length];
                    yield return (Math.Min(corners[i], next), Math.Max(corners[i], next));
                }
            }
        }

        // A quad counts as two triangles
        internal IEnumerable<(Point3d, Point3d, Point3d)> Triangles()
        {
            var p = Vertices.m_points;
            foreach (var f in Faces.m_faces)
            {
                yield return (p[f.A], p[f.B], p[f.C]);
                if (f.IsQuad)
                {
                    yield return (p[f.A], p[f.C], p[f.D]);
                }
            }
        }

        // Merges each vertex into the first one within the distance, then drops the unused ones
        internal void Weld(double distance)
        {
            var p = Vertices.m_points;
            var map = new int[p.Count];
            for (var i = 0; i < p.Count; i++)
            {
                map[i] = i;
                for (var j = 0; j < i; j++)
                {
                    if (map[j] == j && (p[i] - p[j]).Length <= distance)
                    {
                        map[i] = j;
                        break;
                    }
                }
            }
            Faces.m_faces = Faces.m_faces.Select(f => f.Remapped(i => map[i])).ToList();
            Vertices.CullUnused();
        }
    }
}

namespace Rhino.Geometry.Collections
{
    public class MeshVertexList
    {
        private readonly Mesh m_mesh;
        internal List<Point3d> m_points = new List<Point3d>();

        internal MeshVertexList(Mesh mesh)
        {
            m_mesh = mesh;
        }

        public int Count => m_points.Count;

        public Point3f this[int index] => new Point3f((float)m_points[index].X, (float)m_points[index].Y, (float)m_points[index].Z);

        public int Add(float x, float y, float z)
        {
            m_points.Add(new Point3d(x, y, z));
            return m_points.Count - 1;
        }

        public bool SetVertex(int index, Point3d vertex)
        {
            m_points[index] = vertex;
            return true;
        }

        public bool CombineIdentical(bool ignoreNormals, bool ignoreAdditional)
        {
            // Both flags are ignored and only positions are compared; RhinoCommon's
            // CombineIdentical also compares normals and other vertex data unless told to ignore
            // them.
            m_mesh.Weld(0);
            return true;
        }

        // Drops the vertices that no face uses, keeping the order of the others
        public int CullUnused()
        {
            var faces = m_mesh.Faces;
            var map = Enumerable.Repeat(-1, Count).ToArray();
            foreach (var i in faces.m_faces.SelectMany(f => f.Corners))
            {
                map[i] = 0;
            }
            var kept = new List<Point3d>();
            var normals = m_mesh.Normals.m_normals;
            var keptNormals = new List<Vector3f>();
            for (var i = 0; i < Count; i++)
            {
                if (map[i] < 0)
                {
                    continue;
                }
                map[i] = kept.Count;
                kept.Add(m_points[i]);
                if (normals.Count == Count)
                {
                    keptNormals.Add(normals[i]);
                }
            }
            var removed = Count - kept.Count;
            m_points = kept;
            m_mesh.Normals.m_normals = keptNormals;
            faces.m_faces = faces.m_faces.Select(f => f.Remapped(i => map[i])).ToList();
            return removed;
        }
    }

    public class MeshFaceList
    {
        internal List<MeshFace> m_faces = new List<MeshFace>();

        public int Count => m_faces.Count;

        public MeshFace this[int index] => m_faces[index];

        public int AddFace(int vertex1, int vertex2, int vertex3)
        {
            return AddFace(vertex1, vertex2, vertex3, vertex3);
        }

        public int AddFace(int vertex1, int vertex2, int vertex3, int vertex4)
        {
            m_faces.Add(new MeshFace(vertex1, vertex2, vertex3, vertex4));
            return m_faces.Count - 1;
        }

        // Drops the faces with fewer than three distinct corners
        public int CullDegenerateFaces()
        {
            return m_faces.RemoveAll(f => new[] { f.A, f.B, f.C, f.D }.Distinct().Count() < 3);
        }
    }

    public class MeshVertexNormalList
    {
        private readonly Mesh m_mesh;
        internal List<Vector3f> m_normals = new List<Vector3f>();

        internal MeshVertexNormalList(Mesh mesh)
        {
            m_mesh = mesh;
        }

        public int Count => m_normals.Count;

        public Vector3f this[int index] => m_normals[index];

        // The unit sum of the normals of the faces around each vertex
        public bool ComputeNormals()
        {
            var sums = new Vector3d[m_mesh.Vertices.Count];
            foreach (var face in m_mesh.Faces.m_faces)
            {
                var normal = m_mesh.FaceNormal(face);
                foreach (var i in face.Corners)
                {
                    sums[i] = sums[i] + normal;
                }
            }
            m_normals = sums.Select(Mesh.UnitVector).ToList();
            return true;
        }
    }

    public class MeshFaceNormalList
    {
        private readonly Mesh m_mesh;
        internal List<Vector3f> m_normals = new List<Vector3f>();

        internal MeshFaceNormalList(Mesh mesh)
        {
            m_mesh = mesh;
        }

        public bool ComputeFaceNormals()
        {
            m_normals = m_mesh.Faces.m_faces.Select(f => Mesh.UnitVector(m_mesh.FaceNormal(f))).ToList();
            return true;
        }
    }

    public class MeshTextureCoordinateList
    {
        private readonly List<Point2f> m_coordinates = new List<Point2f>();

        public int Count => m_coordinates.Count;

        public Point2f this[int index] => m_coordinates[index];

        public int Add(float s, float t)
        {
            m_coordinates.Add(new Point2f(s, t));
            return m_coordinates.Count - 1;
        }
    }

    public class MeshTopologyEdgeList
    {
        private readonly Mesh m_mesh;
        private readonly List<(int, int)> m_edges;

        internal MeshTopologyEdgeList(Mesh mesh)
        {
            m_mesh = mesh;
            // Edges join vertex indices and are rebuilt on each TopologyEdges access, so faces
            // meeting at separate vertices in one place give separate edges; RhinoCommon's
            // topology edges join topology vertices, which group vertices at one location.
            m_edges = mesh.Edges().Distinct().ToList();
        }

        public int Count => m_edges.Count;

        public Line EdgeLine(int topologyEdgeIndex)
        {
            var (a, b) = m_edges[topologyEdgeIndex];
            return new Line(m_mesh.Vertices.m_points[a], m_mesh.Vertices.m_points[b]);
        }
    }
}
