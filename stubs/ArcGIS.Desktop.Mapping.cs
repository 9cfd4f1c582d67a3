// Plain stand-in for ArcGIS Pro's mapping, editing and event API, part of the host program, which
// can't be had here: a map of layers with a selection, the active map view with its camera, extent
// and overlays, the symbol and colour factories, the map tool's hooks and one edit operation.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using ArcGIS.Core.CIM;
using ArcGIS.Core.Data;
using ArcGIS.Core.Geometry;
using ArcGIS.Desktop.Framework.Contracts;
using ArcGIS.Desktop.Mapping.Events;

namespace ArcGIS.Desktop.Mapping
{
    public enum SimpleLineStyle { Solid, Dash, Dot }
    public enum SimpleFillStyle { Solid, Null }
    public enum SimpleMarkerStyle { Circle, Square }
    public enum SketchGeometryType { Point }
    public enum SketchOutputMode { Map, Screen }

    public class MapMember
    {
        public MapMember(string name) { Name = name; }

        public string Name { get; }
    }

    public class Layer : MapMember
    {
        public Layer(string name) : base(name) { }
    }

    public class FeatureLayer : Layer
    {
        private readonly SpatialReference spatialReference;
        private readonly Table table;
        internal readonly HashSet<long> selection = new HashSet<long>();

        public FeatureLayer(string name, esriGeometryType shapeType, SpatialReference spatialReference, Table table) : base(name)
        {
            ShapeType = shapeType;
            this.spatialReference = spatialReference;
            this.table = table;
        }

        public esriGeometryType ShapeType { get; }
        public SpatialReference GetSpatialReference() => spatialReference;
        public Table GetTable() => table;
        public Selection GetSelection() => new Selection(table.Rows.Where(f => selection.Contains(f.GetObjectID())).ToList());

        /// <summary>For the host's part: adds the features to the selection.</summary>
        public void Select(params long[] objectIds) => selection.UnionWith(objectIds);
    }

    public class SelectionSet
    {
        private readonly Dictionary<MapMember, List<long>> selection;

        internal SelectionSet(Dictionary<MapMember, List<long>> selection) { this.selection = selection; }

        public Dictionary<MapMember, List<long>> ToDictionary() => new Dictionary<MapMember, List<long>>(selection);
    }

    public class Map
    {
        public Map(SpatialReference spatialReference) { SpatialReference = spatialReference; }

        public SpatialReference SpatialReference { get; }
        public List<Layer> Layers { get; } = new List<Layer>();

        public SelectionSet GetSelection() => new SelectionSet(Layers.OfType<FeatureLayer>().Where(l => l.selection.Count > 0)
            .ToDictionary(l => (MapMember)l, l => l.selection.ToList()));

        public void ClearSelection()
        {
            foreach (FeatureLayer layer in Layers.OfType<FeatureLayer>()) layer.selection.Clear();
        }
    }

    public class Camera
    {
        public SpatialReference SpatialReference { get; set; }
        public double Scale { get; set; }
    }

    /// <summary>What a map view draws over its map until the handle is disposed.</summary>
    public class Overlay : IDisposable
    {
        private readonly MapView mapView;

        internal Overlay(MapView mapView) { this.mapView = mapView; }

        public Geometry Geometry { get; internal set; }
        public CIMSymbolReference Symbol { get; internal set; }
        public CIMGraphic Graphic { get; internal set; }

        public void Dispose()
        {
            lock (mapView.overlays) mapView.overlays.Remove(this);
        }
    }

    public class MapView
    {
        internal readonly List<Overlay> overlays = new List<Overlay>();
        private readonly List<Layer> selectedLayers = new List<Layer>();

        /// <summary>For the host's part: a view of the map, showing the extent at the scale.</summary>
        public MapView(Map map, Envelope extent, double scale)
        {
            Map = map;
            Extent = extent;
            Camera = new Camera { SpatialReference = map.SpatialReference, Scale = scale };
        }

        public static MapView Active { get; set; }

        public Map Map { get; }
        public Camera Camera { get; }
        public Envelope Extent { get; private set; }
        public double ClientWidth { get; set; } = 800;
        public double ClientHeight { get; set; } = 600;

        public IReadOnlyList<Overlay> Overlays
        {
            get { lock (overlays) return overlays.ToList(); }
        }

        public MapPoint ClientToMap(Point clientPoint) => MapPointBuilder.CreateMapPoint(
            Extent.XMin + clientPoint.X / ClientWidth * (Extent.XMax - Extent.XMin),
            Extent.YMax - clientPoint.Y / ClientHeight * (Extent.YMax - Extent.YMin), Map.SpatialReference);

        public Point MapToClient(MapPoint mapPoint)
        {
            MapPoint point = (MapPoint)GeometryEngine.Instance.Project(mapPoint, Map.SpatialReference);
            return new Point((point.X - Extent.XMin) / (Extent.XMax - Extent.XMin) * ClientWidth,
                (Extent.YMax - point.Y) / (Extent.YMax - Extent.YMin) * ClientHeight);
        }

        /// <summary>Shows the geometry's extent and raises the camera event.</summary>
        public bool ZoomTo(Geometry geometry, TimeSpan? duration = null, bool keepHeading = false)
        {
            // The duration and keepHeading are ignored. The extent becomes exactly the geometry's
            // projected extent, with no margin or fit to the view's shape, and Camera.Scale keeps
            // its old value; ArcGIS Pro moves the camera, so scale and extent change together.
            Extent = (Envelope)GeometryEngine.Instance.Project(geometry.Extent, Map.SpatialReference);
            MapViewCameraChangedEvent.Publish(new MapViewCameraChangedEventArgs(this));
            return true;
        }

