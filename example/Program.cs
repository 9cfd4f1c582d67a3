// The start: does ArcGIS Pro's part through the stand-ins in stubs/, and no more. It makes a map
// view active, runs the add-in's buttons by their ids in Config.daml, acts as the viewer's user,
// and prints what the add-in did.
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Windows.Input;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using renvalio.mapping3d.sdk.viewer;

SpatialReference webMercator = SpatialReferenceBuilder.CreateSpatialReference(3857);
SpatialReference wgs84 = SpatialReferenceBuilder.CreateSpatialReference(4326);

// The map: a point layer with a text and a number field, selected in the contents, and a polygon
// layer with one selected feature.
Table poles = new Table(new Field("NAME", FieldType.String), new Field("HEIGHT", FieldType.Double));
FeatureLayer poleLayer = new FeatureLayer("Poles", esriGeometryType.Point, webMercator, poles);
Table parcels = new Table(new Field("OWNER", FieldType.String));
PolygonBuilder parcel = new PolygonBuilder(wgs84);
parcel.AddPart(new List<Coordinate2D> { new(4.35, 50.85), new(4.36, 50.85), new(4.36, 50.86), new(4.35, 50.86) });
parcels.Add(new Dictionary<string, object> { ["SHAPE"] = parcel.ToGeometry(), ["OWNER"] = "City" });
FeatureLayer parcelLayer = new FeatureLayer("Parcels", esriGeometryType.Polygon, wgs84, parcels);
parcelLayer.Select(1);
Map map = new Map(webMercator);
map.Layers.AddRange(new Layer[] { poleLayer, parcelLayer });
MapView.Active = new MapView(map, new Envelope(480000, 6590000, 490000, 6600000, webMercator), 25000);
MapView.Active.SelectLayers(new[] { poleLayer });

// The add-in's buttons, run as the host runs a command by its id.
Click("plugin_3dm_arcgispro3_ButtonPlugin");
Viewer3DM viewer = Viewer3DM.Running;
Click("plugin_3dm_arcgispro3_ButtonOverlays");

// The viewer's user: a photo footprint on the map and a measured point with its properties.
CoordinatePath area = new CoordinatePath { crs = "3857" };
area.parts.add(new CoordinatePart());
foreach ((double x, double y) in new[] { (484000.0, 6594000.0), (485000.0, 6594000.0), (485000.0, 6595000.0) })
    area.parts.get(0).points.add(Coordinate.fromXY("3857", x, y));
viewer.footprints.add(new MapObject { objectId = "photo-1", spatialArea = area, lineWidth = 2, color = Color.fromRGBA(255, 128, 0, 255) });
viewer.measureState = new MeasureState();
viewer.measureState.mapObjects.add(new MapObject { spatialPoint = Coordinate.fromXYZ("3857", 484500, 6594500, 12.5), symbolSize = 9, label = "Pole 7" });
viewer.measureState.properties.add(new MeasureProperty { name = "NAME", value = "Pole 7" });
viewer.measureState.properties.add(new MeasureProperty { name = "HEIGHT", label = "Height", value = "8.5", unit = "m" });
viewer.onFootprintsChanged.emit("photo-1");
viewer.onMeasureStateChanged.emit("point");

// The add-in polls the viewer on its timer.
for (int i = 0; i < 100 && MapView.Active.Overlays.Count < 3; i++) Thread.Sleep(100);
Click("plugin_3dm_arcgispro3_ButtonMeasurements");

Console.WriteLine("Map view overlays:");
foreach (Overlay overlay in MapView.Active.Overlays)
{
    if (overlay.Graphic is CIMTextGraphic label) Console.WriteLine($"  label '{label.Text}'");
    else Console.WriteLine($"  {overlay.Geometry.GetType().Name} with {overlay.Symbol.Symbol.GetType().Name}, x {overlay.Geometry.Extent.XMin:0} to {overlay.Geometry.Extent.XMax:0}, y {overlay.Geometry.Extent.YMin:0} to {overlay.Geometry.Extent.YMax:0}");
}
Console.WriteLine("Features of the selected layer 'Poles':");
foreach (Feature feature in poles.Rows)
{
    MapPoint shape = (MapPoint)feature.GetShape();
    Console.WriteLine($"  #{feature.GetObjectID()} at ({shape.X}, {shape.Y}, {shape.Z}): NAME = {feature["NAME"]}, HEIGHT = {feature["HEIGHT"]}");
}
Console.WriteLine("Viewer overlay group 'overlays':");
lock (viewer.overlayGroups)
    if (viewer.overlayGroups.TryGetValue("overlays", out AList<MapObject> overlays))
        foreach (MapObject mapObject in overlays.toArray())
            Console.WriteLine($"  {mapObject.objectId}: area of {mapObject.spatialArea.parts.get(0).points.size()} points in CRS {mapObject.spatialArea.crs}");
Console.WriteLine("The add-in's log: " + Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenvaLio", "arcgispro_3dmc_log.txt"));

static void Click(string id)
{
    ((ICommand)FrameworkApplication.GetPlugInWrapper(id, true)).Execute(null);
    QueuedTask.Run(() => { }).Wait();
}
