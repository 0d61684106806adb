/*
 * Declares the handler signature for audio playback completion, which carries async completion
 * details.
 */
using System.Media;

namespace Selmetra.Thermography.AudioLib
{
	public delegate void AudioPlaybackCompletedEventHandler(object sender, System.ComponentModel.AsyncCompletedEventArgs evtArgs);
}
