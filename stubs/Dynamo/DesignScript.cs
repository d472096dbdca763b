// Stand-in for Dynamo, the host that loads DalleNex: the members of Autodesk.DesignScript.Runtime and
// Autodesk.DesignScript.Geometry that DalleNex, its tests and its example call, keeping plain coordinates.
using System;
using System.Collections.Generic;
using System.Linq;

namespace Autodesk.DesignScript.Runtime
{
    public class IsVisibleInDynamoLibraryAttribute : Attribute
    {
        /// <summary>
        /// The flag is dropped in this stub, whereas Dynamo's attribute keeps it so the library can
        /// read visibility.
        /// </summary>
        public IsVisibleInDynamoLibraryAttribute(bool visible) { }
    }

    public class MultiReturnAttribute : Attribute
    {
        public MultiReturnAttribute(string[] keys) { }
    }
}

namespace Autodesk.DesignScript.Geometry
{
    public class Point
    {
        public double X { get; private set; }
        public double Y { get; private set; }
        public double Z { get; private set; }

        public static Point ByCoordinates(double x, double y, double z)
        {
            return new Point { X = x, Y = y, Z = z };
        }
    }

    public class PolyCurve
    {
        public Point[] Points { get; protected set; }
        public bool IsClosed { get; protected set; }

        public static PolyCurve ByPoints(IEnumerable<Point> points, bool connectLastToFirst = false)
        {
            return new PolyCurve { Points = points.ToArray(), IsClosed = connectLastToFirst };
        }
    }

    public class Polygon : PolyCurve
    {
        public static Polygon ByPoints(IEnumerable<Point> points)
        {
            return new Polygon { Points = points.ToArray(), IsClosed = true };
        }
    }
}
