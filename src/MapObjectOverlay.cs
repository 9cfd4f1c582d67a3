/*
 * Turns one viewer map object into ArcGIS overlays on a map view: a geometry overlay styled by a
 * CIM symbol and, for point objects with label text, a text overlay. The constructor picks one
 * geometry builder from the object's spatial members, builds the label and, if asked, adds both to
 * the view. A geometry overlay handle from an earlier overlay can be passed in; it is then updated
 * in place instead of a new overlay being added. Close and RemoveFromMapView release the handles,
 * and Close can instead return the geometry handle so the owning layer can pass it on.
 */
using System;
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
    internal class MapObjectOverlay
    {
        //
        // Adds an overlay to the map
        // points, lines, polygons and text
        // pixel points and pixel line/polygons
        //
        MapObject mapObject;
        MapView mapView;

        //
        // Overlay geometry
        //
        Geometry geometry;                      // Geometry of the shape
        CIMSymbolReference geometrySymbol;      // Styling for the shape
        IDisposable geometryOverlay;            // Shape overlay object
        /// <summary>
        /// Handle taken from a previous overlay; AddToMapView either adopts it or disposes it, and
        /// sets this field to null either way.
        /// </summary>
        IDisposable recycledGeometryOverlay;    // Recycled overlay object

        //
        // Overlay label
        //
        CIMTextGraphic labelGraphic;            // Text graphic with centred at the 3D object centroid
        IDisposable labelOverlay;


        internal MapObjectOverlay(MapObject mapObject, MapView mapView, bool addToMapView, IDisposable recycledGeometryOverlay)
        {
            this.mapObject = mapObject;
            this.mapView = mapView;

            this.geometry = null;
            this.geometrySymbol = null;
            this.geometryOverlay = null;
            this.recycledGeometryOverlay = recycledGeometryOverlay;

            this.labelGraphic = null;
            this.labelOverlay = null;

            // Only one builder runs, chosen in this order: area, line, point without a symbol
            // path, point with one. An object with none of these gets no geometry, and
            // AddToMapView then adds no geometry overlay.
            if (mapObject.spatialArea != null) CreateArea();
            else if (mapObject.spatialLine != null) CreateLine();
            else if (mapObject.spatialPoint != null && mapObject.symbolPath == null) CreatePoint();
            else if (mapObject.spatialPoint != null && mapObject.symbolPath != null) CreateSymbol();

            // Create label if possible            
            if (mapObject.spatialPoint != null && mapObject.label != null) CreateLabel();

            // With addToMapView false the symbols are built but nothing is drawn until
            // AddToMapView is called.
            if (addToMapView) AddToMapView();
        }

        internal IDisposable Close(bool recycleGeometryOverlay)
        {
            //
            // Remove overlays
            //
            if (labelOverlay != null) 
            { 
                labelOverlay.Dispose(); 
                labelOverlay = null;
            }
            if (geometryOverlay != null) 
            {
                // When recycling, the handle is returned undisposed and the field keeps it, so the
                // caller takes over reusing or disposing it; the label has already been disposed
                // above.
                if (recycleGeometryOverlay) return geometryOverlay;

                geometryOverlay.Dispose(); 
                geometryOverlay = null;
            }

            // Null means there was no geometry overlay to hand on.
            return null;
        }

        /// <summary>
        /// Scales an alpha of 0 to 255 to the 0 to 100 range the color factory takes: 255 gives 100
        /// and 128 gives about 50.2.
        /// </summary>
        private static double ConvertAlpha(double alpha)
        {
            // Color alpha values are from 0-100
            return (alpha / 255.0) * 100.0;
        }

        private void CreateArea()
        {
            //
            // Create geometry
            //
            geometry = MapObjects.GetMapObjectGeometry(mapObject, mapView);
            // Without geometry no symbol is built either, and AddToMapView skips the geometry
            // overlay.
            if (geometry == null) return;

            // stroke line
            CIMColor lineColor = ColorFactory.Instance.RedRGB;
            // A missing stroke color falls back to red and a missing fill to white; both pass
            // through ConvertAlpha.
            if (mapObject.color != null) 
                lineColor = ColorFactory.Instance.CreateRGBColor(mapObject.color.red, mapObject.color.green, mapObject.color.blue, ConvertAlpha(mapObject.color.alpha));

            // fill
            CIMColor fillColor = ColorFactory.Instance.WhiteRGB;
            if (mapObject.fillColor != null) 
                fillColor = ColorFactory.Instance.CreateRGBColor(mapObject.fillColor.red, mapObject.fillColor.green, mapObject.fillColor.blue, ConvertAlpha(mapObject.fillColor.alpha));

            // The stroke width here is lineWidth unscaled, unlike CreatePoint.
            CIMStroke stroke = SymbolFactory.Instance.ConstructStroke(lineColor, mapObject.lineWidth, SimpleLineStyle.Solid);
            CIMPolygonSymbol polySym = SymbolFactory.Instance.ConstructPolygonSymbol(fillColor, SimpleFillStyle.Solid, stroke);
            geometrySymbol = polySym.MakeSymbolReference();
        }

        private void CreateLine()
        {
            //
            // Create geometry
            //
            geometry = MapObjects.GetMapObjectGeometry(mapObject, mapView);
            if (geometry == null) return;


            CIMColor lineColor = ColorFactory.Instance.RedRGB;
            if (mapObject.color != null) 
                lineColor = ColorFactory.Instance.CreateRGBColor(mapObject.color.red, mapObject.color.green, mapObject.color.blue, ConvertAlpha(mapObject.color.alpha));
            
            CIMStroke stroke = SymbolFactory.Instance.ConstructStroke(lineColor, mapObject.lineWidth, SimpleLineStyle.Solid);
            CIMLineSymbol lineSym = SymbolFactory.Instance.ConstructLineSymbol(stroke);
            geometrySymbol = lineSym.MakeSymbolReference();
        }


        private void CreatePoint()
        {
            //
            // Create geometry
            //
            geometry = MapObjects.GetMapObjectGeometry(mapObject, mapView);
            if (geometry == null) return;

            // Sizes are scaled by 12/18, so a size of 18 becomes 12 and 9 becomes 6; a negative
            // line width is then clamped to 0.
            double symbolSize = (mapObject.symbolSize / 18.0) * 12.0;
            double lineWidth = (mapObject.lineWidth / 18.0) * 12.0;
            if (lineWidth < 0) lineWidth = 0;

            CIMColor lineColor = ColorFactory.Instance.RedRGB;
            if (mapObject.color != null) 
                lineColor = ColorFactory.Instance.CreateRGBColor(mapObject.color.red, mapObject.color.green, mapObject.color.blue, ConvertAlpha(mapObject.color.alpha));
            CIMColor fillColor = ColorFactory.Instance.WhiteRGB;
            if (mapObject.fillColor != null) 
                fillColor = ColorFactory.Instance.CreateRGBColor(mapObject.fillColor.red, mapObject.fillColor.green, mapObject.fillColor.blue, ConvertAlpha(mapObject.fillColor.alpha));

            //
            // Fix the fill color
            //
            CIMPointSymbol ptSym = SymbolFactory.Instance.ConstructPointSymbol(fillColor, symbolSize, SimpleMarkerStyle.Circle);
            // The circle marker is taken to be a vector marker whose first graphic has a polygon
            // symbol with at least two layers. Layer 0 is replaced by the chosen stroke and layer
            // 1 by a solid fill, so the outline takes lineColor and the scaled width.
            CIMVectorMarker vecMarker = ptSym.SymbolLayers[0] as CIMVectorMarker;
            CIMPolygonSymbol polySym = vecMarker.MarkerGraphics[0].Symbol as CIMPolygonSymbol;
            polySym.SymbolLayers[0] = SymbolFactory.Instance.ConstructStroke(lineColor, lineWidth, SimpleLineStyle.Solid);
            polySym.SymbolLayers[1] = SymbolFactory.Instance.ConstructSolidFill(fillColor);

            geometrySymbol = ptSym.MakeSymbolReference();
        }

        private void CreateSymbol()
        {
            //
            // Create geometry
            //
            geometry = MapObjects.GetSymbolPathGeometry(mapObject, mapView);
            // The geometry is the pixel-space symbol path converted to map coordinates around the
            // object's point, drawn as a filled polygon with the same color defaults as areas.
            if (geometry == null) return;


            CIMColor lineColor = ColorFactory.Instance.RedRGB;
            if (mapObject.color != null) 
                lineColor = ColorFactory.Instance.CreateRGBColor(mapObject.color.red, mapObject.color.green, mapObject.color.blue, ConvertAlpha(mapObject.color.alpha));

            CIMColor fillColor = ColorFactory.Instance.WhiteRGB;
            if (mapObject.fillColor != null) 
                fillColor = ColorFactory.Instance.CreateRGBColor(mapObject.fillColor.red, mapObject.fillColor.green, mapObject.fillColor.blue, ConvertAlpha(mapObject.fillColor.alpha));

            CIMStroke stroke = SymbolFactory.Instance.ConstructStroke(lineColor, mapObject.lineWidth, SimpleLineStyle.Solid);
            CIMPolygonSymbol polySym = SymbolFactory.Instance.ConstructPolygonSymbol(fillColor, SimpleFillStyle.Solid, stroke);

            geometrySymbol = polySym.MakeSymbolReference();
        }

        private void CreateLabel()
        {
            //
            // Create text graphic
            //
            Coordinate labelPosition = mapObject.labelPosition;
            // Defaults: a pixel offset of 0,0, opaque white, and font size 12 for any size below
            // 1, such as 0.
            if (labelPosition == null) labelPosition = Coordinate.fromXY("pixel", 0, 0);

            Color labelColor = mapObject.labelColor;
            if (labelColor == null) labelColor = new Color(255, 255, 255, 255);

            double labelFontSize = mapObject.labelFontSize;
            if (labelFontSize < 1) labelFontSize = 12;


            //
            // Get the point to label
            //
            Coordinate centroid = MapObjects.GetMapObjectCentroid(mapObject);
            // With no centroid no label graphic is made, so AddToMapView adds no label overlay.
            if (centroid == null) return;

            // The centroid keeps its z and is read as VIEWER_CRS, then projected into the camera's
            // spatial reference.
            MapPoint pt = MapPointBuilder.CreateMapPoint(centroid.x, centroid.y, centroid.z, MapObjects.VIEWER_CRS);
            pt = GeometryEngine.Instance.Project(pt, mapView.Camera.SpatialReference) as MapPoint;


            //
            // Create a text symbol to style
            //
            CIMColor mapColor = ColorFactory.Instance.CreateRGBColor(labelColor.red, labelColor.green, labelColor.blue, ConvertAlpha(labelColor.alpha));
            CIMTextSymbol textSym = SymbolFactory.Instance.ConstructTextSymbol(mapColor, labelFontSize);
            double scale = 0.75;
            // Offsets are the label position scaled by 0.75, with y negated: a position of 20,10
            // gives OffsetX 15 and OffsetY -7.5.
            textSym.OffsetX = scale * labelPosition.x;
            textSym.OffsetY = -scale * labelPosition.y;
            // Centring both ways puts the middle of the text on the offset point.
            textSym.HorizontalAlignment = ArcGIS.Core.CIM.HorizontalAlignment.Center;
            textSym.VerticalAlignment = ArcGIS.Core.CIM.VerticalAlignment.Center;

            labelGraphic = new CIMTextGraphic();
            labelGraphic.Shape = pt;
            labelGraphic.Symbol = textSym.MakeSymbolReference();
            labelGraphic.Text = mapObject.label;
        }


        /// <summary>
        /// Adds each overlay once. A recycled handle is reused through UpdateOverlay, or disposed
        /// when there is no geometry, and then cleared, so it is never taken over twice.
        /// </summary>
        internal void AddToMapView()
        {
            if (geometry != null)
            {
                if (geometryOverlay == null)
                {
                    if (recycledGeometryOverlay == null)
                    {
                        // Without a recycled handle a new overlay is added.
                        geometryOverlay = mapView.AddOverlay(geometry, geometrySymbol);
                    }
                    else
                    {
                        geometryOverlay = recycledGeometryOverlay;
                        recycledGeometryOverlay = null;

                        // The adopted handle is redrawn with this overlay's geometry and symbol.
                        mapView.UpdateOverlay(geometryOverlay, geometry, geometrySymbol);
                    }
                }
            }

            // A recycled handle that no geometry took over still draws the old shape.
            if (recycledGeometryOverlay != null)
            {
                recycledGeometryOverlay.Dispose();
                recycledGeometryOverlay = null;
            }

            if (labelGraphic != null)
            {
                // The label always gets a fresh overlay; Close disposes label handles instead of
                // handing them on.
                if (labelOverlay == null) labelOverlay = mapView.AddOverlay(labelGraphic);
            }
        }

        /// <summary>
        /// Releases both overlays; nulling the fields makes repeat calls do nothing.
        /// </summary>
        internal void RemoveFromMapView()
        {
            // dispose of graphic overlay objects if necessary
            if (geometryOverlay != null)
            {
                geometryOverlay.Dispose();
                geometryOverlay = null;
            }
            if (labelOverlay != null)
            {
                labelOverlay.Dispose();
                labelOverlay = null;
            }
        }
    }
}
