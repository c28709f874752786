// Runs the example host as a user does: the command line is fed from a string, and its output is kept.
using System;
using System.IO;
using System.Linq;
using QuadRemeshHost;
using Rhino;
using Rhino.Geometry;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace QuadRemesh.Tests
{
    internal static class Host
    {
        private static readonly string m_box_path = Path.Combine(AppContext.BaseDirectory, "box.obj");

        // The example's box: a closed mesh of 12 triangles, 10 x 10 x 10
        public static Mesh Box() => (Mesh)ObjFile.Read(m_box_path);

        // The same box as a polysurface: a group of two triangles for each side
        public static Brep Polysurface()
        {
            var faces = 0;
            // Adds a "g" line before every other face line, so the triangles are grouped two at a
            // time in file order: 12 faces give 6 groups, one per side.
            var lines = File.ReadAllLines(m_box_path).SelectMany(l => l.StartsWith("f ") && faces++ % 2 == 0 ? new[] { "g", l } : new[] { l });
            var path = Path.GetTempFileName();
            File.WriteAllLines(path, lines);
            try
            {
                return (Brep)ObjFile.Read(path);
            }
            finally
            {
                // Runs even when the read throws, so no temporary file is left behind.
                File.Delete(path);
            }
        }

        public static string Run(RhinoDoc doc, string command, string input)
        {
            var output = new StringWriter();
            // Console is process-wide, which is why the assembly disables test parallelization;
            // the real streams are kept to be put back.
            var (stdin, stdout) = (Console.In, Console.Out);
            Console.SetIn(new StringReader(input));
            Console.SetOut(output);
            try
            {
                Program.Run(doc, command);
            }
            finally
            {
                // Restored even when the command throws, so later tests do not read this input or
                // write into this output.
                Console.SetIn(stdin);
                Console.SetOut(stdout);
            }
            return output.ToString();
        }
    }
}
