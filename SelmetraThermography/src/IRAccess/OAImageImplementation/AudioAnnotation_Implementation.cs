/*
 * Wraps an image's RIFF wave byte array. The static New factory returns null when no bytes are
 * given. Otherwise it builds an instance and has the parent image read the sample rate, channel
 * count and bit depth from those bytes.
 */
using System;
using System.IO;

namespace Selmetra.Thermography.IRAccess.OAImageImplementation
{
    public class AudioAnnotation_Implementation
    {
        private IRImage_Implementation _parent;
        /// <summary>
        /// This is a RIFF file containing the audio information.
        /// </summary>
        private byte[] _waveFileData = null;

        private AudioAnnotation_Implementation()
        {
        }

        public static AudioAnnotation_Implementation New(IRImage_Implementation parent, byte[] waveFileData)
        {
            AudioAnnotation_Implementation newAudioAnnotation = null;

            if (waveFileData != null)
            {
                newAudioAnnotation = new AudioAnnotation_Implementation();
                // LoadFrom dereferences parent, so parent must be non-null whenever waveFileData
                // is non-null.
                newAudioAnnotation.LoadFrom(parent, waveFileData);
            }
            return (newAudioAnnotation);
        }

        private bool LoadFrom(IRImage_Implementation parent, byte[] waveFileData)
        {
            this._parent = parent;
            this._waveFileData = waveFileData;
            uint bitsPerSample = 0;
            uint channels = 1;
            uint samplesPerSec = 8;
            // The defaults set above (8, 1, 0) remain only if getWaveFileProperties leaves its ref
            // arguments unchanged.
            this._parent.getWaveFileProperties(this._waveFileData, ref samplesPerSec, ref channels, ref bitsPerSample);

            String tempFileName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                Guid.NewGuid().ToString());
            return (true);
        }

        public void deleteWaveFile()
        {
        }
    }
}
