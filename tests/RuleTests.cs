/*
 * Checks the plugin's rules through a shared test host: configuration parsing, start-up with and
 * without a map view, the throttled updaters that copy viewer state into map object layers,
 * overlay reuse and symbol building, saving a measurement into a selected layer, multipoint
 * overlay numbering and path centroids. Most tests read or overwrite fields of the shared
 * Host.Viewer and Host.Plugin, so viewer state set in one test is still there for the next.
 * Updater tests call checkForUpdates and then Host.Drain before they check a layer's object count.
 * A test that changes the static CRS fields restores them in a finally block.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Mapping;
using plugin_3dm_arcpro3;
using renvalio.mapping3d.sdk.viewer;
using Xunit;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public class RuleTests
{
    [Fact]
    public void ConfigFileSkipsCommentsAndBadLinesTrimsAndKeepsTheLastValueAndOverridesComputedOptions()
    {
        AMap<string> config = Host.Plugin.readConfigurationFile();
        // Each key appears once in the list, yet viewer.mode reads "last", so a key given on
        // several lines keeps the value from its final line.
        Assert.Equal(new object[] { "viewer.mode", Constants.STARTUP_CRS, "default.attribute.value.STATUS", "default.attribute.value.NAME" }, config.listKeys().toArray());
        Assert.Equal("last", config.get("viewer.mode"));
        Assert.Equal("measured", config.get("default.attribute.value.STATUS"));

        // The viewer's options take the config file's values over the ones the plugin computed, so
        // STARTUP_CRS reads 4326 here.
        Assert.Equal("4326", Host.Viewer.options.get(Constants.STARTUP_CRS));
        Assert.Equal("last", Host.Viewer.options.get("viewer.mode"));
    }

    [Fact]
    public void StartWithoutAMapViewLeavesEveryCallHarmlessAndACustomMapKeepsTheFallbackCrs()
    {
        // A plugin started with no map view is not ready and has no viewer, and the calls after
        // this must return without throwing.
        PluginArcGIS none = Host.NewPlugin(null);
        Assert.False(none.isReady());
        Assert.Null(none.getViewer());
        none.doShowFootprints(false);
        none.restart();
        none.Close();

        // A map whose spatial reference is built from WKID 0 must leave the viewer CRS at the 3857
        // fallback.
        PluginArcGIS custom = Host.NewPlugin(new MapView(new Map(SpatialReferenceBuilder.CreateSpatialReference(0)), Host.Extent, 25000));
        // The finally block resets the static CRS fields because later tests read them.
        try { Assert.Equal(3857, MapObjects.VIEWER_CRS_CODE); }
        finally { custom.Close(); MapObjects.VIEWER_CRS_CODE = 3857; MapObjects.VIEWER_CRS = Host.WebMercator; }
    }

    [Fact]
    public void ASignalWhileTheViewerStartsAndAViewWithNoExtentYetStopNoLaterDrawing()
    {
        // A null extent gives a view that has no extent yet.
        MapView view = new MapView(Host.View.Map, null, 25000);
        // The Starting hook fires a footprint change while the viewer starts up, and it is cleared
        // in finally so later plugins start without it.
        Viewer3DM.Starting = viewer => viewer.onFootprintsChanged.emit("while starting");
        PluginArcGIS plugin;
        try { plugin = Host.NewPlugin(view); }
        finally { Viewer3DM.Starting = null; }
        try
        {
            plugin.doShowFootprints(true);
            MapObjectLayer layer = new MapObjectLayer("footprints", plugin);
            UpdateFootprint footprints = new UpdateFootprint(layer, plugin);
            plugin.getViewer().footprints = Host.List(Host.Point(481000, 6591000));
            // With no view extent, this check must draw nothing, and it must not block the drawing
            // that follows.
            footprints.checkForUpdates();
            Host.Drain();
            view.ZoomTo(Host.Extent);
            footprints.updatedFootprints();
            // After the zoom, a new signal and a sleep of 50 ms past the 1000 ms footprint wait
            // let the next check draw the single footprint.
            Thread.Sleep(1050);
            footprints.checkForUpdates();
            Host.Drain();
            Assert.Equal(1, layer.getMapObjectCount());
        }
        finally { plugin.Close(); }
    }

    [Fact]
    public void UpdatersFetchNothingInsideTheirWaitAndOnceAfterIt()
    {
        // Each viewer collection holds one point, so a fetch that runs shows up as exactly one map
        // object in its layer.
        Host.Viewer.footprints = Host.List(Host.Point(489000, 6599000));
        Host.Viewer.fieldOfViews = Host.List(Host.Point(489000, 6599000));
        Host.Viewer.globals = Host.List(Host.Point(489000, 6599000));
        Host.Viewer.measureState = new MeasureState { mapObjects = Host.List(Host.Point(489000, 6599000)) };

        MapObjectLayer layer = new MapObjectLayer("footprints", Host.Plugin);
        UpdateFootprint footprints = new UpdateFootprint(layer, Host.Plugin);
        // Waits per updater are 1000 ms for footprints, 200 ms for views and 100 ms for globals
        // and measurement.
        AssertThrottled(footprints.updatedFootprints, footprints.checkForUpdates, layer, 1000);
        layer = new MapObjectLayer("views", Host.Plugin);
        UpdateFieldOfView views = new UpdateFieldOfView(layer, Host.Plugin);
        AssertThrottled(views.updatedViews, views.checkForUpdates, layer, 200);
        layer = new MapObjectLayer("globals", Host.Plugin);
        UpdateGlobal globals = new UpdateGlobal(layer, Host.Plugin);
        AssertThrottled(globals.updatedGlobals, globals.checkForUpdates, layer, 100);
        layer = new MapObjectLayer("measurement", Host.Plugin);
        UpdateMeasurement measurement = new UpdateMeasurement(layer, Host.Plugin);
        AssertThrottled(measurement.updatedMeasurement, measurement.checkForUpdates, layer, 100);
    }

    /// <summary>
    /// Signals a change and checks at once, expecting an empty layer while the wait is running,
    /// then sleeps 50 ms past the wait and expects exactly one object. For footprints that is a
    /// 1050 ms sleep.
    /// </summary>
    private static void AssertThrottled(Action updated, Action checkForUpdates, MapObjectLayer layer, int waitMilliseconds)
    {
        updated();
        checkForUpdates();
        Host.Drain();
        Assert.Equal(0, layer.getMapObjectCount());
        Thread.Sleep(waitMilliseconds + 50);
        checkForUpdates();
        Host.Drain();
        Assert.Equal(1, layer.getMapObjectCount());
    }

    [Fact]
    public void LayerUpdateReportsChangesAndUpdateMapViewRecyclesOverlays()
    {
        MapView view = new MapView(Host.View.Map, Host.Extent, 25000);
        MapObjectLayer layer = new MapObjectLayer("test", Host.Plugin);
        // On a fresh layer, a null list and an empty list both report no change.
        Assert.False(layer.update(null));
        Assert.False(layer.update(Host.List()));
        Assert.True(layer.update(Host.List(Host.Line(1, 1, 2, 2), Host.Line(3, 3, 4, 4))));

        // Each map object with a shape gets its own overlay, so the two lines give two overlays.
        layer.updateMapView(view);
        Overlay first = Host.OverlayAt(view, 1, 1);
        Assert.Equal(2, view.Overlays.Count);

        // Going down to one object reuses the first overlay and moves its geometry, so its XMin
        // becomes 5 and no new overlay is added.
        Assert.True(layer.update(Host.List(Host.Line(5, 5, 6, 6))));
        layer.updateMapView(view);
        Assert.Same(first, Assert.Single(view.Overlays));
        Assert.Equal(5, first.Geometry.Extent.XMin);

        // An object with no geometry still counts as a change but draws nothing, so the reused
        // overlay is removed.
        Assert.True(layer.update(Host.List(new MapObject { label = "no shape" })));
        layer.updateMapView(view);
        Assert.Empty(view.Overlays);

        // A hidden layer draws nothing. The empty update afterwards still reports a change because
        // the layer held one object.
        layer.setVisible(false);
        layer.updateMapView(view);
        Assert.Empty(view.Overlays);
        Assert.True(layer.update(Host.List()));
    }

    [Fact]
    public void OverlayDrawsAnAreaBeforeALineBeforeAPointAndLabelsOnlyPoints()
    {
        MapView view = new MapView(Host.View.Map, Host.Extent, 25000);
        MapObject area = Host.Area(1, 1, 2, 1, 2, 2);
        area.spatialPoint = Coordinate.fromXY("3857", 1, 1);
        area.label = "area";
        // The pixel label position (4, 8) is expected to come out as text offsets 3 and -6, with
        // the sign of y flipped.
        area.labelPosition = Coordinate.fromXY("pixel", 4, 8);
        area.color = Color.fromRGBA(0, 0, 255, 255);
        MapObject line = Host.Line(3, 3, 4, 4);
        line.label = "line";
        MapObject point = Host.Point(5, 5);
        point.symbolSize = 18;
        point.lineWidth = 9;
        point.color = Color.fromRGBA(0, 255, 0, 255);
        point.fillColor = Color.fromRGBA(255, 0, 0, 0);
        // The overlays are found afterwards in view.Overlays, so building one is enough to add it
        // to the view.
        foreach (MapObject mapObject in new[] { area, line, point }) new MapObjectOverlay(mapObject, view, true, null);

        CIMPolygonSymbol areaSymbol = Assert.IsType<CIMPolygonSymbol>(Host.OverlayAt(view, 1, 1).Symbol.Symbol);
        // Channels are given as 0 to 255, but alpha 255 is compared as 100. The area's stroke has
        // red 0 and full opacity.
        Assert.Equal((0.0, 100.0), (((CIMStroke)areaSymbol.SymbolLayers[0]).Color.R, ((CIMStroke)areaSymbol.SymbolLayers[0]).Color.Alpha));
        Assert.IsType<CIMLineSymbol>(Host.OverlayAt(view, 3, 3).Symbol.Symbol);
        // Exactly one text graphic exists, the area's, which has a spatialPoint; the line's label
        // is not drawn.
        CIMTextGraphic label = Assert.Single(view.Overlays.Select(o => o.Graphic).OfType<CIMTextGraphic>());
        CIMTextSymbol text = (CIMTextSymbol)label.Symbol.Symbol;
        Assert.Equal(("area", 3.0, -6.0, 12.0), (label.Text, text.OffsetX, text.OffsetY, text.Height));

        // The point is drawn as a vector marker whose graphic is a polygon symbol with the stroke
        // layer first and the fill layer second.
        CIMVectorMarker marker = (CIMVectorMarker)((CIMPointSymbol)Host.OverlayAt(view, 5, 5).Symbol.Symbol).SymbolLayers[0];
        CIMPolygonSymbol markerSymbol = (CIMPolygonSymbol)marker.MarkerGraphics[0].Symbol;
        CIMStroke stroke = (CIMStroke)markerSymbol.SymbolLayers[0];
        CIMSolidFill fill = (CIMSolidFill)markerSymbol.SymbolLayers[1];
        // A requested size of 18 and a line width of 9 come out as 12 and 6. The fill keeps red
        // 255 with alpha 0.
        Assert.Equal((12.0, 6.0, 255.0, 255.0, 0.0), (marker.Size, stroke.Width, stroke.Color.G, fill.Color.R, fill.Color.Alpha));
    }

    [Fact]
    public void SaveMeasurementRefusesWhatItCannotSaveAndConvertsAttributesByFieldType()
    {
        Table table = new Table(new Field("NAME", FieldType.String), new Field("LENGTH", FieldType.Double), new Field("RATIO", FieldType.Single),
            new Field("COUNT", FieldType.Integer), new Field("CODE", FieldType.SmallInteger), new Field("WHEN", FieldType.Date), new Field("STATUS", FieldType.String));
        FeatureLayer target = new FeatureLayer("Target", esriGeometryType.Point, Host.Wgs84, table);
        MapView view = new MapView(Host.View.Map, Host.Extent, 25000);
        UpdateMeasurement measurement = new UpdateMeasurement(new MapObjectLayer("measurement", Host.Plugin), Host.Plugin);
        view.SelectLayers(new[] { target });
        // Before any measurement is fetched, saving writes no row.
        measurement.doSaveMeasurement(view);
        Assert.Empty(table.Rows);
        // A measure state with null objects is fetched, and saving must still not throw.
        // Afterwards the pixel CRS still maps to the viewer CRS.
        Host.Viewer.measureState = new MeasureState { mapObjects = null };
        measurement.checkForUpdates();
        Host.Drain();
        measurement.doSaveMeasurement(view);
        Assert.Same(MapObjects.VIEWER_CRS, MapObjects.getMapObjectCRS("pixel"));

        Host.Viewer.measureState = new MeasureState { mapObjects = Host.List(Host.Point(489000, 6599000)) };
        // "name" must match the NAME field regardless of case. MISSING has no field, and STATUS
        // has a null value.
        foreach ((string name, string value) in new[] { ("name", "P1"), ("LENGTH", "12.75"), ("RATIO", "0.5"), ("COUNT", "7.9"), ("CODE", "3"), ("WHEN", "2026-01-01"), ("MISSING", "1"), ("STATUS", null) })
            Host.Viewer.measureState.properties.add(new MeasureProperty { name = name, value = value });
        measurement.updatedMeasurement();
        Thread.Sleep(150);
        measurement.checkForUpdates();
        Host.Drain();

        // Each selection must be refused: no layer, two layers, a layer that is not a feature
        // layer, and the line layer for a point measurement.
        foreach (Layer[] selected in new[] { new Layer[0], new Layer[] { target, Host.Points }, new[] { new Layer("Basemap") }, new Layer[] { Host.Lines } })
        {
            view.SelectLayers(selected);
            measurement.doSaveMeasurement(view);
        }
        Assert.Empty(table.Rows);
        // The line layer still has only its single row after the attempt.
        Assert.Single(Host.Lines.GetTable().Rows);

        view.SelectLayers(new[] { target });
        measurement.doSaveMeasurement(view);
        Feature feature = Assert.Single(table.Rows);
        // "12.75" becomes a double and "0.5" a float. "7.9" becomes 7, with the fraction dropped.
        // The date field stays null, and the null STATUS takes the configured default "measured".
        Assert.Equal(("P1", 12.75, 0.5f, 7, 3, null, "measured"), (feature["NAME"], feature["LENGTH"], feature["RATIO"], feature["COUNT"], feature["CODE"], feature["WHEN"], feature["STATUS"]));
        // The point at 489000, 6599000 in the viewer CRS is stored in WGS84 with x near 4.3928.
        Assert.Equal(4.3928, ((ArcGIS.Core.Geometry.MapPoint)feature.GetShape()).X, 4);
    }

    [Fact]
    public void OverlaysNumberMultipointMembersAndAnEmptySelectionClearsTheGroup()
    {
        // With one multipoint feature selected, the overlay button sends each member as its own
        // object with id "Multi#1#n". The second member keeps its z of 6.
        Host.Multi.Select(1);
        Host.Click("plugin_3dm_arcgispro3_ButtonOverlays");
        AList<MapObject> sent = Host.Viewer.overlayGroups["overlays"];
        Assert.Equal(new object[] { "Multi#1#0", "Multi#1#1" }, sent.toArray().Select(o => (object)((MapObject)o).objectId));
        Assert.Equal(6, sent.get(1).spatialPoint.z);

        Host.Click("plugin_3dm_arcgispro3_ButtonOverlays");
        Assert.False(Host.Viewer.overlayGroups.ContainsKey("overlays"));
    }

    [Fact]
    public void PathCentroidIsThePlainMeanOfAllPartsAndZCountsOnlyFor3DPoints()
    {
        // The points (0,0), (4,2) and (2,4) average to (2,2). Only the third is 3D, so z is 6,
        // taken from it alone, and the centroid is 3D.
        CoordinatePath path = Host.CoordinatePath(0, 0, 4, 2);
        CoordinatePart second = new CoordinatePart();
        second.points.add(Coordinate.fromXYZ("3857", 2, 4, 6));
        path.parts.add(second);

        Coordinate centroid = MapObjects.GetPathCentroid(path);
        Assert.Equal(("3857", 2.0, 2.0, 6.0, true), (centroid.crs, centroid.x, centroid.y, centroid.z, centroid.is3D));
        // A path with no 3D point gives a 2D centroid, and an empty path gives null.
        Assert.False(MapObjects.GetPathCentroid(Host.CoordinatePath(0, 0, 4, 2)).is3D);
        Assert.Null(MapObjects.GetPathCentroid(new CoordinatePath()));
    }
}
