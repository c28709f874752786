// Stand-in for RhinoCommon's points, vectors, boxes, planes and transforms (Rhino.Geometry).
using System;

namespace Rhino.Geometry
{
    public struct Point3d
    {
        public Point3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public Point3d(Point3f point) : this(point.X, point.Y, point.Z)
        {
        }

        /// <summary>
        /// Read-only here; RhinoCommon's Point3d lets X, Y and Z each be set.
        /// </summary>
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public static Point3d Origin => new Point3d(0, 0, 0);

        /// <summary>
        /// Each coordinate is NaN here, where RhinoCommon's Unset point holds RhinoMath.UnsetValue,
        /// so arithmetic on this one gives NaN instead of a finite value.
        /// </summary>
        public static Point3d Unset => new Point3d(double.NaN, double.NaN, double.NaN);

        public static Vector3d Subtract(Point3d point1, Point3d point2) => point1 - point2;

        public static Vector3d operator -(Point3d point1, Point3d point2) => new Vector3d(point1.X - point2.X, point1.Y - point2.Y, point1.Z - point2.Z);

        public static Point3d operator +(Point3d point, Vector3d vector) => new Point3d(point.X + vector.X, point.Y + vector.Y, point.Z + vector.Z);

        internal static Point3d Average(params Point3d[] points)
        {
            double x = 0, y = 0, z = 0;
            foreach (var p in points)
            {
                x += p.X;
                y += p.Y;
                z += p.Z;
            }
            return new Point3d(x / points.Length, y / points.Length, z / points.Length);
        }
    }

    public struct Point3f
    {
        public Point3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }

    public struct Point2f
    {
        public Point2f(float x, float y)
        {
            X = x;
            Y = y;
        }

        public float X { get; }
        public float Y { get; }
    }

    public struct Vector3d
    {
        public Vector3d(double x, double y, double z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        /// <summary>
        /// Read-only here; RhinoCommon's Vector3d lets its components be set.
        /// </summary>
        public double X { get; }
        public double Y { get; }
        public double Z { get; }

        public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);

        internal static Vector3d CrossProduct(Vector3d a, Vector3d b) => new Vector3d(a.Y * b.Z - a.Z * b.Y, a.Z * b.X - a.X * b.Z, a.X * b.Y - a.Y * b.X);

        internal static double Dot(Vector3d a, Vector3d b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;

        public static Vector3d operator +(Vector3d a, Vector3d b) => new Vector3d(a.X + b.X, a.Y + b.Y, a.Z + b.Z);

        public static Vector3d operator *(Vector3d vector, double t) => new Vector3d(vector.X * t, vector.Y * t, vector.Z * t);
    }

    public struct Vector3f
    {
        public Vector3f(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }

        public float X { get; }
        public float Y { get; }
        public float Z { get; }
    }

    public struct Line
    {
        public Line(Point3d from, Point3d to)
        {
            From = from;
            To = to;
        }

        /// <summary>
        /// Read-only here; RhinoCommon's Line lets From and To be set.
        /// </summary>
        public Point3d From { get; }
        public Point3d To { get; }

        public double Length => (To - From).Length;
    }

    public struct BoundingBox
    {
        public BoundingBox(Point3d min, Point3d max)
        {
            Min = min;
            Max = max;
        }

        public Point3d Min { get; private set; }
        public Point3d Max { get; private set; }

        /// <summary>
        /// An inverted box here, so IsValid is false and the first Union puts both corners at that
        /// point; RhinoCommon's Unset box has unset points as its corners.
        /// </summary>
        public static BoundingBox Unset => new BoundingBox(new Point3d(double.MaxValue, double.MaxValue, double.MaxValue), new Point3d(double.MinValue, double.MinValue, double.MinValue));

        public bool IsValid => Min.X <= Max.X && Min.Y <= Max.Y && Min.Z <= Max.Z;

        public Point3d Center => Point3d.Average(Min, Max);

        public Vector3d Diagonal => Max - Min;

        public double Volume => Diagonal.X * Diagonal.Y * Diagonal.Z;

        internal void Union(Point3d point)
        {
            Min = new Point3d(Math.Min(Min.X, point.X), Math.Min(Min.Y, point.Y), Math.Min(Min.Z, point.Z));
            Max = new Point3d(Math.Max(Max.X, point.X), Math.Max(Max.Y, point.Y), Math.Max(Max.Z, point.Z));
        }
    }

    public struct Plane
    {
        public Plane(Point3d origin, Vector3d xAxis, Vector3d yAxis, Vector3d zAxis)
        {
            Origin = origin;
            XAxis = xAxis;
            YAxis = yAxis;
            ZAxis = zAxis;
        }

