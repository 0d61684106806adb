/*
 * Enumerations describing audio encoding tags, sampling rates in hertz, and whether a stream
 * supplies or consumes audio data.
 */
namespace Selmetra.Thermography.AudioLib
{
	public enum AudioFormatTag: ushort
	{
		/// <summary>
		/// Uses 0xFFFF, the largest ushort, which keeps INVALID apart from UNKNOWN at zero.
		/// </summary>
		INVALID = 0xFFFF,
		UNKNOWN = 0x0000,
		PCM = 0x0001,
		ADPCM = 0x0002,
		IEEE_FLOAT = 0x0003,
		ALAW = 0x0006,
		MULAW = 0x0007,
		MPEG = 0x0050,
		MPEGLAYER3 = 0x0055
	}

	public enum AudioSamplingFrequency: int
	{
		_Invalid = -1,
		_8KHz = 8000,
		_11_025KHz = 11025,
		_16KHz = 16000,
		_22_05KHz = 22050,
		_44_1KHz = 44100,
		_48KHz = 48000,
		_96KHz = 96000
	}

	/// <summary>
	/// Audio Stream type in a given scenario.
	/// </summary>
	public enum AudioStreamType: int
	{
		Unknown = -1,

		AudioDataSource = 0,
		AudioDataSink = 1,
	}
}
