/*
 * Wraps a native building loaded from an RSD file and turns its data into Dynamo geometry. A
 * Building holds an opaque native handle, obtained from ByRsdFile or from Scheme.Buildings; each
 * instance query passes that handle to the exported bldg_ functions, and the finalizer hands it to
 * bldg_destroy. Polycurves walks the elements by index and skips types the native side does not
 * mark as exposed. It reads each element's vertices from the building's shared vertex table and
 * lifts the 2D outline to the height of each floor the element spans. Heights are always floor
 * number times FloorHeight.
 */
using Autodesk.DesignScript.Runtime;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.DesignScript.Geometry;

namespace DalleNex
{
    /// <summary>
    /// Blittable mirror of a native struct; C# lays struct fields out sequentially by default, so
    /// field order and types must match the native definition exactly. This single-precision pair
    /// carries element, plate and wall vertices.
    /// </summary>
    internal struct v2f
    {
        public float x;
        public float y;
    }

    /// <summary>
    /// Double-precision XY pair, used for the building origin and for the origin written by
    /// PropertyLine.
    /// </summary>
    internal struct v2d
    {
        public double x;
        public double y;
    }

    /// <summary>
    /// Span of floors: start is the lowest floor number and count is how many consecutive floors
    /// follow; a count of zero or less yields no geometry in the loops that read it.
    /// </summary>
    internal struct level_range
    {
        public short start;
        public short count;
    }

    internal struct bldg_elem
    {
        public ushort type;
        public ushort num_verts;
        /// <summary>
        /// Index of the element's first vertex in the building-wide vertex table read by bldg_vert;
        /// the element's vertices run from verts to verts + num_verts - 1.
        /// </summary>
        public ushort verts;
        public ushort num_holes;
        public ushort id0;
        public ushort id1;
        public level_range levels;
    }

    public class Building
    {
        /// <summary>
        /// Opaque native handle; internal so that Parts.ByBuilding can pass it to parts_load.
        /// </summary>
        internal System.IntPtr m_hnd;

        internal Building(System.IntPtr hnd)
        {
            m_hnd = hnd;
        }

        /// <summary>
        /// Releases the native building through bldg_destroy when the garbage collector finalizes
        /// this wrapper; the returned value is ignored.
        /// </summary>
        ~Building()
        {
            bldg_destroy( m_hnd );
        }

        public static Building ByRsdFile(string fileName)
        {
            System.IntPtr hnd;

            // A nonzero return code means the load failed, and hnd is then not wrapped.
            int rc = bldg_load_from_rsd( out hnd, fileName );

            if ( rc != 0 ) {
                throw new System.Exception( "Failed to load file" );
            }

            return new Building( hnd );
        }

        public float FloorHeight()
        {
            return bldg_floor_height( m_hnd );
        }

        public Point Origin()
        {
            v2d origin = new v2d();

            // The native call fills a double-precision XY pair, and the point is placed at z = 0.
            bldg_origin( m_hnd, out origin );

            return Point.ByCoordinates( origin.x, origin.y, 0.0 );
        }

        public MeasurementSystem Measurement()
        {
            return new MeasurementSystem( bldg_measurement_system( m_hnd ) );
        }

        /// <summary>
        /// Returns one elevation per floor, from the minimum floor to the maximum floor inclusive.
        /// For example, min -1, max 2 and floor height 3 give -3, 0, 3 and 6. If min exceeds max,
        /// the list is empty.
        /// </summary>
        public List<float> Levels()
        {
            int minFloor = bldg_minimum_floor( m_hnd );
            int maxFloor = bldg_maximum_floor( m_hnd );
            float floorHeight = FloorHeight();
            var levels = new List<float>();

            for (int i = minFloor; i <= maxFloor; ++i) {
                levels.Add( i * floorHeight );
            }

            return levels;
        }

