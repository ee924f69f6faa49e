// Stand-in for the webcam framework's FFMpegWriter: hands BGRA frames, and PCM audio when there is
// an audio provider, to Debian's ffmpeg, which writes a real H.264 .mp4.
using System;
using System.Diagnostics;
using System.IO;
using WebCam.Framework.Interfaces;

namespace WebCam.Framework
{
    public class FFMpegWriter : IDisposable
    {
        private readonly string _fileName;
        private readonly string _videoFileName;
        private readonly string _audioFileName;
        private readonly int _width;
        private readonly int _height;
        private readonly int _sampleRate;
        private readonly int _channels;
        private readonly Process _ffmpeg;
        private readonly FileStream _audio;
        private readonly object _lock = new object();
        private byte[] _lastFrame;

        public bool SupportsAudio { get; }

        /// <param name="quality">1 to 100, higher is better.</param>
        /// <param name="audioQuality">1 to 100, higher is better.</param>
        public FFMpegWriter(string fileName, int width, int height, int framesPerSecond, int quality, int audioQuality,
            IAudioProvider audioProvider, int sampleRate, int channels, string extraArguments)
        {
            _fileName = fileName;
            _width = width;
            _height = height;
            _sampleRate = sampleRate;
            _channels = channels;
            SupportsAudio = audioProvider != null;
            _videoFileName = SupportsAudio ? fileName + ".video.mp4" : fileName;
            if (SupportsAudio)
            {
                _audioFileName = fileName + ".pcm";
                _audio = File.Create(_audioFileName);
            }
            int crf = 51 - Math.Max(1, Math.Min(100, quality)) * 33 / 100;
            _ffmpeg = Start($"-f rawvideo -pix_fmt bgra -s {width}x{height} -r {framesPerSecond} -i - " +
                $"-vf pad=ceil(iw/2)*2:ceil(ih/2)*2 -c:v libx264 -preset ultrafast -crf {crf} -pix_fmt yuv420p {extraArguments} \"{_videoFileName}\"", true);
        }

        private static Process Start(string arguments, bool input)
        {
            var process = Process.Start(new ProcessStartInfo("ffmpeg", "-y -loglevel error " + arguments)
            {
                UseShellExecute = false,
                RedirectStandardInput = input,
                RedirectStandardError = true
            });
            process.ErrorDataReceived += (sender, e) => { };
            process.BeginErrorReadLine();
            return process;
        }

        /// <summary>A RepeatFrame writes the frame before once more; a frame of another size is skipped.</summary>
        public void WriteFrame(IBitmapFrame frame)
        {
            byte[] bytes = frame is OneTimeFrame oneTime ? oneTime.Buffer : _lastFrame;
            if (bytes == null || bytes.Length != _width * _height * 4)
                return;
            _lastFrame = bytes;
            _ffmpeg.StandardInput.BaseStream.Write(bytes, 0, bytes.Length);
        }

        public void WriteAudio(byte[] buffer, int length)
        {
            lock (_lock)
                _audio?.Write(buffer, 0, length);
        }

        /// <summary>Finishes the file; with audio, the tone is muxed in as AAC.</summary>
        public void Dispose()
        {
            _ffmpeg.StandardInput.Close();
            _ffmpeg.WaitForExit();
            if (!SupportsAudio)
                return;
            lock (_lock)
                _audio.Dispose();
            Start($"-i \"{_videoFileName}\" -f s16le -ar {_sampleRate} -ac {_channels} -i \"{_audioFileName}\" -c:v copy -c:a aac -shortest \"{_fileName}\"", false).WaitForExit();
            File.Delete(_videoFileName);
            File.Delete(_audioFileName);
        }
    }
}
