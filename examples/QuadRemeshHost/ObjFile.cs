// The host's part: reads an .obj file into one object's geometry. Faces make a mesh, or, where they stand in
// more than one group (g lines), a polysurface with one face mesh for each group; lines alone (l) make a curve.
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Rhino.Geometry;

namespace QuadRemeshHost
{
    public static class ObjFile
    {
        public static GeometryBase Read(string path)
        {
            var points = new List<Point3d>();
            var groups = new List<List<int[]>> { new List<int[]>() };
            var linePoints = new List<Point3d>();
            foreach (var line in File.ReadLines(path))
            {
                var words = line.Split((char[])null, System.StringSplitOptions.RemoveEmptyEntries);
                switch (words.FirstOrDefault())
                {
                    case "v":
                        points.Add(new Point3d(Number(words[1]), Number(words[2]), Number(words[3])));
                        break;
                    case "g":
                        groups.Add(new List<int[]>());
                        break;
                    case "f":
                        groups[groups.Count - 1].Add(words.Skip(1).Select(w => Index(w, points.Count)).ToArray());
                        break;
                    case "l":
                        linePoints.AddRange(words.Skip(1).Select(w => points[Index(w, points.Count)]));
                        break;
                }
            }
            var meshes = groups.Where(g => g.Count > 0).Select(g => FaceMesh(points, g)).ToList();
            if (meshes.Count == 0)
            {
                return NurbsCurve.Create(false, 1, linePoints);
            }
            return meshes.Count == 1 ? meshes[0] : new Brep(meshes);
        }

        // A mesh of its own vertices; a face of more than four corners is fanned into triangles
        private static Mesh FaceMesh(List<Point3d> points, List<int[]> faces)
        {
            var mesh = new Mesh();
            var vertices = new Dictionary<int, int>();
            int Vertex(int i)
            {
                if (!vertices.TryGetValue(i, out var vertex))
                {
                    vertex = vertices[i] = mesh.Vertices.Add((float)points[i].X, (float)points[i].Y, (float)points[i].Z);
                }
                return vertex;
            }
            foreach (var face in faces)
            {
                if (face.Length == 4)
                {
                    mesh.Faces.AddFace(Vertex(face[0]), Vertex(face[1]), Vertex(face[2]), Vertex(face[3]));
                    continue;
                }
                for (var i = 1; i + 1 < face.Length; i++)
                {
                    mesh.Faces.AddFace(Vertex(face[0]), Vertex(face[i]), Vertex(face[i + 1]));
                }
            }
            return mesh;
        }

        private static double Number(string word) => double.Parse(word, CultureInfo.InvariantCulture);

        // "7", "7/1/2" or "-1" (counted back from the last vertex)
        private static int Index(string word, int count)
        {
            var index = int.Parse(word.Split('/')[0], CultureInfo.InvariantCulture);
            return index < 0 ? count + index : index - 1;
        }
    }
}