        /// <summary>
        /// MultiReturn exposes the two dictionary keys as separate Dynamo node outputs; the lists
        /// are parallel, so types[k] holds the element type of polycurves[k].
        /// </summary>
        [MultiReturn(new[] { "polycurves", "types" })]
        public Dictionary<string, object> Polycurves()
        {
            float floorHeight = FloorHeight();
            var polycurves = new List<PolyCurve>();
            var types = new List<int>();
            uint numElements = bldg_total_num_elems( m_hnd );

            // Elements are addressed by index from 0 up to the native count, and any failed lookup
            // aborts the whole call.
            for (uint el = 0; el != numElements; ++el) {
                bldg_elem building_element = new bldg_elem();
                int rc = bldg_elem( m_hnd, el, ref building_element );

                if (rc != 0) {
                    throw new System.Exception("Failed to retrieve building element");
                }

                if (!bldg_element_is_exposed( building_element.type )) {
                    continue;
                }

                // Only area-like elements are closed; polyline, line and lines types give open
                // curves.
                bool closed = !bldg_element_is_polyline( building_element.type ) && !bldg_element_is_line( building_element.type ) && !bldg_element_is_lines( building_element.type );

                // Each element is emitted once per floor in its level range, at z = (levels.start
                // + j) * floorHeight.
                for (int j = 0; j < building_element.levels.count; ++j) {

                    // A lines element stores independent segments as consecutive vertex pairs.
                    if (bldg_element_is_lines( building_element.type )) {
                        float z = (building_element.levels.start + j) * floorHeight;

                        // i steps over odd indices, so each pass reads vertices i-1 and i. With
                        // num_verts = 5 the pairs are (0,1) and (2,3), and the fifth vertex is not
                        // read.
                        for (ushort i = 1; i < building_element.num_verts; i += 2) {

                            v2f v0 = new v2f();
                            v2f v1 = new v2f();

                            int rc0 = bldg_vert(m_hnd, (uint) building_element.verts + i - 1, ref v0);

                            if (rc0 != 0)
                            {
                                throw new System.Exception("Failed to retrieve building element vertex");
                            }

                            int rc1 = bldg_vert(m_hnd, (uint) building_element.verts + i, ref v1);

                            if (rc1 != 0)
                            {
                                throw new System.Exception("Failed to retrieve building element vertex");
                            }

                            var points = new List<Point>( building_element.num_verts );
                            points.Add( Point.ByCoordinates( v0.x, v0.y, z ) );
                            points.Add( Point.ByCoordinates( v1.x, v1.y, z ) );

                            polycurves.Add( PolyCurve.ByPoints( points ) );
                            // One type entry per segment keeps types aligned with polycurves.
                            types.Add( building_element.type );
                        }
                    }
                    else {
                        float z = (building_element.levels.start + j) * floorHeight;
                        var points = new List<Point>( building_element.num_verts );

                        // All vertices form one curve, closed or open according to the flag
                        // computed above.
                        for (ushort i = 0; i != building_element.num_verts; ++i) {

                            v2f v = new v2f();
                            int rcVert = bldg_vert( m_hnd, (uint) building_element.verts + i, ref v );

                            if (rcVert != 0)
                            {
                                throw new System.Exception("Failed to retrieve building element vertex");
                            }

                            points.Add( Point.ByCoordinates( v.x, v.y, z ) );
                        }

                        polycurves.Add( PolyCurve.ByPoints( points, closed ) );
                        types.Add( building_element.type );
                    }
                }
            }

            return new Dictionary<string, object>()
            {
                {"polycurves", polycurves},
                {"types", types}
            };
        }

        /// <summary>
        /// Static, so it can label the type codes returned by Polycurves; invalid or non-exposed
        /// codes give "unknown" without asking the native side for a label.
        /// </summary>
        public static string ElementTypeName(uint elementType)
        {
            if ( !bldg_element_is_valid(elementType) || !bldg_element_is_exposed( elementType )) {
               return "unknown";
            }

            // The native label is an ANSI C string pointer, copied into a managed string.
            return Marshal.PtrToStringAnsi( bldg_element_label( elementType ) );
        }

        /// <summary>
        /// Native loader entry points; file names are marshalled as ANSI strings.
        /// </summary>
        [DllImport("DallenexBldgLoader.dll", CharSet=CharSet.Ansi)]
                extern static int bldg_load_from_rsd(out System.IntPtr handle, string fileName);
        [DllImport("DallenexBldgLoader.dll")]
                extern static float bldg_destroy( System.IntPtr handle );
        [DllImport("DallenexBldgLoader.dll")]
                extern static void bldg_origin( System.IntPtr handle, out v2d origin );
        [DllImport("DallenexBldgLoader.dll")]
                extern static int bldg_measurement_system( System.IntPtr handle );
        [DllImport("DallenexBldgLoader.dll")]
                extern static float bldg_floor_height( System.IntPtr handle );
        [DllImport("DallenexBldgLoader.dll")]
                extern static int bldg_minimum_floor( System.IntPtr handle );
        [DllImport("DallenexBldgLoader.dll")]
                extern static int bldg_maximum_floor( System.IntPtr handle );
        [DllImport("DallenexBldgLoader.dll")]
                extern static uint bldg_total_num_elems( System.IntPtr handle );
        [DllImport("DallenexBldgLoader.dll")]
                extern static int bldg_elem( System.IntPtr handle, uint idx, ref bldg_elem elem );
        [DllImport("DallenexBldgLoader.dll")]
                extern static int bldg_vert( System.IntPtr handle, uint idx, ref v2f vert );
        [DllImport("DallenexBldgLoader.dll")]
                extern static bool bldg_element_is_valid( uint type );
        [DllImport("DallenexBldgLoader.dll")]
                extern static bool bldg_element_is_polyline( uint type );
        [DllImport("DallenexBldgLoader.dll")]
                extern static bool bldg_element_is_line( uint type );
        [DllImport("DallenexBldgLoader.dll")]
                extern static bool bldg_element_is_lines( uint type );
        [DllImport("DallenexBldgLoader.dll")]
                extern static bool bldg_element_is_exposed( uint type );
        [DllImport("DallenexBldgLoader.dll", CharSet=CharSet.Ansi)]
                extern static System.IntPtr bldg_element_label( uint type );
    }
}
