// Plain stand-in for ArcGIS Pro's geometry API (the host program, which can't be had here): the
// members the add-in calls. Projection knows only WGS84 (4326) and spherical Web Mercator (3857);
// WKT import reads points, lines and polygons and their MULTI forms, with or without Z.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace ArcGIS.Core.Geometry
{
    public enum WktFormatMode { Wkt2_2018 }
    public enum WktImportFlags { WktImportNonTrusted }

    public struct Coordinate2D
    {
        public Coordinate2D(double x, double y) { X = x; Y = y; }
        public double X { get; set; }
        public double Y { get; set; }
    }

    public struct Coordinate3D
    {
        public Coordinate3D(double x, double y, double z) { X = x; Y = y; Z = z; }
        public double X { get; set; }
        public double Y { get; set; }
        public double Z { get; set; }
    }

    public class SpatialReference
    {
        internal SpatialReference(int wkid) { Wkid = wkid; }

        public int Wkid { get; }
        /// <summary>
        /// Wkt and GetWkt2 give only a short text naming the EPSG code, with no datum, units or
        /// projection parameters, unlike ArcGIS Pro's full definitions.
        /// </summary>
        public string Wkt => (Wkid == 4326 ? "GEOGCS" : "PROJCS") + "[\"EPSG " + Wkid + "\",AUTHORITY[\"EPSG\"," + Wkid + "]]";
        public string GetWkt2(WktFormatMode mode) => (Wkid == 4326 ? "GEOGCRS" : "PROJCRS") + "[\"EPSG " + Wkid + "\",ID[\"EPSG\"," + Wkid + "]]";
    }

    public static class SpatialReferenceBuilder
    {
        public static SpatialReference CreateSpatialReference(int wkid) => new SpatialReference(wkid);
    }

    /// <summary>A geometry as parts of vertices in one spatial reference.</summary>
    public abstract class Geometry
    {
        internal readonly List<List<Coordinate3D>> parts;

        internal Geometry(List<List<Coordinate3D>> parts, SpatialReference spatialReference, bool hasZ)
        {
            this.parts = parts;
            SpatialReference = spatialReference;
            HasZ = hasZ;
        }

        public SpatialReference SpatialReference { get; }
        public bool HasZ { get; }
        public abstract int Dimension { get; }

        /// <summary>
        /// On a geometry with no vertices, the Min and Max calls throw; ArcGIS Pro gives an empty
        /// envelope.
        /// </summary>
        public Envelope Extent
        {
            get
            {
                List<Coordinate3D> all = parts.SelectMany(p => p).ToList();
                return new Envelope(new Coordinate3D(all.Min(c => c.X), all.Min(c => c.Y), all.Min(c => c.Z)),
                    new Coordinate3D(all.Max(c => c.X), all.Max(c => c.Y), all.Max(c => c.Z)), SpatialReference, HasZ);
            }
        }

        /// <summary>A geometry of the same kind with other vertices.</summary>
        internal abstract Geometry With(List<List<Coordinate3D>> parts, SpatialReference spatialReference);
    }

    public class MapPoint : Geometry
    {
        internal MapPoint(Coordinate3D point, SpatialReference spatialReference, bool hasZ)
            : base(new List<List<Coordinate3D>> { new List<Coordinate3D> { point } }, spatialReference, hasZ) { }

        public double X => parts[0][0].X;
        public double Y => parts[0][0].Y;
        public double Z => parts[0][0].Z;
        public Coordinate2D Coordinate2D => new Coordinate2D(X, Y);
        public override int Dimension => 0;
        internal override Geometry With(List<List<Coordinate3D>> parts, SpatialReference sr) => new MapPoint(parts[0][0], sr, HasZ);
    }

    public class Multipoint : Geometry
    {
        internal Multipoint(List<Coordinate3D> points, SpatialReference spatialReference, bool hasZ)
            : base(new List<List<Coordinate3D>> { points }, spatialReference, hasZ) { }

        public int PointCount => parts[0].Count;
        public IReadOnlyList<MapPoint> Points => parts[0].Select(c => new MapPoint(c, SpatialReference, HasZ)).ToList();
        public override int Dimension => 0;
        internal override Geometry With(List<List<Coordinate3D>> parts, SpatialReference sr) => new Multipoint(parts[0], sr, HasZ);
    }

    public class Segment
    {
        internal Segment(MapPoint startPoint, MapPoint endPoint) { StartPoint = startPoint; EndPoint = endPoint; }

        public MapPoint StartPoint { get; }
        public MapPoint EndPoint { get; }
    }

    public class ReadOnlySegmentCollection : ReadOnlyCollection<Segment>
    {
        internal ReadOnlySegmentCollection(IList<Segment> segments) : base(segments) { }
    }

    /// <summary>A polyline or polygon: each part is a path of straight segments.</summary>
    public abstract class Multipart : Geometry
    {
        internal Multipart(List<List<Coordinate3D>> parts, SpatialReference spatialReference, bool hasZ) : base(parts, spatialReference, hasZ) { }

        public IReadOnlyList<ReadOnlySegmentCollection> Parts => parts.Select(part => new ReadOnlySegmentCollection(
            part.Skip(1).Select((end, i) => new Segment(new MapPoint(part[i], SpatialReference, HasZ), new MapPoint(end, SpatialReference, HasZ))).ToList())).ToList();
    }

    public class Polyline : Multipart
    {
        internal Polyline(List<List<Coordinate3D>> parts, SpatialReference spatialReference, bool hasZ) : base(parts, spatialReference, hasZ) { }

        public override int Dimension => 1;
        internal override Geometry With(List<List<Coordinate3D>> parts, SpatialReference sr) => new Polyline(parts, sr, HasZ);
    }

    /// <summary>Its parts are rings, closed here when they are not.</summary>
    public class Polygon : Multipart
    {
        internal Polygon(List<List<Coordinate3D>> parts, SpatialReference spatialReference, bool hasZ)
            : base(parts.Select(ring => ring.Count > 0 && !ring[0].Equals(ring[ring.Count - 1]) ? ring.Append(ring[0]).ToList() : ring).ToList(), spatialReference, hasZ) { }

        public override int Dimension => 2;
        internal override Geometry With(List<List<Coordinate3D>> parts, SpatialReference sr) => new Polygon(parts, sr, HasZ);
    }

    public class Envelope : Geometry
    {
        internal Envelope(Coordinate3D min, Coordinate3D max, SpatialReference spatialReference, bool hasZ)
            : base(new List<List<Coordinate3D>> { new List<Coordinate3D> { min, max } }, spatialReference, hasZ) { }

        /// <summary>For the host's part: a 2D box.</summary>
        public Envelope(double xMin, double yMin, double xMax, double yMax, SpatialReference spatialReference)
            : this(new Coordinate3D(xMin, yMin, 0), new Coordinate3D(xMax, yMax, 0), spatialReference, false) { }

        public double XMin => parts[0][0].X;
        public double YMin => parts[0][0].Y;
        public double XMax => parts[0][1].X;
        public double YMax => parts[0][1].Y;
        public double ZMax => parts[0][1].Z;
        public override int Dimension => 2;
        internal override Geometry With(List<List<Coordinate3D>> parts, SpatialReference sr) => new Envelope(parts[0][0], parts[0][1], sr, HasZ);
    }

    public static class MapPointBuilder
    {
        public static MapPoint CreateMapPoint(double x, double y, SpatialReference spatialReference) => new MapPoint(new Coordinate3D(x, y, 0), spatialReference, false);
        public static MapPoint CreateMapPoint(double x, double y, double z, SpatialReference spatialReference) => new MapPoint(new Coordinate3D(x, y, z), spatialReference, true);
    }

    public abstract class MultipartBuilder
    {
        protected readonly SpatialReference spatialReference;
        protected readonly List<List<Coordinate3D>> parts = new List<List<Coordinate3D>>();
        protected bool hasZ;

        protected MultipartBuilder(SpatialReference spatialReference) { this.spatialReference = spatialReference; }

        public void AddPart(IEnumerable<Coordinate2D> points) => parts.Add(points.Select(c => new Coordinate3D(c.X, c.Y, 0)).ToList());

        public void AddPart(IEnumerable<Coordinate3D> points)
        {
            hasZ = true;
            parts.Add(points.ToList());
        }
    }

    public class PolylineBuilder : MultipartBuilder
    {
        public PolylineBuilder(SpatialReference spatialReference) : base(spatialReference) { }
        public Polyline ToGeometry() => new Polyline(parts, spatialReference, hasZ);
    }

    public class PolygonBuilder : MultipartBuilder
    {
        public PolygonBuilder(SpatialReference spatialReference) : base(spatialReference) { }
        public Polygon ToGeometry() => new Polygon(parts, spatialReference, hasZ);
    }

    public class GeometryEngine
    {
        private const double RADIUS = 6378137.0;

        public static GeometryEngine Instance { get; } = new GeometryEngine();

        /// <summary>Unchanged within one WKID; 4326 to and from 3857 on the sphere; any other pair is refused.</summary>
        public Geometry Project(Geometry geometry, SpatialReference spatialReference)
        {
            int from = geometry.SpatialReference?.Wkid ?? -1, to = spatialReference?.Wkid ?? -1;
            if (from == to && from != -1) return geometry;

            // Any pair other than 4326 and 3857 throws NotSupportedException, including a null
            // spatial reference on both sides; ArcGIS Pro projects between any spatial references
            // it knows.
            Func<Coordinate3D, Coordinate3D> project;
            if (from == 4326 && to == 3857)
                project = c => new Coordinate3D(RADIUS * c.X * Math.PI / 180, RADIUS * Math.Log(Math.Tan(Math.PI / 4 + c.Y * Math.PI / 360)), c.Z);
            else if (from == 3857 && to == 4326)
                project = c => new Coordinate3D(c.X / RADIUS * 180 / Math.PI, (2 * Math.Atan(Math.Exp(c.Y / RADIUS)) - Math.PI / 2) * 180 / Math.PI, c.Z);
            else
                throw new NotSupportedException("No projection from WKID " + from + " to WKID " + to);

            return geometry.With(geometry.parts.Select(part => part.Select(project).ToList()).ToList(), spatialReference);
        }

        /// <summary>The innermost parenthesised lists of the WKT are its parts.</summary>
        public Geometry ImportFromWKT(WktImportFlags flags, string wkt, SpatialReference spatialReference)
        {
            // The import flags are ignored. Text with no parenthesis, such as POINT EMPTY, leaves
            // the head empty and throws ArgumentException, where ArcGIS Pro imports an empty
            // geometry.
            int open = wkt.IndexOf('(');
            string[] head = wkt.Substring(0, Math.Max(open, 0)).Trim().ToUpperInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            bool hasZ = head.Length > 1 && head[1] == "Z";
            List<List<Coordinate3D>> parts = Regex.Matches(wkt, @"\(([^()]*)\)").Select(m => m.Groups[1].Value.Split(',').Select(point =>
            {
                double[] v = point.Split(' ', StringSplitOptions.RemoveEmptyEntries).Select(n => double.Parse(n, CultureInfo.InvariantCulture)).ToArray();
                return new Coordinate3D(v[0], v[1], v.Length > 2 ? v[2] : 0);
            }).ToList()).ToList();

            switch (head.FirstOrDefault())
            {
                case "POINT": return new MapPoint(parts[0][0], spatialReference, hasZ);
                case "MULTIPOINT": return new Multipoint(parts.SelectMany(p => p).ToList(), spatialReference, hasZ);
                case "LINESTRING":
                case "MULTILINESTRING": return new Polyline(parts, spatialReference, hasZ);
                case "POLYGON":
                case "MULTIPOLYGON": return new Polygon(parts, spatialReference, hasZ);
                default: throw new ArgumentException("Unsupported WKT: " + wkt);
            }
        }
    }
}
