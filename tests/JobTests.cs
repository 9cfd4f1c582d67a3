using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using ArcGIS.Core.CIM;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Mapping;
using plugin_3dm_arcpro3;
using renvalio.mapping3d.sdk.viewer;
using Xunit;

/// <summary>One test for each job of the add-in that runs here, through the host's part.</summary>
public class JobTests
{
    [Fact]
    public void StartConnectsTheViewerAndRestartReconnectsItAndRedrawsEveryLayer()
    {
        Assert.True(Host.Plugin.isReady());
        // 3857 matches the Web Mercator map Host builds, so objects in the map's CRS need no
        // reprojection.
        Assert.Equal((3857, "ArcGIS Pro Plugin by RenvaLio"), (MapObjects.VIEWER_CRS_CODE, Host.Viewer.applicationName));
        Assert.Contains("Created ArcGIS plugin", Host.Log());

        // Waiting for the add-in's timer to poll globals at least once shows that the polling runs
        // before the viewer is closed.
        Assert.True(Host.WaitFor(() => Host.Log().Contains("Requesting globals")));
        // The globals are set without emitting onGlobalsChanged, so the point at 481500, 6591500
        // is drawn only if the restart itself asks the viewer for every layer again.
        Host.Viewer.globals = Host.List(Host.Point(481500, 6591500, "after restart"));
        Host.Viewer.close();
        Assert.False(Host.Plugin.isReady());
        // The start button again reaches StartViewer on the same host viewer, so Running is that
        // same object.
        Host.Click("plugin_3dm_arcgispro3_ButtonPlugin");
        Assert.True(Host.Plugin.isReady());
        Assert.Same(Host.Viewer, Viewer3DM.Running);
        Assert.True(Host.WaitFor(() => Host.OverlayAt(Host.View, 481500, 6591500) != null));
    }

    [Fact]
    public void FootprintsInTheMapExtentAreDrawn()
    {
        // The second area lies about 480 km from the view's extent (x 480000 to 490000), so the
        // Null check below shows that footprints outside the map extent are left out.
        Host.Viewer.footprints = Host.List(Host.Area(481000, 6592000, 482000, 6592000, 482000, 6593000), Host.Area(0, 0, 10, 0, 10, 10));
        Host.Viewer.onFootprintsChanged.emit("changed");
        Assert.True(Host.WaitFor(() => Host.OverlayAt(Host.View, 481000, 6592000) != null));
        Assert.IsType<CIMPolygonSymbol>(Host.OverlayAt(Host.View, 481000, 6592000).Symbol.Symbol);
        Assert.Null(Host.OverlayAt(Host.View, 0, 0));
    }

    [Fact]
    public void FieldsOfViewAreDrawn()
    {
        Host.Viewer.fieldOfViews = Host.List(Host.Line(483000, 6594000, 483500, 6594500));
        Host.Viewer.onFieldOfViewsChanged.emit("changed");
        // The ?. keeps the condition false, rather than throwing, until the overlay appears.
        Assert.True(Host.WaitFor(() => Host.OverlayAt(Host.View, 483000, 6594000)?.Geometry is ArcGIS.Core.Geometry.Polyline));
    }

    [Fact]
    public void TheMeasurementIsDrawn()
    {
        Host.Viewer.measureState = new MeasureState { mapObjects = Host.List(Host.Area(485000, 6595000, 486000, 6595000, 486000, 6596000)) };
        Host.Viewer.onMeasureStateChanged.emit("changed");
        Assert.True(Host.WaitFor(() => Host.OverlayAt(Host.View, 485000, 6595000)?.Geometry is ArcGIS.Core.Geometry.Polygon));
    }

    [Fact]
    public void SharedObjectsAreDrawnWithTheirLabels()
    {
        Host.Viewer.globals = Host.List(Host.Point(487000, 6597000, "shared"));
        Host.Viewer.onGlobalsChanged.emit("changed");
        // The label is found as a text graphic by its text, and the point itself by where its
        // extent starts.
        Assert.True(Host.WaitFor(() => Host.View.Overlays.Any(o => (o.Graphic as CIMTextGraphic)?.Text == "shared")));
        Assert.IsType<CIMPointSymbol>(Host.OverlayAt(Host.View, 487000, 6597000).Symbol.Symbol);
    }

