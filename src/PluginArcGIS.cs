/*
 * Hosts a 3D viewer inside ArcGIS Pro and mirrors the viewer's map objects into four map layers.
 * The constructor logs setup, reads a key=value config file and a saved application state, and
 * picks the communication CRS from the active map view's camera. It then initializes and starts
 * the viewer with those options. Viewer signals and map camera changes only stamp change times on
 * the four updaters. A 750 ms timer polls those updaters, which fetch objects on the ArcGIS worker
 * thread, refill their layer and call RequestMapUpdate to redraw; viewer zoom and pick requests
 * become map zooms and tool activation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;
using System.Threading;
using System.Timers;
using ArcGIS.Desktop.Framework;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Mapping.Events;
using renvalio.mapping3d.sdk.viewer;
using com.nordenia.tool.message;

using RenvaLio.Mapping3D.SDK;

namespace plugin_3dm_arcpro3 {


    internal class PluginArcGIS : SDKViewerApplication3DM
    {
        /// <summary>
        /// Shared instance read by the refresh timer tick and by the pick tool; while it is null,
        /// both of them do nothing.
        /// </summary>
        internal static PluginArcGIS INSTANCE = null;

        ///////////////
        // data
        private static string CONFIG_FILENAME = @"C:\plugins\plugin_arcpro.ini";

        /// <summary>
        /// Stays null when the constructor returns early or throws before creating it, which keeps
        /// isReady false and makes restart a no-op.
        /// </summary>
        private SDKViewerHost viewerHost;

        /// <summary>
        /// One layer per object kind; each is filled by the updater of the same kind, and
        /// RequestMapUpdate redraws all four together.
        /// </summary>
        private MapObjectLayer  footprintLayer;
        private MapObjectLayer  fieldOfViewLayer;
        private MapObjectLayer  measureLayer;
        private MapObjectLayer  globalLayer;

        /// <summary>
        /// Each updater keeps the change and request times that decide when its layer is refetched;
        /// all stay null until the viewer has started.
        /// </summary>
        private UpdateFootprint footprintUpdater;
        private UpdateFieldOfView fieldOfViewUpdater;
        private UpdateMeasurement measurementUpdater;
        private UpdateGlobal  globalUpdater;

        /// <summary>
        /// Polls the updaters every 750 ms on a thread-pool thread, not the UI thread.
        /// </summary>
        private System.Timers.Timer refreshTimer;

        /// <summary>
        /// Cache for getMapView; once it holds a view it is never replaced.
        /// </summary>
        private MapView mainMapView;

        /////////////////
        // constructor
        public PluginArcGIS()
        {
            try {
                // The log file and the saved application state share this folder under the user's
                // application data directory.
                string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenvaLio");
                if(!Directory.Exists(logFolder))
                    Directory.CreateDirectory(logFolder);

                string logPath = Path.Combine(logFolder, "arcgispro_3dmc_log.txt");
                Message.setLogFile(new StreamWriter(logPath));
                Message.WriteLine("Creating ArcGIS plugin (23/07/2025A)");
                Message.WriteLine("Logging to file '" + logPath + "'");
                Message.WriteLine("Start time " + DateTime.Now.ToString("yyyy.MM.dd HH:mm:ss"));
                Message.WriteLine("Machine name is '" + Environment.MachineName + "'");

                Message.WriteLine("Reading configuration file '" + CONFIG_FILENAME + "'");
                // Config entries are logged here and later copied into the viewer's start options.
                AMap<string> propsFile = readConfigurationFile();
                foreach(string key in propsFile.listKeys().toArray())
                    Message.WriteLine("Read configuration '" + key + "' value '" + propsFile.get(key) + "'");

                // The fallback CRS is built first so the viewer CRS has a value even when the
                // camera offers no usable code.
                MapObjects.FALLBACK_CRS = SpatialReferenceBuilder.CreateSpatialReference(MapObjects.FALLBACK_CRS_CODE);

                MapObjects.VIEWER_CRS_CODE = MapObjects.FALLBACK_CRS_CODE;
                MapObjects.VIEWER_CRS = MapObjects.FALLBACK_CRS;

                Message.WriteLine("Default communication CRS is " + MapObjects.VIEWER_CRS_CODE);

                // we need this for now
                MapView mapView = this.getMapView();
                // Without a map view setup stops here, so no viewer host, layers, updaters, timer
                // or camera subscription are created.
                if(mapView == null) {
                    Message.WriteLine("Failed to find an active MapView");
                    return;
                }

                // A WKID of zero (a custom reference) or below means the camera reference has no
                // usable code, so the fallback CRS is kept.
                if(mapView.Camera.SpatialReference.Wkid > 0) {
                    MapObjects.VIEWER_CRS_CODE = mapView.Camera.SpatialReference.Wkid;
                    MapObjects.VIEWER_CRS      = mapView.Camera.SpatialReference;
                    Message.WriteLine("The MapView communication CRS is " + MapObjects.VIEWER_CRS_CODE);
                }
                Message.WriteLine("WKT of viewer crs: " + MapObjects.VIEWER_CRS.Wkt);
                Message.WriteLine("WKT2 of viewer crs: " + MapObjects.VIEWER_CRS.GetWkt2(WktFormatMode.Wkt2_2018));

		        // The viewer host is created only once a map view exists and the CRS is settled.
		        this.viewerHost = new SDKViewerHost();

                // Start options are the saved app state if there is one, the CRS code, then every
                // config entry.
                AMap<object> initMap = new AMap<object>(Collections.TYPE_OBJECT);

                string appState = readApplicationStateFile();
                if(appState != null)
                    initMap.set(Constants.STARTUP_APP_STATE, appState);

                // Concatenating with an empty string sends the WKID as text, for example 3857
                // becomes "3857".
                initMap.set(Constants.STARTUP_CRS, MapObjects.VIEWER_CRS_CODE + "");

                foreach(string key in propsFile.listKeys().toArray())
                    initMap.set(key, propsFile.get(key));

                Message.WriteLine("Initializing viewer with options:");
                foreach(string key in initMap.listKeys().toArray())
                    Message.WriteLine(" > option '" + key + "': " + initMap.get(key));

                this.viewerHost.InitializeViewer(this, initMap);
                Message.WriteLine("Initialized viewer");

                // Handlers are attached before StartViewer. A change signal raised during startup
                // finds no updater yet and is dropped; the first timer tick fetches every layer.
                this.getViewer().onAppStateChanged.SignalEvent         += OnAppStateChanged;
                this.getViewer().onFootprintsChanged.SignalEvent       += OnFootprintsChanged;
                this.getViewer().onFieldOfViewsChanged.SignalEvent     += OnFieldOfViewsChanged;
                this.getViewer().onMeasureStateChanged.SignalEvent     += OnMeasureStateChanged;
                this.getViewer().onGlobalsChanged.SignalEvent          += OnGlobalsChanged;
                this.getViewer().onZoomToExtent.SignalEvent            += OnZoomToExtent;
                this.getViewer().onPickPositionRequested.SignalEvent   += OnPickPositionRequested;
                this.getViewer().onPickPositionCancelled.SignalEvent   += OnPickPositionCancelled;

                Message.WriteLine("Starting viewer");

                this.viewerHost.StartViewer();

                Message.WriteLine("Started viewer");

                Message.WriteLine("Creating map layers");
                // Layers and updaters exist only after the viewer has started; a signal that comes
                // before this point finds the updater fields still null and does nothing.
                this.footprintLayer   = new MapObjectLayer("3D Mapping Footprints", this);
                this.fieldOfViewLayer = new MapObjectLayer("3D Mapping Field of Views", this);
                this.measureLayer     = new MapObjectLayer("3D Mapping Measurements", this);
                this.globalLayer      = new MapObjectLayer("3D Mapping Globals", this);

                Message.WriteLine("Creating map updaters");
                this.footprintUpdater   = new UpdateFootprint(this.footprintLayer, this);
                this.fieldOfViewUpdater = new UpdateFieldOfView(this.fieldOfViewLayer, this);
                this.measurementUpdater = new UpdateMeasurement(this.measureLayer, this);
                this.globalUpdater      = new UpdateGlobal(this.globalLayer, this);

                Message.WriteLine("Creating timer");
                // Together with each updater's own wait this sets the delay: if a tick comes 750
                // ms after a footprint signal it is skipped (under 1 s), and the next tick, 1500
                // ms after, fetches.
                this.refreshTimer         = new System.Timers.Timer(750.0);
                this.refreshTimer.Elapsed += doRefreshTimerTick;
                this.refreshTimer.AutoReset = true;
                // The timer starts only after all four updaters exist, so a tick never reaches a
                // null updater from this constructor.
                this.refreshTimer.Enabled = true;

                Message.WriteLine("Adding mapview listener");
                // Camera changes such as pans and zooms reach updatedMapCanvas, which marks the
                // extent-dependent layers stale.
                MapViewCameraChangedEvent.Subscribe(updatedMapCanvas, false);

                Message.WriteLine("Created ArcGIS plugin");
            }
            catch(Exception exc) {
                // Any exception ends setup at the failing step; the fields assigned after that
                // step stay null.
                Message.WriteLine("Exception while creating ArcGIS plugin: " + exc);
            }
        }

        /// <summary>
        /// Returns the view that was active on the first call that found one. A null result is not
        /// cached, so the lookup repeats on the next call; a found view is kept even if another
        /// view later becomes active.
        /// </summary>
        internal MapView getMapView()
        {
            if(this.mainMapView == null) {
                this.mainMapView = MapView.Active;
                if(this.mainMapView == null)
                    Message.WriteLine("Failed to find an active mapview!");
                else
                    Message.WriteLine("Found an active mapview");
            }
            return(this.mainMapView);
        }

        /// <summary>
        /// Only stops polling, if a timer was made. Event subscriptions and the viewer connection
        /// stay in place.
        /// </summary>
        public void Close()
        {
            this.refreshTimer?.Stop();
        }

        string SDKViewerApplication3DM.GetApplicationName()
        {
            return("ArcGIS Pro Plugin by RenvaLio");
        }

        /// <summary>
        /// True only once the host exists and reports the viewer ready; the user actions below
        /// check it before touching layers or updaters.
        /// </summary>
        public bool isReady()
        {
            return(this.viewerHost != null && this.viewerHost.isViewerReady());
        }

        /// <summary>
        /// Null while the host has not been created.
        /// </summary>
        public Viewer3DM getViewer()
        {
            return(this.viewerHost?.GetViewer());
        }

        /// <summary>
        /// Only a '#' in the first column marks a comment, so an indented "# a=b" yields key "# a".
        /// The split is at the first '=', so "mode = a=b" gives key "mode" and value "a=b". Lines
        /// with no '=' or a leading '=' are skipped, as are keys that trim to empty.
        /// </summary>
        internal AMap<string> readConfigurationFile()
        {
            AMap<string> propsFile = new AMap<string>(Collections.TYPE_STRING);

            if(File.Exists(CONFIG_FILENAME)) {
                string[] lines = File.ReadAllLines(CONFIG_FILENAME);
                if(lines == null)
                    lines = new string[0];

                for(int index = 0; index < lines.Length; index ++) {
                    string line = lines[index];
                    if(line.StartsWith("#"))
                        continue;

                    int pos = line.IndexOf("=");
                    if(pos > 0) {
                        string key   = line.Substring(0, pos).Trim();
                        string value = line.Substring(pos+1).Trim();
                        if(key.Length > 0)
                            propsFile.set(key, value);
                    }
                }
            }

            return(propsFile);
        }


        /// <summary>
        /// Returns null when no saved state exists, and then no startup state option is passed to
        /// the viewer.
        /// </summary>
        private string readApplicationStateFile()
        {
            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenvaLio");
            string path = Path.Combine(logFolder, "arcgispro_3dmc_app_state.ini");
            if(!File.Exists(path))
                return(null);

            string appState = File.ReadAllText(path);
            if(appState != null)
                Message.WriteLine("Read app state (size " + appState.Length + ") from '" + path + "'");

            return(appState);
        }

        /// <summary>
        /// Writes the state as UTF-8, which readApplicationStateFile reads back unchanged.
        /// </summary>
        private void writeApplicationStateFile(string appState)
        {
            // A null state writes nothing and leaves any earlier file in place.
            if(appState == null)
                return;

            string logFolder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "RenvaLio");
            if(!Directory.Exists(logFolder))
                Directory.CreateDirectory(logFolder);

            string path = Path.Combine(logFolder, "arcgispro_3dmc_app_state.ini");

            Message.WriteLine("Writing app state (size " + appState.Length + ") to '" + path + "'");

            // FileMode.Create replaces an existing file, so only the latest state is kept.
            FileStream fos = new FileStream(path, FileMode.Create);
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(appState);
            fos.Write(bytes, 0, bytes.Length);

            fos.Close();
        }


        ////////////////////////////
        // events

        private void OnAppStateChanged(string appState)
        {
            // Saving the full state text lets the next start hand it back to the viewer as
            // STARTUP_APP_STATE.
            Message.WriteLine("Got 'onAppStateChanged' signal (" + appState + ")");

            this.writeApplicationStateFile(appState);
        }

        private void OnFootprintsChanged(string message)
        {
            Message.WriteLine("Got 'onFootprintsChanged' signal");

            // Only stamps the change time; the fetch itself happens on a later timer tick.
            this.footprintUpdater?.updatedFootprints();
        }

        private void OnFieldOfViewsChanged(string message)
        {
            Message.WriteLine("Got 'onFieldOfViewsChanged' signal");

            this.fieldOfViewUpdater?.updatedViews();
        }

        private void OnMeasureStateChanged(string message)
        {
            Message.WriteLine("Got 'onMeasureStateChanged' signal");

            this.measurementUpdater?.updatedMeasurement();
        }

        private void OnGlobalsChanged(string message)
        {
            Message.WriteLine("Got 'onGlobalsChanged' signal");

            this.globalUpdater?.updatedGlobals();
        }

        private void OnZoomToExtent(Bounds bounds)
        {
            Message.WriteLine("Got 'onZoomToExtent' signal (" + bounds + ")");

            this.zoomToBounds(bounds);
        }

        private void zoomToBounds(Bounds bounds)
        {
            MapView mapView = this.getMapView();
            if(mapView == null)
                return;

            if(!bounds.valid)
                return;

            // Geometry building and ZoomTo run on the ArcGIS worker thread through QueuedTask. The
            // polygon is tagged with the viewer CRS, so the bounds are read as coordinates in that
            // CRS, taken corner by corner around the box.
            QueuedTask.Run(() => {
                PolygonBuilder builder = new PolygonBuilder(MapObjects.VIEWER_CRS);
                List<Coordinate2D> coords = new List<Coordinate2D>();
                coords.Add(new Coordinate2D(bounds.minX, bounds.minY));
                coords.Add(new Coordinate2D(bounds.maxX, bounds.minY));
                coords.Add(new Coordinate2D(bounds.maxX, bounds.maxY));
                coords.Add(new Coordinate2D(bounds.minX, bounds.maxY));
                builder.AddPart(coords);
                Polygon boxPolygon = builder.ToGeometry();

                mapView.ZoomTo(boxPolygon, null, true);

            }, TaskCreationOptions.None);
        }

        private void OnPickPositionRequested(string message)
        {
            Message.WriteLine("Got 'onPickPositionRequested' signal");

            activatePickTool();
        }

        /// <summary>
        /// As an async void method, the caller does not wait for it. The pick flag is set only
        /// after the tool is current, and only if a ToolPickLocation has been constructed, since
        /// construction is what sets its INSTANCE.
        /// </summary>
        private async void activatePickTool()
        {
            await FrameworkApplication.SetCurrentToolAsync(ToolPickLocation.DAML_ID);
            if(ToolPickLocation.INSTANCE != null)
                ToolPickLocation.INSTANCE.pickPositionMode = true;
        }

        /// <summary>
        /// Only logs; the tool's pick flag is left as it is until the next click clears it.
        /// </summary>
        private void OnPickPositionCancelled(string value)
        {
            Message.WriteLine("Got 'onPickPositionCancelled' signal");
        }

        /// <summary>
        /// Called by the updaters when a layer's content changed. Redraws all four layers, not only
        /// the changed one, on the worker thread. Nothing happens before the viewer is ready or
        /// without a map view, and exceptions are caught inside the queued task because nothing
        /// awaits it.
        /// </summary>
        internal void RequestMapUpdate(string reason)
        {
            Message.WriteLine("Requesting map redraw for reason '" + reason + "'");
            if(this.viewerHost == null)
	            return;

            if(!this.viewerHost.isViewerReady())
                return;

            MapView mapView = this.getMapView();
            if(mapView == null)
                return;

            QueuedTask.Run(() =>
            {
                try {
                    this.footprintLayer.updateMapView(mapView);
                    this.fieldOfViewLayer.updateMapView(mapView);
                    this.measureLayer.updateMapView(mapView);
                    this.globalLayer.updateMapView(mapView);
                }
                catch(Exception exc) {
                    Message.WriteLine("Exception during map update: " + exc);
                }
            }, TaskCreationOptions.None);
        }

        /// <summary>
        /// Camera moves mark only footprints and field-of-views stale; measurements and globals are
        /// refetched only on their own signals or on restart.
        /// </summary>
        private void updatedMapCanvas(MapViewCameraChangedEventArgs obj)
        {
            MapView mapView = this.getMapView();
            if(mapView == null)
                return;

            if(obj.MapView == mapView) { // only process events for the main/current map
                this.footprintUpdater.updatedFootprints();
                this.fieldOfViewUpdater.updatedViews();
            }
        }

        /// <summary>
        /// Runs as a static handler on a thread-pool thread. Each updater decides for itself
        /// whether a fetch is due, and an exception from one skips the updaters after it for that
        /// tick only.
        /// </summary>
        private static void doRefreshTimerTick(object source, ElapsedEventArgs args)
        {
            PluginArcGIS hostApp = PluginArcGIS.INSTANCE;
            if(hostApp != null && hostApp.viewerHost.isViewerReady())
            {
                try {
                    hostApp.footprintUpdater.checkForUpdates();
                    hostApp.fieldOfViewUpdater.checkForUpdates();
                    hostApp.measurementUpdater.checkForUpdates();
                    hostApp.globalUpdater.checkForUpdates();
                }
                catch(Exception exc) {
                    Message.WriteLine("Exception during check for updates: " + exc);
                }
            }
        }

        /// <summary>
        /// Reconnects only when the connection is gone, then marks every layer stale so the next
        /// timer ticks rebuild them. Does nothing when the start found no map view.
        /// </summary>
        internal void restart() {
            if(this.viewerHost == null)
                return;

            if(!this.viewerHost.hasViewerConnection())
                this.viewerHost.StartViewer();

            // re-build all map objects
            this.footprintUpdater.updatedFootprints();
            // Each call stamps the current time, so every layer's refetch first waits out that
            // updater's interval and then happens on a later tick.
            this.fieldOfViewUpdater.updatedViews();

            this.measurementUpdater.updatedMeasurement();
            this.globalUpdater.updatedGlobals();
        }


        /// <summary>
        /// Shows or hides all four layers, not only the footprints, and then redraws; before the
        /// viewer is ready the call is ignored.
        /// </summary>
        internal void doShowFootprints(bool visible)
        {
            if(this.isReady()) {
                this.footprintLayer.setVisible(visible);
                this.fieldOfViewLayer.setVisible(visible);
                this.measureLayer.setVisible(visible);
                this.globalLayer.setVisible(visible);

                this.RequestMapUpdate("toggled footprint visibility: " + visible);
            }
        }

        /// <summary>
        /// Hands the map view to the measurement updater; nothing happens without a map view or
        /// before the viewer is ready, and failures are only logged.
        /// </summary>
        internal void doSaveMeasurement()
        {
            try {
                Message.WriteLine("doSaveMeasurement");
                MapView mapView = this.getMapView();
                if(mapView == null)
                    return;

                if(this.isReady()) {
                    this.measurementUpdater.doSaveMeasurement(mapView);
                }
            }
            catch(Exception exc) {
                Message.WriteLine("Exception while saving measurement: " + exc);
            }
        }

        /// <summary>
        /// Passes the map view and the viewer to Overlays.doAddOverlays, under the same map view
        /// and readiness checks.
        /// </summary>
        internal void doAddOverlays()
        {
            try {
                Message.WriteLine("doAddOverlays");
                MapView mapView = this.getMapView();
                if(mapView == null)
                    return;

                if(this.isReady()) {
                    Overlays.doAddOverlays(mapView, this.getViewer());
                }
            }
            catch(Exception exc) {
                Message.WriteLine("Exception while adding overlays: " + exc);
            }
        }

    }  // class
} // namespace
