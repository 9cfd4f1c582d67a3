using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Input;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using com.nordenia.tool.message;
using plugin_3dm_arcpro3;
using renvalio.mapping3d.sdk.viewer;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

/// <summary>
/// The host's part, shared by all tests: one active Web Mercator map view with a point, a line, a
/// polygon and a multipoint layer, and the add-in started once by its start button. The config
/// file, the log and the app state live in a folder the tests own.
/// </summary>
internal static class Host
{
    internal static readonly string Folder = Directory.CreateTempSubdirectory("plugin_3dm_tests").FullName;
    internal static readonly SpatialReference WebMercator = SpatialReferenceBuilder.CreateSpatialReference(3857);
    internal static readonly SpatialReference Wgs84 = SpatialReferenceBuilder.CreateSpatialReference(4326);
    internal static readonly Envelope Extent = new Envelope(480000, 6590000, 490000, 6600000, WebMercator);
    internal static readonly FeatureLayer Points = Layer("Points", esriGeometryType.Point, WebMercator, MapPointBuilder.CreateMapPoint(481000, 6591000, WebMercator));
    internal static readonly FeatureLayer Lines = Layer("Lines", esriGeometryType.Polyline, WebMercator, WithPart(new PolylineBuilder(WebMercator), 482000, 6592000, 483000, 6593000, 484000, 6592000).ToGeometry());
    internal static readonly FeatureLayer Areas = Layer("Areas", esriGeometryType.Polygon, Wgs84, WithPart(new PolygonBuilder(Wgs84), 4.35, 50.85, 4.36, 50.85, 4.36, 50.86).ToGeometry());
    internal static readonly FeatureLayer Multi = Layer("Multi", esriGeometryType.Point, WebMercator, GeometryEngine.Instance.ImportFromWKT(WktImportFlags.WktImportNonTrusted, "MULTIPOINT Z ((1 2 3), (4 5 6))", WebMercator));
    internal static readonly MapView View;

    static Host()
    {
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Folder);
        Directory.SetCurrentDirectory(Folder);
        File.WriteAllLines(@"C:\plugins\plugin_arcpro.ini", new[] {
            "# commented = out", "no equals sign", "=no key", "  = blank key", "  viewer.mode  =  fast  ", "viewer.mode=last",
            Constants.STARTUP_CRS + "=4326", "default.attribute.value.STATUS = measured", "default.attribute.value.NAME = unnamed" });
        Directory.CreateDirectory(Path.Combine(Folder, "RenvaLio"));
        File.WriteAllText(StateFile, "saved state");

        Map map = new Map(WebMercator);
        map.Layers.AddRange(new ArcGIS.Desktop.Mapping.Layer[] { Points, Lines, Areas, Multi });
        View = MapView.Active = new MapView(map, Extent, 25000);
        Click("plugin_3dm_arcgispro3_ButtonPlugin");
    }

    internal static string StateFile => Path.Combine(Folder, "RenvaLio", "arcgispro_3dmc_app_state.ini");
    internal static string LogFile => Path.Combine(Folder, "RenvaLio", "arcgispro_3dmc_log.txt");
    internal static PluginArcGIS Plugin => PluginArcGIS.INSTANCE;
    internal static Viewer3DM Viewer => Plugin.getViewer();

    internal static string Log()
    {
        using FileStream file = new FileStream(LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        return new StreamReader(file).ReadToEnd();
    }

    /// <summary>Another start of the add-in, on this active view or on none; the log that it makes anew keeps what it held.</summary>
    internal static PluginArcGIS NewPlugin(MapView view)
    {
        string before = Log();
        MapView.Active = view;
        try { return new PluginArcGIS(); }
        finally
        {
            MapView.Active = View;
            Message.setLogFile(null);
            File.WriteAllText(LogFile, before + File.ReadAllText(LogFile));
            Message.setLogFile(new StreamWriter(LogFile, true));
        }
    }

    /// <summary>Runs a button or tool by its id in Config.daml, then waits for the work it queued.</summary>
    internal static void Click(string id)
    {
        ((ICommand)FrameworkApplication.GetPlugInWrapper(id)).Execute(null);
        Drain();
    }

    internal static void Drain() => QueuedTask.Run(() => { }).Wait();

    /// <summary>Waits up to 5 s, for the add-in's timer, until the condition holds.</summary>
    internal static bool WaitFor(Func<bool> condition)
    {
        for (int i = 0; i < 100 && !condition(); i++) Thread.Sleep(50);
        return condition();
    }

    /// <summary>The overlay whose geometry's extent starts at (x, y), if the view has one.</summary>
    internal static Overlay OverlayAt(MapView view, double x, double y) =>
        view.Overlays.FirstOrDefault(o => o.Geometry != null && Math.Abs(o.Geometry.Extent.XMin - x) < 1e-6 && Math.Abs(o.Geometry.Extent.YMin - y) < 1e-6);

    private static T WithPart<T>(T builder, params double[] xy) where T : MultipartBuilder
    {
        builder.AddPart(Enumerable.Range(0, xy.Length / 2).Select(i => new Coordinate2D(xy[2 * i], xy[2 * i + 1])));
        return builder;
    }

    private static FeatureLayer Layer(string name, esriGeometryType type, SpatialReference sr, Geometry shape)
    {
        Table table = new Table(new Field("NAME", FieldType.String));
        table.Add(new Dictionary<string, object> { ["SHAPE"] = shape });
        return new FeatureLayer(name, type, sr, table);
    }

    /// <summary>A viewer map object with an area, a line or a point given by x, y pairs in the map's CRS.</summary>
    internal static MapObject Area(params double[] xy) => new MapObject { spatialArea = CoordinatePath(xy) };
    internal static MapObject Line(params double[] xy) => new MapObject { spatialLine = CoordinatePath(xy) };
    internal static MapObject Point(double x, double y, string label = null) => new MapObject { spatialPoint = Coordinate.fromXY("3857", x, y), label = label };

    internal static CoordinatePath CoordinatePath(params double[] xy)
    {
        CoordinatePath path = new CoordinatePath { crs = "3857" };
        path.parts.add(new CoordinatePart());
        for (int i = 0; i + 1 < xy.Length; i += 2) path.parts.get(0).points.add(Coordinate.fromXY("3857", xy[i], xy[i + 1]));
        return path;
    }

    internal static AList<MapObject> List(params MapObject[] mapObjects)
    {
        AList<MapObject> list = new AList<MapObject>(MapObject.TYPE);
        foreach (MapObject mapObject in mapObjects) list.add(mapObject);
        return list;
    }
}
