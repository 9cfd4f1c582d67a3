// Plain stand-in for ArcGIS Pro's symbol model (CIM), part of the host program, which can't be had
// here: the classes and members the add-in builds its overlay symbols and labels with.
namespace ArcGIS.Core.CIM
{
    using Geometry = ArcGIS.Core.Geometry.Geometry;

    /// <summary>
    /// Only three members here, unlike ArcGIS Pro's larger enum.
    /// </summary>
    public enum esriGeometryType { Point, Polyline, Polygon }
    public enum HorizontalAlignment { Left, Right, Center, Justify }
    public enum VerticalAlignment { Top, Center, Baseline, Bottom }

    /// <summary>
    /// ArcGIS Pro's CIMColor is abstract, and its R, G and B belong to CIMRGBColor; here CIMColor
    /// itself is concrete and carries them.
    /// </summary>
    public class CIMColor
    {
        public double R { get; set; }
        public double G { get; set; }
        public double B { get; set; }
        /// <summary>0 to 100.</summary>
        public double Alpha { get; set; }
    }

    public abstract class CIMSymbolLayer { }

    public class CIMStroke : CIMSymbolLayer
    {
        public CIMColor Color { get; set; }
        public double Width { get; set; }
    }

    public class CIMSolidFill : CIMSymbolLayer
    {
        public CIMColor Color { get; set; }
    }

    public class CIMMarkerGraphic
    {
        public CIMSymbol Symbol { get; set; }
    }

    public class CIMVectorMarker : CIMSymbolLayer
    {
        public double Size { get; set; }
        public CIMMarkerGraphic[] MarkerGraphics { get; set; }
    }

    public abstract class CIMSymbol
    {
        public CIMSymbolReference MakeSymbolReference() => new CIMSymbolReference { Symbol = this };
    }

    public abstract class CIMMultiLayerSymbol : CIMSymbol
    {
        public CIMSymbolLayer[] SymbolLayers { get; set; }
    }

    public class CIMPolygonSymbol : CIMMultiLayerSymbol { }
    public class CIMLineSymbol : CIMMultiLayerSymbol { }
    public class CIMPointSymbol : CIMMultiLayerSymbol { }

    public class CIMTextSymbol : CIMSymbol
    {
        public CIMColor Color { get; set; }
        public double Height { get; set; }
        public double OffsetX { get; set; }
        public double OffsetY { get; set; }
        public HorizontalAlignment HorizontalAlignment { get; set; }
        public VerticalAlignment VerticalAlignment { get; set; }
    }

    public class CIMSymbolReference
    {
        public CIMSymbol Symbol { get; set; }
    }

    public abstract class CIMGraphic { }

    public class CIMTextGraphic : CIMGraphic
    {
        public Geometry Shape { get; set; }
        public CIMSymbolReference Symbol { get; set; }
        public string Text { get; set; }
    }
}