        public IDisposable AddOverlay(Geometry geometry, CIMSymbolReference symbol) => Add(new Overlay(this) { Geometry = geometry, Symbol = symbol });
        public IDisposable AddOverlay(CIMGraphic graphic) => Add(new Overlay(this) { Graphic = graphic });

        private IDisposable Add(Overlay overlay)
        {
            lock (overlays) overlays.Add(overlay);
            return overlay;
        }

        public bool UpdateOverlay(IDisposable overlay, Geometry geometry, CIMSymbolReference symbol)
        {
            ((Overlay)overlay).Geometry = geometry;
            ((Overlay)overlay).Symbol = symbol;
            return true;
        }

        public IReadOnlyList<Layer> GetSelectedLayers() => selectedLayers.ToList();

        /// <summary>Selects the layers in the contents pane.</summary>
        public void SelectLayers(IReadOnlyCollection<Layer> layers)
        {
            selectedLayers.Clear();
            selectedLayers.AddRange(layers);
        }
    }

    public class MapViewMouseButtonEventArgs : EventArgs
    {
        public MouseButton ChangedButton { get; set; }
        public Point ClientPoint { get; set; }
        public bool Handled { get; set; }
    }

    public abstract class MapTool : PlugIn
    {
        public bool IsSketchTool { get; set; }
        public SketchGeometryType SketchType { get; set; }
        public SketchOutputMode SketchOutputMode { get; set; }

        protected internal virtual void OnToolMouseDown(MapViewMouseButtonEventArgs e) { }
        protected internal virtual Task HandleMouseDownAsync(MapViewMouseButtonEventArgs e) => Task.CompletedTask;
    }

    public class ColorFactory
    {
        public static ColorFactory Instance { get; } = new ColorFactory();

        public CIMColor RedRGB => CreateRGBColor(255, 0, 0);
        public CIMColor WhiteRGB => CreateRGBColor(255, 255, 255);
        public CIMColor CreateRGBColor(double red, double green, double blue, double alpha = 100) => new CIMColor { R = red, G = green, B = blue, Alpha = alpha };
    }

    public class SymbolFactory
    {
        public static SymbolFactory Instance { get; } = new SymbolFactory();

        /// <summary>
        /// The line style is ignored, so Dash and Dot give a plain stroke; ArcGIS Pro adds a dash
        /// pattern for them.
        /// </summary>
        public CIMStroke ConstructStroke(CIMColor color, double width, SimpleLineStyle lineStyle) => new CIMStroke { Color = color, Width = width };
        public CIMSolidFill ConstructSolidFill(CIMColor color) => new CIMSolidFill { Color = color };

        /// <summary>
        /// The fill style is ignored, so Null still gets a solid fill in the fill colour, where
        /// ArcGIS Pro draws no fill.
        /// </summary>
        public CIMPolygonSymbol ConstructPolygonSymbol(CIMColor fillColor, SimpleFillStyle fillStyle, CIMStroke outline) =>
            new CIMPolygonSymbol { SymbolLayers = new CIMSymbolLayer[] { outline, ConstructSolidFill(fillColor) } };

        public CIMLineSymbol ConstructLineSymbol(CIMStroke stroke) => new CIMLineSymbol { SymbolLayers = new CIMSymbolLayer[] { stroke } };

        /// <summary>A vector marker whose graphic is a polygon symbol: stroke at layer 0, fill at layer 1.</summary>
        public CIMPointSymbol ConstructPointSymbol(CIMColor color, double size, SimpleMarkerStyle markerStyle) => new CIMPointSymbol
        {
            SymbolLayers = new CIMSymbolLayer[] { new CIMVectorMarker { Size = size, MarkerGraphics = new[] { new CIMMarkerGraphic {
                // The marker style is ignored and the marker graphic has no shape, so Circle and
                // Square give the same symbol; ArcGIS Pro gives the marker graphic the chosen
                // shape.
                Symbol = ConstructPolygonSymbol(color, SimpleFillStyle.Solid, ConstructStroke(color, 1, SimpleLineStyle.Solid)) } } } }
        };

        public CIMTextSymbol ConstructTextSymbol(CIMColor color, double size) => new CIMTextSymbol { Color = color, Height = size };
    }
}

namespace ArcGIS.Desktop.Mapping.Events
{
    public class MapViewCameraChangedEventArgs : EventArgs
    {
        public MapViewCameraChangedEventArgs(MapView mapView) { MapView = mapView; }

        public MapView MapView { get; }
    }

    public static class MapViewCameraChangedEvent
    {
        private static event Action<MapViewCameraChangedEventArgs> subscribers;

        /// <summary>
        /// keepSubscriberAlive is ignored. Every subscriber is held strongly, and no token is
        /// returned to unsubscribe with; ArcGIS Pro holds a subscriber weakly unless the flag is
        /// true, and returns a SubscriptionToken.
        /// </summary>
        public static void Subscribe(Action<MapViewCameraChangedEventArgs> action, bool keepSubscriberAlive = false) => subscribers += action;
        public static void Publish(MapViewCameraChangedEventArgs args) => subscribers?.Invoke(args);
    }
}

namespace ArcGIS.Desktop.Editing
{
    using ArcGIS.Desktop.Mapping;

    /// <summary>Edits gathered under one name; Execute adds the created features to their layers' tables.</summary>
    public class EditOperation
    {
        private readonly List<Action> edits = new List<Action>();

        public string Name { get; set; }

        public void Create(MapMember mapMember, Dictionary<string, object> attributes) => edits.Add(() => ((FeatureLayer)mapMember).GetTable().Add(attributes));

        public bool Execute()
        {
            foreach (Action edit in edits) edit();
            return edits.Count > 0;
        }
    }
}
