// Plain stand-in for the external 3D viewer program and its host connection, which can't be had
// here. It keeps what the viewer shows (footprints, fields of view, shared objects, the measure
// state, overlay groups, the pick and focus positions) and answers the add-in's calls from that;
// its signals are raised from the viewer's side, as its user would cause them.
using System.Collections.Generic;
using renvalio.mapping3d.sdk.viewer;

namespace renvalio.mapping3d.sdk.viewer
{
    /// <summary>A signal from the viewer; emit raises it on the viewer's side.</summary>
    public class Signal<T>
    {
        public event System.Action<T> SignalEvent;

        public void emit(T value) => SignalEvent?.Invoke(value);
    }

    public class Viewer3DM
    {
        /// <summary>The viewer whose window is open now, for the viewer's user; null when none is.</summary>
        public static Viewer3DM Running { get; internal set; }

        /// <summary>For the viewer's user: what they do as a viewer starts, before StartViewer returns.</summary>
        public static System.Action<Viewer3DM> Starting;

        /// <summary>The name of the application that started the viewer, and the options it was started with.</summary>
        public readonly string applicationName;
        public readonly AMap<object> options;
        internal bool connected;

        public readonly Signal<string> onAppStateChanged = new Signal<string>();
        public readonly Signal<string> onFootprintsChanged = new Signal<string>();
        public readonly Signal<string> onFieldOfViewsChanged = new Signal<string>();
        public readonly Signal<string> onMeasureStateChanged = new Signal<string>();
        public readonly Signal<string> onGlobalsChanged = new Signal<string>();
        public readonly Signal<Bounds> onZoomToExtent = new Signal<Bounds>();
        public readonly Signal<string> onPickPositionRequested = new Signal<string>();
        public readonly Signal<string> onPickPositionCancelled = new Signal<string>();

        // what the viewer shows
        public AList<MapObject> footprints = new AList<MapObject>(MapObject.TYPE);
        public AList<MapObject> fieldOfViews = new AList<MapObject>(MapObject.TYPE);
        public AList<MapObject> globals = new AList<MapObject>(MapObject.TYPE);
        public MeasureState measureState;
        public Coordinate pickPosition;
        public Coordinate focusPosition;
        public readonly Dictionary<string, AList<MapObject>> overlayGroups = new Dictionary<string, AList<MapObject>>();

        internal Viewer3DM(string applicationName, AMap<object> options)
        {
            this.applicationName = applicationName;
            this.options = options;
        }

        /// <summary>The footprints with a point inside the bounds.</summary>
        public Promise<AList<MapObject>> getFootprints2D(Bounds bounds, double scale)
        {
            AList<MapObject> found = new AList<MapObject>(MapObject.TYPE);
            foreach (MapObject footprint in footprints.toArray())
            {
                List<Coordinate> points = new List<Coordinate>();
                if (footprint.spatialPoint != null) points.Add(footprint.spatialPoint);
                foreach (CoordinatePath path in new[] { footprint.spatialLine, footprint.spatialArea })
                    if (path != null)
                        foreach (CoordinatePart part in path.parts.toArray())
                            foreach (Coordinate point in part.points.toArray()) points.Add(point);
                if (points.Exists(bounds.contains)) found.add(footprint);
            }
            Promise<AList<MapObject>> promise = new Promise<AList<MapObject>>();
            promise.resolve(found);
            return promise;
        }

        public AList<MapObject> getFieldOfViews2D() => fieldOfViews;
        public AList<MapObject> getGlobals() => globals;
        public MeasureState getMeasureState() => measureState;

        public void setPickPosition(Coordinate position) => pickPosition = position;
        public void setFocusPosition(Coordinate position) => focusPosition = position;

        public void addOverlayObjects(AList<MapObject> mapObjects, string group)
        {
            lock (overlayGroups) overlayGroups[group] = mapObjects;
        }

        public void clearOverlayObjects(string group)
        {
            lock (overlayGroups) overlayGroups.Remove(group);
        }

        /// <summary>The viewer's user closes its window: the connection is lost.</summary>
        public void close()
        {
            connected = false;
            if (Running == this) Running = null;
        }
    }
}

namespace RenvaLio.Mapping3D.SDK
{
    public interface SDKViewerApplication3DM
    {
        string GetApplicationName();
    }

    public class SDKViewerHost
    {
        private Viewer3DM viewer;

        /// <summary>Makes the viewer with its options, so that its signals can be wired before it starts.</summary>
        public void InitializeViewer(SDKViewerApplication3DM application, AMap<object> options)
        {
            viewer = new Viewer3DM(application.GetApplicationName(), options);
        }

        /// <summary>Starts the viewer, or opens it again, and connects to it.</summary>
        public void StartViewer()
        {
            viewer.connected = true;
            Viewer3DM.Running = viewer;
            Viewer3DM.Starting?.Invoke(viewer);
        }

        public bool isViewerReady() => viewer != null && viewer.connected;
        public bool hasViewerConnection() => isViewerReady();
        public Viewer3DM GetViewer() => viewer;
    }
}
