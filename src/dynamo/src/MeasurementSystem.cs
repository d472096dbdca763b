/*
 * Small value wrapper around the native measurement system code. Code 0 is imperial in feet, code
 * 1 is metric in meters, and any other code reports "Unknown" for both name and units.
 */
namespace DalleNex {
	public class MeasurementSystem
	{
        /// <summary>
        /// Raw code as returned by bldg_measurement_system and passed unchanged to boundary_save.
        /// </summary>
        internal int m_id;

        public static MeasurementSystem Imperial()
        {
            return new MeasurementSystem(0);
        }

        public static MeasurementSystem Metric()
        {
            return new MeasurementSystem(1);
        }

        public string Name()
        {
            switch (m_id)
            {
                case 0:
                    return "Imperial";
                case 1:
                    return "Metric";
                default:
                    return "Unknown";
            }
        }

        public string Units()
        {
            switch (m_id)
            {
                case 0:
                    return "Feet";
                case 1:
                    return "Meters";
                default:
                    return "Unknown";
            }
        }

        internal MeasurementSystem(int id)
        {
            m_id = id;
        }
	}
}
