/*
 * Stores a latitude/longitude pair and reports whether either value is nonzero.
 */
namespace GPSTracking
{
	public class Coordinates
	{
		public double Latitude { get; set; }
		public double Longitude { get; set; }
		public bool ValidCoordinates
		{
			// Only exactly 0,0 is rejected; for example, 0,5 counts as valid.
			get { return Latitude != 0 || Longitude != 0; }
		}
	}
}