        public Point3d Origin { get; }
        public Vector3d XAxis { get; }
        public Vector3d YAxis { get; }
        public Vector3d ZAxis { get; }

        public static Plane WorldXY => new Plane(Point3d.Origin, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), new Vector3d(0, 0, 1));
    }

    // A 4x4 matrix that maps points
    public struct Transform
    {
        /// <summary>
        /// Copies of a Transform here share this one array, and default(Transform) holds no array
        /// at all, while RhinoCommon's Transform is a struct of sixteen doubles copied by value.
        /// </summary>
        private readonly double[,] m_matrix;

        private Transform(double[,] matrix)
        {
            m_matrix = matrix;
        }

        internal static Transform Translation(Vector3d motion)
        {
            return PlaneToPlane(Plane.WorldXY, new Plane(Point3d.Origin + motion, new Vector3d(1, 0, 0), new Vector3d(0, 1, 0), new Vector3d(0, 0, 1)));
        }

        // Maps the frame of one plane onto the other
        public static Transform PlaneToPlane(Plane plane0, Plane plane1)
        {
            var from = new[] { plane0.XAxis, plane0.YAxis, plane0.ZAxis };
            var to = new[] { plane1.XAxis, plane1.YAxis, plane1.ZAxis };
            var matrix = new double[4, 4];
            matrix[3, 3] = 1;
            for (var i = 0; i < 3; i++)
            {
                matrix[0, 0] += to[i].X * from[i].X; matrix[0, 1] += to[i].X * from[i].Y; matrix[0, 2] += to[i].X * from[i].Z;
                matrix[1, 0] += to[i].Y * from[i].X; matrix[1, 1] += to[i].Y * from[i].Y; matrix[1, 2] += to[i].Y * from[i].Z;
                matrix[2, 0] += to[i].Z * from[i].X; matrix[2, 1] += to[i].Z * from[i].Y; matrix[2, 2] += to[i].Z * from[i].Z;
            }
            var origin = new Transform(matrix) * plane0.Origin;
            matrix[0, 3] = plane1.Origin.X - origin.X;
            matrix[1, 3] = plane1.Origin.Y - origin.Y;
            matrix[2, 3] = plane1.Origin.Z - origin.Z;
            return new Transform(matrix);
        }

        // Gauss-Jordan elimination with partial pivoting
        public bool TryGetInverse(out Transform inverseTransform)
        {
            var a = (double[,])m_matrix.Clone();
            var inverse = new double[4, 4];
            for (var i = 0; i < 4; i++)
            {
                inverse[i, i] = 1;
            }
            inverseTransform = new Transform(inverse);
            for (var column = 0; column < 4; column++)
            {
                var pivot = column;
                for (var row = column + 1; row < 4; row++)
                {
                    if (Math.Abs(a[row, column]) > Math.Abs(a[pivot, column]))
                    {
                        pivot = row;
                    }
                }
                if (Math.Abs(a[pivot, column]) < 1e-12)
                {
                    return false;
                }
                for (var k = 0; k < 4; k++)
                {
                    (a[column, k], a[pivot, k]) = (a[pivot, k], a[column, k]);
                    (inverse[column, k], inverse[pivot, k]) = (inverse[pivot, k], inverse[column, k]);
                }
                var scale = a[column, column];
                for (var k = 0; k < 4; k++)
                {
                    a[column, k] /= scale;
                    inverse[column, k] /= scale;
                }
                for (var row = 0; row < 4; row++)
                {
                    var factor = a[row, column];
                    if (row == column || factor == 0)
                    {
                        continue;
                    }
                    for (var k = 0; k < 4; k++)
                    {
                        a[row, k] -= factor * a[column, k];
                        inverse[row, k] -= factor * inverse[column, k];
                    }
                }
            }
            return true;
        }

        public static Point3d operator *(Transform xform, Point3d point)
        {
            var m = xform.m_matrix;
            var w = m[3, 0] * point.X + m[3, 1] * point.Y + m[3, 2] * point.Z + m[3, 3];
            return new Point3d(
                (m[0, 0] * point.X + m[0, 1] * point.Y + m[0, 2] * point.Z + m[0, 3]) / w,
                (m[1, 0] * point.X + m[1, 1] * point.Y + m[1, 2] * point.Z + m[1, 3]) / w,
                (m[2, 0] * point.X + m[2, 1] * point.Y + m[2, 2] * point.Z + m[2, 3]) / w);
        }
    }
}
