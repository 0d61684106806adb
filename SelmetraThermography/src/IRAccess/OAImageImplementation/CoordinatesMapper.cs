using System;
using System.Drawing;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// Maps between IR sensor pixels and the IR image bitmap. The bitmap has the base size times
    /// the zoom; the IR area fills it, or in PIP mode sits centred in it with the PIP area size
    /// (without one, the base size divided by the VL-to-IR area ratio). The mapping is linear:
    /// sensor coordinates are grid intersections, and no half-pixel compensation is made here.
    /// </summary>
    public class CoordinatesMapper
    {
        private Size _irSensorSize;
        private Size _baseBitmapSize;
        private bool _pipMode;
        private Size _pipAreaSize;
        private float _vlToIRAreaRatio;
        private float _zoom = 1.0F;

        /// <summary>
        /// irSensorSize: sensor pixels; baseBitmapSize: bitmap at zoom 1; pipAreaSize: IR area
        /// in PIP mode (negative when unknown); vlToIRAreaRatio: VL area over IR area in PIP mode.
        /// </summary>
        public CoordinatesMapper(Size irSensorSize, Size baseBitmapSize, bool pipMode, Size pipAreaSize, float vlToIRAreaRatio)
        {
            _irSensorSize = irSensorSize;
            _baseBitmapSize = baseBitmapSize;
            _pipMode = pipMode;
            _pipAreaSize = pipAreaSize;
            _vlToIRAreaRatio = vlToIRAreaRatio;
        }

        /// <summary>
        /// Bitmap size at zoom 1.
        /// </summary>
        public Size GetBaseBitmapSize()
        {
            return _baseBitmapSize;
        }

        /// <summary>
        /// Current zoom.
        /// </summary>
        public float GetFractionalZoom()
        {
            return _zoom;
        }

        /// <summary>
        /// Current PIP mode.
        /// </summary>
        public bool GetPIPMode()
        {
            return _pipMode;
        }

        /// <summary>
        /// Switches PIP mode and zoom.
        /// </summary>
        public void ChangeMode(bool pipMode, float zoom)
        {
            _pipMode = pipMode;
            _zoom = zoom;
        }

        /// <summary>
        /// True when the bitmap zoomed by zoom has at least one pixel each way and the sensor is
        /// not empty; a fractional zoom passes only when allowFractionalZoom is set.
        /// </summary>
        public bool IsValidBitmapSizeAndZoomCombination(Size bitmapSize, float zoom, bool allowFractionalZoom)
        {
            if ((zoom <= 0.0F) || (!allowFractionalZoom && (zoom != (float)Math.Floor(zoom))))
            {
                return false;
            }
            return (bitmapSize.Width * zoom >= 1.0F) && (bitmapSize.Height * zoom >= 1.0F)
                && (_irSensorSize.Width > 0) && (_irSensorSize.Height > 0);
        }

        /// <summary>
        /// The IR area on the bitmap at the current mode and zoom.
        /// </summary>
        public Rectangle GetIRAreaLocationOnBitmap()
        {
            RectangleF area = GetIRArea();
            return Rectangle.Round(area);
        }

        /// <summary>
        /// Maps bitmap points on the IR area to the sensor pixels under them, in place; points
        /// off the IR area stay as they are. Returns how many were mapped.
        /// </summary>
        public long MapIRImageBitmapPointsIntoIRSensorPoints(Point[] points)
        {
            RectangleF area = GetIRArea();
            long mapped = 0;
            for (int i = 0; i < points.Length; ++i)
            {
                if ((points[i].X >= area.Left) && (points[i].X < area.Right) && (points[i].Y >= area.Top) && (points[i].Y < area.Bottom))
                {
                    points[i] = new Point((int)Math.Floor((points[i].X - area.X) * _irSensorSize.Width / area.Width),
                                          (int)Math.Floor((points[i].Y - area.Y) * _irSensorSize.Height / area.Height));
                    ++mapped;
                }
            }
            return mapped;
        }

        /// <summary>
        /// Maps sensor points to the first bitmap pixel of each, in place. Returns how many were
        /// mapped (0 with an empty sensor).
        /// </summary>
        public long MapIRSensorPointsIntoIRImageBitmapPoints(Point[] points)
        {
            if ((_irSensorSize.Width <= 0) || (_irSensorSize.Height <= 0))
            {
                return 0;
            }
            RectangleF area = GetIRArea();
            for (int i = 0; i < points.Length; ++i)
            {
                points[i] = SensorToBitmap(points[i], area);
            }
            return points.Length;
        }

        /// <summary>
        /// Maps sensor rectangles to bitmap rectangles corner by corner, in place (a negative
        /// width or height stays negative). Returns how many were mapped.
        /// </summary>
        public long MapIRSensorRectsIntoIRImageBitmapRects(Rectangle[] rects)
        {
            if ((_irSensorSize.Width <= 0) || (_irSensorSize.Height <= 0))
            {
                return 0;
            }
            RectangleF area = GetIRArea();
            for (int i = 0; i < rects.Length; ++i)
            {
                Point topLeft = SensorToBitmap(new Point(rects[i].Left, rects[i].Top), area);
                Point bottomRight = SensorToBitmap(new Point(rects[i].Right, rects[i].Bottom), area);
                rects[i] = new Rectangle(topLeft.X, topLeft.Y, bottomRight.X - topLeft.X, bottomRight.Y - topLeft.Y);
            }
            return rects.Length;
        }

        /// <summary>
        /// Rounded up (past float noise), so that mapping the result back gives the same sensor
        /// pixel.
        /// </summary>
        private Point SensorToBitmap(Point sensorPoint, RectangleF area)
        {
            const double noise = 0.0001;
            return new Point((int)Math.Ceiling(area.X + (double)sensorPoint.X * area.Width / _irSensorSize.Width - noise),
                             (int)Math.Ceiling(area.Y + (double)sensorPoint.Y * area.Height / _irSensorSize.Height - noise));
        }

        private RectangleF GetIRArea()
        {
            SizeF bitmap = new SizeF(_baseBitmapSize.Width * _zoom, _baseBitmapSize.Height * _zoom);
            if (!_pipMode)
            {
                return new RectangleF(PointF.Empty, bitmap);
            }
            SizeF area;
            if ((_pipAreaSize.Width > 0) && (_pipAreaSize.Height > 0))
            {
                area = new SizeF(_pipAreaSize.Width * _zoom, _pipAreaSize.Height * _zoom);
            }
            else
            {
                area = new SizeF(bitmap.Width / _vlToIRAreaRatio, bitmap.Height / _vlToIRAreaRatio);
            }
            return new RectangleF((bitmap.Width - area.Width) / 2.0F, (bitmap.Height - area.Height) / 2.0F, area.Width, area.Height);
        }
    }
}
