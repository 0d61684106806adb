/*
 * A live-view listener is started with a Camera_Interface and stopped with StopThread. For each
 * frame it raises one of three events, chosen by payload: a Bitmap, an IRDataFrame or a
 * VisibleDataFrame. Every handler gets the sender, a frame index and the StreamingFrameType of the
 * frame.
 */
using System.Drawing;
using Selmetra.Thermography.IRAccess.OAImageImplementation;

namespace Selmetra.Thermography.IRAccess.Streaming
{
    public interface ILiveViewListener
    {
        event ImageReceivedEventHandler ImageReceived;
        event IRFrameReceivedEventHandler IRImageReceived;
        event VisibleFrameReceivedEventHandler VisibleImageReceived;
        StreamingFrameType RequestedImageType { get; set; }
        void StartStreamingListening(Camera_Interface engine);
        void StopThread();
    }

    public delegate void IRFrameReceivedEventHandler(object sender, int frameIndex, StreamingFrameType imageType, IRDataFrame frameData);

    public delegate void ImageReceivedEventHandler(object sender, int frameIndex, StreamingFrameType imageType, Bitmap image);

    public delegate void VisibleFrameReceivedEventHandler(object sender, int frameIndex, StreamingFrameType imageType, VisibleDataFrame frameData);

    public interface IStreamFrame
    {
        StreamingDevice SelfIdentify();
    }

    /// <summary>
    /// Powers of two from 1, unlike PaletteSaturationColorChoice, which runs 0 to 4 in a different
    /// order.
    /// </summary>
    public enum PaletteSaturationType
    {
        None = 1,
        Standard = 2,
        WhiteBlack = 4,
        RedBlue = 8,
        Custom = 16,
    }

    /// <summary>
    /// 1, 2 and 4 are distinct bits, but there is no Flags attribute; Unknown is 0 and the default.
    /// </summary>
    public enum StreamingFrameType
    {
        Unknown = 0,
        IRFrame = 1,
        VisibleFrame = 2,
        ScreenShotFrame = 4,
    }

    public enum moviePlayState
    {
        playing = 0,
        pausedBeginning = 1,
        pausedMiddle = 2,
        pausedEnd = 3,
        seeking = 4,
        unplayable = 5,
        streaming = 6,
        recording = 7,
    }
}
