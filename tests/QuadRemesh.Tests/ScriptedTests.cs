/*
 * Runs -QuadRemesh through Host.Run on a fresh document, typing option lines where a blank line
 * starts the remesh, and checks the objects added and the lines printed. Inputs stay in the
 * document, so the remeshed objects follow them in doc.Objects; the tests take the last object or
 * skip the inputs to reach them.
 */
using System;
using System.Linq;
using System.Text.RegularExpressions;
using QuadRemeshHost;
using Rhino.Geometry;
using Xunit;

namespace QuadRemesh.Tests
{
    // -QuadRemesh: the options typed on the command line
    public class ScriptedTests
    {
        [Fact]
        public void EachSelectedMeshIsRemeshedIntoQuads()
        {
            var doc = Program.Open(new[] { Host.Box(), Host.Box() });
            // One option line, then an empty line that accepts the options and runs the command
            var output = Host.Run(doc, "-QuadRemesh", "TargetQuadCount=300\n\n");

            // The first two objects are the input boxes; IsType also fails the test if any result
            // is not a Mesh
            var meshes = doc.Objects.Skip(2).Select(o => Assert.IsType<Mesh>(o.Geometry)).ToList();
            Assert.Equal(2, meshes.Count);
            foreach (var mesh in meshes)
            {
                Assert.True(mesh.Faces.Count >= 300);
                Assert.All(Enumerable.Range(0, mesh.Faces.Count), i => Assert.True(mesh.Faces[i].IsQuad));
                var box = mesh.GetBoundingBox(true);
                // Rounded to 3 places, each result still fills the 10 x 10 x 10 box from the
                // origin
                Assert.Equal(new[] { 0.0, 0, 0, 10, 10, 10 }, new[] { box.Min.X, box.Min.Y, box.Min.Z, box.Max.X, box.Max.Y, box.Max.Z }.Select(v => Math.Round(v, 3)));
            }
            // The message is printed once for each input, each one counting a single object
            Assert.Equal(2, Regex.Matches(output, @"Created 1 re-meshed object - average edge length [\d.]+ mm, \d+ faces and \d+ vertices").Count);
            Assert.Equal(4, doc.Objects.Count());
        }

        [Fact]
        public void TargetEdgeLengthTakesTheQuadCountFromTheArea()
        {
            var doc = Program.Open(new[] { Host.Box() });
            Host.Run(doc, "-QuadRemesh", "TargetEdgeLength=2\n\n");

            // 600 / 2² asks for 150 quads, where TargetQuadCount asks for 2000
            Assert.InRange(((Mesh)doc.Objects.Last().Geometry).Faces.Count, 150, 1999);
        }

        [Fact]
        public void ToSubDAddsSubDs()
        {
            var doc = Program.Open(new[] { Host.Box() });
            var output = Host.Run(doc, "-QuadRemesh", "ToSubD=On\n\n");

            var subD = Assert.IsType<SubD>(doc.Objects.Last().Geometry);
            Assert.Contains($"Created 1 re-meshed SubD object with {subD.Faces.Count} faces and {subD.Vertices.Count} vertices", output);
            // The input box and the one SubD
            Assert.Equal(2, doc.Objects.Count());
        }

        [Fact]
        public void ASolidPolysurfaceIsHealedBeforeRemeshing()
        {
            var doc = Program.Open(new GeometryBase[] { Host.Polysurface() });
            Host.Run(doc, "-QuadRemesh", "SurfaceFaceMode=Smart\n\n");

            // Closed only if the six sides come out joined
            Assert.True(((Mesh)doc.Objects.Last().Geometry).IsClosed);
        }

        [Fact]
        public void SubDAndExtrusionInputsAreRemeshed()
        {
            var box = Host.Box();
            var doc = Program.Open(new GeometryBase[] { SubD.CreateFromMesh(box, new SubDCreationOptions()), new Extrusion(new Brep(new[] { box })) });
            Host.Run(doc, "-QuadRemesh", "TargetQuadCount=300\n\n");

            Assert.Equal(4, doc.Objects.Count());
            // Both inputs give meshes, each with at least the 300 quads asked for
            Assert.All(doc.Objects.Skip(2), o => Assert.True(((Mesh)o.Geometry).Faces.Count >= 300));
        }

        [Fact]
        public void MistakesAreAskedAgainAndTheEndOfInputCancels()
        {
            var doc = Program.Open(new[] { Host.Box() });
            // 500 is out of range and Bogus is no option; the input then ends with no blank line,
            // which cancels
            var output = Host.Run(doc, "-QuadRemesh", "AdaptiveSize=500\nBogus=1\n");

            Assert.Contains("The number must be from 1 to 100", output);
            Assert.Contains("Unknown option: Bogus", output);
            // The prompt is printed first and again after each of the two mistakes
            Assert.Equal(3, Regex.Matches(output, "Choose re-meshing option").Count);
            Assert.Single(doc.Objects);
        }

        [Fact]
        public void ASecondRunStartsFromTheSavedOptions()
        {
            var doc = Program.Open(new[] { Host.Box() });
            var output = Host.Run(doc, "-QuadRemesh", "TargetQuadCount=300\nToSubD=On\nDetectEdges=Off\n\n-QuadRemesh\n");

            var last = Regex.Matches(output, @"Choose re-meshing option \((.*)\)").Last().Groups[1].Value;
            // The trailing space keeps a value such as 3000 from matching
            Assert.Contains("TargetQuadCount=300 ", last);
            Assert.Contains("ToSubD=On ", last);
            Assert.Contains("DetectEdges=Off ", last);
        }
    }
}
