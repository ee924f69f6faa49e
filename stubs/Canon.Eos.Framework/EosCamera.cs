// Stand-in for the Canon EOS framework (a wrapper of Canon's EDSDK): EosCamera and the types its
// callers use. EDSDK and a camera body can't run here; each EosCamera is bound to one
// SimulatedEosBody, and like EDSDK it accepts calls only on the thread that made it, raising its
// events on that thread.
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using Canon.Eos.Framework.Eventing;
using Canon.Eos.Framework.Internal;
using Canon.Eos.Framework.Internal.SDK;
using Stubs;

namespace Canon.Eos.Framework
{
    public enum EosImageFormat
    {
        Unknown = 0,
        Jpeg = 1,
        Crw = 2,
        Cr2 = 6
    }

    public class EosException : Exception
    {
        public long EosErrorCode { get; }

        public EosException(long eosErrorCode, string message) : base(message)
        {
            EosErrorCode = eosErrorCode;
        }
    }

    public class EosCamera : IDisposable
    {
        private readonly int _ownerThreadId = Thread.CurrentThread.ManagedThreadId;
        private string _picturePath;
        private string _videoPath;
        private bool _disposed;

        public event EventHandler Shutdown;
        public event EventHandler<EosImageEventArgs> PictureTaken;
        public event EventHandler<EosImageEventArgs> LiveViewUpdate;
        public event EventHandler LiveViewStarted;
        public event EventHandler LiveViewStopped;
        public event EventHandler<EosPropertyEventArgs> PropertyChanged;
        public event EventHandler VideoDownloadFailed;

        /// <summary>The simulated body this camera talks to (stand-in member).</summary>
        public SimulatedEosBody Body { get; }
        public string ProductName => Body.ProductName;
        public string DeviceDescription => Body.ProductName;
        public EosImageQuality ImageQuality => Body.ImageQuality;
        public byte[] LastLiveViewData { get; private set; }
        public bool IgnoreObjectEvent_DirItemCreated { get; set; }
        public bool IsAutoFocusEnabled { get; private set; }
        public bool IsRecording { get; private set; }

        public EosCamera(SimulatedEosBody body)
        {
            Body = body;
            body.Camera = this;
        }

        /// <summary>EDSDK calls belong to the thread that opened the camera.</summary>
        public void ThrowExceptionIfIncorrectThread()
        {
            if (Thread.CurrentThread.ManagedThreadId != _ownerThreadId)
                throw new InvalidOperationException("EosCamera used from thread " + Thread.CurrentThread.ManagedThreadId + ", it belongs to thread " + _ownerThreadId + ".");
        }

        private void Check()
        {
            ThrowExceptionIfIncorrectThread();
            if (_disposed)
                throw new ObjectDisposedException(nameof(EosCamera));
            if (Body.Unplugged)
                throw new EosException(Edsdk.EDS_ERR_COMM_DISCONNECTED, "The camera is disconnected.");
        }

        public long GetProperty(uint propertyId)
        {
            Check();
            if (!Body.Properties.TryGetValue(propertyId, out long value))
                throw new EosException(Edsdk.EDS_ERR_PROPERTIES_UNAVAILABLE, "Property 0x" + propertyId.ToString("X") + " is unavailable.");
            return value;
        }

        public void SetProperty(uint propertyId, long value)
        {
            Check();
            if (Body.BusyWrites > 0)
            {
                Body.BusyWrites--;
                throw new EosException(Edsdk.EDS_ERR_DEVICE_BUSY, "The camera is busy.");
            }
            if (!Body.Properties.ContainsKey(propertyId))
                throw new EosException(Edsdk.EDS_ERR_PROPERTIES_UNAVAILABLE, "Property 0x" + propertyId.ToString("X") + " is unavailable.");
            if (Body.Allowed.TryGetValue(propertyId, out int[] allowed) && allowed.Length > 0 && !allowed.Contains((int)value))
                throw new EosException(Edsdk.EDS_ERR_INVALID_PARAMETER, "Value 0x" + value.ToString("X") + " is not allowed.");
            Body.SetValue(propertyId, value);
        }

        public Edsdk.EdsPropertyDesc GetPropertyDescription(uint propertyId)
        {
            Check();
            var description = new Edsdk.EdsPropertyDesc { PropDesc = new int[128] };
            if (Body.Allowed.TryGetValue(propertyId, out int[] allowed))
            {
                description.NumElements = allowed.Length;
                allowed.CopyTo(description.PropDesc, 0);
            }
            return description;
        }

        public void EnableTargetProperties()
        {
            Check();
        }

        public void EnableAutoFocus()
        {
            Check();
            IsAutoFocusEnabled = true;
        }

        public void DisableAutoFocus()
        {
            Check();
            IsAutoFocusEnabled = false;
        }

        public void StartLiveView(bool onCameraAsWell)
        {
            Check();
            if (Body.LiveViewError != 0)
                throw new EosException(Body.LiveViewError, "Live view could not start.");
            Body.LiveViewOn = true;
            LiveViewStarted?.Invoke(this, EventArgs.Empty);
        }

