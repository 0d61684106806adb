using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

using Selmetra.Thermography.IRAccess.Interfaces;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// The sensor pixels a marker covers, as raster lines: per sensor row that the marker touches,
    /// the sensor columns it covers there. Rows it misses are left out.
    /// GetFirstRasterLine starts over at the first line; MoveNext steps on and is false past the
    /// last line; GetNextRasterLine gives the line stepped to (null past the last).
    /// </summary>
    public class RasterizedIRMarkerIterator_Implementation : IRasterizedIRMarkerIterator
    {
        private List<int> _rowIndices = new List<int>();
        private List<int[]> _rasterLines = new List<int[]>();
        private Rectangle _overlap = Rectangle.Empty;
        private int _currentLine;

        /// <summary>
        /// Rasterizes a box given by grid intersections: every pixel from Left to Right and from
        /// Top to Bottom, both ends included (a zero-size box is one pixel).
        /// </summary>
        public void Init(Rectangle sensorRect)
        {
            Clear();
            for (int y = sensorRect.Top; y <= sensorRect.Bottom; ++y)
            {
                int[] line = new int[sensorRect.Width + 1];
                for (int x = 0; x < line.Length; ++x)
                {
                    line[x] = sensorRect.Left + x;
                }
                AddLine(y, line);
            }
            if (_rasterLines.Count > 0)
            {
                _overlap = sensorRect;
            }
        }

        /// <summary>
        /// Rasterizes a sensor-sized bitmap on which the marker is drawn: the pixels whose colour
        /// is markerArgb.
        /// </summary>
        public void Init(Bitmap markerBitmap, int markerArgb)
        {
            Clear();
            Rectangle bounds = new Rectangle(0, 0, markerBitmap.Width, markerBitmap.Height);
            BitmapData data = markerBitmap.LockBits(bounds, ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
            try
            {
                int[] row = new int[bounds.Width];
                int left = int.MaxValue, right = int.MinValue;
                List<int> columns = new List<int>();
                for (int y = 0; y < bounds.Height; ++y)
                {
                    // Rows are addressed through Stride, which may pad each row.
                    Marshal.Copy(IntPtr.Add(data.Scan0, y * data.Stride), row, 0, row.Length);
                    columns.Clear();
                    for (int x = 0; x < row.Length; ++x)
                    {
                        if (row[x] == markerArgb)
                        {
                            columns.Add(x);
                        }
                    }
                    if (columns.Count > 0)
                    {
                        left = Math.Min(left, columns[0]);
                        right = Math.Max(right, columns[columns.Count - 1]);
                        AddLine(y, columns.ToArray());
                    }
                }
                if (_rasterLines.Count > 0)
                {
                    // The same grid-intersection extents as the marker's bounding box.
                    _overlap = Rectangle.FromLTRB(left, _rowIndices[0], right, _rowIndices[_rowIndices.Count - 1]);
                }
            }
            finally
            {
                markerBitmap.UnlockBits(data);
            }
        }

        #region IRasterizedIRMarkerIterator
        /// <summary>
        /// Number of raster lines (sensor rows the marker touches).
        /// </summary>
        public int RasterLineCount
        {
            get { return _rasterLines.Count; }
        }

        /// <summary>
        /// Extents of the covered pixels as grid intersections (Right and Bottom are the last
        /// covered column and row).
        /// </summary>
        public Rectangle IRSensorAreaOverlap
        {
            get { return _overlap; }
        }

        /// <summary>
        /// Starts over and gives the first line, or null when there is none.
        /// </summary>
        public int[] GetFirstRasterLine(out int rowIndex)
        {
            _currentLine = 0;
            return GetNextRasterLine(out rowIndex);
        }

        /// <summary>
        /// The line MoveNext stepped to, or null (rowIndex -1) past the last.
        /// </summary>
        public int[] GetNextRasterLine(out int rowIndex)
        {
            if (_currentLine < _rasterLines.Count)
            {
                rowIndex = _rowIndices[_currentLine];
                return _rasterLines[_currentLine];
            }
            rowIndex = -1;
            return null;
        }

        /// <summary>
        /// Steps to the next line; false when there is none.
        /// </summary>
        public bool MoveNext()
        {
            if (_currentLine < _rasterLines.Count)
            {
                ++_currentLine;
            }
            return (_currentLine < _rasterLines.Count);
        }
        #endregion

        private void Clear()
        {
            _rowIndices.Clear();
            _rasterLines.Clear();
            _overlap = Rectangle.Empty;
            _currentLine = 0;
        }

        private void AddLine(int rowIndex, int[] columns)
        {
            _rowIndices.Add(rowIndex);
            _rasterLines.Add(columns);
        }
    }
}
