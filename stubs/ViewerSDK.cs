// Replacement for the 3D viewer SDK's own data types, which no registry serves: collections,
// coordinates and their WKT, colours, bounds, promises and measurements, written from the add-in's
// calls. The viewer program itself is stood in for in Viewer3DM.cs.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace renvalio.mapping3d.sdk.viewer
{
    public static class Collections
    {
        public static readonly Type TYPE_OBJECT = typeof(object);
        public static readonly Type TYPE_STRING = typeof(string);
    }

    public static class Constants
    {
        public const string STARTUP_APP_STATE = "startup.app.state";
        public const string STARTUP_CRS = "startup.crs";
    }

    /// <summary>A list of elements of the given type.</summary>
    public class AList<T>
    {
        private readonly List<T> items = new List<T>();

        public AList(Type type) { }

        public int size() => items.Count;
        public T get(int index) => items[index];
        public void add(T item) => items.Add(item);
        public object[] toArray() => items.Cast<object>().ToArray();
    }

    /// <summary>A map from string keys to values of the given type; keys are listed in the order first set.</summary>
    public class AMap<T>
    {
        private readonly Dictionary<string, T> values = new Dictionary<string, T>();
        private readonly List<string> keys = new List<string>();

        public AMap(Type type) { }

        public void set(string key, T value)
        {
            if (!values.ContainsKey(key)) keys.Add(key);
            values[key] = value;
        }

        public T get(string key) => values.TryGetValue(key, out T value) ? value : default(T);

        public AList<string> listKeys()
        {
            AList<string> list = new AList<string>(Collections.TYPE_STRING);
            foreach (string key in keys) list.add(key);
            return list;
        }
    }

    public class Coordinate
    {
        public string crs;
        public double x;
        public double y;
        public double z;
        public bool is3D;

        public Coordinate(string crs, double x, double y, double z, bool is3D)
        {
            this.crs = crs;
            this.x = x;
            this.y = y;
            this.z = z;
            this.is3D = is3D;
        }

        public static Coordinate fromXY(string crs, double x, double y) => new Coordinate(crs, x, y, 0.0, false);
        public static Coordinate fromXYZ(string crs, double x, double y, double z) => new Coordinate(crs, x, y, z, true);

        public string asWKT() => "POINT" + (is3D ? " Z (" : " (") + toWKT(is3D) + ")";

        internal string toWKT(bool withZ)
        {
            string text = x.ToString("R", CultureInfo.InvariantCulture) + " " + y.ToString("R", CultureInfo.InvariantCulture);
            return withZ ? text + " " + z.ToString("R", CultureInfo.InvariantCulture) : text;
        }
    }

    public class CoordinatePart
    {
        public string crs;
        public AList<Coordinate> points = new AList<Coordinate>(typeof(Coordinate));
    }

    /// <summary>A line or area of one or more parts; an area's parts are its rings.</summary>
    public class CoordinatePath
    {
        public string crs;
        public AList<CoordinatePart> parts = new AList<CoordinatePart>(typeof(CoordinatePart));

        /// <summary>The path's own CRS, else that of its first part or point that has one.</summary>
        public string findTopLevelCRS()
        {
            if (crs != null) return crs;
            foreach (CoordinatePart part in parts.toArray())
            {
                if (part.crs != null) return part.crs;
                foreach (Coordinate point in part.points.toArray()) if (point.crs != null) return point.crs;
            }
            return null;
        }

        public string asPolylineWKT()
        {
            List<string> lines = partsWKT(false, out string z);
            return lines.Count == 1 ? "LINESTRING" + z + lines[0] : "MULTILINESTRING" + z + "(" + string.Join(", ", lines) + ")";
        }

        public string asPolygonWKT()
        {
            List<string> rings = partsWKT(true, out string z);
            return "POLYGON" + z + "(" + string.Join(", ", rings) + ")";
        }

        /// <summary>Each part as "(x y, ...)"; all with Z when any point is 3D, rings closed when asked.</summary>
        private List<string> partsWKT(bool closeRings, out string z)
        {
            List<Coordinate[]> points = parts.toArray().Select(p => ((CoordinatePart)p).points.toArray().Cast<Coordinate>().ToArray()).ToList();
            bool withZ = points.Any(part => part.Any(c => c.is3D));
            z = withZ ? " Z " : " ";
            List<string> texts = new List<string>();
            foreach (Coordinate[] part in points)
            {
                List<string> coords = part.Select(c => c.toWKT(withZ)).ToList();
                if (closeRings && coords.Count > 0 && coords[0] != coords[coords.Count - 1]) coords.Add(coords[0]);
                texts.Add("(" + string.Join(", ", coords) + ")");
            }
            return texts;
        }
    }

    public class Color
    {
        public int red;
        public int green;
        public int blue;
        public int alpha;

        public Color(int red, int green, int blue, int alpha)
        {
            this.red = red;
            this.green = green;
            this.blue = blue;
            this.alpha = alpha;
        }

        public static Color fromRGBA(int red, int green, int blue, int alpha) => new Color(red, green, blue, alpha);
    }

    /// <summary>A 2D box in one CRS; it is valid once a point has been added.</summary>
    public class Bounds
    {
        public string crs;
        public bool valid;
        public double minX;
        public double minY;
        public double maxX;
        public double maxY;

        public Bounds(string crs)
        {
            this.crs = crs;
        }

        public void addXY(double x, double y)
        {
            minX = valid ? Math.Min(minX, x) : x;
            minY = valid ? Math.Min(minY, y) : y;
            maxX = valid ? Math.Max(maxX, x) : x;
            maxY = valid ? Math.Max(maxY, y) : y;
            valid = true;
        }

        internal bool contains(Coordinate c) => valid && c.x >= minX && c.x <= maxX && c.y >= minY && c.y <= maxY;

        public override string ToString() => valid ? string.Format(CultureInfo.InvariantCulture, "[{0}] x {1} to {2}, y {3} to {4}", crs, minX, maxX, minY, maxY) : "[" + crs + "] invalid";
    }

    /// <summary>The answer to a request, which a caller can wait for.</summary>
    public class Promise<T>
    {
        private static int lastId = 0;
        private readonly int id = Interlocked.Increment(ref lastId);
        private readonly TaskCompletionSource<T> result = new TaskCompletionSource<T>();

        public int getId() => id;
        public void resolve(T value) => result.TrySetResult(value);
        public T waitFor() => result.Task.Result;
    }

    public class MapObject
    {
        public static readonly Type TYPE = typeof(MapObject);

        public string objectId;
        public Coordinate spatialPoint;
        public CoordinatePath spatialLine;
        public CoordinatePath spatialArea;
        public CoordinatePath symbolPath;
        public double symbolSize;
        public double lineWidth;
        public Color color;
        public Color fillColor;
        public string label;
        public Coordinate labelPosition;
        public Color labelColor;
        public double labelFontSize;
    }

    public class MeasureProperty
    {
        public string name;
        public string label;
        public string value;
        public string unit;
    }

    public class MeasureState
    {
        public AList<MapObject> mapObjects = new AList<MapObject>(MapObject.TYPE);
        public AList<MeasureProperty> properties = new AList<MeasureProperty>(typeof(MeasureProperty));
    }
}
