using plugin_3dm_arcpro3;
using renvalio.mapping3d.sdk.viewer;
using Xunit;

public class MapObjectsTests
{
    [Fact]
    public void PathCentroidIsThePlainMeanOfAllPartsAndZCountsOnlyFor3DPoints()
    {
        CoordinatePath path = new CoordinatePath { crs = "3857" };
        CoordinatePart first = new CoordinatePart(), second = new CoordinatePart();
        first.points.add(Coordinate.fromXY("3857", 0, 0));
        first.points.add(Coordinate.fromXYZ("3857", 2, 4, 6));
        second.points.add(Coordinate.fromXY("3857", 4, 2));
        path.parts.add(first);
        path.parts.add(second);

        Coordinate centroid = MapObjects.GetPathCentroid(path);
        Assert.Equal(("3857", 2.0, 2.0, 2.0, true), (centroid.crs, centroid.x, centroid.y, centroid.z, centroid.is3D));

        CoordinatePath flat = new CoordinatePath();
        flat.parts.add(second);
        Assert.False(MapObjects.GetPathCentroid(flat).is3D);
        Assert.Null(MapObjects.GetPathCentroid(new CoordinatePath()));
    }
}
