/*
 * Serializable description of one zoom level: its level number, display name, pixel size,
 * resolution and an enable flag that Map.process checks. Only enable can change after
 * construction.
 */
using System;
using System.Xml.Serialization;

namespace TopoMap
{
    [Serializable]    
	public class ZoomLevel
	{
	    private int _level;
	    private String _displayName;
	    private double _pixelSize;
        private int _resolution;
        private bool _enable;
	    
        public ZoomLevel(int level, String displayName, double pixelSize, int resolution)
        {
            _level = level;
            _displayName = displayName;
            _pixelSize = pixelSize;
            _resolution = resolution;
            // The four-argument constructor leaves the level disabled.
            _enable = false;
        }

        public ZoomLevel(int level, String displayName, double pixelSize, int resolution, bool enable)
        {
            _level = level;
            _displayName = displayName;
            _pixelSize = pixelSize;
            _resolution = resolution;
            _enable = enable;
        }

        public float getDpi()
        {
            // dpi = 2.54 * resolution / 100 / pixelSize; for example, resolution 100 and pixelSize
            // 0.0254 give 100.
            double dpi = (2.54 * _resolution / 100) / _pixelSize;
            return (float) dpi;
        }

        public int resolution
        {
            get { return _resolution; }
        }

        public double pixelSize
        {
            get { return _pixelSize; }
        }


        public int level
        {
            get { return _level; }
        }

        public String displayName
        {
            get { return _displayName; }
        }

        public bool enable
        {
            get { return _enable; }
            set { _enable = value; }
        }
    }
}
