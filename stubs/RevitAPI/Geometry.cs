// Stand-in for Revit's API (RevitAPI.dll): points, vectors, meshes, planar faces, the shape builders
// and ray casting. Plain geometry written from AltaTro's calls.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.Revit.DB
{
    public class XYZ
    {
        public static XYZ Zero => new XYZ(0, 0, 0);
        public static XYZ BasisZ => new XYZ(0, 0, 1);
        public double X { get; }
        public double Y { get; }
        public double Z { get; }
        public XYZ(double x, double y, double z) { X = x; Y = y; Z = z; }

        public static XYZ operator +(XYZ a, XYZ b) => new XYZ(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
        public static XYZ operator -(XYZ a, XYZ b) => new XYZ(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
        public static XYZ operator *(XYZ a, double s) => new XYZ(a.X * s, a.Y * s, a.Z * s);
        public static XYZ operator /(XYZ a, double s) => new XYZ(a.X / s, a.Y / s, a.Z / s);
        public double DotProduct(XYZ v) => X * v.X + Y * v.Y + Z * v.Z;
        public XYZ CrossProduct(XYZ v) => new XYZ(Y * v.Z - Z * v.Y, Z * v.X - X * v.Z, X * v.Y - Y * v.X);
        public double GetLength() => Math.Sqrt(DotProduct(this));
        public double DistanceTo(XYZ p) => (this - p).GetLength();

        public XYZ Normalize()
        {
            var length = GetLength();
            if (length < 1e-12)
                throw new ArgumentException("A zero-length vector cannot be normalized.");
            return this / length;
        }

        public override string ToString() => $"({X}, {Y}, {Z})";
    }

    public class UV
    {
        public double U { get; }
        public double V { get; }
        public UV(double u, double v) { U = u; V = v; }
        public static UV operator +(UV a, UV b) => new UV(a.U + b.U, a.V + b.V);
        public static UV operator /(UV a, double s) => new UV(a.U / s, a.V / s);
    }

    public class BoundingBoxUV
    {
        public UV Min { get; set; }
        public UV Max { get; set; }
    }

    public class BoundingBoxXYZ
    {
        public XYZ Min { get; set; }
        public XYZ Max { get; set; }
    }

    public class Outline
    {
        public XYZ MinimumPoint { get; private set; }
        public XYZ MaximumPoint { get; private set; }
        public Outline(XYZ minimumPoint, XYZ maximumPoint) { MinimumPoint = minimumPoint; MaximumPoint = maximumPoint; }

        public void AddPoint(XYZ point)
        {
            MinimumPoint = new XYZ(Math.Min(MinimumPoint.X, point.X), Math.Min(MinimumPoint.Y, point.Y), Math.Min(MinimumPoint.Z, point.Z));
            MaximumPoint = new XYZ(Math.Max(MaximumPoint.X, point.X), Math.Max(MaximumPoint.Y, point.Y), Math.Max(MaximumPoint.Z, point.Z));
        }
    }

    /// <summary>
    /// This Transform carries only an origin. Revit's Transform also holds the basis vectors
    /// BasisX, BasisY and BasisZ, which describe rotation and scaling.
    /// </summary>
    public class Transform
    {
        public static Transform Identity => new Transform();
        public XYZ Origin { get; set; } = XYZ.Zero;
    }

    public class Options { }

    public abstract class GeometryObject
    {
        public ElementId GraphicsStyleId { get; internal set; } = ElementId.InvalidElementId;
    }

    public class GeometryElement : GeometryObject, IEnumerable<GeometryObject>
    {
        private readonly List<GeometryObject> items;
        internal GeometryElement(IEnumerable<GeometryObject> items) { this.items = items.ToList(); }
        public IEnumerator<GeometryObject> GetEnumerator() => items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>Every vertex of the geometry, through nested instances.</summary>
        internal static IEnumerable<XYZ> Points(IEnumerable<GeometryObject> geometry)
        {
            foreach (var o in geometry ?? Enumerable.Empty<GeometryObject>())
            {
                var points = o is Mesh m ? m.Vertices
                    : o is Solid s ? s.Faces.Cast<Face>().SelectMany(f => f.Vertices)
                    : o is GeometryInstance gi ? Points(gi.GetInstanceGeometry())
                    : o is Point p ? new[] { p.Coord }
                    : o is Curve c ? new[] { c.GetEndPoint(0), c.GetEndPoint(1) } : Enumerable.Empty<XYZ>();
                foreach (var point in points)
                    yield return point;
            }
        }
    }

    /// <summary>The shape of a type as placed by an instance; the stand-in hands back the shape itself.</summary>
    public class GeometryInstance : GeometryObject
    {
        private readonly GeometryElement symbolGeometry;
        internal GeometryInstance(GeometryElement symbolGeometry) { this.symbolGeometry = symbolGeometry; }
        /// <summary>
        /// This returns the type's geometry exactly as stored, with no instance transform applied.
        /// Revit returns it moved into the instance's position in the model.
        /// </summary>
        public GeometryElement GetInstanceGeometry() => symbolGeometry;
    }

    public class Point : GeometryObject
    {
        public XYZ Coord { get; }
        internal Point(XYZ coord) { Coord = coord; }
    }

    public abstract class Curve : GeometryObject
    {
        public abstract XYZ GetEndPoint(int index);
    }

    public class Line : Curve
    {
        private readonly XYZ start, end;
        private Line(XYZ start, XYZ end) { this.start = start; this.end = end; }
        public override XYZ GetEndPoint(int index) => index == 0 ? start : end;

        public static Line CreateBound(XYZ endpoint1, XYZ endpoint2)
        {
            if (endpoint1.DistanceTo(endpoint2) <= 1.0 / 256)
                throw new ArgumentException("The curve length is too small for Revit's tolerance.");
            return new Line(endpoint1, endpoint2);
        }
    }

    public class PolyLine : GeometryObject
    {
        private readonly List<XYZ> coordinates;
        internal PolyLine(IEnumerable<XYZ> coordinates) { this.coordinates = coordinates.ToList(); }
        public IList<XYZ> GetCoordinates() => coordinates.ToList();
    }

    public class CurveLoop : IEnumerable<Curve>
    {
        private readonly List<Curve> curves = new List<Curve>();
        public void Append(Curve curve) { curves.Add(curve); }
        public IEnumerator<Curve> GetEnumerator() => curves.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }

    public class PolymeshFacet
    {
        public int V1 { get; }
        public int V2 { get; }
        public int V3 { get; }
        public PolymeshFacet(int v1, int v2, int v3) { V1 = v1; V2 = v2; V3 = v3; }
    }

    public class MeshTriangle
    {
        private readonly Mesh mesh;
        private readonly int[] indices;
        internal MeshTriangle(Mesh mesh, int[] indices) { this.mesh = mesh; this.indices = indices; }
        public XYZ get_Vertex(int idx) => mesh.Vertices[indices[idx]];
        public uint get_Index(int idx) => (uint)indices[idx];
    }

    public class Mesh : GeometryObject
    {
        private readonly List<int[]> triangles;
        public IList<XYZ> Vertices { get; }
        public int NumTriangles => triangles.Count;
        public ElementId MaterialElementId { get; }

        internal Mesh(List<XYZ> vertices, List<int[]> triangles, ElementId materialId)
        {
            Vertices = vertices;
            this.triangles = triangles;
            MaterialElementId = materialId;
        }

        public MeshTriangle get_Triangle(int idx) => new MeshTriangle(this, triangles[idx]);

        /// <summary>Triangles of the polygons, in a fan from each first corner; equal vertices are shared.</summary>
        internal static Mesh FromPolygons(IEnumerable<IList<XYZ>> polygons, ElementId materialId)
        {
            var vertices = new List<XYZ>();
            var index = new Dictionary<(double, double, double), int>();
            var triangles = new List<int[]>();
            foreach (var polygon in polygons)
            {
                var ids = polygon.Select(p =>
                {
                    if (!index.TryGetValue((p.X, p.Y, p.Z), out var i))
                    {
                        index[(p.X, p.Y, p.Z)] = i = vertices.Count;
                        vertices.Add(p);
                    }
                    return i;
                }).ToList();
                for (int k = 1; k + 1 < ids.Count; k++)
                    triangles.Add(new[] { ids[0], ids[k], ids[k + 1] });
            }
            return new Mesh(vertices, triangles, materialId);
        }
    }

    public abstract class Surface
    {
        internal BoundingBoxUV Bounds;
        public BoundingBoxUV GetBoundingBoxUV() => Bounds;
    }

    public class Plane : Surface
    {
        public XYZ Origin { get; }
        public XYZ XVec { get; }
        public XYZ YVec { get; }
        internal Plane(XYZ origin, XYZ xVec, XYZ yVec) { Origin = origin; XVec = xVec; YVec = yVec; }

        /// <summary>Throws when the points are on one line.</summary>
        public static Plane CreateByThreePoints(XYZ point1, XYZ point2, XYZ point3)
        {
            var x = (point2 - point1).Normalize();
            var normal = x.CrossProduct(point3 - point1).Normalize();
            return new Plane(point1, x, normal.CrossProduct(x));
        }

        internal UV Project(XYZ p) => new UV((p - Origin).DotProduct(XVec), (p - Origin).DotProduct(YVec));
        internal XYZ Evaluate(UV uv) => Origin + XVec * uv.U + YVec * uv.V;
    }

    public abstract class Face : GeometryObject
    {
        internal List<XYZ> Vertices;
        public ElementId MaterialElementId { get; internal set; } = ElementId.InvalidElementId;
        public abstract Surface GetSurface();
        public abstract XYZ Evaluate(UV param);
        public abstract double Area { get; }

        /// <summary>
        /// This always gives a single loop through the stored corners, so it cannot describe a face
        /// with holes. Revit returns one loop for the outer boundary and one for each inner
        /// boundary.
        /// </summary>
        public IList<CurveLoop> GetEdgesAsCurveLoops()
        {
            var loop = new CurveLoop();
            for (int i = 0; i < Vertices.Count; i++)
                loop.Append(Line.CreateBound(Vertices[i], Vertices[(i + 1) % Vertices.Count]));
            return new List<CurveLoop> { loop };
        }

        /// <summary>
        /// levelOfDetail is ignored, and the corners are split into a fan from the first corner.
        /// Revit uses that argument to set how finely the face is tessellated.
        /// </summary>
        public Mesh Triangulate(double levelOfDetail) => Mesh.FromPolygons(new[] { Vertices }, MaterialElementId);
    }

    public class PlanarFace : Face
    {
        private readonly Plane plane;

        internal PlanarFace(Plane plane, List<XYZ> vertices, ElementId materialId)
        {
            this.plane = plane;
            Vertices = vertices;
            MaterialElementId = materialId;
        }

        /// <summary>The face's plane, bounded by the face's corners.</summary>
        public override Surface GetSurface()
        {
            var uvs = Vertices.Select(plane.Project).ToList();
            var surface = new Plane(plane.Origin, plane.XVec, plane.YVec);
            surface.Bounds = new BoundingBoxUV { Min = new UV(uvs.Min(p => p.U), uvs.Min(p => p.V)), Max = new UV(uvs.Max(p => p.U), uvs.Max(p => p.V)) };
            return surface;
        }

        public override XYZ Evaluate(UV param) => plane.Evaluate(param);

        public override double Area
        {
            get
            {
                var sum = XYZ.Zero;
                for (int i = 1; i + 1 < Vertices.Count; i++)
                    sum += (Vertices[i] - Vertices[0]).CrossProduct(Vertices[i + 1] - Vertices[0]);
                return sum.GetLength() / 2;
            }
        }
    }

    public class FaceArray : IEnumerable
    {
        private readonly List<Face> faces;
        internal FaceArray(IEnumerable<Face> faces) { this.faces = faces.ToList(); }
        public int Size => faces.Count;
        public Face this[int index] => faces[index];
        public IEnumerator GetEnumerator() => faces.GetEnumerator();
    }

    public class Solid : GeometryObject
    {
        public FaceArray Faces { get; }
        internal Solid(IEnumerable<Face> faces) { Faces = new FaceArray(faces); }
        public double SurfaceArea => Faces.Cast<Face>().Sum(f => f.Area);
    }

    public class Reference
    {
        public ElementId ElementId { get; }
        public XYZ GlobalPoint { get; }
        internal GeometryObject GeometryObject { get; }

        /// <summary>An element, or a geometry object of it such as a face, picked at a point.</summary>
        public Reference(Element element, GeometryObject geometryObject = null, XYZ globalPoint = null)
        {
            ElementId = element.Id;
            GeometryObject = geometryObject;
            GlobalPoint = globalPoint;
        }
    }

    public class ReferenceWithContext
    {
        private readonly Reference reference;
        public double Proximity { get; }
        internal ReferenceWithContext(Reference reference, double proximity) { this.reference = reference; Proximity = proximity; }
        public Reference GetReference() => reference;
    }

    /// <summary>Casts rays at the triangles of what the view shows.</summary>
    public class ReferenceIntersector
    {
        private readonly View3D view;
        public ReferenceIntersector(View3D view) { this.view = view; }

        public ReferenceWithContext FindNearest(XYZ origin, XYZ direction)
        {
            var dir = direction.Normalize();
            ReferenceWithContext nearest = null;
            foreach (var element in new FilteredElementCollector(view.Document, view.Id))
            {
                var meshes = element.get_Geometry(new Options())?.SelectMany(o => o is Solid s ? s.Faces.Cast<Face>().Select(f => f.Triangulate(0))
                    : o is Mesh m ? new[] { m } : Enumerable.Empty<Mesh>()) ?? Enumerable.Empty<Mesh>();
                foreach (var mesh in meshes)
                    for (int i = 0; i < mesh.NumTriangles; i++)
                    {
                        var t = mesh.get_Triangle(i);
                        var d = Hit(origin, dir, t.get_Vertex(0), t.get_Vertex(1), t.get_Vertex(2));
                        if (d >= 0 && (nearest == null || d < nearest.Proximity))
                            nearest = new ReferenceWithContext(new Reference(element, mesh, origin + dir * d), d);
                    }
            }
            return nearest;
        }

        /// <summary>The distance along the ray to the triangle, or -1 for a miss.</summary>
        private static double Hit(XYZ origin, XYZ dir, XYZ a, XYZ b, XYZ c)
        {
            XYZ e1 = b - a, e2 = c - a, p = dir.CrossProduct(e2);
            double det = e1.DotProduct(p);
            if (Math.Abs(det) < 1e-12)
                return -1;
            XYZ s = origin - a, q = s.CrossProduct(e1);
            double u = s.DotProduct(p) / det, v = dir.DotProduct(q) / det;
            if (u < 0 || v < 0 || u + v > 1)
                return -1;
            return e2.DotProduct(q) / det;
        }
    }

    public enum BRepType { OpenShell, Solid, Void }

    public class BRepBuilderGeometryId
    {
        internal int Id { get; }
        internal BRepBuilderGeometryId(int id) { Id = id; }
    }

    public class BRepBuilderSurfaceGeometry
    {
        internal Plane Plane { get; private set; }

        /// <summary>
        /// Only planes are accepted, and the boundary argument is ignored. Revit's builder also
        /// takes other surface kinds, such as cylindrical and conical surfaces.
        /// </summary>
        public static BRepBuilderSurfaceGeometry Create(Surface surface, BoundingBoxUV boundary)
        {
            if (!(surface is Plane plane))
                throw new ArgumentException("The stand-in builds planar faces only.");
            return new BRepBuilderSurfaceGeometry { Plane = plane };
        }
    }

    public class BRepBuilderEdgeGeometry
    {
        internal XYZ Start { get; private set; }
        internal XYZ End { get; private set; }
        public static BRepBuilderEdgeGeometry Create(XYZ startPoint, XYZ endPoint) => new BRepBuilderEdgeGeometry { Start = startPoint, End = endPoint };
    }

    /// <summary>Builds a Solid of planar faces, each bounded by its first loop of co-edges.</summary>
    public class BRepBuilder : IDisposable
    {
        private class FaceData { public Plane Plane; public ElementId Material = ElementId.InvalidElementId; public List<XYZ> Outer; }
        private readonly List<FaceData> faces = new List<FaceData>();
        private readonly List<BRepBuilderEdgeGeometry> edges = new List<BRepBuilderEdgeGeometry>();
        private readonly List<(FaceData Face, List<XYZ> Points)> loops = new List<(FaceData, List<XYZ>)>();
        private bool finished;

        /// <summary>
        /// The BRepType argument is ignored. Revit uses it to tell open shells, solids and voids
        /// apart.
        /// </summary>
        public BRepBuilder(BRepType type) { }

        /// <summary>
        /// bFaceIsReversed is ignored, so a face's orientation here comes only from the axes of its
        /// plane.
        /// </summary>
        public BRepBuilderGeometryId AddFace(BRepBuilderSurfaceGeometry surfaceGeometry, bool bFaceIsReversed)
        {
            faces.Add(new FaceData { Plane = surfaceGeometry.Plane });
            return new BRepBuilderGeometryId(faces.Count - 1);
        }

        public void SetFaceMaterialId(BRepBuilderGeometryId faceId, ElementId materialId) { faces[faceId.Id].Material = materialId; }

        public BRepBuilderGeometryId AddEdge(BRepBuilderEdgeGeometry edgeGeometry)
        {
            edges.Add(edgeGeometry);
            return new BRepBuilderGeometryId(edges.Count - 1);
        }

        public BRepBuilderGeometryId AddLoop(BRepBuilderGeometryId faceId)
        {
            loops.Add((faces[faceId.Id], new List<XYZ>()));
            return new BRepBuilderGeometryId(loops.Count - 1);
        }

        /// <summary>
        /// Each co-edge adds only its start point to the loop, or its end point when reversed. The
        /// id returned is the edge's own id, whereas Revit hands back a separate co-edge id.
        /// </summary>
        public BRepBuilderGeometryId AddCoEdge(BRepBuilderGeometryId loopId, BRepBuilderGeometryId edgeId, bool bCoEdgeIsReversed)
        {
            var edge = edges[edgeId.Id];
            loops[loopId.Id].Points.Add(bCoEdgeIsReversed ? edge.End : edge.Start);
            return new BRepBuilderGeometryId(edgeId.Id);
        }

        /// <summary>
        /// Only the first finished loop of a face becomes its boundary. Later loops, which Revit
        /// treats as holes, are dropped.
        /// </summary>
        public void FinishLoop(BRepBuilderGeometryId loopId)
        {
            var (face, points) = loops[loopId.Id];
            if (points.Count < 3)
                throw new InvalidOperationException("A loop needs at least three co-edges.");
            if (face.Outer == null)
                face.Outer = points;
        }

        public void FinishFace(BRepBuilderGeometryId faceId)
        {
            if (faces[faceId.Id].Outer == null)
                throw new InvalidOperationException("The face has no loop.");
        }

        /// <summary>
        /// Finish does no checks that the faces close up or that their edges match, and always
        /// reports completion. Revit validates the topology at this step.
        /// </summary>
        public BRepBuilderState Finish()
        {
            finished = true;
            return BRepBuilderState.Completed;
        }

        public Solid GetResult()
        {
            if (!finished)
                throw new InvalidOperationException("The builder has not finished.");
            return new Solid(faces.Select(f => new PlanarFace(f.Plane, f.Outer, f.Material)));
        }

        public void Dispose() { }
    }

    public enum BRepBuilderState { InProgress, Completed }

    public enum TessellatedShapeBuilderTarget { AnyGeometry, Solid, Mesh }
    public enum TessellatedShapeBuilderFallback { Abort, Mesh, Salvage }

    public class TessellatedFace
    {
        internal List<XYZ> Loop { get; }
        internal ElementId MaterialId { get; }
        public TessellatedFace(IList<XYZ> outerLoopVertices, ElementId materialId) { Loop = outerLoopVertices.ToList(); MaterialId = materialId; }
    }

    public class TessellatedShapeBuilderResult
    {
        private readonly List<GeometryObject> objects;
        internal TessellatedShapeBuilderResult(List<GeometryObject> objects) { this.objects = objects; }
        public IList<GeometryObject> GetGeometricalObjects() => objects.ToList();
    }

    /// <summary>Builds one Mesh of each connected face set.</summary>
    public class TessellatedShapeBuilder : IDisposable
    {
        private readonly List<List<TessellatedFace>> sets = new List<List<TessellatedFace>>();
        private TessellatedShapeBuilderResult result;
        public bool IsFaceSetOpen { get; private set; }
        public TessellatedShapeBuilderTarget Target { get; set; }
        public TessellatedShapeBuilderFallback Fallback { get; set; }

        public void OpenConnectedFaceSet(bool isSolid)
        {
            if (IsFaceSetOpen)
                throw new InvalidOperationException("A face set is already open.");
            sets.Add(new List<TessellatedFace>());
            IsFaceSetOpen = true;
        }

        public void AddFace(TessellatedFace face)
        {
            if (!IsFaceSetOpen)
                throw new InvalidOperationException("No face set is open.");
            sets[sets.Count - 1].Add(face);
        }

        public void CloseConnectedFaceSet() { IsFaceSetOpen = false; }

        /// <summary>
        /// Target, Fallback and the isSolid flags are all ignored. Each non-empty face set becomes
        /// one Mesh that takes its first face's material. Revit tries to build solids when asked
        /// and applies the fallback when that fails.
        /// </summary>
        public void Build()
        {
            result = new TessellatedShapeBuilderResult(sets.Where(s => s.Count > 0)
                .Select(s => (GeometryObject)Mesh.FromPolygons(s.Select(f => f.Loop), s[0].MaterialId)).ToList());
        }

        public TessellatedShapeBuilderResult GetBuildResult() => result;
        public void Dispose() { }
    }
}
