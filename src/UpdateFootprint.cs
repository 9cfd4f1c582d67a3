/*
 * Refetches streamed 2D footprints for the area the map currently shows, with a debounce. Camera
 * moves and viewer signals call updatedFootprints, which only stamps updateTime. On each timer
 * tick, checkForUpdates starts one fetch on the ArcGIS worker thread when none is running, a
 * change is newer than the last request, and at least one second has passed since both. The fetch
 * projects the visible extent into the viewer CRS, asks the viewer for footprints at the current
 * scale and refills the layer, asking the plugin to redraw only when the layer reports a change.
 */
using System;
using System.Threading.Tasks;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Desktop.Mapping;
using ArcGIS.Core.Geometry;
using renvalio.mapping3d.sdk.viewer;
using com.nordenia.tool.message;

namespace plugin_3dm_arcpro3 {
    internal class UpdateFootprint
    {
        private MapObjectLayer layer;

        private PluginArcGIS viewerHost;

        /// <summary>
        /// Ticks of the last change signal and of the last started fetch; zero means none has
        /// happened yet.
        /// </summary>
        private long updateTime;
        private long lastRequestTime;
        /// <summary>
        /// Set before a fetch is queued and cleared in update's finally block, so fetches do not
        /// overlap.
        /// </summary>
        private bool isUpdating;

        internal UpdateFootprint(MapObjectLayer layer, PluginArcGIS viewerHost)
        {
            this.layer = layer;

            this.viewerHost = viewerHost;

            this.updateTime = 0L;
            this.lastRequestTime = 0L;
            this.isUpdating = false;
        }

        // called when the viewer signals to update the map
        internal void updatedFootprints()
        {
            this.updateTime = DateTime.Now.Ticks;
        }

        // called by a timer to check if a refresh needs to be done
        internal void checkForUpdates()
        {
            if(this.isUpdating)
                return;

            // A change stamped after the last request started makes updateTime larger, so a signal
            // that arrives during a fetch still causes one more fetch afterwards.
            if(this.lastRequestTime > this.updateTime)
                return;

            long clockTime = DateTime.Now.Ticks;
            
            // only make request if it is more than 1 second after the last request
            if(this.lastRequestTime > 0L && clockTime < this.lastRequestTime + 10000000)
                return;

            // only make request if it is more than 1 second since the last update
            if(this.updateTime > 0L && clockTime < this.updateTime + 10000000)
                return;

            this.isUpdating = true;
            // From here lastRequestTime exceeds updateTime, so later ticks skip until a new change
            // is stamped.
            this.lastRequestTime = clockTime;

            QueuedTask.Run(() => this.update(), TaskCreationOptions.None);
        }

        private void update()
        {
            try {
                Message.WriteLine("Getting the host map extent");

                MapView mapView = this.viewerHost.getMapView();
                if(mapView == null)
                    return;

                Envelope envelope = mapView.Extent;
                if(envelope == null)
                    return;

                SpatialReference hostCrs = envelope.SpatialReference;
                if(hostCrs == null)
                    return;

                Message.WriteLine("The host map CRS is " + hostCrs.Wkid);
                Message.WriteLine("The host map X range is " + envelope.XMin + " to " + envelope.XMax);
                Message.WriteLine("The host map Y range is " + envelope.YMin + " to " + envelope.YMax);

                double hostScale = mapView.Camera.Scale;

                /////////
                // get bbox envelope in viewer crs
                MapPoint llViewer = GeometryEngine.Instance.Project(MapPointBuilder.CreateMapPoint(envelope.XMin, envelope.YMin, hostCrs), MapObjects.VIEWER_CRS) as MapPoint;
                MapPoint lrViewer = GeometryEngine.Instance.Project(MapPointBuilder.CreateMapPoint(envelope.XMax, envelope.YMin, hostCrs), MapObjects.VIEWER_CRS) as MapPoint;
                MapPoint ulViewer = GeometryEngine.Instance.Project(MapPointBuilder.CreateMapPoint(envelope.XMin, envelope.YMax, hostCrs), MapObjects.VIEWER_CRS) as MapPoint;
                MapPoint urViewer = GeometryEngine.Instance.Project(MapPointBuilder.CreateMapPoint(envelope.XMax, envelope.YMax, hostCrs), MapObjects.VIEWER_CRS) as MapPoint;

                Bounds bounds = new Bounds(MapObjects.VIEWER_CRS_CODE + "");
                bounds.addXY(llViewer.X, llViewer.Y);
                bounds.addXY(lrViewer.X, lrViewer.Y);
                bounds.addXY(ulViewer.X, ulViewer.Y);
                bounds.addXY(urViewer.X, urViewer.Y);

                Message.WriteLine("Requesting streaming footprints: bbox " + bounds + " scale " + hostScale);
                // The result is taken from promise.waitFor before the layer is touched, and
                // isUpdating stays set until this method ends.
                Promise<AList<MapObject>> promise = this.viewerHost.getViewer().getFootprints2D(bounds, hostScale);
                Message.WriteLine("Awaiting footprints with promise id " + promise.getId());
                AList<MapObject> objects = promise.waitFor();
                Message.WriteLine("Got " + objects.size() + " mapobjects");

                bool updated = this.layer.update(objects);
                if(updated)
                    this.viewerHost.RequestMapUpdate("updated footprints");
            }
            catch(Exception exc) {
                Message.WriteLine("Error while updating footprints: " + exc);
            }
            finally {
                // Cleared on every path, the early returns included, or footprints never refresh.
                this.isUpdating = false;
            }
        }
    }
}
