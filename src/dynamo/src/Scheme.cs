/*
 * Loads the design schemes stored in an RSD file and exposes the buildings of each scheme.
 * ByRsdFile opens a native collection handle, wraps the handle of every scheme in it, then
 * releases the collection handle before returning. Each Scheme releases its own handle in its
 * finalizer. Buildings wraps each site's native building handle in a Building, whose finalizer
 * calls bldg_destroy.
 */
using Autodesk.DesignScript.Runtime;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace DalleNex
{
    public class Scheme
    {
        private System.IntPtr m_hnd;

        private Scheme( System.IntPtr hnd )
        {
            m_hnd = hnd;
        }

        ~Scheme()
        {
            scheme_destroy( m_hnd );
        }

        public static List<Scheme> ByRsdFile( string fileName )
        {
            System.IntPtr hnd;

            var schemes = new List<Scheme>();
            // A nonzero return code aborts before any scheme is read.
            int rc = schemes_load_from_rsd( out hnd, fileName );

            if ( rc != 0 ) {
                throw new System.Exception( "Failed to load file" );
            }

            uint schemeCount = schemes_count( hnd );

            // Scheme handles are fetched by index before the collection handle is released below.
            for (uint i = 0; i != schemeCount; ++i) {
                schemes.Add( new Scheme( schemes_get( hnd, i ) ) );
            }

            schemes_destroy( hnd );

            return schemes;
        }

        public List<Building> Buildings()
        {
            var buildings = new List<Building>();

            // Yields one Building per site, in site index order.
            uint numSites = scheme_num_sites( m_hnd );

            for (uint i = 0; i != numSites; ++i) {
                buildings.Add( new Building( scheme_get_bldg( m_hnd, i ) ) );
            }
            
            return buildings;
        }

        [DllImport("DallenexBldgLoader.dll", CharSet=CharSet.Ansi)]
            extern static int schemes_load_from_rsd( out System.IntPtr handle, string fileName );
        [DllImport("DallenexBldgLoader.dll")]
            extern static void schemes_destroy( System.IntPtr handle );
        [DllImport("DallenexBldgLoader.dll")]
            extern static uint schemes_count( System.IntPtr handle );
        [DllImport("DallenexBldgLoader.dll")]
            extern static System.IntPtr schemes_get( System.IntPtr handle, uint idx );
        [DllImport("DallenexBldgLoader.dll")]
           extern static uint scheme_num_sites( System.IntPtr handle );
        [DllImport("DallenexBldgLoader.dll" )]
            extern static System.IntPtr scheme_get_bldg( System.IntPtr handle, uint idx );
        [DllImport("DallenexBldgLoader.dll")]
            extern static void scheme_destroy( System.IntPtr handle );
    }
}
