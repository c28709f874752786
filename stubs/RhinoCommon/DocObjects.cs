// Stand-in for the Rhino host's objects and tables (RhinoCommon's Rhino.DocObjects): the object table keeps
// objects in the order added, numbered from 1; selecting and deselecting raise the RhinoDoc events.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Rhino.Display;
using Rhino.Geometry;

namespace Rhino.DocObjects
{
    /// <summary>
    /// Only the names follow RhinoCommon's ObjectType; the numbers differ from it, so a value cast
    /// from or to an int does not match Rhino's.
    /// </summary>
    [Flags]
    public enum ObjectType
    {
        None = 0,
        Curve = 1,
        Brep = 2,
        Mesh = 4,
        SubD = 8,
        Extrusion = 16,
        PolysrfFilter = 32
    }

    public class RhinoObjectSelectionEventArgs : EventArgs
    {
    }

    public class RhinoDeselectAllObjectsEventArgs : EventArgs
    {
    }

    public class ObjectAttributes
    {
        public int LayerIndex { get; set; }

        public ObjectAttributes Duplicate()
        {
            return new ObjectAttributes { LayerIndex = LayerIndex };
        }

        // There are no groups here
        public void RemoveFromAllGroups()
        {
        }
    }

    public class ObjectEnumeratorSettings
    {
        public bool SelectedObjectsFilter { get; set; }
        public bool ActiveObjects { get; set; }
        public bool NormalObjects { get; set; }
        public bool IncludeLights { get; set; }
        public bool IncludePhantoms { get; set; }
    }

    public class RhinoObject
    {
        internal RhinoObject(GeometryBase geometry, ObjectAttributes attributes, uint serialNumber)
        {
            Geometry = geometry;
            Attributes = attributes ?? new ObjectAttributes();
            RuntimeSerialNumber = serialNumber;
        }

        public Guid Id { get; } = Guid.NewGuid();

        // The object's number
        public uint RuntimeSerialNumber { get; }

        public GeometryBase Geometry { get; }

        public ObjectType ObjectType => Geometry.ObjectType;

        public ObjectAttributes Attributes { get; }

        public uint ReferenceModelSerialNumber => 0;

        public bool IsHidden { get; internal set; }

        internal bool IsDeleted { get; set; }

        internal bool Selected { get; set; }

        public int IsSelected(bool checkSubObjects)
        {
            // Gives 2 for any selected object, which Rhino reserves for a persistent selection,
            // and ignores checkSubObjects; Rhino gives 1 for an ordinary selection.
            return Selected ? 2 : 0;
        }

        public int CreateMeshes(MeshType meshType, MeshingParameters parameters, bool ignoreCustomParameters)
        {
            // Nothing is built or kept: the type and parameters are ignored and the count of
            // meshes GetMeshes gives is returned, whereas Rhino creates and stores the object's
            // meshes.
            return GetMeshes(meshType).Length;
        }

        // A mesh object gives a copy of its mesh, a polysurface one mesh for each face, the others none
        public Mesh[] GetMeshes(MeshType meshType)
        {
            switch (Geometry)
            {
                case Mesh mesh:
                    return new[] { mesh.DuplicateMesh() };
                case Brep brep:
                    return Mesh.CreateFromBrep(brep, MeshingParameters.QualityRenderMesh);
                default:
                    return Array.Empty<Mesh>();
            }
        }
    }

    public class ExtrusionObject : RhinoObject
    {
        internal ExtrusionObject(Extrusion extrusion, ObjectAttributes attributes, uint serialNumber) : base(extrusion, attributes, serialNumber)
        {
        }

        public Extrusion ExtrusionGeometry => (Extrusion)Geometry;
    }

    public class ObjRef
    {
        private readonly RhinoObject m_object;

        internal ObjRef(RhinoObject rhinoObject)
        {
            m_object = rhinoObject;
        }

        public RhinoObject Object() => m_object;

        public GeometryBase Geometry() => m_object.Geometry;
    }

