/*
 * Declares a callback for raw frame data as pointer and size, plus open-mode constants for file or
 * not-used.
 */
namespace MediaSourcePlayer.MediaSource
{
    public delegate void NewFrameEventDelegate(System.IntPtr data, int size);

    public static class StreamOpenMode
    {
        /// <summary>
        /// реальнное время
        /// </summary>
        public const uint OSM_REALTIME = 0x0;

        public const uint OSM_FILE = 0x1;

        public const uint OSM_NOT_USED = 0x2;
    }
}
