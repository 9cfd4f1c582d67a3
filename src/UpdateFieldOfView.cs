/*
 * Refetches the viewer's 2D field-of-view objects into one map layer, with a debounce. A change
 * signal stamps updateTime, and each timer tick calls checkForUpdates. That call starts one fetch
 * on the ArcGIS worker thread once no fetch is running, a change is newer than the last request,
 * and 0.2 s have passed since both.
 */
using System;
using System.Threading.Tasks;
using ArcGIS.Desktop.Framework.Threading.Tasks;
using ArcGIS.Core.Geometry;
using renvalio.mapping3d.sdk.viewer;
using com.nordenia.tool.message;

namespace plugin_3dm_arcpro3 {
    internal class UpdateFieldOfView
    {
        private MapObjectLayer layer;

        private PluginArcGIS viewerHost;

        private long updateTime;
        private long lastRequestTime;
        private bool isUpdating;


        internal UpdateFieldOfView(MapObjectLayer  layer, PluginArcGIS viewerHost)
        {
            this.layer = layer;

            this.viewerHost = viewerHost;

            this.updateTime = 0L;
            this.lastRequestTime = 0L;
            this.isUpdating = false;
        }

        internal void updatedViews()
        {
            this.updateTime = DateTime.Now.Ticks;
        }

        internal void checkForUpdates()
        {
            if(this.isUpdating)
                return;

            // With no change since the last request there is nothing to fetch. When both times are
            // still zero this test fails, so the first tick fetches.
            if(this.lastRequestTime > this.updateTime)
                return;

            long clockTime = DateTime.Now.Ticks;
            // 2,000,000 ticks of 100 ns is 0.2 s, so a change at time T is fetched on the first
            // tick at or after T + 0.2 s.
            if(this.lastRequestTime > 0L && clockTime < this.lastRequestTime + 2000000L)
                return;

            if(this.updateTime > 0L && clockTime < this.updateTime + 2000000L)
                return;

            this.isUpdating = true;
            this.lastRequestTime = clockTime;
            QueuedTask.Run(() => this.update(), TaskCreationOptions.None);
        }

        private void update()
        {
            try {
                Message.WriteLine("Requesting field-of-views");

                AList<MapObject> objects = this.viewerHost.getViewer().getFieldOfViews2D();
                Message.WriteLine("Got " + objects.size() + " mapobjects");

                bool updated = this.layer.update(objects);
                if(updated)
                    this.viewerHost.RequestMapUpdate("updated field-of-views");

                this.isUpdating = false;
            }
            catch(Exception exc) {
                Message.WriteLine("Error while updating field-of-views: " + exc);
                this.isUpdating = false;
            }
        }

    } // class
} // namespace
