/*
 * Holds the audio and video device settings and the output file path that a capture run reads when
 * it starts.
 */
namespace BelraRio.Media
{
    /// <summary>
    /// 媒体设备播放配置定义
    /// </summary>
    public class MediaConfig
    {
        /// <summary>
        /// 媒体配置
        /// </summary>
        /// <param name="audio">音频配置</param>
        /// <param name="video">视频配置</param>
        /// <param name="output">输出文件</param>
        public MediaConfig(DeviceConfig<AudioFormat> audio, DeviceConfig<VideoFormat> video, string output)
        {
            Audio = audio;
            Video = video;
            OutputFile = output;
        }

        public DeviceConfig<AudioFormat> Audio { get; set; }
        public DeviceConfig<VideoFormat> Video { get; set; }
        /// <summary>
        /// Must be non-empty, or MediaService.Start throws before anything is stopped.
        /// </summary>
        public string OutputFile { get; set; }
    }
}