    [Fact]
    public void ShowFootprintsHidesAndShowsAllThatTheAddInDraws()
    {
        Host.Viewer.globals = Host.List(Host.Point(488000, 6598000));
        Host.Viewer.onGlobalsChanged.emit("changed");
        Assert.True(Host.WaitFor(() => Host.OverlayAt(Host.View, 488000, 6598000) != null));
        try
        {
            // Hiding is checked as an empty overlay list for the whole view, so it covers every
            // kind of drawing; the finally shows them again even if this assert fails, so later
            // tests still see overlays.
            Host.Plugin.doShowFootprints(false);
            Assert.True(Host.WaitFor(() => Host.View.Overlays.Count == 0));
        }
        finally { Host.Plugin.doShowFootprints(true); }
        Assert.True(Host.WaitFor(() => Host.OverlayAt(Host.View, 488000, 6598000) != null));
    }

    [Fact]
    public void SaveMeasurementAddsAFeatureToTheSelectedLayer()
    {
        MapObject point = Host.Point(484500, 6594500);
        // fromXYZ marks the point as 3D, so the saved feature is expected to keep Z = 12.5.
        point.spatialPoint = Coordinate.fromXYZ("3857", 484500, 6594500, 12.5);
        Host.Viewer.measureState = new MeasureState();
        Host.Viewer.measureState.mapObjects.add(point);
        // The property's name matches the layer's NAME field; the expected "Pole 7" also shows
        // that a measured value wins over the ini's default "unnamed".
        Host.Viewer.measureState.properties.add(new MeasureProperty { name = "NAME", value = "Pole 7" });
        Host.Viewer.onMeasureStateChanged.emit("changed");
        // Waiting for the overlay ensures that the add-in has taken the new measure state before
        // the button saves it.
        Assert.True(Host.WaitFor(() => Host.OverlayAt(Host.View, 484500, 6594500) != null));

        // Counting rows first keeps the check independent of features that other runs added.
        int before = Host.Points.GetTable().Rows.Count;
        Host.View.SelectLayers(new[] { Host.Points });
        Host.Click("plugin_3dm_arcgispro3_ButtonMeasurements");

        Assert.Equal(before + 1, Host.Points.GetTable().Rows.Count);
        ArcGIS.Core.Data.Feature feature = Host.Points.GetTable().Rows[before];
        ArcGIS.Core.Geometry.MapPoint shape = (ArcGIS.Core.Geometry.MapPoint)feature.GetShape();
        Assert.Equal((484500.0, 6594500.0, 12.5), (shape.X, shape.Y, shape.Z));
        Assert.Equal("Pole 7", feature["NAME"]);
    }

    [Fact]
    public void SelectedFeaturesGoToTheViewerAsOverlaysAndTheSelectionIsCleared()
    {
        // Select(1) picks each layer's only feature; Multi stays unselected, so exactly three
        // objects are expected.
        Host.Points.Select(1);
        Host.Lines.Select(1);
        Host.Areas.Select(1);
        Host.Click("plugin_3dm_arcgispro3_ButtonOverlays");

        AList<MapObject> sent = Host.Viewer.overlayGroups["overlays"];
        Assert.Equal(3, sent.size());
        MapObject point = sent.get(0), line = sent.get(1), area = sent.get(2);
        // Ids are the layer name, "#", and the object id; the point keeps its layer's CRS code.
        Assert.Equal(("Points#1", 481000.0, "3857"), (point.objectId, point.spatialPoint.x, point.spatialPoint.crs));
        Assert.Equal("Lines#1", line.objectId);
        Assert.Equal(new[] { 482000.0, 483000.0, 484000.0 }, line.spatialLine.parts.get(0).points.toArray().Select(c => ((Coordinate)c).x));
        // The Areas layer is in WGS84, and its CRS is expected to stay "4326"; the three-vertex
        // ring built in Host arrives as four points, the closing point included.
        Assert.Equal(("Areas#1", "4326", 4), (area.objectId, area.spatialArea.crs, area.spatialArea.parts.get(0).points.size()));
        // After sending, the map selection is expected to be empty.
        Assert.Empty(Host.View.Map.GetSelection().ToDictionary());
    }

