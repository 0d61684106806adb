/*
 * Keeps one process-wide list of GEVCamera entries, keyed by CameraSerial. Adding, removing,
 * updating, pruning, lookup and snapshot methods all lock on the list object itself, so they run
 * one at a time. Instance returns that same live collection without taking the lock.
 * getCloneOfAvailableGEVCameras instead gives callers a new collection that holds the same camera
 * objects.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using Selmetra.Thermography.GigE;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    public static class AvailableGEVCameras
    {
        private static Collection<GEVCamera> _availableGEVCameras = new Collection<GEVCamera>();

        public static Collection<GEVCamera> Instance
        {
            get { return _availableGEVCameras; }
        }

        /// <summary>
        /// Compares with string == (ordinal). If the serial is already present, the new object is
        /// dropped and the existing entry keeps its old Device and TimeStamp.
        /// </summary>
        public static void Add(GEVCamera addGEVDevice)
        {
            lock (_availableGEVCameras)
            {
                bool seeIfIsAlreadyThere = false;
                foreach (GEVCamera tempItem in _availableGEVCameras)
                {
                    if (tempItem.CameraSerial == addGEVDevice.CameraSerial)
                    {
                        seeIfIsAlreadyThere = true;
                        break;
                    }
                }

                //test to see if item is already in list before adding it.
                if( !seeIfIsAlreadyThere )
                    _availableGEVCameras.Add(addGEVDevice);
            }
        }

        public static void Remove(GEVCamera gevDevice)
        {
            lock (_availableGEVCameras)
            {
                _availableGEVCameras.Remove(gevDevice);
            }
        }

        /// <summary>
        /// Only the first entry with a matching serial is stamped. An unknown serial is ignored.
        /// </summary>
        public static void UpdateTimeStamp(string cameraSerial, DateTime timeStamp)
        {
            lock (_availableGEVCameras)
            {
                foreach (GEVCamera tempItem in _availableGEVCameras)
                {
                    if (tempItem.CameraSerial == cameraSerial)
                    {
                        tempItem.TimeStamp = timeStamp;
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Remove takes the same lock again, which Monitor allows on the owning thread. The break
        /// ends the foreach before the changed collection is enumerated again. Each call therefore
        /// removes at most one invalid camera, and n stale entries need n calls.
        /// </summary>
        public static void UpdateAvailableGEVCameras()
        {
            lock(_availableGEVCameras)
            {
                foreach(GEVCamera tempItem in _availableGEVCameras)
                {
                    if (!tempItem.IsValid())
                    {
                        //If the value isn't valid any more, remove it from the list and stop, since the list has changed.
                        AvailableGEVCameras.Remove(tempItem);
                        break;
                    }
                }

            }
        }

        /// <summary>
        /// Checks if the cameraSerial exists in the AvailableCameras list.
        /// </summary>
        /// <param name="cameraSerial"></param>
        /// <returns></returns>
        public static bool cameraSerialExists(string cameraSerial)
        {
            bool retValue = false;

            lock (_availableGEVCameras)
            {
                foreach (GEVCamera tempItem in AvailableGEVCameras.Instance)
                {
                    // string.CompareTo is a culture-sensitive comparison, unlike the ordinal ==
                    // used by Add and UpdateTimeStamp.
                    if (tempItem.CameraSerial.CompareTo(cameraSerial) == 0)
                    {
                        retValue = true;
                        break;
                    }
                }
            }

            return retValue;
        }

        /// <summary>
        /// Update the cameras in the AvailableGEVCameras list that already exist (have the same CameraSerial).
        /// </summary>
        /// <param name="newCam"></param>
        public static void UpdateCameraWithSerialExists(GenICam_DiscoveredDevice newCam)
        {
            lock (_availableGEVCameras)
            {
                foreach (GEVCamera tempItem in AvailableGEVCameras.Instance)
                {
                    if (tempItem.CameraSerial.CompareTo(newCam.DiscoveryInfo.SerialNumber) == 0)
                    {
                        tempItem.Device = newCam;
                        tempItem.TimeStamp = DateTime.Now;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the _availableGEVCameras list and returns it.
        /// </summary>
        /// <returns></returns>
        public static Collection<GEVCamera> getCloneOfAvailableGEVCameras()
        {
            // The copy is shallow: callers can enumerate it without the lock, but changes to a
            // GEVCamera inside it still reach the shared entry.
            Collection<GEVCamera> retValue = new Collection<GEVCamera>();

            lock (_availableGEVCameras)
            {
                foreach (GEVCamera tempItem in _availableGEVCameras)
                {
                    retValue.Add(tempItem);
                }
            }

            return retValue;
        }
    }
}