    // Enumerates the objects that are not deleted
    public class ObjectTable : IEnumerable<RhinoObject>
    {
        private readonly List<RhinoObject> m_objects = new List<RhinoObject>();

        public Guid Add(GeometryBase geometry) => Add(geometry, null);

        public Guid AddMesh(Mesh mesh, ObjectAttributes attributes) => Add(mesh, attributes);

        public Guid AddSubD(SubD subD, ObjectAttributes attributes) => Add(subD, attributes);

        private Guid Add(GeometryBase geometry, ObjectAttributes attributes)
        {
            var number = (uint)m_objects.Count + 1;
            var rhinoObject = geometry is Extrusion extrusion ? new ExtrusionObject(extrusion, attributes, number) : new RhinoObject(geometry, attributes, number);
            m_objects.Add(rhinoObject);
            return rhinoObject.Id;
        }

        public IEnumerable<RhinoObject> GetSelectedObjects(bool includeLights, bool includeGrips)
        {
            return this.Where(o => o.Selected).ToList();
        }

        public IEnumerable<RhinoObject> GetObjectList(ObjectEnumeratorSettings settings)
        {
            // Only SelectedObjectsFilter is honoured and hidden objects are always left out; the
            // other settings are ignored, whereas Rhino filters by each of them.
            return this.Where(o => !o.IsHidden && (o.Selected || !settings.SelectedObjectsFilter)).ToList();
        }

        public int Select(IEnumerable<Guid> objectIds, bool select = true)
        {
            var changed = this.Where(o => objectIds.Contains(o.Id) && o.Selected != select).ToList();
            changed.ForEach(o => o.Selected = select);
            if (changed.Any())
            {
                RhinoDoc.RaiseSelection(select);
            }
            return changed.Count;
        }

        public int UnselectAll(bool ignorePersistentSelections)
        {
            var selected = this.Where(o => o.Selected).ToList();
            selected.ForEach(o => o.Selected = false);
            RhinoDoc.RaiseDeselectAll();
            return selected.Count;
        }

        public bool Delete(Guid objectId, bool quiet)
        {
            var rhinoObject = this.FirstOrDefault(o => o.Id == objectId);
            if (rhinoObject == null)
            {
                return false;
            }
            rhinoObject.IsDeleted = true;
            rhinoObject.Selected = false;
            return true;
        }

        public bool Hide(RhinoObject obj, bool ignoreLayerMode)
        {
            obj.IsHidden = true;
            return true;
        }

        public bool Show(RhinoObject obj, bool ignoreLayerMode)
        {
            obj.IsHidden = false;
            return true;
        }

        internal RhinoObject Find(uint number) => this.FirstOrDefault(o => o.RuntimeSerialNumber == number);

        public IEnumerator<RhinoObject> GetEnumerator() => m_objects.Where(o => !o.IsDeleted).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class Layer
    {
        public System.Drawing.Color Color { get; } = System.Drawing.Color.Black;
    }

    // One current layer
    public class LayerTable
    {
        public int CurrentLayerIndex => 0;

        public Layer CurrentLayer { get; } = new Layer();
    }

    // One view: Redraw draws the document's visible objects and the enabled display conduits, one line for each
    // drawn object. The text view is shown only while a conduit draws into it; otherwise the host lists the document.
    public class ViewTable
    {
        private readonly RhinoDoc m_doc;

        internal ViewTable(RhinoDoc doc)
        {
            m_doc = doc;
        }

        public bool RedrawEnabled { get; set; } = true;

        public RhinoView ActiveView { get; } = new RhinoView();

        public void Redraw()
        {
            var conduits = DisplayConduit.EnabledConduits.ToList();
            if (!RedrawEnabled || conduits.Count == 0)
            {
                return;
            }
            foreach (var rhinoObject in m_doc.Objects.Where(o => !o.IsHidden))
            {
                RhinoApp.WriteLine($"View: {rhinoObject.ObjectType} {rhinoObject.RuntimeSerialNumber}");
            }
            var e = new DrawEventArgs(m_doc, ActiveView.ActiveViewport);
            conduits.ForEach(c => c.Draw(e));
        }
    }
}
