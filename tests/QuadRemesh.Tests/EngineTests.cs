/*
 * Checks the side of the remesh engine that this code owns: the mesh file written for the engine
 * and read back from its output path, the settings file handed to the engine, and a run with no
 * engine present, which yields null. Each test makes its own QuadRemesherFileIo and finds its
 * files through that object's path properties.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using QuadRemesh.EngineClasses;
using Rhino.Geometry;
using Xunit;

namespace QuadRemesh.Tests
{
    // This side of the outside engine, which runs only behind its licence code and is not here
    public class EngineTests
    {
        // The reader skips the blocs it doesn't read, such as the texture coordinates, by their size
        [Theory]
        [InlineData(false)]
        [InlineData(true)]
        public void AnExomeshFileReadsBackAndIsRemoved(bool textureCoordinates)
        {
            // A grid of 3 x 2 cells: a row of quads in one group, a row of triangles in the other
            var mesh = new Mesh();
            for (var i = 0; i < 12; i++)
            {
                // x runs 0 to 3 and y 0 to 2, with z = x * y so the rows differ in height; vertex
                // 7, for one, is (3, 1, 3)
                mesh.Vertices.Add(i % 4, i / 4, i % 4 * (i / 4));
                // u = x / 3 and v = y / 2, so both span 0 to 1
                mesh.TextureCoordinates.Add(i % 4 / 3f, i / 4 / 2f);
            }
            for (var x = 0; x < 3; x++)
            {
                // For x = 0 the quad is 0, 1, 5, 4, spanning the first and second rows
                mesh.Faces.AddFace(x, x + 1, x + 5, x + 4);
            }
            for (var x = 4; x < 7; x++)
            {
                mesh.Faces.AddFace(x, x + 1, x + 5);
                // For x = 4 the cell splits into 4, 5, 9 and 4, 9, 8, six triangles in all
                mesh.Faces.AddFace(x, x + 5, x + 4);
            }
            var fio = new QuadRemesherFileIo();

            // Written to the output path so the reader takes it as the engine's result; 0, 3 and 9
            // fall where the quads start, where the triangles start, and at the face count
            fio.WriteExomeshFile(mesh, new List<int> { 0, 3, 9 }, false, textureCoordinates, null, null, fio.TempOutputFilePath);
            var read = fio.GetQuadMeshFromDisk();

            Assert.Equal(Enumerable.Range(0, 12).Select(i => mesh.Vertices[i]), Enumerable.Range(0, read.Vertices.Count).Select(i => read.Vertices[i]));
            // Nine faces, three quads then six triangles, compared in order
            Assert.Equal(Enumerable.Range(0, 9).Select(i => mesh.Faces[i]), Enumerable.Range(0, read.Faces.Count).Select(i => read.Faces[i]));
            // Reading the result removes its file
            Assert.False(File.Exists(fio.TempOutputFilePath));
        }

        [Theory]
        [InlineData(0, "UsePolygonGroups=0", false)]
        [InlineData(1, "UsePolygonGroups=1", true)]
        [InlineData(2, "UsePolygonGroups=1", false)]
        public void TheEngineSettingsFollowTheSurfaceFaceMode(int mode, string polygonGroups, bool smartMerge)
        {
            var fio = new QuadRemesherFileIo();
            Assert.True(fio.WriteEngineSettings(new QuadRemeshSettings { UseBrepFacesMode = mode, TargetQuadCount = 300, AdaptiveQuadCount = false, SymmetryAxis = "Y" }));
            var lines = File.ReadAllLines(fio.SettingsFilePath);
            // Deleted before the asserts so a failing one leaves no file behind
            File.Delete(fio.SettingsFilePath);

            Assert.Contains(polygonGroups, lines);
            Assert.Equal(smartMerge, lines.Contains("SmartMergeCADFacesGroups=1"));
            Assert.Contains($"FileIn=\"{fio.TempInputFilePath}\"", lines);
            Assert.Contains("TargetQuadCount=300", lines);
            Assert.Contains("CurvatureAdaptivness=50", lines);
            Assert.Contains("ExactQuadCount=1", lines);
            Assert.Contains("AutoDetectHardEdges=True", lines);
            Assert.Contains("SymAxis=Y", lines);
        }

        [Fact]
        public async Task WithNoEngineBesideThePlugInTheResultIsNull()
        {
            var task = new QuadRemeshEngine().QuadRemeshMesh(Host.Box(), new QuadRemeshSettings(), new Progress<int>(), new CancellationTokenSource());

            Assert.Null(await task);
        }
    }
}
