using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;

using Selmetra.Thermography.IRAccess.ProtocolBuffers;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// The movie side of an image: its frame map ("MovieFrameData"/"FrameMap", as
    /// MatroskaFileLoader stores it), frame rate, file and per-frame VL metadata.
    /// </summary>
    public class Movie_Implementation : IDisposable
    {
        private string _fileName;
        private Dictionary<string, object> _sourceData;
        private IRImg _image;

        /// <summary>
        /// The movie of the image loaded from fileName, over the image's data dictionary.
        /// </summary>
        public static Movie_Implementation New(string fileName, ref Dictionary<string, object> sourceData, IRImg image)
        {
            Movie_Implementation ret = new Movie_Implementation();
            ret._fileName = fileName ?? string.Empty;
            ret._sourceData = sourceData;
            ret._image = image;
            return ret;
        }

        /// <summary>
        /// Drops the references to the image and its data.
        /// </summary>
        public void Dispose()
        {
            _sourceData = null;
            _image = null;
        }

        /// <summary>
        /// The movie's largest thumbnail as PNG bytes, or null when it has none;
        /// nativeMovieDimensions receives the size of the movie's IR frames.
        /// </summary>
        public byte[] GetMovieBlob(ref Size nativeMovieDimensions)
        {
            if ((_image != null) && (_image.CameraInfo != null))
            {
                nativeMovieDimensions = _image.CameraInfo.IRSensorSize;
            }
            object thumbnails = null;
            _sourceData.TryGetValue("Thumbnails", out thumbnails);
            Dictionary<string, object> thumbnailDict = thumbnails as Dictionary<string, object>;
            if (thumbnailDict == null)
            {
                return null;
            }
            Image largest = null;
            foreach (object thumbnail in thumbnailDict.Values)
            {
                // IS2 files load thumbnails as JPEG bytes, IS3 files and rebuilt ones as bitmaps.
                Image candidate = thumbnail as Image;
                byte[] bytes = thumbnail as byte[];
                if ((candidate == null) && (bytes != null))
                {
                    candidate = Image.FromStream(new MemoryStream(bytes));
                }
                if ((candidate != null) && ((largest == null) || (candidate.Width * candidate.Height > largest.Width * largest.Height)))
                {
                    largest = candidate;
                }
            }
            if (largest == null)
            {
                return null;
            }
            using (MemoryStream png = new MemoryStream())
            {
                largest.Save(png, ImageFormat.Png);
                return png.ToArray();
            }
        }

        /// <summary>
        /// Overlay frames of a movie frame. The file formats hold no overlay frames, so there are
        /// none: null.
        /// </summary>
        public IImageFrame[] GetOverlays(int frameIndex, OverlayFrameChoice frameChoice, Rectangle displayRect, TEMP_UNIT units)
        {
            return null;
        }

        /// <summary>
        /// Overlay frames of a movie frame into frameArray; false (and null) as the file formats
        /// hold none.
        /// </summary>
        public bool GetOverlays(int frameIndex, OverlayFrameChoice frameChoice, Rectangle displayRect, ref IImageFrame[] frameArray, TEMP_UNIT units)
        {
            frameArray = GetOverlays(frameIndex, frameChoice, displayRect, units);
            return (frameArray != null);
        }

        /// <summary>
        /// One entry per IR frame, or null when the dictionary holds no frame map.
        /// </summary>
        public FrameMapEntry[] GetFrameMap()
        {
            object movieFrameData = null;
            object frameMap = null;
            _sourceData.TryGetValue("MovieFrameData", out movieFrameData);
            Dictionary<string, object> movieFrameDataDict = movieFrameData as Dictionary<string, object>;
            if (movieFrameDataDict != null)
            {
                movieFrameDataDict.TryGetValue("FrameMap", out frameMap);
            }
            return frameMap as FrameMapEntry[];
        }

        /// <summary>
        /// Frames per second from the first and last frame times (rounded), or 0 with fewer than
        /// two timed frames.
        /// </summary>
        public int GetFramesPerSecond()
        {
            FrameMapEntry[] frameMap = GetFrameMap();
            if ((frameMap == null) || (frameMap.Length < 2))
            {
                return 0;
            }
            FrameMapEntry_Implementation first = frameMap[0] as FrameMapEntry_Implementation;
            FrameMapEntry_Implementation last = frameMap[frameMap.Length - 1] as FrameMapEntry_Implementation;
            if ((first == null) || (last == null) || (last.GetMSReading() <= first.GetMSReading()))
            {
                return 0;
            }
            return (int)Math.Round((frameMap.Length - 1) * 1000.0 / (last.GetMSReading() - first.GetMSReading()));
        }

        /// <summary>
        /// The kind of file the movie was read from, by its extension.
        /// </summary>
        public FILE_TYPE GetFileType()
        {
            string extension = Path.GetExtension(_fileName).ToUpperInvariant();
            if (extension == ".IS2")
            {
                return FILE_TYPE.FILE_TYPE_IS2;
            }
            if ((extension == ".IS3") || (extension == ".MKV"))
            {
                return FILE_TYPE.FILE_TYPE_IS3;
            }
            return FILE_TYPE.FILE_TYPE_NOTVALID;
        }

        /// <summary>
        /// The file the movie was loaded from.
        /// </summary>
        public string GetMovieFileName()
        {
            return _fileName;
        }

        /// <summary>
        /// VL metadata of a frame, from the frame's dataset; null when it holds none.
        /// </summary>
        public VL_IMAGE_METADATA_VGPB GetControlImageMetaDataForSingleFrame(int frameIndex)
        {
            return DictionaryBufferHelpers.GetControlImageMetaDataForSingleFrame(frameIndex, _sourceData);
        }
    }
}
