using System;

using static TopoMap.Format;

namespace TopoMap
{
	/// <summary>
	/// Descriptor of the map
	/// </summary>
	[Serializable()]
	public class MapDescriptor
	{
		public enum MapType 
		{
			GOOGLE_MAPPLUS,
			GOOGLE,
			GEOPORTAIL,
			IBERPIX
		}

		private const string DEFAULT_PATH = "TopoMap1.2";

		private string _storagePath;
		// Information on the computer on which files are stored: "<Driver>\<directory>"
		// Initialisation: Values exist in this order: First F:\TopoMap1.2, then E:\..., then d:\..., then c:\..., at last %USERPROFILE%\TopoMap1.2.
		//                 If <driver>:\TopoMap1.2 exits, it will be selected.
		//                 Else TopoMap1.2 will be created for the first existing driver <driver>:\.

		private string _mapDisplayName;
		// Name of the map to be displayed ( such as passed to the constructor)

		private string _mapAreaName;
		// Caption of the map area

		// -----
		// Type of the map (one of the supported types)
		private MapType _mapType;

		// Information on the original maps
		private Coordinate.MapDatum _mapDatum;
		private Coordinate.CoordinateSystem _coordinateSystem;
		private int _zone;
		private string _uriTemplate;

		// Information on the image format: szize of input images and output image
		private int _xPixelIn;
		private int _yPixelIn;
		private int _xPixelOut;
		private int _yPixelOut;

		private double _lonUpperLeft;
		private double _latUpperLeft;
		private double _lonLowerRight;
		private double _latLowerRight;

		private double _lonUpperLeftExtreme;
		private double _latUpperLeftExtreme;
		private double _lonLowerRightExtreme;
		private double _latLowerRightExtreme;


		// Zoom levels from the highest resolution to the lowest resolution
		private ZoomLevel[] _zoomLevels;

		private bool _step1Download;
		private bool _step2Merge;

		/// <summary>
		/// Time before session timeout
		/// </summary>
		private int _sessionTimeout;

		private MapFormat _mapFormat;
		private MapFormat[] _supportedMapFormats;

		/// <summary>
		/// constructor for MapDescriptor
		/// </summary>
		/// <param name="index">Index of the map to be instantiated</param>
		public MapDescriptor(int index)
		{
			// Resolved before the map is chosen, because each map setter appends its own subfolder
			// to this base path. It may be null when no candidate folder could be used or created.
			_storagePath = getStoragePath();
			_step1Download = true;
			_step2Merge = true;
			// Zero is kept for maps that set no timeout; only the France setter changes it here.
			_sessionTimeout = 0;
			_mapFormat = MapFormat.JPG_FILE_FORMAT;
			// By default, we produce JPG files


			switch(index)
			{
			case 0: // France Mainland
				setFranceMainland();
				break;

			case 1: // France Corse
				setFranceCorsica();
				break;

			case 2: // Spain Mainland 1
				setSpainMainland29();
				break;

			case 3: // Spain Mainland 2
				setSpainMainland30();
				break;

			case 4: // Spain Mainland 3
				setSpainMainland31();
				break;

			case 5: // Spain Canarics
				setSpainCanarics();
				break;

			case 6: // Spain Balearics
				setSpainBalearics();
				break;
				
			case 7: // Austria
				setAustria();
				break;

			case 8: // Germany
				setGermany();
				break;

			case 9: //any map
				setAnyMap();
				break;
			}

			// A saved toMaxArea setting overrides whatever default area the selected map set, so
			// this must run after the switch, once the extreme bounds exist.
			if (Properties.Settings.Default.toMaxArea == true)
			{
				_lonUpperLeft = _lonUpperLeftExtreme;
				_latUpperLeft = _latUpperLeftExtreme;
				_lonLowerRight = _lonLowerRightExtreme;
				_latLowerRight = _latLowerRightExtreme;
			}
		}

		/// <summary>
		/// Replaces the working area with the widest bounds the current map allows; the extreme
		/// values stay unchanged.
		/// </summary>
		public void setToMaximalArea()
		{
				_lonUpperLeft = _lonUpperLeftExtreme;
				_latUpperLeft = _latUpperLeftExtreme;
				_lonLowerRight = _lonLowerRightExtreme;
				_latLowerRight = _latLowerRightExtreme;
		}

