/*
 * Moves data between Rhino and the external remesher through four temp files named with one GUID
 * per instance: a key=value settings file, a binary input mesh, a progress text file and a binary
 * output mesh. The engine calls WriteEngineSettings first, which clears leftovers and records the
 * other three paths. It then calls WriteExomeshFile, and after the process ends it calls
 * GetQuadMeshFromDisk, which waits for the output file to be unlocked and parses it with
 * ReadExomeshFile. Both binary directions share one layout: a header of little-endian uint counts,
 * then blocks that each start with a four-uint header of id, byte size, item count and flags.
 */
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Linq.Expressions;
using Rhino.Geometry;
using Eto;


namespace QuadRemesh.EngineClasses
{
    public class QuadRemesherFileIo
    {
        /// <summary>
        /// Written by WriteExomeshFile and named in the settings file as FileIn; deleted after a
        /// successful read.
        /// </summary>
        public string TempInputFilePath
        {
            get;
            set;
        }
        /// <summary>
        /// Named as FileOut in the settings file; the engine writes it, and ReadExomeshFile parses
        /// and then deletes it.
        /// </summary>
        public string TempOutputFilePath
        {
            get;
            set;
        }

        /// <summary>
        /// Named as ProgressFile; RunProcess polls its first line for the status value.
        /// </summary>
        public string TempProgressPath
        {
            get;
            set;
        }

        /// <summary>
        /// Passed to the engine after -s; deleted after a successful read.
        /// </summary>
        public string SettingsFilePath
        {
            get;
            set;
        }

        /// <summary>
        /// Parses the binary output into a Rhino mesh and returns null on any read error or
        /// unexpected block. Of the header counts, only faceCount is used, to size the offsets
        /// array and to drive the face loop.
        /// </summary>
        private Mesh ReadExomeshFile(string filename)
        {
            Mesh xqMesh = new Mesh();
            FileStream fs = null;
            BinaryReader br = null;
            try
            {
                fs = new FileStream(filename, FileMode.Open);
                br = new BinaryReader(fs);

                int magicCode = (int)br.ReadUInt32();
                int elementNameLength = (int)br.ReadUInt32();
                int blocCount = (int)br.ReadUInt32();

                int vertexCount = (int)br.ReadUInt32();
                int faceCount = (int)br.ReadUInt32();
                int cornerCount = (int)br.ReadUInt32();

                int uvCoordCount = (int)br.ReadUInt32();
                int normalCoordCount = (int)br.ReadUInt32();

                int colorCoordCount = (int)br.ReadUInt32();

                // Holds faceCount+1 corner offsets, the last being the end of the last face; a
                // triangle then a quad give 0, 3, 7.
                int[] cornersIDs = new int[faceCount+1];

                for (int blocIndex = 0; blocIndex < blocCount; blocIndex++)
                {
                    int blocId = (int)br.ReadUInt32();
                    int blocSize = (int)br.ReadUInt32();
                    int itemCount = (int)br.ReadUInt32();
                    int flags = (int)br.ReadUInt32();

                    switch (blocId)
                    {
                        // Block 100 holds three floats per vertex.
                        case 100:
                        {
                            for (int itemIndex = 0; itemIndex < itemCount; itemIndex++)
                            {
                                float x = br.ReadSingle();
                                float y = br.ReadSingle();
                                float z = br.ReadSingle();

                                xqMesh.Vertices.Add(x, y, z);
                            }
                        }
                        break;

                        // Block 106 fills the offsets and must come before block 105, which reads
                        // them; more items than faceCount+1 index past the array, and the read
                        // returns null.
                        case 106:
                        {
                            for (int itemIndex = 0; itemIndex < itemCount; itemIndex++)
                            {
                                cornersIDs[itemIndex] = (int)br.ReadUInt32();
                            }
                        }
                        break;

                        // Block 105 loops over the header's faceCount, not the block's item count.
                        // Each face's corner count is the gap between consecutive offsets: 3 adds
                        // a triangle, 4 a quad, and larger polygons have their indices read and
                        // dropped so the stream stays aligned.
                        case 105:
                        {
                            for (int itemIndex = 0; itemIndex < faceCount; itemIndex++)
                            {
                                int cornersStart = cornersIDs[itemIndex];
                                int cornersEnd = cornersIDs[itemIndex + 1];
                                int cornerCountOfPoly = cornersEnd - cornersStart;
                                if (cornerCountOfPoly == 3)
                                {
                                    int fa = (int)br.ReadUInt32();
                                    int fb = (int)br.ReadUInt32();
                                    int fc = (int)br.ReadUInt32();
                                    xqMesh.Faces.AddFace(fa, fb, fc);
                                }
                                else if (cornerCountOfPoly == 4)
                                {
                                    int fa = (int)br.ReadUInt32();
                                    int fb = (int)br.ReadUInt32();
                                    int fc = (int)br.ReadUInt32();
                                    int fd = (int)br.ReadUInt32();
                                    xqMesh.Faces.AddFace(fa, fb, fc, fd);
                                }
                                else
                                {
                                    for (int i = cornersStart; i < cornersEnd; i++)
                                    {
                                        br.ReadUInt32();
                                    }
                                }
                            }
                        }
                        break;

                        default:
                        {
                            // Any other id below 1000 with a size of at least 16 bytes is skipped
                            // by its byte size; a 1000-vertex normals block of 12000 bytes is
                            // passed over this way.
                            if ((blocId >= 0) && (blocId < 1000) && (blocSize >= 16))
                            {
                                br.ReadBytes(blocSize);
                            }
                            else
                            {
                                // Caught below, which closes the streams and returns null.
                                throw new Exception();
                            }
                        }
                        break;
                    }
                }
                br.Close();
                fs.Close();
            }
            catch
            {
                if (br != null) { br.Close(); }
                if (fs != null) { fs.Close(); }
                return null;
            }

            // Drops degenerate faces first, so the compaction can also drop vertices they leave
            // unused.
            xqMesh.Faces.CullDegenerateFaces();
            xqMesh.Compact();

            // Memory and File Clean ups
            try
            {
                // Runs only after a successful parse; one failing delete skips the deletes after
                // it, and the error is ignored.
                File.Delete(filename);    // external quadmesh input file
                File.Delete(TempInputFilePath);       // external mesh input file
                File.Delete(TempProgressPath);  // Progress track file
                File.Delete(SettingsFilePath);  // settings file
            }
            catch
            {
            }

            return xqMesh;
        }