        public void StartMovieLiveView()
        {
            StartLiveView(true);
        }

        public void StopLiveView()
        {
            Check();
            Body.LiveViewOn = false;
            LiveViewStopped?.Invoke(this, EventArgs.Empty);
        }

        public void StopMovieLiveView()
        {
            StopLiveView();
        }

        /// <summary>Reads the next live-view JPEG into LastLiveViewData; null while live view is off.</summary>
        public int? GetLiveViewImage()
        {
            Check();
            if (!Body.LiveViewOn)
                return null;
            // Frames come from SimulatedScene at a fixed 960x640, not from a sensor, whatever size
            // a real body's live view gives.
            LastLiveViewData = SimulatedScene.Jpeg(Body.NextFrame(), 960, 640);
            return LastLiveViewData.Length;
        }

        public void SavePicturesToHostAndCamera(string path, string temporaryVideoFilePath)
        {
            Check();
            _picturePath = path;
            _videoPath = temporaryVideoFilePath;
        }

        public void TakePicture()
        {
            Take(true);
        }

        public void TakePictureNoAf()
        {
            Take(false);
        }

        /// <summary>Saves the picture into the host folder, unless the body is set to refuse it.</summary>
        private void Take(bool autoFocus)
        {
            Check();
            long error = Body.CaptureError;
            if (error != 0 && (autoFocus || error != Edsdk.EDS_ERR_TAKE_PICTURE_AF_NG))
                throw new EosException(error, "Take picture failed.");
            if (_picturePath == null)
                throw new EosException(Edsdk.EDS_ERR_INVALID_PARAMETER, "No folder to save pictures to.");
            string file = Path.Combine(_picturePath, $"IMG_{Body.NextPicture():0000}.JPG");
            File.WriteAllBytes(file, SimulatedScene.Jpeg(Body.NextFrame(), 1200, 800));
            PictureTaken?.Invoke(this, new EosImageEventArgs(file));
        }

        public void StartRecordMovie()
        {
            Check();
            if (!Body.LiveViewOn)
                throw new EosException(Edsdk.EDS_ERR_DEVICE_BUSY, "Movie live view is not on.");
            IsRecording = true;
        }

        /// <summary>Writes the recorded movie to the temporary video path; without one, the download fails.</summary>
        public void StopRecordMovie()
        {
            Check();
            if (!IsRecording)
                return;
            IsRecording = false;
            if (IgnoreObjectEvent_DirItemCreated)
                return;
            if (string.IsNullOrEmpty(_videoPath))
            {
                VideoDownloadFailed?.Invoke(this, EventArgs.Empty);
                return;
            }
            // Writes a short ASCII marker as the movie rather than video data downloaded from a
            // camera, so the file is not playable video.
            File.WriteAllBytes(_videoPath, System.Text.Encoding.ASCII.GetBytes("....ftypmp42 simulated EOS movie " + DateTime.Now.Ticks));
        }

        internal void RaisePropertyChanged(uint propertyId)
        {
            PropertyChanged?.Invoke(this, new EosPropertyEventArgs(propertyId));
        }

        internal void RaiseShutdown()
        {
            Shutdown?.Invoke(this, EventArgs.Empty);
        }

        internal void RaiseLiveViewStopped()
        {
            LiveViewStopped?.Invoke(this, EventArgs.Empty);
        }

        public void Dispose()
        {
            ThrowExceptionIfIncorrectThread();
            _disposed = true;
            Body.Camera = null;
        }
    }
}

namespace Canon.Eos.Framework.Eventing
{
    public class EosPropertyEventArgs : EventArgs
    {
        public uint PropertyId { get; }

        public EosPropertyEventArgs(uint propertyId)
        {
            PropertyId = propertyId;
        }
    }

    public class EosImageEventArgs : EventArgs
    {
        private readonly string _file;

        public EosImageEventArgs(string file)
        {
            _file = file;
        }

        public Image GetImage()
        {
            return _file == null ? null : Image.FromFile(_file);
        }
    }
}

namespace Canon.Eos.Framework.Internal
{
    public struct EosImageQuality
    {
        public EosImageFormat PrimaryImageFormat { get; set; }
        public EosImageFormat SecondaryImageFormat { get; set; }
    }
}

namespace Canon.Eos.Framework.Internal.SDK
{
    public static class Edsdk
    {
        public const long EDS_ERR_PROPERTIES_UNAVAILABLE = 0x50;
        public const long EDS_ERR_INVALID_PARAMETER = 0x60;
        public const long EDS_ERR_DEVICE_BUSY = 0x81;
        public const long EDS_ERR_COMM_DISCONNECTED = 0xC1;
        public const long EDS_ERR_TAKE_PICTURE_AF_NG = 0x8D01;

        public struct EdsPropertyDesc
        {
            public int NumElements;
            public int[] PropDesc;
        }
    }
}