    [Fact]
    public void PickRequestMakesThePickToolCurrentInPickMode()
    {
        Host.Viewer.onPickPositionRequested.emit("pick");
        Assert.Equal("plugin_3dm_arcgispro3_ToolPickLocation", FrameworkApplication.CurrentTool);
        Assert.True(ToolPickLocation.INSTANCE.pickPositionMode);
        // Turns pick mode back off so that later tests don't start in it.
        ToolPickLocation.INSTANCE.pickPositionMode = false;
    }

    [Fact]
    public void ZoomToExtentShowsTheViewersBoxAndIgnoresInvalidBounds()
    {
        Bounds box = new Bounds("3857");
        box.addXY(482000, 6593000);
        box.addXY(486000, 6597000);
        try
        {
            Host.Viewer.onZoomToExtent.emit(box);
            // Drain waits for the queued zoom before the extent is read.
            Host.Drain();
            Assert.Equal((482000.0, 6593000.0, 486000.0, 6597000.0), (Host.View.Extent.XMin, Host.View.Extent.YMin, Host.View.Extent.XMax, Host.View.Extent.YMax));

            // A Bounds with no addXY call stays invalid; the extent keeping XMin 482000 shows that
            // it is ignored.
            Host.Viewer.onZoomToExtent.emit(new Bounds("3857"));
            Host.Drain();
            Assert.Equal(482000.0, Host.View.Extent.XMin);
        }
        finally
        {
            // Restores Host.Extent, so later tests' objects (around 481000 to 488000) fall inside
            // the view again.
            Bounds back = new Bounds("3857");
            back.addXY(Host.Extent.XMin, Host.Extent.YMin);
            back.addXY(Host.Extent.XMax, Host.Extent.YMax);
            Host.Viewer.onZoomToExtent.emit(back);
            Host.Drain();
        }
    }

    [Fact]
    public void AppStateIsWrittenAndTheStartPassesTheSavedOne()
    {
        // The add-in passed the state file's text, which Host wrote before the start, as a startup
        // option.
        Assert.Equal("saved state", Host.Viewer.options.get(Constants.STARTUP_APP_STATE));
        // The è checks that the state reaches the file and is read back unchanged.
        Host.Viewer.onAppStateChanged.emit("camera=1,2,3;place=Li\u00e8ge");
        Assert.Equal("camera=1,2,3;place=Li\u00e8ge", File.ReadAllText(Host.StateFile));
    }

    [Fact]
    public void HelpOpensTheHelpPagesWithTheSystemsOpener()
    {
        string bin = Directory.CreateDirectory(Path.Combine(Host.Folder, "bin")).FullName, opened = Path.Combine(bin, "opened");
        // A fake xdg-open, put first on PATH, writes its first argument to a file; echo's newline
        // is why the expected text ends in "\n".
        File.WriteAllText(Path.Combine(bin, "xdg-open"), "#!/bin/sh\necho \"$1\" > \"" + opened + "\"\n");
        File.SetUnixFileMode(Path.Combine(bin, "xdg-open"), UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string path = Environment.GetEnvironmentVariable("PATH");
        Environment.SetEnvironmentVariable("PATH", bin + ":" + path);
        try
        {
            Host.Click("plugin_3dm_arcgispro3_ButtonHelp");
            // The opener runs as its own process, so the test waits until the file has content.
            Assert.True(Host.WaitFor(() => File.Exists(opened) && File.ReadAllText(opened).Length > 0));
            Assert.Equal("https://www.mapping-vendor.example/kb/\n", File.ReadAllText(opened));
        }
        finally { Environment.SetEnvironmentVariable("PATH", path); }
    }

    [Fact]
    public void UnloadingTheModuleStopsPolling()
    {
        // The timer is read from the private refreshTimer field by reflection, because the add-in
        // does not expose it.
        System.Timers.Timer timer = (System.Timers.Timer)typeof(PluginArcGIS).GetField("refreshTimer", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Host.Plugin);
        Assert.NotNull(Module1.Current);
        try
        {
            // Closing the framework is expected to unload Module1 and stop the polling; the
            // finally starts the timer again so the shared add-in keeps polling in later tests.
            FrameworkApplication.Close();
            Assert.False(timer.Enabled);
        }
        finally { timer.Start(); }
    }
}