        /// <summary>
        /// Tries an exclusive read/write open; an IOException counts as locked, while other
        /// exceptions such as denied access propagate to the caller.
        /// </summary>
        private bool IsFileLocked(FileInfo file)
        {
            FileStream stream = null;

            try
            {
                stream = file.Open(FileMode.Open, FileAccess.ReadWrite, FileShare.None);
            }
            catch (IOException)
            {
                return true;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
            return false;
        }

        /// <summary>
        /// One GUID ties an instance's four files together, so separate runs never share temp
        /// files.
        /// </summary>
        public QuadRemesherFileIo()
        {
            string tempPath = System.IO.Path.GetTempPath();

            Guid tmpGuid = Guid.NewGuid();

            TempInputFilePath = Path.Combine(tempPath, string.Format("QR_inputMesh_{0}.exm", tmpGuid));
            TempOutputFilePath = Path.Combine(tempPath, string.Format("QR_outputMesh_{0}.exm", tmpGuid));
            TempProgressPath = Path.Combine(tempPath, string.Format("QR_progress_{0}.txt", tmpGuid)); 
            SettingsFilePath = Path.Combine(tempPath, string.Format("QR_settings_{0}.txt", tmpGuid));
        }

        // mesh            :the mesh to export
        // MeshGroupsBlocs :face index ranges of the mesh groups
        // exportNormals : true for exporting normals to polymesh
        // exportTextureCoordinates : true for exporting texture coords
        // curves :  null or guide curve array
        // densityFactorVtxMap : null or array of floats with geometry vertices count fully populated between 0 and 1
        // filename : the output export file name
        public void WriteExomeshFile(Mesh mesh, List<int> meshGroupsBlocs, bool exportNormals, bool exportTextureCoordinates, QuadRemeshCurve[] curves, float[] densityFactorVtxMap, string filename)
        {
            // FileMode.CreateNew fails if the file exists. On any exception the streams are closed
            // and the exception is rethrown, and QuadRemeshAsync turns it into a null result.
            FileStream fs = null;
            BinaryWriter bw = null;
            try
            {
                fs = new FileStream(filename, FileMode.CreateNew);
                bw = new BinaryWriter(fs);

                // export file Header
                uint magicCode = 0;
                uint elementNameLength = 0;
                bw.Write(magicCode);
                bw.Write(elementNameLength);

                // bloc count : 3 + 1 for normal ? + 1 for textureCoord
                bool exportDensityMap = (densityFactorVtxMap != null) && (densityFactorVtxMap.Length == mesh.Vertices.Count);
                bool exportCurves = (curves != null) && (curves.Length > 0);

                // Must equal the number of blocks written below, because the reader loops exactly
                // that many times. With normals, four group boundaries and two curves, it is 3 + 1
                // + 1 + 3 = 8, where each curve adds one block and all curves share one more.
                uint blocCount = 3;
                if (exportNormals) blocCount++;
                if (exportTextureCoordinates) blocCount++;
                if ((meshGroupsBlocs != null) && (meshGroupsBlocs.Count > 1)) blocCount++;
                if (exportDensityMap) blocCount++;
                if (exportCurves) blocCount+= (uint)(curves.Length + 1);
                bw.Write(blocCount);

                uint vertexCount = (uint)mesh.Vertices.Count;
                uint faceCount = (uint)mesh.Faces.Count;
                uint cornerCount = 0;
                // Counts 3 corners per triangle and 4 per quad; the same rule drives the offsets
                // and index blocks, so all three agree.
                for (int faceIndex = 0; faceIndex < faceCount; faceIndex++)
                {
                    MeshFace face = mesh.Faces[faceIndex];
                    if (face.IsQuad)
                    {
                        cornerCount += 4;
                    }
                    else
                    {
                        if (face.IsTriangle)
                        {
                            cornerCount += 3;
                        }
                    }
                }

                // UV and normal counts are taken from the mesh whether or not those blocks are
                // exported.
                uint uvCoordCount = (uint)mesh.TextureCoordinates.Count;
                uint normalCoordCount = (uint)mesh.Normals.Count;
                uint colorCoordCount = 0;

                bw.Write(vertexCount);
                bw.Write(faceCount);
                bw.Write(cornerCount);

                bw.Write(uvCoordCount);
                bw.Write(normalCoordCount);
                bw.Write(colorCoordCount);

                // vertex region
                WriteBlocHeader(bw, 100, (int)(vertexCount * 3 * sizeof(float)), (int)vertexCount);

                // -- geometry vertices positions
                for (int vertexIndex = 0; vertexIndex < vertexCount; vertexIndex++)
                {
                    // Rhino vertices are single-precision points, so they are written as floats
                    // without conversion.
                    Point3f point = mesh.Vertices[vertexIndex];
                    bw.Write(point.X);
                    bw.Write(point.Y);
                    bw.Write(point.Z);
                }

                // -- cornersIds, index of loop's first corner for each polygon (face) -- +1 for extra element at endIndex, the end of range library
                WriteBlocHeader(bw, 106, ((int)faceCount + 1) * sizeof(int), (int)faceCount + 1);
                // Offsets begin at 0 and grow by each face's corner count, giving faceCount+1
                // values that the reader uses to split the index block.
                uint cornerIndex = 0;
                bw.Write(cornerIndex);
                for (int faceIndex = 0; faceIndex < faceCount; faceIndex++)
                {
                    MeshFace face = mesh.Faces[faceIndex];
                    if (face.IsQuad)
                    {
                        cornerIndex += 4;
                    }
                    else
                    {
                        if (face.IsTriangle)
                        {
                            cornerIndex += 3;
                        }
                    }
                    bw.Write(cornerIndex);
                }

                // faces : corners vertices indices (as cornersIds defines ranges of this array)
                WriteBlocHeader(bw, 105, (int)cornerCount * sizeof(int), (int)cornerCount);
                
                // Vertex indices are written as 4-byte ints, which the reader takes back with
                // ReadUInt32.
                for (int faceIndex = 0; faceIndex < faceCount; faceIndex++)
                {
                    MeshFace face = mesh.Faces[faceIndex];
                    if (face.IsQuad)
                    {
                        bw.Write(mesh.Faces[faceIndex].A);
                        bw.Write(mesh.Faces[faceIndex].B);
                        bw.Write(mesh.Faces[faceIndex].C);
                        bw.Write(mesh.Faces[faceIndex].D);
                    }
                    else
                    {
                        if (face.IsTriangle)
                        {
                            bw.Write(mesh.Faces[faceIndex].A);
                            bw.Write(mesh.Faces[faceIndex].B);
                            bw.Write(mesh.Faces[faceIndex].C);
                        }
                    }
                }

                // -- Normals positions
                if (exportNormals)
                {
                    // Needs one normal per vertex, because normals are indexed by vertex; a mesh
                    // with fewer normals throws here and the exception is rethrown.
                    WriteBlocHeader(bw, 153, (int)vertexCount * 3 * sizeof(float), (int)vertexCount);
                    for (int vertexIndex = 0; vertexIndex < vertexCount; vertexIndex++)
                    {
                        Vector3f vect = mesh.Normals[vertexIndex];
                        bw.Write(vect.X);
                        bw.Write(vect.Y);
                        bw.Write(vect.Z);
                    }
                }

                // -- Texture Coordinates positions
                if (exportTextureCoordinates)
                {
                    // Needs one texture coordinate per vertex, written as two floats each.
                    WriteBlocHeader(bw, 151, (int)vertexCount * 2 * sizeof(float), (int)vertexCount);
                    for (int vertexIndex = 0; vertexIndex < vertexCount; vertexIndex++)
                    {
                        Point2f uv = mesh.TextureCoordinates[vertexIndex];
                        bw.Write(uv.X);
                        bw.Write(uv.Y);
                    }
                }

                // -- Submesh Groups Blocs Region - it requires than faces are continguous as in our mesh declaration
                if ((meshGroupsBlocs != null) && (meshGroupsBlocs.Count > 1))
                {
                    // Boundaries such as [0, 10, 25] tag faces 0 to 9 with group 0 and faces 10 to
                    // 24 with group 1, one ushort per face. The declared size of faceCount*2 bytes
                    // holds only when the list starts at 0 and ends at faceCount.
                    WriteBlocHeader(bw, 200, (int)faceCount * 2 * sizeof(byte), (int)faceCount);
                    int geomBlockCount = meshGroupsBlocs.Count - 1;
                    for (int blocIndex = 0; blocIndex < geomBlockCount; blocIndex++)
                    {
                        int blocStart = meshGroupsBlocs[blocIndex];
                        int blocEnd = meshGroupsBlocs[blocIndex + 1];
                        for (int faceIndex = blocStart; faceIndex < blocEnd; faceIndex++)
                        {
                            bw.Write((ushort)blocIndex);
                        }
                    }
                }

                // -- Density factor map on vertices 
                if (exportDensityMap)
                {
                    // Runs only when the map has exactly one value per vertex, checked when the
                    // block count was computed.
                    vertexCount = (uint)densityFactorVtxMap.Length;
                    WriteBlocHeader(bw, 230, (int)vertexCount * 1 * sizeof(float), (int)vertexCount);
                    for (int vertexIndex = 0; vertexIndex < vertexCount; vertexIndex++)
                    {
                        bw.Write(densityFactorVtxMap[vertexIndex]);
                    }
                }

                // -- Curves definition region
                if (exportCurves)
                {
                    int curveCount = curves.Length;
                    // The curve block records the curve count with size 0 and is followed by one
                    // point block per curve.
                    WriteBlocHeader(bw, 300, 0, curveCount);
                    for (int curveIndex = 0; curveIndex < curveCount; curveIndex++)
                    {
                        QuadRemeshCurve curve = curves[curveIndex];
                        int pointCount = curve.CurvePoints.Length;
                        // Each curve writes its point count, then 1, its type, its strength and
                        // 0.0, then three floats per point; CurvePoints must not be null.
                        WriteBlocHeader(bw, 301, 0, pointCount);
                        bw.Write((UInt32)1); // type = single control point
                        bw.Write((UInt32)curve.CurveType);
                        bw.Write(curve.CurveStrength);
                        bw.Write(0.0f);
                        for (int ptIndex = 0; ptIndex < pointCount; ptIndex++)
                        {
                            Point3f point = curve.CurvePoints[ptIndex];
                            bw.Write(point.X);
                            bw.Write(point.Y);
                            bw.Write(point.Z);
                        }
                    }
                }
                bw.Close();
                fs.Close();
            }
            catch
            {
                if (bw != null) { bw.Close(); }
                if (fs != null) { fs.Close(); }
                throw;
            }
        }

        /// <summary>
        /// Lets a caller set the flags word that the four-argument overload always writes as 0.
        /// </summary>
        public void WriteBlocHeader(System.IO.BinaryWriter bw, int blocId, int blocSize, int itemCount, int blocFlags)
        {
            bw.Write((uint)blocId);
            bw.Write((uint)blocSize);
            bw.Write((uint)itemCount);
            bw.Write((uint)blocFlags);
        }

        private void WriteBlocHeader(System.IO.BinaryWriter bw, int blocId, int blocSize, int itemCount)
        {
            bw.Write((uint)blocId);
            bw.Write((uint)blocSize);
            bw.Write((uint)itemCount);
            bw.Write((uint)0);
        }

        /// <summary>
        /// Returns false on any exception, including a failed delete or write.
        /// </summary>
        public bool WriteEngineSettings(QuadRemeshSettings remeshSettings)
        {
            try
            {
                // Clean up previous runs files if exists
                if (File.Exists(TempInputFilePath))
                {
                    File.Delete(TempInputFilePath);
                }

                if (File.Exists(TempOutputFilePath))
                {
                    File.Delete(TempOutputFilePath);
                }

                if (File.Exists(TempProgressPath))
                {
                    File.Delete(TempProgressPath);
                }

                // Write settings on disk
                var txtWriter = new StreamWriter(SettingsFilePath);

                txtWriter.WriteLine("HostApp=Rhino");
                txtWriter.WriteLine("FileIn=\"" + TempInputFilePath + "\"");
                txtWriter.WriteLine("FileOut=\"" + TempOutputFilePath + "\"");
                txtWriter.WriteLine("ProgressFile=\"" + TempProgressPath + "\"");
                txtWriter.WriteLine("TargetQuadCount=" + remeshSettings.TargetQuadCount.ToString());
                // The invariant culture keeps the decimal point as '.' on every locale, so 50.0 is
                // written as 50.
                txtWriter.WriteLine("CurvatureAdaptivness=" + remeshSettings.AdaptiveSize.ToString(CultureInfo.InvariantCulture));
                // The flag is inverted: adaptive count on writes ExactQuadCount=0.
                txtWriter.WriteLine(remeshSettings.AdaptiveQuadCount ? "ExactQuadCount=0" : "ExactQuadCount=1");
                // bool.ToString writes True or False here, not 1 or 0.
                txtWriter.WriteLine("AutoDetectHardEdges=" + remeshSettings.DetectHardEdges.ToString());
                txtWriter.WriteLine("UseIndexedNormals=" + remeshSettings.UseIndexedNormals.ToString());
                txtWriter.WriteLine(string.Format("FreezeBorders={0}", remeshSettings.FreezeBorders));
                // Mode 0 turns polygon groups off, mode 1 turns them on and adds the CAD face
                // merge line, and any other value turns them on only.
                switch(remeshSettings.UseBrepFacesMode)
                {
                    case 0:
                    txtWriter.WriteLine("UsePolygonGroups=0");
                    break;

                    case 1: // brep faces mode = so we must use polygroup flag
                    txtWriter.WriteLine("UsePolygonGroups=1");
                    txtWriter.WriteLine("SmartMergeCADFacesGroups=1");
                    break;

                    default:
                    txtWriter.WriteLine("UsePolygonGroups=1");
                    break;
                }
                // Receives the axis after the engine's label swap; an empty axis writes a bare
                // SymAxis= line.
                txtWriter.WriteLine("SymAxis=" + remeshSettings.SymmetryAxis);
                txtWriter.WriteLine("SymLocal=1");
                txtWriter.WriteLine("PreProcess_WeldPoints=1");
                txtWriter.WriteLine("PostProcess_SplitPointsOnCreasedNormals=1");

                // Close file
                txtWriter.Close();
            }
            catch
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns null when the engine wrote no output file. Otherwise it waits up to four times
        /// 500 ms for the file to unlock and then attempts the read anyway.
        /// </summary>
        public Mesh GetQuadMeshFromDisk()
        {
            // If file doesn't exist, return null
            if (!File.Exists(TempOutputFilePath))
            {
                return null;
            }

            // Wait while the file is locked by another process, giving up after 2 seconds
            for (int lockedCount = 0; IsFileLocked(new FileInfo(TempOutputFilePath)) && lockedCount < 4; lockedCount++)
            {
                Thread.Sleep(500);
            }

            return ReadExomeshFile(TempOutputFilePath);
        }

        /// <summary>
        /// Looks for the engine executable next to the plugin assembly, with an .exe suffix only on
        /// Windows, and returns null if it is absent.
        /// </summary>
        public string GetEnginePath()
        {
            var folder = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
            if (folder is null)
            {
                return null;
            }

            string exeName = EtoEnvironment.Platform.IsWindows ? "xremesh.exe" : "xremesh";
            string xqremeshFilename = Path.Combine(folder, exeName);

            if (!File.Exists(xqremeshFilename))
            {
                return null;
            }

            return xqremeshFilename;
        }
    }
}
