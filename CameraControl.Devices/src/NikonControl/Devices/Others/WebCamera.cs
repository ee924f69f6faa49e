/*
 * Wraps a DirectShow video input as a camera device that offers live view, still photos taken from
 * the latest frame, and movie recording through an FFmpeg writer. StartLiveView builds a
 * CaptureWebcam for the selected mode and checks that it delivers frames; GetLiveViewImage and
 * CapturePhoto then read frames from it. StartRecordMovie starts a producer loop that queues one
 * frame per frame interval into a BlockingCollection, and a writer task that drains the queue into
 * the encoder. StopRecordMovie completes the queue, waits for the writer and moves the temporary
 * file into the images folder. When built without a device, the camera only records: it reads
 * frames from ProcessedBitmapFromDslrBufferForVideoFrame and creates the encoder from the first
 * real frame's size.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;
using Helpers.Classes;
using NikonControl.Devices.Classes;
using WebCam.Framework;
using WebCam.Framework.DirectShow;
using WebCam.Framework.Interfaces;

namespace NikonControl.Devices.Others
{
    public class WebCamera : BaseCameraDevice
    {
        /// <summary>
        /// The constructor compares the device name with this value to skip reading the stream
        /// configuration.
        /// </summary>
        public const string SnapCameraName = "Snap Camera";
        public const string EOSWebcamUtilityCameraNamePrefix = "EOS Webcam Utility";
        public const string GoProWebcamCameraNamePrefix = "GoPro Webcam";
        public const string MetaQuestCameraNamePrefix = "Meta Quest";
        /// <summary>
        /// IsSupported accepts a camera only when its widest mode is at least this many pixels.
        /// </summary>
        public const int MinRequiredFrameSizeWidth = 640;
        /// <summary>
        /// Read by the capture loop when IsProcessedBitmapFromDslrForVideoFrameRequired is set;
        /// while it is null, the loop queues a repeat frame instead.
        /// </summary>
        public byte[] ProcessedBitmapFromDslrBufferForVideoFrame { get; set; } = null;
        public bool IsProcessedBitmapFromDslrForVideoFrameRequired { get; set; } = false;
        /// <summary>
        /// Checked before the DSLR flag, so when both are set the capture loop uses
        /// Capture.ProcessedBitmapBufferForVideoFrame.
        /// </summary>
        public bool IsProcessedBitmapForVideoFrameRequired { get; set; } = false;
        public string Moniker { get; set; }
        public CaptureWebcam Capture { get; private set; }
        public Filter VideoInputDevice { get; private set; }
        public List<WebcamMode> AvailableModes { get; private set; }
        public WebcamMode SelectedMode { get; set; }
        public int SelectedResolutionQuality { get; set; }
        public bool IsLiveViewRunning => _processLiveView;
        /// <summary>
        /// True when a stream configuration was obtained; the flag is passed on to CaptureWebcam
        /// and decides how AvailableModes was filled.
        /// </summary>
        public bool IsModeConfigurationRequired { get; private set; }
        public bool IsVideoRecorderOnly { get; private set; }




        /// <summary>
        /// Guards the captured bitmap while CapturePhoto encodes it and GetLiveViewImage copies its
        /// pixels.
        /// </summary>
        public object _liveViewResultBitmapLock = new object();
        /// <summary>
        /// One instance is reused, so every GetLiveViewImage caller receives the same object with a
        /// new Bitmap.
        /// </summary>
        private LiveViewData _liveViewData = new LiveViewData();
        private bool _processLiveView;
        /// <summary>
        /// Cleared while CapturePhoto runs; StopLiveView then neither disposes the capture gate nor
        /// waits for the capture loop.
        /// </summary>
        private bool _captureFramesInLiveView = true;

        protected int _captureFramesForLiveViewAsyncTasksRunning = 0;
        /// <summary>
        /// Set in StartRecordMovie to ten seconds' worth of frames; the queue length above it turns
        /// congestion on.
        /// </summary>
        protected int _congestionFrameCount = 0;
        /// <summary>
        /// Thirty seconds' worth of frames; a queue longer than this ends the capture loop with an
        /// exception.
        /// </summary>
        protected int _maxFrameCount = 0;
        /// <summary>
        /// Gate for the capture loop, which blocks on it until it is set; disposing it makes the
        /// next wait throw and ends the loop.
        /// </summary>
        protected ManualResetEvent _continueCapturingFrames = null;
        /// <summary>
        /// Set by the capture loop's finally block so StopLiveView can wait for the loop to end.
        /// </summary>
        protected ManualResetEvent _finishedCaptureFramesForLiveViewAsyncTask = null;
        protected Task _captureTask = null;
        /// <summary>
        /// Read by both the producer and the writer thread; while set, the writer drops repeat
        /// frames and the producer stops padding missed frames.
        /// </summary>
        protected volatile bool _congestion = false;
        protected BlockingCollection<IBitmapFrame> _framesToWrite = null;
        /// <summary>
        /// Started when recording begins; elapsed seconds times frames per second gives the number
        /// of frames that should have been queued so far.
        /// </summary>
        protected Stopwatch _stopWatchForFramesCapture = null;

        protected FFMpegWriter _videoEncoder = null;
        protected IAudioProvider _audioProvider = null;
        protected Task _writeTask = null;
        protected volatile bool _isRecordingVideo = false;
        protected string _tempVideoFileName;
        protected string _tempVideoFileFullPath;
        /// <summary>
        /// Covers the full frame of the selected mode, set in StartLiveView; used as the lock
        /// rectangle for pixel copies and as the size of processed buffer frames.
        /// </summary>
        protected Rectangle _rectangleForBitmapClone;


        /// <summary>
        /// Serialises StartLiveView and StopLiveView so a Capture is never disposed while another
        /// is being built.
        /// </summary>
        private object cameraLock = new object();
        protected byte[] _emptyImageData = new byte[0];

        /// <summary>
        /// Timestamp of the last frame GetLiveViewImage accepted, so the same frame is not returned
        /// twice.
        /// </summary>
        protected DateTime? _lastCapturedDateTime;




        /// <summary>
        /// A null device makes a recorder-only camera whose SelectedMode holds just the frame rate;
        /// otherwise the name, moniker and modes are read from the device.
        /// </summary>
        public WebCamera(Filter videoInputDevice, int framesPerSecond = 0)
        {
            Capabilities.Add(CapabilityEnum.LiveView);
            Capabilities.Add(CapabilityEnum.RecordMovie);

            if (videoInputDevice == null)
            {
                VideoInputDevice = null;
                IsVideoRecorderOnly = true;
                IsProcessedBitmapFromDslrForVideoFrameRequired = true;
                IsProcessedBitmapForVideoFrameRequired = false;
                this.SelectedMode = new WebcamMode(0, 0, framesPerSecond);
            }
            else
            {
                IsVideoRecorderOnly = false;
                VideoInputDevice = videoInputDevice;
                Moniker = videoInputDevice.MonikerString;
                this.DeviceName = videoInputDevice.Name;
                this.SerialNumber = videoInputDevice.MonikerString;
                IAMStreamConfig videoStreamConfig = null;
                // For Snap Camera no stream configuration is requested, so its mode list comes
                // from the single-mode helper.
                if (this.DeviceName == SnapCameraName)
                {
                    IsModeConfigurationRequired = false;
                }
                else
                {
                    videoStreamConfig = CaptureWebcam.GetVideoStreamConfig(VideoInputDevice);
                    IsModeConfigurationRequired = videoStreamConfig != null;
                }
                if (IsModeConfigurationRequired)
                {
                    AvailableModes = CaptureWebcam.GetWebcamModes(videoStreamConfig);
                }
                else
                {
                    AvailableModes = CaptureWebcam.GetWebcamSingleModeInList(videoInputDevice);
                }
            }

            // Set in both branches, including the recorder-only one that has no device.
            IsConnected = true;
        }

        /// <summary>
        /// Returns true only when the widest mode reaches MinRequiredFrameSizeWidth; for example,
        /// modes of 320 and 640 give a max of 640 and pass, while modes of only 320 are logged one
        /// by one and rejected.
        /// </summary>
        public bool IsSupported()
        {
            try
            {
                // In recorder-only mode AvailableModes is never assigned, so this call throws and
                // the catch returns false.
                if (AvailableModes.Count() > 0)
                {
                    int max = AvailableModes.Max(m => m.VideoInfoHeader.BmiHeader.Width);
                    if (max >= MinRequiredFrameSizeWidth)
                    {
                        return true;
                    }
                    else
                    {
                        BaseCameraDevice.Log.Info("Ignoring camera as max width is: " + max);
                        BaseCameraDevice.Log.Info("Available modes for the ignored camera:");
                        foreach (var mode in AvailableModes)
                        {
                            BaseCameraDevice.Log.Info(mode.Name);
                        }
                    }
                }
                else
                {
                    BaseCameraDevice.Log.Info("Ignoring camera because AvailableModes has 0 elements");
                }
                return false;
            }
            catch (Exception x)
            {
                BaseCameraDevice.Log.Error(x);
                return false;
            }
        }

        /// <summary>
        /// Wraps JPEG bytes in a PhotoCapturedEventArgs whose Handle is the byte array; a null
        /// buffer is only logged and the event is still raised.
        /// </summary>
        private void PhotoCaptureEvent(byte[] data)
        {
            try
            {
                if (data == null)
                {
                    BaseCameraDevice.Log.Error("last frame was null.");
                }



                var args = new PhotoCapturedEventArgs
                {
                    WiaImageItem = null,
                    EventArgs = null,
                    CameraDevice = this,
                    FileName = "file0000.jpg",
                    Handle = data,

                };
                OnPhotoCapture(this, args);
            }
            catch (Exception e)
            {
                BaseCameraDevice.Log.Error("Exception in photo capture", e);
            }
        }
        /// <summary>
        /// Expects the Handle set by PhotoCaptureEvent, a byte array, and writes it unchanged to
        /// the file.
        /// </summary>
        public override void TransferFile(object o, string filename)
        {
            byte[] bytearray = (byte[])o;
            System.IO.File.WriteAllBytes(filename, bytearray);
        }
        /// <summary>
        /// Makes up to five attempts, each taking the current frame, waiting 50 ms and encoding the
        /// bitmap as JPEG, and stops at the first attempt that yields a bitmap.
        /// </summary>
        public override async void CapturePhoto()
        {

            // Keeps a concurrent StopLiveView from disposing the capture gate or waiting on the
            // capture loop while the photo is taken.
            _captureFramesInLiveView = false;
            try
            {
                int tries = 5;
                bool success = false;
                do
                {


                    // With no Capture, each attempt only counts down, so the loop ends after five
                    // passes without raising an event.
                    if (Capture != null)
                    {
                        var captureResult = Capture.GetFrame();
                        await Task.Delay(50);
                        if (captureResult != null && captureResult.Bitmap != null)
                        {
                            byte[] imageData;
                            using (MemoryStream ms = new MemoryStream())
                            {
                                // The bitmap is shared with GetLiveViewImage, which locks its bits
                                // under the same lock.
                                lock (_liveViewResultBitmapLock)
                                {
                                    captureResult.Bitmap.Save(ms, ImageFormat.Jpeg);
                                }
                                ms.Seek(0, SeekOrigin.Begin);
                                imageData = ms.ToArray();
                            }
                            //Preview photo is same as Captured photo
                            PhotoCaptureEvent(imageData);
                            success = true;
                        }
                        else
                        {
                            BaseCameraDevice.Log.Debug("no photo to return yet");
                        }
                    }
                    tries--;
                } while (tries > 0 && !success);
            }
            finally
            {
                // Restored even when encoding throws, so later StopLiveView calls tear down the
                // capture loop again.
                _captureFramesInLiveView = true;
            }
        }


        /// <summary>
        /// Polls GetFrame every 50 ms for up to 4 seconds, about 80 attempts, and returns true on
        /// the first non-null frame.
        /// </summary>
        protected bool IsCameraCapableOfCapturingFrames()
        {
            bool hasCaptureFrame = false;
            int nullCount = 0;
            var sw = new Stopwatch();
            sw.Start();
            while (!hasCaptureFrame && sw.ElapsedMilliseconds < 4000)
            {
                var frame = Capture.GetFrame();
                if (frame != null)
                {
                    hasCaptureFrame = true;
                    break;
                }
                else
                {
                    nullCount++;
                }
                Thread.Sleep(50);
            }
            sw.Stop();
            if (!hasCaptureFrame) BaseCameraDevice.Log.Info($"The webcam {this.DeviceName} returned {nullCount} null frames in {sw.ElapsedMilliseconds} milliseconds.");
            return hasCaptureFrame;
        }


        /// <summary>
        /// Replaces any running session with a new CaptureWebcam for SelectedMode and sets
        /// _processLiveView only after a frame has been received.
        /// </summary>
        public override void StartLiveView()
        {
            _liveViewData.ImageData = _emptyImageData;
            if (_processLiveView)
            {
                // StopLiveView takes cameraLock itself and disposes the old Capture before the new
                // one is built.
                StopLiveView(false);
            }

            lock (cameraLock)
            {

                BaseCameraDevice.Log.Info("Set resolution for " + DeviceName + " to: " + SelectedMode.Name + " (q" + SelectedResolutionQuality + ")");
                if (Capture != null)
                {
                    Capture.Dispose();
                    Capture = null;
                }
                Capture = new CaptureWebcam(VideoInputDevice, SelectedMode, IsModeConfigurationRequired);
                Capture.PreviewWindow = IntPtr.Zero;
                Capture.Scale = 1.0;
                // For a 1280 by 720 mode this is a rectangle of 1280 by 720 at the origin, the
                // size used by every later frame copy.
                _rectangleForBitmapClone = new Rectangle(0, 0, SelectedMode.VideoInfoHeader.BmiHeader.Width, SelectedMode.VideoInfoHeader.BmiHeader.Height);
                Capture.Start();
                // If no frame arrives within the probe window, the Capture is disposed and cleared
                // before the exception, so no half-started device remains.
                if (!IsCameraCapableOfCapturingFrames())
                {
                    BaseCameraDevice.Log.Info("The webcam " + DeviceName + " is being used by another application.");
                    Capture.Dispose();
                    Capture = null;
                    throw new WebCameraNotAvailableException("The webcam is being used by another application.");
                }
                _processLiveView = true;
            }
        }


        /// <summary>
        /// Producer loop: once per frame interval it starts one frame capture on the thread pool,
        /// waits for the previous one, and pads with repeat frames to keep the frame count in step
        /// with elapsed time.
        /// </summary>
        protected async Task CaptureFramesForLiveViewAsync(ManualResetEvent continueCapturing, ManualResetEvent finishedTask)
        {
            Interlocked.Increment(ref _captureFramesForLiveViewAsyncTasksRunning);
            try
            {
                // At 30 frames per second this is about 33.3 ms per frame.
                TimeSpan frameInterval = TimeSpan.FromSeconds(1d / SelectedMode.FramesPerSecond);
                int capturedFramesCount = 0;
                int nullFramesCount = 0;


                // Blocks while the gate is reset and returns false once StopLiveView has disposed
                // it, which ends the loop.
                bool safeContinueCapturing()
                {
                    try
                    {
                        return continueCapturing.WaitOne();
                    }
                    catch (ObjectDisposedException)
                    {
                        return false;
                    }
                }

                // Queues only while recording but counts the frame either way; Add after
                // CompleteAdding throws InvalidOperationException, which returns false and ends
                // the loop.
                bool safeAddFrameToCapturedFrames(IBitmapFrame frame)
                {
                    try
                    {
                        if (_isRecordingVideo)
                        {
                            _framesToWrite.Add(frame);
                        }
                        // Interlocked because this runs on pool threads started by the loop as
                        // well as on the loop itself.
                        Interlocked.Increment(ref capturedFramesCount);
                        return true;
                    }
                    catch (System.InvalidOperationException)
                    {
                        return false;
                    }
                }

                // Picks the frame source in order: the capture's processed buffer, then the DSLR
                // buffer, then a raw GetFrame; a missing source yields the shared RepeatFrame and
                // counts a null frame.
                bool captureFrameForVideo()
                {

                    // Returns false once neither recording nor live view is active, which makes
                    // the loop stop at its next await.
                    if (_isRecordingVideo || _processLiveView)
                    {
                        try
                        {
                            IBitmapFrame frame;
                            if (IsProcessedBitmapForVideoFrameRequired)
                            {
                                if (Capture.ProcessedBitmapBufferForVideoFrame == null)
                                {
                                    Interlocked.Increment(ref nullFramesCount);
                                    frame = RepeatFrame.Instance;
                                }
                                else
                                {
                                    // Sized from the live view rectangle, which matches the
                                    // selected mode.
                                    frame = OneTimeFrame.BuildFromBitmapBuffer(_rectangleForBitmapClone.Width, _rectangleForBitmapClone.Height, Capture.ProcessedBitmapBufferForVideoFrame);
                                }
                            }
                            else
                            {
                                if (IsProcessedBitmapFromDslrForVideoFrameRequired)
                                {
                                    if (ProcessedBitmapFromDslrBufferForVideoFrame == null)
                                    {
                                        Interlocked.Increment(ref nullFramesCount);
                                        frame = RepeatFrame.Instance;
                                    }
                                    else
                                    {
                                        frame = OneTimeFrame.BuildFromBitmapBuffer(SelectedMode.Width, SelectedMode.Height, ProcessedBitmapFromDslrBufferForVideoFrame);
                                    }
                                }
                                else
                                {
                                    var frameResult = Capture.GetFrame();
                                    if (frameResult == null)
                                    {
                                        Interlocked.Increment(ref nullFramesCount);
                                        frame = RepeatFrame.Instance;
                                    }
                                    else
                                    {
                                        // A raw frame is sized from the mode's bitmap header
                                        // rather than from the frame itself.
                                        frame = new OneTimeFrame(SelectedMode.VideoInfoHeader.BmiHeader.Width, SelectedMode.VideoInfoHeader.BmiHeader.Height, frameResult.Buffer, false);
                                    }
                                }
                            }

                            return safeAddFrameToCapturedFrames(frame);
                        }
                        catch (Exception x)
                        {
                            BaseCameraDevice.Log.Error(x);
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }


                Task<bool> lastFrameTask = null;
                while (safeContinueCapturing())
                {
                    if (_isRecordingVideo)
                    {
                        // CompleteAdding from StopRecordMovie ends the loop here.
                        if (_framesToWrite.IsAddingCompleted) break;
                        // Hysteresis: with 30 fps congestion turns on above 300 queued frames and
                        // off only below 150.
                        if (!_congestion && _framesToWrite.Count > _congestionFrameCount)
                        {
                            _congestion = true;
                            Console.WriteLine("Congestion: ON");
                        }
                        else if (_congestion && _framesToWrite.Count < _congestionFrameCount / 2)
                        {
                            _congestion = false;
                            Console.WriteLine("Congestion: OFF");
                        }
                        // With 30 fps, more than 900 queued frames throws; the catch below logs it
                        // and the finally signals the end.
                        if (_framesToWrite.Count > _maxFrameCount)
                        {
                            throw new Exception($"System can't keep up with the Recording. Frames are not being written. Retry again or try with a smaller region, lower Frame Rate or another Codec.");
                        }
                    }

                    DateTime timestamp = DateTime.Now;

                    //From second frame on, check whether the previous frame was finished.
                    if (lastFrameTask != null)
                    {
                        // At most one capture is in flight; awaiting it before starting the next
                        // keeps frames in order, and a false result ends the loop.
                        if (!await lastFrameTask) return;

                        // repeat missed frames
                        if (!_congestion)
                        {
                            // Example: after 2.0 s at 30 fps with 55 frames counted, 5 are missing
                            // and 5 repeat frames are queued; a shortfall of 4.2 also queues 5
                            // because the loop runs while i is below it.
                            double missedFrames = _stopWatchForFramesCapture.Elapsed.TotalSeconds * SelectedMode.FramesPerSecond - capturedFramesCount;
                            for (int i = 0; i < missedFrames; i++)
                            {
                                if (!safeAddFrameToCapturedFrames(RepeatFrame.Instance)) return;
                            }
                        }
                    }

                    // Start a new frame
                    lastFrameTask = Task.Factory.StartNew(captureFrameForVideo);

                    // Sleeps for the rest of the interval; if the work took 13 ms of a 33 ms
                    // interval, it sleeps 20 ms, and not at all when the work overran.
                    TimeSpan toWait = timestamp + frameInterval - DateTime.Now;
                    if (toWait > TimeSpan.Zero)
                    {
                        Thread.Sleep((int)toWait.TotalMilliseconds);
                    }
                }
            }
            catch (Exception x)
            {
                BaseCameraDevice.Log.Error(x);
            }
            finally
            {
                // Runs on every exit path, so StopLiveView's wait on finishedTask always returns
                // once the loop ends.
                Interlocked.Decrement(ref _captureFramesForLiveViewAsyncTasksRunning);
                finishedTask.Set();
            }
        }

        /// <summary>
        /// Under cameraLock it disposes the gate so the capture loop exits, waits for that loop to
        /// finish, then disposes the Capture.
        /// </summary>
        public override void StopLiveView(bool forceStop = false)
        {
            lock (cameraLock)
            {
                if (_captureFramesInLiveView)
                {
                    _continueCapturingFrames?.Dispose();
                    _stopWatchForFramesCapture?.Stop();
                }
                _processLiveView = false;
                if (_captureFramesInLiveView && _finishedCaptureFramesForLiveViewAsyncTask != null)
                {
                    // Skipped when recording never started, since the event is then null;
                    // otherwise it blocks until the loop's finally sets it.
                    _finishedCaptureFramesForLiveViewAsyncTask.WaitOne();
                }
                if (Capture != null)
                {
                    Capture.Dispose();
                    Capture = null;
                }
            }
        }

        /// <summary>
        /// Returns null when there is no Capture, no frame, a frame no newer than the last one
        /// returned, or a frame older than 200 ms; otherwise copies the frame into a new 32-bit
        /// ARGB bitmap.
        /// </summary>
        public override unsafe LiveViewData GetLiveViewImage(bool isAlphaValueSetTo255Required)
        {
            if (Capture == null) return null;
            var webcamCaptureResult = Capture.GetFrame();
            if (webcamCaptureResult == null || webcamCaptureResult.Bitmap == null) return null;
            if (!(_lastCapturedDateTime == null || (_lastCapturedDateTime != null && webcamCaptureResult.CapturedDateTime > _lastCapturedDateTime.Value)))
            {
                return null;
            }
            // Stored before the age check, so a stale frame is also never offered again.
            _lastCapturedDateTime = webcamCaptureResult.CapturedDateTime;
            DateTime now = DateTime.Now;
            // A frame captured 250 ms ago is dropped, so live view only shows recent images.
            if (now.Subtract(webcamCaptureResult.CapturedDateTime).TotalMilliseconds > 200)
            {
                return null;
            }
            var liveViewBitmap = new System.Drawing.Bitmap(_rectangleForBitmapClone.Width, _rectangleForBitmapClone.Height, System.Drawing.Imaging.PixelFormat.Format32bppArgb);
            lock (_liveViewResultBitmapLock)
            {
                var liveViewBitmapData = liveViewBitmap.LockBits(_rectangleForBitmapClone, ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
                byte* liveViewBitmapScan0 = (byte*)liveViewBitmapData.Scan0.ToPointer();
                int liveViewBitmapStride = liveViewBitmapData.Stride;

                // Read as 32-bit RGB, which has the same four bytes per pixel as the ARGB target,
                // so rows can be copied byte for byte.
                var captureBitmapData = webcamCaptureResult.Bitmap.LockBits(_rectangleForBitmapClone, ImageLockMode.ReadWrite, PixelFormat.Format32bppRgb);
                byte* captureBitmapScan0 = (byte*)captureBitmapData.Scan0.ToPointer();
                int captureBitmapStride = captureBitmapData.Stride;

                // Each row is independent, so rows are copied in parallel from the two base
                // pointers plus y times the stride.
                System.Threading.Tasks.Parallel.For(0, _rectangleForBitmapClone.Height, y =>
                {
                    byte* liveViewBitmapLine = liveViewBitmapScan0;
                    byte* captureBitmapLine = captureBitmapScan0;
                    int offsetLiveView = y * liveViewBitmapStride;
                    int offsetCapture = y * captureBitmapStride;
                    byte* liveViewBitmapCurrentLine = liveViewBitmapLine + offsetLiveView;
                    // A 32-bit stride is width times four bytes, so at 1280 pixels wide each row
                    // copy moves 5120 bytes.
                    Buffer.MemoryCopy(captureBitmapLine + offsetCapture, liveViewBitmapCurrentLine, liveViewBitmapStride, liveViewBitmapStride);

                    if (isAlphaValueSetTo255Required)
                    {
                        // In memory each pixel is stored blue, green, red, alpha, so byte 3 is
                        // alpha and the pointer steps four bytes per pixel.
                        liveViewBitmapCurrentLine = liveViewBitmapCurrentLine + 3;
                        for (int x = 0; x < _rectangleForBitmapClone.Width; x++)
                        {
                            *liveViewBitmapCurrentLine = 255;
                            liveViewBitmapCurrentLine += 4;
                        }
                    }
                });



                // Both bitmaps are unlocked before _liveViewResultBitmapLock is released.
                liveViewBitmap.UnlockBits(liveViewBitmapData);
                webcamCaptureResult.Bitmap.UnlockBits(captureBitmapData);
            }
            _liveViewData.Bitmap = liveViewBitmap;
            return _liveViewData;
        }


        public override void Close()
        {
            // Only a running live view is stopped; a recording in progress is not stopped here.
            if (_processLiveView)
            {
                StopLiveView(true);
            }
        }


        /// <summary>
        /// Forwards each audio buffer to the encoder; exceptions are discarded so the audio
        /// callback keeps running.
        /// </summary>
        private void AudioProvider_DataAvailable(object Sender, DataAvailableEventArgs E)
        {
            try
            {
                _videoEncoder.WriteAudio(E.Buffer, E.Length);
            }
            catch (Exception)
            {

            }
        }

        /// <summary>
        /// Order matters: the capture loop starts first and blocks on the unset gate, the audio and
        /// encoder are prepared, then the recording flag, stopwatch and gate start together and the
        /// writer task begins.
        /// </summary>
        public override void StartRecordMovie()
        {
            _framesToWrite = new BlockingCollection<IBitmapFrame>();
            // At 30 fps these give a congestion threshold of 300 and a limit of 900 queued frames.
            _congestionFrameCount = SelectedMode.FramesPerSecond * 10;
            _maxFrameCount = SelectedMode.FramesPerSecond * 30;
            _continueCapturingFrames = new ManualResetEvent(false);
            _finishedCaptureFramesForLiveViewAsyncTask = new ManualResetEvent(false);
            _stopWatchForFramesCapture = new Stopwatch();
            _framesToWrite = new BlockingCollection<IBitmapFrame>();
            // The long-running task runs the async loop, which waits at the gate until it is set
            // below.
            _captureTask = Task.Factory.StartNew(async () =>
            {
                await CaptureFramesForLiveViewAsync(_continueCapturingFrames, _finishedCaptureFramesForLiveViewAsyncTask);
            }, TaskCreationOptions.LongRunning);



            if (IsVideoRecorderOnly)
            {
                _audioProvider = null;
            }
            else
            {
                if (AppSettings.Instance!.SelectedWebcamAudioInputId == AudioInputDevice.NoAudioId)
                {
                    _audioProvider = null;
                }
                else
                {
                    var nAudioSource = new NAudioSource();
                    // All recording sources are turned off and only the one matching the saved id
                    // is turned on; if the id is not found there is no audio.
                    foreach (var recordingSource in nAudioSource.RecordingSources)
                        recordingSource.Active = false;
                    var selectedInput = nAudioSource.RecordingSources.Where(a => a.Id == AppSettings.Instance.SelectedWebcamAudioInputId).FirstOrDefault();
                    if (selectedInput != null)
                    {
                        selectedInput.Active = true;
                        _audioProvider = nAudioSource.GetMixedAudioProvider();
                    }
                    else
                    {
                        _audioProvider = null;
                    }
                }
            }
            (int target, int views) settingTargetAndViews = (100, 50);

            string recordingExtension = ".mp4";
            // The temp name is the current time to the millisecond plus the extension, and
            // StopRecordMovie reuses it as the final file name.
            _tempVideoFileName = $"{DateTime.Now:yyyyMMdd_HHmmss_fff}{recordingExtension}";
            _tempVideoFileFullPath = Path.Combine(AppDirectories.Temp, _tempVideoFileName);

            // A recorder-only camera does not know its frame size yet, so WriteEncodedVideo
            // creates the encoder from the first real frame.
            if (IsVideoRecorderOnly)
            {
                _videoEncoder = null;
            }
            else
            {

                _videoEncoder = new FFMpegWriter(_tempVideoFileFullPath, SelectedMode.VideoInfoHeader.BmiHeader.Width, SelectedMode.VideoInfoHeader.BmiHeader.Height, SelectedMode.FramesPerSecond, settingTargetAndViews.target, settingTargetAndViews.views, _audioProvider, 44100, 2, "");

                // Audio is forwarded only when the encoder supports it and a provider exists.
                if (_videoEncoder.SupportsAudio && _audioProvider != null)
                {
                    _audioProvider.DataAvailable += AudioProvider_DataAvailable;
                }
            }
            if (_audioProvider != null)
            {
                _audioProvider.Start();
            }
            // The flag is set before the gate opens so the loop queues its first frames, and the
            // stopwatch starts with it so the missed-frame count begins at zero.
            _isRecordingVideo = true;
            _stopWatchForFramesCapture.Start();
            _continueCapturingFrames.Set();
            _writeTask = Task.Factory.StartNew(WriteEncodedVideo, TaskCreationOptions.LongRunning);
        }

        /// <summary>
        /// Consumer loop: takes frames until the queue is completed and empty and passes them to
        /// the encoder.
        /// </summary>
        protected void WriteEncodedVideo()
        {
            try
            {
                while (!_framesToWrite.IsCompleted)
                {
                    // A timeout of -1 blocks until a frame arrives or adding is completed; in the
                    // latter case frame stays null and the loop re-checks IsCompleted.
                    _framesToWrite.TryTake(out IBitmapFrame frame, -1);
                    if (frame == null)
                        continue;
                    // During congestion repeat frames are dropped so the queue can drain.
                    if (frame is RepeatFrame)
                    {
                        if (_congestion)
                            continue;
                    }
                    if (this.IsProcessedBitmapFromDslrForVideoFrameRequired)
                    {
                        // Leading repeat frames are skipped until the first real frame fixes the
                        // encoder's width and height; that frame is written straight away.
                        if (_videoEncoder == null)
                        {
                            if (!(frame is RepeatFrame))
                            {
                                int setting_target = 100;
                                int setting_views = 50;
                                // Uses the same target and views values as StartRecordMovie.
                                _videoEncoder = new FFMpegWriter(_tempVideoFileFullPath, frame.Width, frame.Height, SelectedMode.FramesPerSecond, setting_target, setting_views, _audioProvider, 44100, 2, "");
                                _videoEncoder.WriteFrame(frame);
                            }
                        }
                        else
                        {
                            _videoEncoder.WriteFrame(frame);
                        }
                    }
                    else
                    {
                        _videoEncoder.WriteFrame(frame);
                    }
                }
            }
            catch (Exception ex)
            {
                BaseCameraDevice.Log.Error("Writing the recording failed", ex);
            }
        }

        /// <summary>
        /// Clears the flag so the capture loop stops, then finishes the teardown on a background
        /// task so the caller is not blocked.
        /// </summary>
        public override void StopRecordMovie()
        {
            _isRecordingVideo = false;
            Task.Factory.StartNew(() =>
            {
                // After this the capture loop's next Add throws and the loop ends, while the
                // writer drains what remains and then exits.
                _framesToWrite.CompleteAdding();

                // The encoder is disposed only after the writer has taken every queued frame.
                _writeTask.Wait();
                // A recorder-only camera stopped before its first frame has no encoder.
                _videoEncoder?.Dispose();

                _framesToWrite.Dispose();

                if (_audioProvider != null)
                {
                    _audioProvider.Stop();
                    _audioProvider.DataAvailable -= AudioProvider_DataAvailable;
                    _audioProvider.Dispose();
                }

                try
                {
                    // The file keeps its temp name in the images folder; if the move fails it is
                    // logged and the recording stays in the temp directory.
                    var fileName = Path.Combine(AppSettings.Instance!.ImagesPath, _tempVideoFileName);
                    File.Move(_tempVideoFileFullPath, fileName);
                }
                catch (Exception ex)
                {
                    BaseCameraDevice.Log.Error(ex);
                }
            });
        }
    }
}
