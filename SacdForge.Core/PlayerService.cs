/*
 * Plays one audio file at a time through the BASS library, holding the handle of the current
 * stream in a single field. Play frees any earlier stream, starts the default output device if
 * needed, then builds the stream with a decoder picked by file extension: DSD, FLAC, or anything
 * else through the plain loader. GetCurrentPosition reads from that same handle, and Stop and
 * Dispose release it and reset it to 0.
 */
using System;
using System.IO;
using ManagedBass;
using ManagedBass.Dsd;
using ManagedBass.Flac;
using System.Runtime.Versioning;

namespace SacdForge.Core
{
    [SupportedOSPlatform("windows")]
    public class PlayerService : IDisposable
    {
        /// <summary>
        /// Zero means no stream is loaded; Play, Stop and GetCurrentPosition all test this value.
        /// </summary>
        private int _stream = 0;

        public PlayerService(string dummyPath = "")
        {
        }

        /// <summary>Initialises the default output device at the given rate.</summary>
        public void Initialize(int frequency)
        {
            Bass.Init(-1, frequency);
        }

        public void Play(string filePath)
        {
            // Frees the previous stream first so its handle is released before the field is
            // overwritten.
            Stop();

            // 初始化 Bass
            if (Bass.CurrentDevice == -1)
            {
                Bass.Init(-1, 44100);
            }

            // Lower-casing lets ".DSF" or ".Flac" reach the same branches as their lower-case
            // forms.
            string ext = Path.GetExtension(filePath).ToLower();

            if (ext == ".dsf" || ext == ".dff")
            {
                // 优先尝试浮点输出的流
                _stream = BassDsd.CreateStream(filePath, 0, 0, BassFlags.Float);
                
                // A zero handle means the float stream could not be made, so a second try uses
                // default flags.
                if (_stream == 0)
                {
                    // 回退到标准模式
                    _stream = BassDsd.CreateStream(filePath, 0, 0, BassFlags.Default);
                }

                if (_stream != 0)
                {
                    Bass.ChannelSetAttribute(_stream, ChannelAttribute.DSDGain, 6f);
                    Console.WriteLine($"✅ [PLAYER] DSD 流创建成功: {Path.GetFileName(filePath)}");
                }
                else
                {
                    Errors err = Bass.LastError;
                    Console.WriteLine($"❌ [PLAYER] DSD 播放失败! 错误码: {err}");
                }
            }
            else if (ext == ".flac")
            {
                _stream = BassFlac.CreateStream(filePath, 0, 0, BassFlags.Default);
            }
            else
            {
                // 基础支持 PCM 格式
                _stream = Bass.CreateStream(filePath, 0, 0, BassFlags.Default);
            }

            // Failed loads leave the field at 0, so nothing is started and Stop later has nothing
            // to free.
            if (_stream != 0)
            {
                Bass.ChannelPlay(_stream, false);
            }
        }

        public double GetCurrentPosition()
        {
            if (_stream == 0) return 0;
            // The position comes in bytes and is converted to seconds using the stream's own
            // format.
            return Bass.ChannelBytes2Seconds(_stream, Bass.ChannelGetPosition(_stream));
        }

        public void Stop()
        {
            if (_stream != 0)
            {
                Bass.ChannelStop(_stream);
                Bass.StreamFree(_stream);
                _stream = 0;
            }
        }

        public void Dispose()
        {
            Stop();
        }
    }
}
