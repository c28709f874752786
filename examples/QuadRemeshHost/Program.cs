// The host's part, as Rhino does it: opens a document from .obj files (each object selected), loads the
// QuadRemesh plug-in, runs the command typed in the arguments (QuadRemesh or -QuadRemesh) with its input on
// the command line, then reads further commands at the Command: prompt until the end of input, listing the
// document's objects after each command.
using System;
using System.Collections.Generic;
using System.Linq;
using QuadRemesh;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace QuadRemeshHost
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.WriteLine("Usage: QuadRemeshHost QuadRemesh|-QuadRemesh file.obj ...");
                return;
            }
            Run(Open(args.Skip(1).Select(ObjFile.Read)), args[0]);
        }

        public static RhinoDoc Open(IEnumerable<GeometryBase> objects)
        {
            var doc = RhinoDoc.Create(null);
            foreach (var geometry in objects)
            {
                doc.Objects.Select(new[] { doc.Objects.Add(geometry) });
            }
            return doc;
        }

        public static void Run(RhinoDoc doc, string firstCommand)
        {
            ListObjects(doc);
            var plugIn = new QuadRemeshPlugIn();
            if (plugIn.Load(out var message) != LoadReturnCode.Success)
            {
                Console.WriteLine($"QuadRemesh was not loaded: {message}");
                return;
            }
            var command = new QuadRemeshCmd();
            for (var typed = firstCommand; typed != null; typed = RhinoApp.ReadLine("Command", true)?.Trim())
            {
                var scripted = typed.StartsWith("-");
                if (typed.Length == 0)
                {
                    continue;
                }
                if (!typed.TrimStart('-').Equals(command.EnglishName, StringComparison.OrdinalIgnoreCase))
                {
                    Console.WriteLine($"Unknown command: {typed}");
                    continue;
                }
                command.Run(doc, scripted ? RunMode.Scripted : RunMode.Interactive);
                ListObjects(doc);
            }
        }

        // Number, kind, faces and vertices, selected, hidden
        private static void ListObjects(RhinoDoc doc)
        {
            foreach (var rhinoObject in doc.Objects)
            {
                var meshes = rhinoObject.Geometry switch
                {
                    SubD subD => new[] { Mesh.CreateFromSubD(subD, 0) },
                    Extrusion extrusion => Mesh.CreateFromBrep(extrusion.ToBrep(), MeshingParameters.QualityRenderMesh),
                    _ => rhinoObject.GetMeshes(MeshType.Render)
                };
                var counts = meshes.Length == 0 ? string.Empty : $", {meshes.Sum(m => m.Faces.Count)} faces, {meshes.Sum(m => m.Vertices.Count)} vertices";
                var state = (rhinoObject.IsSelected(false) > 0 ? ", selected" : string.Empty) + (rhinoObject.IsHidden ? ", hidden" : string.Empty);
                Console.WriteLine($"  {rhinoObject.RuntimeSerialNumber}: {rhinoObject.ObjectType}{counts}{state}");
            }
        }
    }
}
