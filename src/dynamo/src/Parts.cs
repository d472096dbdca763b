/*
 * Extracts slab plates and wall segments from a building's native parts data as Dynamo polycurves.
 * ByBuilding derives a parts handle from a Building's handle and records its floor height, and the
 * finalizer releases the parts handle. Each public accessor picks one native type code and
 * delegates to Plates or Walls. These scan every plan, keep the items with that code, build flat
 * XY point lists and pass them to AddCurve. AddCurve repeats the outline at each floor the plan
 * covers.
 */
using Autodesk.DesignScript.Runtime;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Autodesk.DesignScript.Geometry;

namespace DalleNex
{
    /// <summary>
    /// Integer codes compared against plate.type; the values must match the native enumeration.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    internal enum plate_type {
        PLATE_TYPE_EXTERNAL = 0,
        PLATE_TYPE_EXTERNAL_WITH_BALCONIES = 1,
        PLATE_TYPE_INTERNAL = 2,
        PLATE_TYPE_INTERNAL_WITH_BALCONIES = 3,
        PLATE_TYPE_GARAGE = 4
    }

    /// <summary>
    /// Integer codes compared against wall.type; the values must match the native enumeration.
    /// </summary>
    [IsVisibleInDynamoLibrary(false)]
    internal enum wall_type {
        WALL_TYPE_STAIR = 0,
        WALL_TYPE_LIFT = 1,
        WALL_TYPE_GARAGE_LINER = 2,
        WALL_TYPE_FACADE = 3,
        WALL_TYPE_FIRE = 4,
        WALL_TYPE_AMENITY = 5,
        WALL_TYPE_COMMON = 6,
        WALL_TYPE_UNIT_DEMISING = 7,
        WALL_TYPE_BALCONY = 8
    }

    internal struct plate
    {
        public int type;
        /// <summary>
        /// Native pointer to the plate's polygon; the struct is passed back by ref to read its
        /// vertex count and vertices.
        /// </summary>
        public System.IntPtr poly;
    }

    internal struct wall
    {
        public int type;
        /// <summary>
        /// Wall segment endpoints in plan coordinates.
        /// </summary>
        public v2f v0;
        public v2f v1;
    }

    public class Parts
    {
        internal System.IntPtr m_hnd;
        /// <summary>
        /// Captured once at construction, so curve heights do not need the Building afterwards.
        /// </summary>
        private float m_floorHeight;

        private Parts(System.IntPtr hnd, float floorHeight)
        {
            m_hnd = hnd;
            m_floorHeight = floorHeight;
        }

        /// <summary>
        /// Releases the native parts data through parts_destroy when the wrapper is finalized.
        /// </summary>
        ~Parts()
        {
            parts_destroy( m_hnd );
        }

        public static Parts ByBuilding(Building building)
        {
            System.IntPtr hnd;

            int rc = parts_load( out hnd, building.m_hnd );

            if ( rc != 0 ) {
                throw new System.Exception( "Failed to load parts" );
            }

            // Floor height is read only after the native parts load succeeds, so a failed load
            // throws before it is queried.
            float floorHeight = building.FloorHeight();

            return new Parts( hnd, floorHeight );
        }

        /// <summary>
        /// Copies the outline to every floor of the given plan. Only X and Y of the input points
        /// are kept, and z is set to floor number times m_floorHeight. For example, start 2, count
        /// 3 and floor height 3 give curves at z 6, 9 and 12. The curves are appended to the list,
        /// not replacing its contents.
        /// </summary>
        private void AddCurve(ref List<PolyCurve> curves, List<Point> points, uint plan, bool closed)
        {
            level_range building_levels = new level_range();

            int rc = parts_plan_levels( m_hnd, plan, ref building_levels );

            if ( rc != 0 ) {
                throw new System.Exception( "Failed to retrieve plate levels" );
            }

            // The bound start + count is computed as int, so the short counter stops after count
            // floors.
            for (short l = building_levels.start; l < building_levels.start + building_levels.count; ++l) {
                float z = l * m_floorHeight;
                var transformedPoints = points.ConvertAll( p => Point.ByCoordinates( p.X, p.Y, z ) );
                curves.Add( PolyCurve.ByPoints( transformedPoints, closed ) );
            }
        }

        /// <summary>
        /// Collects plates of one type from all plans; each matching plate becomes a closed curve
        /// on each floor of its plan.
        /// </summary>
        private List<PolyCurve> Plates(plate_type type)
        {
            var polycurves = new List<PolyCurve>();
            // building_plate and vertex are reused across iterations, and each native call
            // overwrites them.
            plate building_plate = new plate();
            v2f vertex = new v2f();

            // parts_num_plans is called again on every loop test.
            for (uint p = 0; p != parts_num_plans( m_hnd ); ++p) {
                uint numPlates = parts_num_plates( m_hnd, p );

                for (uint pl = 0; pl != numPlates; ++pl) {
                    int rc = parts_plate( m_hnd, p, pl, ref building_plate );

                    if ( rc != 0 ) {
                        throw new System.Exception( "Failed to retrieve plate" );
                    }

                    // Plates of other types are skipped only after being fetched, so a fetch
                    // failure throws even for unwanted types.
                    if ( building_plate.type != (int) type ) {
                        continue;
                    }

                    uint numVertices = parts_plate_num_vertices( ref building_plate );
                    var points = new List<Point>( (int) numVertices );

                    for (uint v = 0; v != numVertices; ++v) {
                        rc = parts_plate_vertex( ref building_plate, v, ref vertex );

                        if ( rc != 0 ) {
                            throw new System.Exception( "Failed to retrieve plate vertex" );
                        }

                        // Vertices start at z = 0, and AddCurve sets the real heights.
                        points.Add( Point.ByCoordinates( vertex.x, vertex.y, 0.0 ) );
                    }

                    AddCurve( ref polycurves, points, p, true );
                }
            }

            return polycurves;
        }

        /// <summary>
        /// Collects walls of one type from all plans; each wall becomes an open two-point segment
        /// repeated on every floor of its plan.
        /// </summary>
        private List<PolyCurve> Walls(wall_type type)
        {
            var polycurves = new List<PolyCurve>();

            for (uint p = 0; p != parts_num_plans( m_hnd ); ++p) {
                uint numWalls = parts_num_walls( m_hnd, p );

                for (uint w = 0; w != numWalls; ++w) {
                    wall building_wall = new wall();
                    int rc = parts_wall( m_hnd, p, w, ref building_wall );
                    
                    if (rc != 0) {
                        throw new System.Exception("Failed to retrieve wall");
                    }

                    if (building_wall.type != (int) type) {
                        continue;
                    }

                    var points = new List<Point>( 2 );
                    points.Add( Point.ByCoordinates( building_wall.v0.x, building_wall.v0.y, 0.0 ) );
                    points.Add( Point.ByCoordinates( building_wall.v1.x, building_wall.v1.y, 0.0 ) );

                    AddCurve( ref polycurves, points, p, false );
                }
            }

            return polycurves;
        }

        /// <summary>
        /// By default the balcony variant of the plate type is used, and false selects the type
        /// without balconies; each call selects exactly one type code.
        /// </summary>
        public List<PolyCurve> ExternalPlates( bool includeBalconies = true )
        {
            return Plates( includeBalconies ? plate_type.PLATE_TYPE_EXTERNAL_WITH_BALCONIES : plate_type.PLATE_TYPE_EXTERNAL );
        }

        public List<PolyCurve> InternalPlates( bool includeBalconies = true )
        {
            return Plates( includeBalconies ? plate_type.PLATE_TYPE_INTERNAL_WITH_BALCONIES : plate_type.PLATE_TYPE_INTERNAL );
        }

        public List<PolyCurve> GaragePlates()
        {
            return Plates( plate_type.PLATE_TYPE_GARAGE );
        }

        public List<PolyCurve> StairWalls()
        {
            return Walls( wall_type.WALL_TYPE_STAIR );
        }

        public List<PolyCurve> LiftWalls()
        {
            return Walls( wall_type.WALL_TYPE_LIFT );
        }

        public List<PolyCurve> GarageLinerWalls()
        {
            return Walls( wall_type.WALL_TYPE_GARAGE_LINER );
        }

        public List<PolyCurve> FacadeWalls()
        {
            return Walls( wall_type.WALL_TYPE_FACADE );
        }

        public List<PolyCurve> FireWalls()
        {
            return Walls( wall_type.WALL_TYPE_FIRE );
        }

        public List<PolyCurve> AmenityWalls()
        {
            return Walls( wall_type.WALL_TYPE_AMENITY );
        }

        public List<PolyCurve> CommonWalls()
        {
            return Walls( wall_type.WALL_TYPE_COMMON );
        }

        public List<PolyCurve> UnitWalls()
        {
            return Walls( wall_type.WALL_TYPE_UNIT_DEMISING );
        }

        public List<PolyCurve> BalconyWalls()
        {
            return Walls( wall_type.WALL_TYPE_BALCONY );
        }

        /// <summary>
        /// parts_load takes a building handle such as those produced by bldg_load_from_rsd or
        /// scheme_get_bldg.
        /// </summary>
        [DllImport("DallenexBldgLoader.dll")]
            extern static int parts_load(out System.IntPtr handle, System.IntPtr bldg_handle);
        [DllImport("DallenexBldgLoader.dll")]
            extern static void parts_destroy( System.IntPtr handle );
        [DllImport("DallenexBldgLoader.dll")]
            extern static uint parts_num_plans( System.IntPtr handle );
        [DllImport("DallenexBldgLoader.dll")]
            extern static int parts_plan_levels( System.IntPtr handle, uint plan, ref level_range levels );
        [DllImport("DallenexBldgLoader.dll")]
            extern static uint parts_num_plates( System.IntPtr handle, uint plan );
        [DllImport("DallenexBldgLoader.dll")]
            extern static int parts_plate( System.IntPtr handle, uint plan, uint idx, ref plate plate );
        [DllImport("DallenexBldgLoader.dll")]
           extern static uint parts_plate_num_vertices( ref plate plate );
        [DllImport("DallenexBldgLoader.dll")]
           extern static int parts_plate_vertex( ref plate plate, uint idx, ref v2f vert );
        [DllImport("DallenexBldgLoader.dll")]
           extern static uint parts_num_walls( System.IntPtr handle, uint plan );
        [DllImport("DallenexBldgLoader.dll")]
           extern static int parts_wall( System.IntPtr handle, uint plan, uint idx, ref wall wall );
    }
}
