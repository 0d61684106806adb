/*
 * Reads wireless meter data out of a WIRELESS_FWCS_HEADER_VGPB message. New keeps the message.
 * GetDeviceInfoList turns its device entries into SelmetraWirelessDeviceInfo_Object items, and
 * GetMeasurementList picks one reading per device at or before a given frame. The counts in the
 * message and the real array lengths can differ, so both lists are bounded by the smaller of the
 * two. The two child classes hold the values and reformat the raw device and measurement strings
 * for display.
 */
using Selmetra.Thermography.IRAccess.ProtocolBuffers;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    /// <summary>
    /// SelmetraWirelessMeterData_Implementation - all loaded from GPB File
    /// </summary>
    public class SelmetraWirelessMeterData_Implementation : ISelmetraWirelessMeterData
    {
        private WIRELESS_FWCS_HEADER_VGPB _srcBuffer = null;
        /// <summary>
        /// A null message yields null, so callers must check the result before reading counts or
        /// lists.
        /// </summary>
        public static SelmetraWirelessMeterData_Implementation New(WIRELESS_FWCS_HEADER_VGPB srcData)
        {
            SelmetraWirelessMeterData_Implementation newFWMD = null;
            if (srcData != null)
            {
                newFWMD = new SelmetraWirelessMeterData_Implementation();
                newFWMD.LoadFrom(srcData);
            }
            return newFWMD;
        }

        #region LOADSET

        private bool LoadFrom(WIRELESS_FWCS_HEADER_VGPB dataBuffer)
        {
            this._srcBuffer = dataBuffer;
            return true;
        }

        #endregion

        #region ISelmetraWirelessMeterData implementation

        /// <summary>
        /// These counts come straight from the message and may exceed what the arrays actually
        /// hold.
        /// </summary>
        public int DeviceInfoCount
        {
            get { return this._srcBuffer.numDevices; }
        }
        public int MeasurementCount
        {
            get { return this._srcBuffer.numRecords; }
        }
        /// <summary>
        /// Returns null, not an empty array, when numDevices is zero or less; with a positive count
        /// but no array it returns an empty array.
        /// </summary>
        public SelmetraWirelessDeviceInfo[] GetDeviceInfoList()
        {
            SelmetraWirelessDeviceInfo_Object[] deviceInfoList = null;
            if (this._srcBuffer.numDevices > 0)
            {
                // The smaller of the declared count and the array length bounds the loop, so
                // numDevices 5 with 3 entries gives 3 items.
                int deviceCount = this._srcBuffer.deviceInfoArray == null
                    ? 0
                    : Math.Min(this._srcBuffer.numDevices, this._srcBuffer.deviceInfoArray.Count());
                deviceInfoList = new SelmetraWirelessDeviceInfo_Object[deviceCount];
                for (int i = 0; i < deviceCount; i++)
                {
                    SelmetraWirelessDeviceInfo_Object wdi = new
                        SelmetraWirelessDeviceInfo_Object(this._srcBuffer.deviceInfoArray[i].deviceNumber,
                                                       this._srcBuffer.deviceInfoArray[i].deviceInfo,
                                                       this._srcBuffer.deviceInfoArray[i].deviceUserString,
                                                       0); // HACK to support the InitFWCSOpt.DeviceDisplaySaveMode
                    deviceInfoList[i] = wdi;
                }
            }
            return deviceInfoList;
        }
        /// <summary>
        /// Always returns an array, which is empty when no record qualifies.
        /// </summary>
        public SelmetraWirelessMeterMeasurement[] GetMeasurementList(int frameNumber)
        {
            Dictionary<int, SelmetraWirelessMeterMeasurement_Object> keyedMeasurements = new Dictionary<int, SelmetraWirelessMeterMeasurement_Object>();
            if (this._srcBuffer.numRecords > 0)
            {
                int recordCount = this._srcBuffer.dataRecordArray == null
                    ? 0
                    : Math.Min(this._srcBuffer.numRecords, this._srcBuffer.dataRecordArray.Count());
                for (int i = 0; i < recordCount; i++)
                {
                    // Records with a frame after frameNumber are skipped; among the rest, array
                    // order decides, and a later entry replaces an earlier one for the same
                    // device. With records (device 1, frame 0), (device 2, frame 1), (device 1,
                    // frame 2), frameNumber 1 gives device 1's frame-0 and device 2's readings,
                    // and frameNumber 2 gives device 1's frame-2 reading instead.
                    if (this._srcBuffer.dataRecordArray[i].frameIndex <= frameNumber)
                    {
                        SelmetraWirelessMeterMeasurement_Object wmm = new
                            SelmetraWirelessMeterMeasurement_Object(this._srcBuffer.dataRecordArray[i].deviceNumber,
                                                                this._srcBuffer.dataRecordArray[i].recordOffset_ms,
                                                                this._srcBuffer.dataRecordArray[i].frameIndex,
                                                                this._srcBuffer.dataRecordArray[i].measurement);
                        if (keyedMeasurements.ContainsKey(this._srcBuffer.dataRecordArray[i].deviceNumber))
                            keyedMeasurements[this._srcBuffer.dataRecordArray[i].deviceNumber] = wmm;
                        else
                            keyedMeasurements.Add(this._srcBuffer.dataRecordArray[i].deviceNumber, wmm);
                    }
                }
            }
            return keyedMeasurements.Values.ToArray<SelmetraWirelessMeterMeasurement_Object>();
        }

        #endregion
    }

    #region Child Classes - Flukewireless...

    public class SelmetraWirelessDeviceInfo_Object : SelmetraWirelessDeviceInfo
    {
        int _deviceNumber = 0;
        string _deviceInfo = string.Empty;
        string _deviceUserString = string.Empty;
        int _deviceDisplaySaveMode = 0;
        /// <summary>
        /// Stores the values as given; GetDeviceInfoList always passes 0 as the display-save mode.
        /// </summary>
        public SelmetraWirelessDeviceInfo_Object(int deviceNumber, string deviceInfo, string deviceUserString, int deviceDisplaySaveMode) 
        {
            this._deviceNumber = deviceNumber;
            this._deviceInfo = deviceInfo;
            this._deviceUserString = deviceUserString;
            this._deviceDisplaySaveMode = deviceDisplaySaveMode;
        }
        #region Implement SelmetraWirelessDeviceInfo
        public int DeviceNumber
        { get { return this._deviceNumber; } }
        public string DeviceInfo
        { get { return this._deviceInfo; } }
        public string DeviceUserString
        { get {
                // For devices like "SELMETRA 289,14370065(15:52:39),1.58K,Min:17.7˚F".
                // DeviceInfo captures the full "SELMETRA 289,14370065(15:52:39),1.58K,Min:17.7˚F".
                // DeviceUserString returns just the "289" part.
                char[] separators = { ',' };
                // Takes the first comma-separated field of DeviceInfo and removes the prefix
                // passed to Replace; with no comma the whole string is used, so a device string
                // made of that prefix and "87" gives "87". A null DeviceInfo makes Split throw.
                string[] split = this._deviceInfo.Split(separators);
                if (split.Length > 0)
                    return split[0].Replace("SELMETRA ", "");
                return this._deviceUserString; 
            } 
        }
        public int DeviceDisplaySaveMode
        { get { return this._deviceDisplaySaveMode; } }
        #endregion
    }

    public class SelmetraWirelessMeterMeasurement_Object : SelmetraWirelessMeterMeasurement
    {
        int _deviceNumber = 0;
        int _msReading = 0;
        int _frameIndex = 0;
        string _fullMeasurementString = string.Empty;
        public SelmetraWirelessMeterMeasurement_Object(int deviceNumber, int msReading, int frameIndex, string fullMeasurementString)
        {
            this._deviceNumber = deviceNumber;
            this._msReading = msReading;
            this._frameIndex = frameIndex;
            this._fullMeasurementString = fullMeasurementString;
        }
        #region Implement SelmetraWirelessMeterMeasurement
        public int DeviceNumber
        { get { return this._deviceNumber; } }
        public int MSReading
        { get { return this._msReading; } }
        public int FrameIndex
        { get { return this._frameIndex; } }
        public string FullMeasurementString
        { get { return this._fullMeasurementString; } }
        /// <summary>
        /// Rebuilds a fixed-column measurement string with single spaces. Each loop pass handles
        /// one field, selected by propIndex, and moves i by that field's width; a string shorter
        /// than the layout makes an index throw IndexOutOfRangeException.
        /// </summary>
        public string PrettifiedMeasurementString
        {
            get
            {
                StringBuilder resultsbuilder = new StringBuilder();
                // An empty string gives an empty result.
                if (this._fullMeasurementString.Length > 0)
                {
                    // cycle through the measurement string and skip over the spaces between properties
                    // and only leave a single space between the output.
                    int propIndex = 0;
                    for (int i = 0; i < (this._fullMeasurementString.Length); propIndex++)
                    {
                        switch (propIndex)
                        {
                            // continue leaves i at 0, so the leading space itself is copied as the
                            // first of the next six characters.
                            case 0:
                                // a string that does not start with a space is returned unchanged
                                if (' ' == this._fullMeasurementString[i])
                                    continue;
                                else
                                    return this._fullMeasurementString;
                            case 1:
                                // Columns 0 to 5 are copied unchanged, then one space is added.
                                for (int j = 0; j < 6; j++)
                                {
                                    resultsbuilder.Append(this._fullMeasurementString[i]);
                                    i++;
                                }
                                resultsbuilder.Append(' ');
                                break;
                            case 2:
                                // Column 6 is copied as is, space or not.
                                resultsbuilder.Append(this._fullMeasurementString[i]);
                                i++;
                                break;
                            // Columns 7 to 10: a case-insensitive "DEGF" or "DEGC" becomes '°'
                            // plus its original fourth letter, so "degc" gives "°c"; any other
                            // four characters are copied without their spaces. Both branches
                            // consume four characters.
                            case 3:                     // Main measurement float number and "degree"
                                // "DEGF" and "DEGC" are special cases that require a '°', and don't require
                                // spaces inserted.
                                if (String.Compare(this._fullMeasurementString, i, "DEGF", 0, 4, true) == 0 ||
                                    String.Compare(this._fullMeasurementString, i, "DEGC", 0, 4, true) == 0
                                    )
                                {
                                    resultsbuilder.Append('°');
                                    i += 3; // skip past the rest of the 'degree'
                                    resultsbuilder.Append(this._fullMeasurementString[i]);
                                    i++;
                                }
                                else
                                {
                                    for (int j = 0; j < 4; j++)
                                    {
                                        if (' ' != this._fullMeasurementString[i])
                                            resultsbuilder.Append(this._fullMeasurementString[i]);

                                        i++;
                                    }
                                }
                                break;
                            case 4:
                                // Columns 11 and 12 are upper-cased with spaces dropped, then a
                                // space is added.
                                for (int j = 0; j < 2; j++)
                                {
                                    if (' ' != this._fullMeasurementString[i])
                                        resultsbuilder.Append(char.ToUpper(this._fullMeasurementString[i]));

                                    i++;
                                }
                                resultsbuilder.Append(' ');
                                break;
                            case 5:
                                // Column 13 is copied, with a trailing space, only when it is not
                                // blank.
                                if (' ' != this._fullMeasurementString[i])
                                {
                                    resultsbuilder.Append(this._fullMeasurementString[i]);
                                    resultsbuilder.Append(' ');
                                }
                                i++;    // Skip past SOH
                                break;
                            case 6:
                                // If column 14 is not blank, columns 14 and 15 are copied; a blank
                                // column 14 is skipped on its own.
                                if (' ' != this._fullMeasurementString[i])
                                {
                                    for (int j = 0; j < 2; j++)
                                    {
                                        resultsbuilder.Append(this._fullMeasurementString[i]);
                                        i++;
                                    }
                                }
                                else
                                    i++;
                                break;
                            default:
                                // From the eighth pass on, every remaining character is skipped,
                                // so the output never uses more than the first 16 columns.
                                i++;
                                break;
                        }
                    }
                }
                return resultsbuilder.ToString();
            }
        }
        #endregion
    }
    #endregion
}
