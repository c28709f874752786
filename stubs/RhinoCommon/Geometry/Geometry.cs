// Stand-in for RhinoCommon's other geometry, plain: a SubD with no limit surface (its control net is a mesh),
// a polysurface that holds one mesh for each face, an extrusion that holds its polysurface, and polyline curves.
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino.DocObjects;

namespace Rhino.Geometry
{
    public abstract class GeometryBase : IDisposable
    {
        public abstract ObjectType ObjectType { get; }

        /// <summary>
        /// Dispose does nothing in this stub, while RhinoCommon's frees the geometry's native
        /// memory.
        /// </summary>
        public void Dispose()
        {
        }
    }

    public class SubDCreationOptions
    {
        public enum InteriorCreaseOption
        {
            None,
            AtMeshDoubleEdge
        }

        public enum ConvexCornerOption
        {
            None,
            AtMeshCorner
        }

        public enum ConcaveCornerOption
        {
            None,
            AtMeshCorner
        }

        public InteriorCreaseOption InteriorCreaseTest { get; set; }
        public ConvexCornerOption ConvexCornerTest { get; set; }
        public double MaximumConvexCornerAngleRadians { get; set; }
        public ConcaveCornerOption ConcaveCornerTest { get; set; }
        public double MinimumConcaveCornerAngleRadians { get; set; }
        public bool InterpolateMeshVertices { get; set; }
    }

    public class SubD : GeometryBase
    {
        private SubD(Mesh controlNet)
        {
            ControlNet = controlNet;
        }

        public override ObjectType ObjectType => ObjectType.SubD;

        public bool IsValid => ControlNet.IsValid;

        public Collections.MeshFaceList Faces => ControlNet.Faces;

        public Collections.MeshVertexList Vertices => ControlNet.Vertices;

        internal Mesh ControlNet { get; }

        // Keeps a copy of the mesh as its control net
        public static SubD CreateFromMesh(Mesh mesh, SubDCreationOptions options)
        {
            // The options are ignored in this stub and no subdivision is made, while RhinoCommon's
            // builds the SubD according to them.
            return new SubD(mesh.DuplicateMesh());
        }

        public BoundingBox GetBoundingBox(bool accurate)
        {
            return ControlNet.GetBoundingBox(accurate);
        }
    }

    public class Brep : GeometryBase
    {
        public Brep(IEnumerable<Mesh> faceMeshes)
        {
            FaceMeshes = faceMeshes.Select(m => m.DuplicateMesh()).ToList();
        }

        public override ObjectType ObjectType => ObjectType.Brep;

        // Solid when its faces, welded, are closed
        public bool IsSolid
        {
            get
            {
                var mesh = new Mesh();
                FaceMeshes.ForEach(mesh.Append);
                mesh.Weld(0);
                return mesh.IsClosed;
            }
        }

        internal List<Mesh> FaceMeshes { get; }
    }

    public class Extrusion : GeometryBase
    {
        private readonly Brep m_brep;

        public Extrusion(Brep brep)
        {
            m_brep = brep;
        }

        public override ObjectType ObjectType => ObjectType.Extrusion;

        public Brep ToBrep()
        {
            return new Brep(m_brep.FaceMeshes);
        }
    }

    // A polyline through its points
    public class Curve : GeometryBase
    {
        internal Curve(IEnumerable<Point3d> points)
        {
            Points = points.ToList();
        }

        public override ObjectType ObjectType => ObjectType.Curve;

        internal List<Point3d> Points { get; }

        public NurbsCurve ToNurbsCurve()
        {
            return new NurbsCurve(Points);
        }

        public bool Transform(Transform xform)
        {
            for (var i = 0; i < Points.Count; i++)
            {
                Points[i] = xform * Points[i];
            }
            return true;
        }

        public bool Translate(Vector3d translationVector)
        {
            return Transform(Rhino.Geometry.Transform.Translation(translationVector));
        }
    }

    public class NurbsCurve : Curve
    {
        internal NurbsCurve(IEnumerable<Point3d> points) : base(points)
        {
        }

        public bool IsValid => Points.Count > 1;

        // A degree 1 curve is the polyline through the points
        public static NurbsCurve Create(bool periodic, int degree, IEnumerable<Point3d> points)
        {
            // The periodic flag and the degree are ignored in this stub, so the result is always
            // the polyline through the points. RhinoCommon's uses the points as control points of
            // a curve of that degree.
            return new NurbsCurve(points);
        }

        // The point at that part of the curve's length, measured from its start
        public Point3d PointAtNormalizedLength(double length)
        {
            var segments = Points.Zip(Points.Skip(1), (a, b) => new Line(a, b)).ToList();
            var remaining = Math.Clamp(length, 0, 1) * segments.Sum(s => s.Length);
            foreach (var segment in segments)
            {
                if (remaining <= segment.Length && segment.Length > 0)
                {
                    return segment.From + (segment.To - segment.From) * (remaining / segment.Length);
                }
                remaining -= segment.Length;
            }
            return Points[Points.Count - 1];
        }
    }
}
