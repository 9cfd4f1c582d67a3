/*
 * Holds one named set of viewer map objects and mirrors it into a map view as overlays. Callers
 * replace the set through update or unload, or change visibility; these only set a refresh flag.
 * The overlays change later, when updateMapView runs for the view. There each old overlay is
 * closed and new ones are built from the current objects, reusing geometry overlay handles by
 * position instead of recreating them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;

using com.nordenia.tool.message;

using ArcGIS.Desktop.Mapping;
using ArcGIS.Desktop.Framework.Threading.Tasks;

using ArcGIS.Core.CIM;
using ArcGIS.Core.Geometry;

using renvalio.mapping3d.sdk.viewer;


namespace plugin_3dm_arcpro3
{
    internal class MapObjectLayer
    {
        //
        // Contains the data to inject into the 3D map
        //
        string name;
        PluginArcGIS viewerHost;
        AList<MapObject> mapObjects;
        /// <summary>
        /// Dirty flag set by update and setVisible and cleared by updateMapView, so several changes
        /// between view updates cost one rebuild.
        /// </summary>
        bool mapRefresh;
        List<MapObjectOverlay> mapOverlays;


        bool visible;


        bool closed;


        //
        // Constructor
        //
        internal MapObjectLayer(string name, PluginArcGIS viewerHost)
        {
            this.name = name;
            this.viewerHost = viewerHost;

            this.mapObjects = new AList<MapObject>(MapObject.TYPE);
            this.mapRefresh = false;
            this.mapOverlays = new List<MapObjectOverlay>();

            this.visible = true;

            this.closed = false;

            // The flag is still false here, so updateMapView does nothing for this layer until
            // update or setVisible is called.
            this.viewerHost.RequestMapUpdate("added mapobject layer '" + this.name + "'");
        }


        internal void setVisible(bool visible)
        {
            this.visible = visible;

            mapRefresh = true;
        }


        internal bool update(AList<MapObject> mapObjects)
        {
            Message.WriteLine("updating mapobject layer '" + this.name + "'");
            // A null list leaves the current objects and the flag untouched and reports no change.
            if (mapObjects == null) return false;

            int oldSize = this.mapObjects.size();

            this.mapObjects = mapObjects;
            mapRefresh = true;

            // Returns false only when the layer was empty and stays empty, e.g. 0 then 0; 3 then 0
            // is true, so clearing counts as a change.
            if (oldSize == 0 && this.mapObjects.size() == 0) return false;
            return true;
        }


        internal int getMapObjectCount()
        {
            if (mapObjects == null) return 0;
            return mapObjects.size();
        }


        internal void unload()
        {
            // Replacing the set with an empty list makes the next updateMapView close every
            // overlay.
            update(new AList<MapObject>(MapObject.TYPE));
            viewerHost.RequestMapUpdate("unloaded mapobject layer '" + this.name + "'");
        }


        internal void updateMapView(MapView mapView)
        {
            if (!mapRefresh) return;
            
            mapRefresh = false;

            Message.WriteLine("updating mapobject layer '" + this.name + "'");
            if (closed)
            {
                foreach (MapObjectOverlay mo in mapOverlays) mo.Close(false);
                mapOverlays.Clear();

                mapObjects = new AList<MapObject>(MapObject.TYPE);
                mapRefresh = false;
            }
            else if (!visible)
            {
                foreach (MapObjectOverlay mo in mapOverlays) mo.Close(false);
                mapOverlays.Clear();
            }
            else
            {
                //
                // Recycle geometry overlays for faster updates
                //
                List<IDisposable> recycledOverlays = new List<IDisposable>();
                foreach (MapObjectOverlay mo in mapOverlays)
                {
                    // Close(true) disposes the label but hands back the geometry handle
                    // undisposed.
                    IDisposable geometryOverlay = mo.Close(true);
                    if (geometryOverlay != null) recycledOverlays.Add(geometryOverlay);
                }
                mapOverlays.Clear();


                
                for(int i = 0; i < mapObjects.size(); i++)
                {
                    MapObject mapObject = mapObjects.get(i);

                    IDisposable recycledOverlay = null;
                    // Handles are matched by index: with 5 old overlays and 3 objects, objects 0
                    // to 2 take handles 0 to 2 and the loop below disposes 3 and 4; with 2 old and
                    // 5 new, objects 2 to 4 get fresh overlays.
                    if (i < recycledOverlays.Count) recycledOverlay = recycledOverlays[i];

                    MapObjectOverlay mo = new MapObjectOverlay(mapObject, mapView, true, recycledOverlay);
                    mapOverlays.Add(mo);
                }

                for (int i = mapObjects.size(); i < recycledOverlays.Count; i++)
                    recycledOverlays[i].Dispose();
            }
        }
    }
}