		/// <summary>
		/// Must equal the number of cases handled in the constructor switch, 0 to 9.
		/// </summary>
		public static int getNumberMaps()
		{
			return 10;
		}

		/// <summary>
		/// Shared settings for the France maps. Callers set names, storage subfolder and area
		/// afterwards, and may override the projection and template as the Reunion setter does.
		/// </summary>
		private void setFrance()
		{
			_mapType = MapType.GEOPORTAIL;

			_mapDatum = Coordinate.MapDatum.WGS84;
			_coordinateSystem = Coordinate.CoordinateSystem.EQUIDISTANT_CYLINDRICAL_46_5;
			_zone = 0;
			_uriTemplate = "http://visu-2d.geoportail.fr/geoweb/maps8u6{0}.jpg";
			

			_xPixelIn = 256;
			_yPixelIn = 256;
			// The output image is a grid of 19 by 13 input tiles: 4864 by 3328 pixels.
			_xPixelOut = 19 * _xPixelIn;
			_yPixelOut = 13 * _yPixelIn;

			_zoomLevels = new ZoomLevel[9];

			// index++ inside String.Format runs after the first argument has read index, so each
			// level gets number n and the label "n: ...". The array slot uses the old value too.
			int index = 0;
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 25 000, 2m/Pixel", index++), 2, 25000, false);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 25 000, 4m/Pixel", index++), 4, 25000, false);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 50 000, 8m/Pixel", index++), 8, 50000, false);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 100 000, 16m/Pixel", index++), 16, 100000, false);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 200 000, 32m/Pixel", index++), 32, 200000, false);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 200 000, 64m/Pixel", index++), 64, 200000, false);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 400 000, 128m/Pixel", index++), 128, 400000, false);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 400 000, 256m/Pixel", index++), 256, 400000, false);
			// Only the last, coarsest level is built with true in the final argument.
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 800 000, 512m/Pixel", index++), 512, 800000, true);


			_sessionTimeout = 180000;
			
			index = 0;
			_supportedMapFormats = new MapFormat[2];
			_supportedMapFormats[index++] = MapFormat.JPG_FILE_FORMAT;
			_supportedMapFormats[index++] = MapFormat.ORUXMAPS_SQLITE_FORMAT;
			
		}

		private void setFranceMainland() {
			setFrance();

			_mapDisplayName = "France Mainland";
			// Appends to the base path from the constructor, so this must run once per descriptor;
			// a second call would nest the folder.
			_storagePath = String.Format("{0}\\France_Mainland", _storagePath);
			_mapAreaName = "Mainland";

			_lonUpperLeft = -0.5;
			_latUpperLeft = 45.6;
			_lonLowerRight = 0.5;
			_latLowerRight = 45.0;

			// Not used if initial value is used based on one of the following parameters
			// Highest X: Alsace: 8,2
			// Lowest Y: Bordeaux: 44.8
			_lonUpperLeftExtreme = -5.2;
			_latUpperLeftExtreme = 51.1;
			_lonLowerRightExtreme = 8.3;
			_latLowerRightExtreme = 42.3;
		}

		private void setFranceCorsica() {
			setFrance();

			_mapDisplayName = "France Corsica";
			_storagePath = String.Format("{0}\\France_Corsica", _storagePath);
			_mapAreaName = "Corsica";

			_lonUpperLeft = 9.0;
			_latUpperLeft = 42.5;
			_lonLowerRight = 9.5;
			_latLowerRight = 42.0;

			// Not used if initial value is used based on one of the following parameters
			_lonUpperLeftExtreme = 8.5;
			_latUpperLeftExtreme = 43.1;
			_lonLowerRightExtreme = 9.6;
			_latLowerRightExtreme = 41.2;
		}

		private void setFranceReunion() {
			setFrance();

			_mapDisplayName = "France Reunion";
			_storagePath = String.Format("{0}\\France_Reunion", _storagePath);
			_mapAreaName = "Reunion";

			// Reunion replaces the projection and tile template that the mainland France setup
			// sets.
			_coordinateSystem = Coordinate.CoordinateSystem.EQUIDISTANT_CYLINDRICAL_21_0;
			_uriTemplate = "http://visu-2d.geoportail.fr/geoweb/mapsouv{0}.jpg";

			_lonUpperLeft = 55.2;
			_latUpperLeft = -20.85;
			_lonLowerRight = 55.85;
			_latLowerRight = -21.4;

			// Not used if initial value is used based on one of the following parameters
			_lonUpperLeftExtreme = 55.2;
			_latUpperLeftExtreme = -20.85;
			_lonLowerRightExtreme = 55.85;
			_latLowerRightExtreme = -21.4;
		}


		/// <summary>
		/// The zone goes into the display name, the storage folder and the UTM zone used for
		/// coordinates, so each zone gets its own folder.
		/// </summary>
		private void setSpain(int zone) {
			_mapDisplayName = String.Format("Spain Mainland (UTM Zone {0})", zone);
			_storagePath = String.Format("{0}\\Spain_Mainland_UTM{1}", _storagePath, zone);
			_mapAreaName = "Mainland";

			_mapType = MapType.IBERPIX;

			_mapDatum = Coordinate.MapDatum.WGS84;
			_coordinateSystem = Coordinate.CoordinateSystem.UTM;
			_zone = zone;
			// Template slots: {0} map series, {1} UTM zone, {2} resolution value, {3} and {4} tile
			// column and row, filled by IberpixDownloader.calculateUri.
			_uriTemplate = "http://ts4.iberpix.ign.es/tileserver/n=mapa_{0};z={1};r={2};i={3};j={4}.jpg";
			

			_xPixelIn = 256;
			_yPixelIn = 256;
			_xPixelOut = 19 * _xPixelIn;
			_yPixelOut = 13 * _yPixelIn;

			
			_zoomLevels = new ZoomLevel[8];

			int index = 0;
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 25 000, 2m/Pixel", index++), 2, 25000, false);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 25 000, 4m/Pixel", index++), 4, 25000, false);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 50 000, 8m/Pixel", index++), 8, 50000, false);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 50 000, 16m/Pixel", index++), 16, 50000, false);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 200 000, 32m/Pixel", index++), 32, 200000, false);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 200 000, 64m/Pixel", index++), 64, 200000, false);
			// The scale denominator 1000000 selects a special series name in IberpixDownloader
			// instead of the computed one.
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 1 000 000, 128m/Pixel", index++), 128, 1000000, false);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 1 000 000, 256m/Pixel", index++), 256, 1000000, true);

			index = 0;
			_supportedMapFormats = new MapFormat[2];
			_supportedMapFormats[index++] = MapFormat.JPG_FILE_FORMAT;
			_supportedMapFormats[index++] = MapFormat.ORUXMAPS_SQLITE_FORMAT;
		}

		/// <summary>
		/// Default values for Spain using UTM Zone 29.
		/// </summary>
		private void setSpainMainland29() {
			setSpain(29);
			_lonUpperLeft = -5.9;
			_latUpperLeft = 42.0;
			_lonLowerRight = -4.9;
			_latLowerRight = 41.0;

			// Not used if initial value is used based on one of the following parameters
			_lonUpperLeftExtreme = -9.3;
			_latUpperLeftExtreme = 43.8;
			_lonLowerRightExtreme = -5.9;
			_latLowerRightExtreme = 36.0;
		}

		/// <summary>
		/// Default values for Spain using UTM Zone 30.
		/// </summary>
		private void setSpainMainland30() {
			setSpain(30);
			_lonUpperLeft = -3.0;
			_latUpperLeft = 42.0;
			_lonLowerRight = -2;
			_latLowerRight = 41.0;

			// Not used if initial value is used based on one of the following parameters
			_lonUpperLeftExtreme = -6.1;
			_latUpperLeftExtreme = 43.8;
			_lonLowerRightExtreme = 0.3;
			_latLowerRightExtreme = 35.8;
		}

		/// <summary>
		/// Default values for Spain using UTM Zone 31.
		/// </summary>
		private void setSpainMainland31() {
			setSpain(31);
			_lonUpperLeft = 0.0;
			_latUpperLeft = 42.0;
			_lonLowerRight = 1.0;
			_latLowerRight = 41.0;

			// Not used if initial value is used based on one of the following parameters
			_lonUpperLeftExtreme = -0.8;
			_latUpperLeftExtreme = 43.0;
			_lonLowerRightExtreme = 3.4;
			_latLowerRightExtreme = 39.8;
		}
		/// <summary>
		/// Default values for the Canary Islands using UTM Zone 28.
		/// </summary>
		private void setSpainCanarics() {
			// Zone 28 is used for the UTM coordinates. The display name, area and folder from
			// setSpain are then replaced.
			setSpain(28);
			// setSpain already appended a mainland folder, so the base path is fetched again
			// before the island folder is appended.
			_storagePath = getStoragePath();
			_mapDisplayName = "Spain Canarics";
			_mapAreaName = "Canarics";
			_storagePath = String.Format("{0}\\Spain_Canarics", _storagePath);
			_lonUpperLeft = -16.0;
			_latUpperLeft = 29;
			_lonLowerRight = -15.5;
			_latLowerRight = 28.5;

			// Not used if initial value is used based on one of the following parameters
			_lonUpperLeftExtreme = -18.2;
			_latUpperLeftExtreme = 29.5;
			_lonLowerRightExtreme = -13.4;
			_latLowerRightExtreme = 27.6;
		}
		/// <summary>
		/// Default values for the Balearic Islands using UTM Zone 31.
		/// </summary>
		private void setSpainBalearics() {
			setSpain(31);
			// Same reset as for the Canaries: drop the mainland subfolder setSpain appended.
			_storagePath = getStoragePath();
			_mapDisplayName = "Spain Balearics";
			_mapAreaName = "Balearics";
			_storagePath = String.Format("{0}\\Spain_Balearics", _storagePath);
			_lonUpperLeft = 2.5;
			_latUpperLeft = 39.9;
			_lonLowerRight = 3.0;
			_latLowerRight = 39.4;

			// Not used if initial value is used based on one of the following parameters
			_lonUpperLeftExtreme = 1.1;
			_latUpperLeftExtreme = 40.1;
			_lonLowerRightExtreme = 4.4;
			_latLowerRightExtreme = 38.6;
		}

		private void setSwitzerland()
		{
			double mercatorR0 = 6378137.0;
			// Metres per pixel at the finest level used here: R*pi / (2^15*256) ≈ 6378137*3.14159
			// / 8388608 ≈ 2.39 m. Each coarser level doubles it.
			double pixelScale0 = mercatorR0 * Math.PI / (Math.Pow(2, 15) * 256);

			// Desciption
			_mapDisplayName = "Switzerland";
			_storagePath = String.Format("{0}\\Switzerland", _storagePath);
			_mapAreaName = "Switzerland";

			// Type of map
			_mapType = MapType.GOOGLE_MAPPLUS;

			// Information on the original maps
			_mapDatum = Coordinate.MapDatum.WGS84;
			_coordinateSystem = Coordinate.CoordinateSystem.SPHERIC_MERCATOR;
			_zone = 0;
			_uriTemplate = "http://mp{4}.mapplus.ch/tydcache/tydswisstopo/{0}/{1}/{2}.jpg";

			_xPixelIn = 256;
			_yPixelIn = 256;
			_xPixelOut = 19 * _xPixelIn;
			_yPixelOut = 13 * _yPixelIn;

			_lonUpperLeft = 7.0;
			_latUpperLeft = 47.0;
			_lonLowerRight = 7.5;
			_latLowerRight = 46.5;

			// Not used if initial value is used based on one of the following parameters
			_lonUpperLeftExtreme = 5.94;
			_latUpperLeftExtreme = 47.82;
			_lonLowerRightExtreme = 10.53;
			_latLowerRightExtreme = 45.81;

			_zoomLevels = new ZoomLevel[8];

			int index = 0;
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 25 000", index++), 1 * pixelScale0, 25000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 25 000", index++), 2 * pixelScale0, 25000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 50 000", index++), 4 * pixelScale0, 50000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 100 000", index++), 8 * pixelScale0, 100000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 200 000", index++), 16 * pixelScale0, 200000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 400 000", index++), 32 * pixelScale0, 400000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 400 000", index++), 64 * pixelScale0, 400000);
			// Here only the last level passes the extra true argument; the others use the
			// four-argument constructor.
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 800 000", index++), 128 * pixelScale0, 800000, true);

			_sessionTimeout = 180000; // I've seen 60000 (60 s) too short in some cases

			index = 0;
			_supportedMapFormats = new MapFormat[3];
			_supportedMapFormats[index++] = MapFormat.JPG_FILE_FORMAT;
			_supportedMapFormats[index++] = MapFormat.ORUXMAPS_SQLITE_FORMAT;
			_supportedMapFormats[index++] = MapFormat.GALILEO_SQLITE_FORMAT;
		}

		private void setGermany()
		{
			double mercatorR0 = 6378137.0;
			double pixelScale0 = mercatorR0 * Math.PI / (Math.Pow(2, 15) * 256);

			// Desciption
			_mapDisplayName = "Germany";
			_storagePath = String.Format("{0}\\Germany", _storagePath);

			// Type of map
			_mapType = MapType.GOOGLE;
			_mapAreaName = "Germany";

			// Information on the original maps
			_mapDatum = Coordinate.MapDatum.WGS84;
			_coordinateSystem = Coordinate.CoordinateSystem.SPHERIC_MERCATOR;
			_zone = 0;
			_uriTemplate = "http://t3.outdooractive.com/portal/map/{0}/{1}/{2}.png";

			_xPixelIn = 256;
			_yPixelIn = 256;
			_xPixelOut = 19 * _xPixelIn;
			_yPixelOut = 13 * _yPixelIn;

			_lonUpperLeft = 11;
			_latUpperLeft = 47.6;
			_lonLowerRight = 11.1;
			_latLowerRight = 47.4;

			_lonUpperLeftExtreme = 5.81;
			_latUpperLeftExtreme = 54.95;
			_lonLowerRightExtreme = 15.1;
			_latLowerRightExtreme = 47.21;

			_zoomLevels = new ZoomLevel[8];

			int index = 0;
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 25 000", index++), 1 * pixelScale0, 25000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 25 000", index++), 2 * pixelScale0, 25000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 50 000", index++), 4 * pixelScale0, 50000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 100 000", index++), 8 * pixelScale0, 100000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 200 000", index++), 16 * pixelScale0, 200000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 400 000", index++), 32 * pixelScale0, 400000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 400 000", index++), 64 * pixelScale0, 400000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 800 000", index++), 128 * pixelScale0, 800000, true);


			index = 0;
			_supportedMapFormats = new MapFormat[3];
			_supportedMapFormats[index++] = MapFormat.JPG_FILE_FORMAT;
			_supportedMapFormats[index++] = MapFormat.ORUXMAPS_SQLITE_FORMAT;
			_supportedMapFormats[index++] = MapFormat.GALILEO_SQLITE_FORMAT;
		}

		private void setAustria()
		{
			double mercatorR0 = 6378137.0;
			double pixelScale0 = mercatorR0 * Math.PI / (Math.Pow(2, 15) * 256);

			// Desciption
			_mapDisplayName = "Austria";
			_storagePath = String.Format("{0}\\Austria", _storagePath);

			// Type of map
			_mapType = MapType.GOOGLE;
			_mapAreaName = "Austria";

			// Information on the original maps
			_mapDatum = Coordinate.MapDatum.WGS84;
			_coordinateSystem = Coordinate.CoordinateSystem.SPHERIC_MERCATOR;
			_zone = 0;
			// {3} comes before {0} in the file name part, so argument order and placeholder order
			// differ.
			_uriTemplate = "http://static2.bergfex.at/images/amap/{0}/{3}{0}_{1}_{2}.png";

			_xPixelIn = 256;
			_yPixelIn = 256;
			_xPixelOut = 19 * _xPixelIn;
			_yPixelOut = 13 * _yPixelIn;

			_lonUpperLeft = 12.5;
			_latUpperLeft = 47.3;
			_lonLowerRight = 13;
			_latLowerRight = 46.8;

			_lonUpperLeftExtreme = 9.437;
			_latUpperLeftExtreme = 49.039;
			_lonLowerRightExtreme = 17.283;
			_latLowerRightExtreme = 46.316;

			_zoomLevels = new ZoomLevel[4];

			// Numbering starts at 1 while slots start at 0, hence index - 1. With 2*pixelScale0 as
			// the first level, the finest level is the second one of the other Mercator maps.
			int index = 1;
			_zoomLevels[index - 1] = new ZoomLevel(index, String.Format("{0}: 1 : 25 000", index++), 2 * pixelScale0, 25000);
			_zoomLevels[index - 1] = new ZoomLevel(index, String.Format("{0}: 1 : 50 000", index++), 4 * pixelScale0, 50000);
			_zoomLevels[index - 1] = new ZoomLevel(index, String.Format("{0}: 1 : 100 000", index++), 8 * pixelScale0, 100000);
			_zoomLevels[index - 1] = new ZoomLevel(index, String.Format("{0}: 1 : 200 000", index++), 16 * pixelScale0, 200000, true);


			index = 0;
			_supportedMapFormats = new MapFormat[3];
			_supportedMapFormats[index++] = MapFormat.JPG_FILE_FORMAT;
			_supportedMapFormats[index++] = MapFormat.ORUXMAPS_SQLITE_FORMAT;
			_supportedMapFormats[index++] = MapFormat.GALILEO_SQLITE_FORMAT;
		}

		private void setAnyMap()
		{
			double mercatorR0 = 6378137.0;
			double pixelScale0 = mercatorR0 * Math.PI / (Math.Pow(2, 15) * 256);

			// Desciption
			_mapDisplayName = "Any Map: Please configure in the file Maps.xml";
			_storagePath = String.Format("{0}\\AnyMap", _storagePath);

			// Type of map
			_mapType = MapType.GOOGLE;

			// Information on the original maps
			_mapDatum = Coordinate.MapDatum.WGS84;
			_coordinateSystem = Coordinate.CoordinateSystem.SPHERIC_MERCATOR;
			_zone = 0;
			_uriTemplate = "http://anyMapServer/zoom{0}/xTile{1}/yTile{2}.jpg";

			_xPixelIn = 256;
			_yPixelIn = 256;
			_xPixelOut = 19 * _xPixelIn;
			_yPixelOut = 13 * _yPixelIn;

			_lonUpperLeft = 7.0;
			_latUpperLeft = 47.0;
			_lonLowerRight = 7.5;
			_latLowerRight = 46.5;

			// Not used if initial value is used based on one of the following parameters
			_lonUpperLeftExtreme = 5.9;
			_latUpperLeftExtreme = 47.9;
			_lonLowerRightExtreme = 10.6;
			_latLowerRightExtreme = 45.7;

			

			_zoomLevels = new ZoomLevel[8];

			int index = 0;
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 25 000?", index++), 1 * pixelScale0, 25000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 25 000?", index++), 2 * pixelScale0, 25000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 50 000?", index++), 4 * pixelScale0, 50000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 100 000?", index++), 8 * pixelScale0, 100000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 200 000?", index++), 16 * pixelScale0, 200000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 400 000?", index++), 32 * pixelScale0, 400000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 400 000?", index++), 64 * pixelScale0, 400000);
			_zoomLevels[index] = new ZoomLevel(index, String.Format("{0}: 1 : 800 000?", index++), 128 * pixelScale0, 800000, true);


			index = 0;
			_supportedMapFormats = new MapFormat[3];
			_supportedMapFormats[index++] = MapFormat.JPG_FILE_FORMAT;
			_supportedMapFormats[index++] = MapFormat.ORUXMAPS_SQLITE_FORMAT;
			_supportedMapFormats[index++] = MapFormat.GALILEO_SQLITE_FORMAT;
		}


		/// <summary>
		/// Determines the location used to store the map
		/// </summary>
		/// <returns></returns>
		private string getStoragePath()
		{
			// Checked in this order; the first folder that exists or can be created wins. If the
			// UserProfile variable is missing, the last entry becomes just "\TopoMap1.2".
			string[] driveList = {@"F:\" + DEFAULT_PATH,
			                      @"E:\" + DEFAULT_PATH,
			                      @"D:\" + DEFAULT_PATH,
			                      @"C:\" + DEFAULT_PATH,
			                      Environment.GetEnvironmentVariable("UserProfile") + @"\" + DEFAULT_PATH};

			return selectStoragePath(driveList);
		}

		/// <summary>
		/// Determines where the map shall be stored
		/// </summary>
		/// <param name="storagePathes"></param>
		/// <returns></returns>
		private string selectStoragePath(string[] storagePathes)
		{
			// Any failure in the existence check or creation moves on to the next candidate, so a
			// drive that cannot be written is skipped.
			foreach(string storagePath in storagePathes) {
				try {
					if(System.IO.Directory.Exists(storagePath)) {
						return storagePath;
					}  else {
						// The folder is created here as a side effect of choosing the path, even
						// before anything is downloaded.
						System.IO.Directory.CreateDirectory(storagePath);
						return storagePath;
					}
				} catch(Exception) {
					// If the storage path is not correct, try the next ones
					continue;
				}
			};
			
			// If all available paths fail, no storage path is available
			return null;
		}


		/// <summary>
		/// Name of the map
		/// </summary>
		public string mapDisplayName {
			get {
				return _mapDisplayName;
			}
		}

		/// <summary>
		/// Path to store the map (path to the Jpg files)
		/// </summary>
		public string storagePath {
			get {
				return _storagePath;
			}

			set {
				_storagePath = value;
			}
		}

		/// <summary>
		/// Caption of the map area
		/// </summary>
		public string mapAreaName {
			get {
				return _mapAreaName;
			}

			set {
				_mapAreaName = value;
			}
		}


		/// <summary>
		/// Left border of the map
		/// </summary>
		public double lonUpperLeft {
			get {
				return _lonUpperLeft;
			}

			set {
				_lonUpperLeft = value;
			}
		}

		/// <summary>
		/// Upper border of the map
		/// </summary>
		public double latUpperLeft {
			get {
				return _latUpperLeft;
			}

			set {
				_latUpperLeft = value;
			}
		}

		/// <summary>
		/// Right border of the map
		/// </summary>
		public double lonLowerRight {
			get {
				return _lonLowerRight;
			}

			set {
				_lonLowerRight = value;
			}
		}

		/// <summary>
		/// Lower border of the map
		/// </summary>
		public double latLowerRight {
			get {
				return _latLowerRight;
			}

			set {
				_latLowerRight = value;
			}
		}



		/// <summary>
		/// Width of the output picture (in pixel)
		/// </summary>
		public int xPixelOut {
			get {
				return _xPixelOut;
			}

			set {
				_xPixelOut = value;
			}
		}

		/// <summary>
		/// Height of the output picture (in pixel)
		/// </summary>
		public int yPixelOut {
			get {
				return _yPixelOut;
			}

			set {
				_yPixelOut = value;
			}
		}


		/// <summary>
		/// Information on the zoom levels
		/// </summary>
		public ZoomLevel[] zoomLevels {
			get {
				return _zoomLevels;
			}
		}

		/// <summary>
		/// Width of the input picture (in pixel)
		/// </summary>
		public int xPixelIn {
			get {
				return _xPixelIn;
			}
		}

		/// <summary>
		/// Height of the input picture (in pixel)
		/// </summary>
		public int yPixelIn {
			get {
				return _yPixelIn;
			}
		}

		/// <summary>
		/// Flag for download
		/// </summary>
		public bool step1Download {
			get {
				return _step1Download;
			}

			set {
				_step1Download = value;
			}
		}

		/// <summary>
		/// Flag for merge
		/// </summary>
		public bool step2Merge {
			get {
				return _step2Merge;
			}

			set {
				_step2Merge = value;
			}
		}

		/// <summary>
		/// Datum of the map
		/// </summary>
		public Coordinate.MapDatum mapDatum {
			get {
				return _mapDatum;
			}
		}

		/// <summary>
		/// Coordinate system of the map
		/// </summary>
		public Coordinate.CoordinateSystem coordinateSystem {
			get {
				return _coordinateSystem;
			}
		}

		/// <summary>
		/// Used zone when using grid systems like UTM
		/// </summary>
		public int zone {
			get {
				return _zone;
			}
		}

		/// <summary>
		/// Identifier of the map supplier
		/// </summary>
		public MapType mapType {
			get {
				return _mapType;
			}
		}

		/// <summary>
		/// Template for the URL to get the tiles
		/// </summary>
		public string uriTemplate {
			get {
				return _uriTemplate;
			}
		}

		/// <summary>
		/// Time in milliseconds before session timeout
		/// </summary>
		public int sessionTimeout {
			get {
				return _sessionTimeout;
			}
		}

		public MapFormat mapFormat {
			get {
				return _mapFormat;
			}

			set {
				_mapFormat = value;
			}
		}

		public MapFormat[] supportedMapFormats {
			get {
				return _supportedMapFormats;
			}
		}
	}   
}
