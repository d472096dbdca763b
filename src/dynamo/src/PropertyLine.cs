/*
 * Writes a property boundary to an RSD file through the native loader. Polygon vertices are
 * narrowed to single-precision XY pairs, while the origin keeps double precision and only its X
 * and Y are used. A nonzero native return code becomes an exception.
 */
using System.Runtime.InteropServices;
using Autodesk.DesignScript.Geometry;

namespace DalleNex
{
	public class PropertyLine
	{
		public static void ToRsdFile( Polygon polygon, Point origin, MeasurementSystem system, string fileName )
		{
            uint numVertices = (uint) polygon.Points.Length;
            v2f[] vertices = new v2f[numVertices];

            for (int i = 0; i != numVertices; ++i) {
                vertices[i].x = (float) polygon.Points[i].X;
                vertices[i].y = (float) polygon.Points[i].Y;
            }

            v2d originXY = new v2d();

            originXY.x = origin.X;
            originXY.y = origin.Y;

			int rc = boundary_save(vertices, numVertices, originXY, system.m_id, fileName);

			if ( rc != 0 ) {
				throw new System.Exception("Failed to save file");
			}
		}

		[DllImport("DallenexBldgLoader.dll", CharSet=CharSet.Ansi)]
		private static extern int boundary_save(v2f[] verts, uint n, v2d origin, int measurementSystem, string fileName);
	}
}
