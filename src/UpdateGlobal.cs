/*
 * Refetches the viewer's global map objects into one layer, with a debounce. It uses the same
 * change and request times as the other updaters, but with a 0.1 s wait. updatedGlobals stamps a
 * change, and checkForUpdates, called by the timer, queues update on the ArcGIS worker thread.
 * update fetches the objects, refills the layer and asks for a redraw when the layer changed.
 */
using System;
using System.Threading.Tasks;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Core.Geometry;
using renvalio.mapping3d.sdk.viewer;
using com.nordenia.tool.message;

namespace plugin_3dm_arcpro3 {
    internal class UpdateGlobal
    {
        private MapObjectLayer layer;

        private PluginArcGIS viewerHost;

        private long updateTime;
        private long lastRequestTime;
        private bool isUpdating;


        internal UpdateGlobal(MapObjectLayer layer, PluginArcGIS viewerHost)
        {
            this.layer = layer;

            this.viewerHost = viewerHost;

            this.updateTime = 0L;
            this.lastRequestTime = 0L;
            this.isUpdating = false;
        }

        internal void updatedGlobals()
        {
            this.updateTime = DateTime.Now.Ticks;
        }

        internal void checkForUpdates()
        {
            if(this.isUpdating)
                return;

            if(this.lastRequestTime > this.updateTime)
                return;

            long clockTime = DateTime.Now.Ticks;
            // 1,000,000 ticks of 100 ns is 0.1 s, shorter than the 750 ms timer period, so unless
            // a change lands within 0.1 s before a tick, the next tick fetches.
            if(this.lastRequestTime > 0L && clockTime < this.lastRequestTime + 1000000L)
                return;

            if(this.updateTime > 0L && clockTime < this.updateTime + 1000000L)
                return;

            this.isUpdating = true;
            this.lastRequestTime = clockTime;

            QueuedTask.Run(() => this.update(), TaskCreationOptions.None);
        }

        private void update()
        {
            try {
                Message.WriteLine("Requesting globals");

                AList<MapObject> objects = this.viewerHost.getViewer().getGlobals();
                if(objects != null)
                    Message.WriteLine("Got " + objects.size() + " mapobjects");

                bool updated = this.layer.update(objects);
                if(updated)
                    this.viewerHost.RequestMapUpdate("updated globals");

                // isUpdating is cleared on both the normal and the exception path; if it were not,
                // checkForUpdates would return early on every later tick.
                this.isUpdating = false;
            }
            catch(Exception exc) {
                Message.WriteLine("Error while updating globals: " + exc);
                this.isUpdating = false;
            }
        }

    } // class
} // namespace
