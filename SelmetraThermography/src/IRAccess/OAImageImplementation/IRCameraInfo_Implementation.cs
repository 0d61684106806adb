/*
 * Exposes camera details stored in a THERMAL_IMAGER_INFO_DATA_GPB message through the IRCameraInfo
 * interface. New keeps a reference to the message and to the parent IRImg. Each property reads the
 * message on every call, and a few also ask the parent for a model-specific sensor size or lens
 * hints. Missing or malformed values turn into fallbacks such as an empty string, a (-1, -1) size
 * or DateTime.MaxValue, while lens types and add-on lens data are fixed placeholders.
 */
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using System;
using System.Linq;
using System.Text;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// IRCameraInfo_Gpb - all loaded from GPB File
    /// </summary>
    public class IRCameraInfo_Implementation : IRCameraInfo
    {
        private THERMAL_IMAGER_INFO_DATA_GPB _srcBuffer = null;
        private IRImg _irImageImplementation = null;
        /// <summary>
        /// A null message gives a null result, so callers must check before use; parent is stored
        /// as given and is read by IRSensorSize and IRLensDescription.
        /// </summary>
        public static IRCameraInfo_Implementation New(THERMAL_IMAGER_INFO_DATA_GPB srcData, IRImg parent)
        {
            IRCameraInfo_Implementation newIRCameraInfo = null;
            if (srcData != null)
            {
                newIRCameraInfo = new IRCameraInfo_Implementation(parent);
                newIRCameraInfo.LoadFrom(srcData);
            }
            return newIRCameraInfo;
        }
        private IRCameraInfo_Implementation(IRImg parent)
        {
            this._irImageImplementation = parent;
        }

        #region LOADSET

        private bool LoadFrom(THERMAL_IMAGER_INFO_DATA_GPB dataBuffer)
        {
            this._srcBuffer = dataBuffer;
            return true;
        }

        #endregion

        #region IRCameraInfo implementation
        public IRImg IRImage
        {
            get
            {
                // Always null; the parent image passed to New is not exposed here.
                return null;
            }
        }

        public System.Drawing.Size IRSensorSize
        {
            // The parent's model size wins only when it is wider than the stored width, for
            // example a model size of 640 × 480 against a stored 320 × 240; otherwise the stored
            // width and height are used.
            get
            {
                // For certain Athena/Zeus models, the IR Sensor Size is different from the
                // existing data.  It has been hardcoded for these model names in IRImageInfo.
                // Check to see if we have a hardcoded size for the model and use it.
                if (this._irImageImplementation.ModelIRSensorSize.Width > this._srcBuffer.irSensorWidth)
                {
                    return this._irImageImplementation.ModelIRSensorSize;
                }

                return new System.Drawing.Size(_srcBuffer.irSensorWidth, _srcBuffer.irSensorHeight);
            }
        }

        public System.Drawing.Size VLSensorSize
        {
            get
            {
                // A zero in either dimension means no visible-light sensor is described, and (-1,
                // -1) is returned.
                if ((this._srcBuffer.vlSensorWidth == 0) || (this._srcBuffer.vlSensorHeight == 0))
                    return new System.Drawing.Size(-1, -1);
                return new System.Drawing.Size(this._srcBuffer.vlSensorWidth, this._srcBuffer.vlSensorHeight);
            }
        }

        public string ModelName
        {
            get
            {
                try
                {
                    // With no model name, the part of the serial number before its first '-' is
                    // used, so "ABC-1234" gives "ABC". A serial without '-' makes Substring throw,
                    // as does a null serial, and both end in the catch with an empty string.
                    if (string.IsNullOrEmpty(this._srcBuffer.modelName32Chars) || (this._srcBuffer.modelName32Chars.Length == 0))
                    {
                        string serialNumber = this._srcBuffer.cameraSerialNumber32Chars;
                        serialNumber = serialNumber.Substring(0, serialNumber.IndexOf("-"));
                        return serialNumber;
                    }

                    return this._srcBuffer.modelName32Chars;
                }
                catch { }
                return string.Empty;
            }
        }

        public string CompanyName
        {
            get
            {
                if (this._srcBuffer.companyName32Chars != null)
                    return this._srcBuffer.companyName32Chars;
                return string.Empty;
            }
        }

        public string SerialNumber
        {
            get
            {
                if (this._srcBuffer.cameraSerialNumber32Chars != null)
                    return this._srcBuffer.cameraSerialNumber32Chars;
                return string.Empty;
            }
        }

        public string OCASoftwareVersion
        {
            get
            {
                return VersionToString(this._srcBuffer.softwareVersion);
            }
        }

        /// <summary>
        /// Each part is formatted without padding, so versions 2, 10 and 3 give "2.10.3".
        /// </summary>
        private string VersionToString(VERSION_DATA_VGPB v)
        {
            int major = v.versionMajor;
            int mid = v.versionMid;
            int minor = v.versionMin;
            System.Text.StringBuilder sb = new StringBuilder();
            sb.Append(major.ToString("0"));
            sb.Append(".");
            sb.Append(mid.ToString("0"));
            sb.Append(".");
            sb.Append(minor.ToString("0"));
            return sb.ToString();
        }

        public string DSPSoftwareVersion
        {
            get
            {
                // NOTE: At this time (2014-03-25) there is no DSP firmware code, so we 
                // just return the Camera (OCA) Software Version, independent of Family.
                return OCASoftwareVersion;
            }
        }

        public string IRLensDescription
        {
            get
            {
                string description = string.Empty;
                // Only this family gets a description, and only when the parent implements
                // IRImageCommonAttributes; every other case returns an empty string.
                if (IRCameraFamily == IR_CAMERA_FAMILY.IR_CAMERA_FAMILY_DbNemesis_Athena_Zeus)
                {   
                    IRImageCommonAttributes irii = this._irImageImplementation as IRImageCommonAttributes;
                    if (irii != null)
                    {
                        System.Drawing.Size pipScreenSize = irii.FSModeFOVWindowSize;
                        // The choice rests on the width of FSModeFOVWindowSize: under 300 gives
                        // the tele description, over 700 gives the wide one only if PIP mode is
                        // not supported, and 300 to 700 gives none.
                        if (pipScreenSize.Width < 300) 
                            description = "SELVEVO-LENS/TELE2";
                        else if (pipScreenSize.Width > 700 
                            && !this._irImageImplementation.IsPIPModeSupported
                            )
                            description = "SELVEVO-LENS/WIDE2";
                    }

                }
                
                return description;
            }
        }

        public string IRLensSerialNumber
        {
            get
            {
                return string.Empty;
            }
        }

        public IR_LENS_TYPE IRLensType
        {
            get
            {
                // Lens type, lens serial number and all add-on lens values are constants: an
                // undefined type or an empty string.
                return IR_LENS_TYPE.IR_LENS_TYPE_INVALID_UNDEFINED;
            }
        }

        public IR_CAMERA_FAMILY IRCameraFamily
        {
            get
            {
                // The stored number is cast directly, so a value with no matching enum member
                // comes back as a bare number.
                return (IR_CAMERA_FAMILY)this._srcBuffer.cameraFamily;
            }
        }

        public System.Drawing.Size IRCameraScreenSize
        {
            get
            {
                // Fixed at 640 × 480, whatever the stored data says.
                return new System.Drawing.Size(640, 480);
            }
        }

        public System.DateTime CalibrationDate
        {
            get
            {
                try
                {
                    int calibrationYear = this._srcBuffer.cameraCalibrationDate.calibrationYear4Digits;
                    int calibrationMonth = this._srcBuffer.cameraCalibrationDate.calibrationMonth;
                    int calibrationDay = this._srcBuffer.cameraCalibrationDate.calibrationDay;
                    // An impossible date such as month 0 makes the DateTime constructor throw, as
                    // does a missing calibration date object; both return DateTime.MaxValue.
                    return new DateTime(calibrationYear, calibrationMonth, calibrationDay);
                }
                catch { }
                return DateTime.MaxValue;
            }
        }


        public int CalibrationRun
        {
            get
            {
                // Unlike CalibrationDate this has no catch, so a missing calibration date object
                // throws NullReferenceException here.
                return this._srcBuffer.cameraCalibrationDate.calibrationRun;
            }
        }


        public IR_LENS_TYPE AddOnIRLensType
        {
            get
            {
                return IR_LENS_TYPE.IR_LENS_TYPE_INVALID_UNDEFINED;
            }
        }

        public string AddOnIRLensDescription
        {
            get
            {
                return string.Empty;
            }
        }

        public string AddOnIRLensSerialNumber
        {
            get
            {
                return string.Empty;
            }
        }

        #endregion

    }
}
