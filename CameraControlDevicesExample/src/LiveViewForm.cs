/*
 * Shows a borderless, topmost camera live view and composites each frame into a photobooth image.
 * The constructor starts the camera's live view on a worker thread, and a Windows Forms timer then
 * polls a frame every 66 ms. Each frame is scaled, cropped, mirrored or rotated into
 * myCombinedBitmap. When bGreenScreen is 1, the key colour is first re-estimated from the frame
 * and pixels are chroma-keyed over a background; an optional overlay is alpha-blended on top. The
 * result, plus a half-transparent countdown image, is drawn into pictureBoxBitmap and shown in
 * pictureBox1. The caller must set the public bitmaps, sizes and flags before frames arrive. Live
 * view stops, and the form closes, when the countdown runs out, when bFireCamera is set in manual
 * mode, on a start error or on camera disconnect.
 */
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Threading;
using System.Windows.Forms;
using NikonControl.Devices;
using NikonControl.Devices.Classes;

namespace CameraControl.Devices.Example
{
    /// <summary>
    /// Every public field is read by the timer tick and the compositing code, so a caller
    /// configures the form by assigning fields after construction and before the warm-up frames
    /// have passed.
    /// </summary>
    public class LiveViewForm : Form
    {
        /// <summary>
        /// Shared between the two keying steps: ComputeBaseGreen writes the base key colour and a
        /// 20 by 20 grid of local key colours here on every green-screen frame, and
        /// CombinePhotobooth reads the base colour for each pixel.
        /// </summary>
        global::SystemInfo pMySystemInfo;
        /// <summary>
        /// Counts frames after the warm-up delay. It is divided by iframeSkipCount both to pick the
        /// countdown image and to test against iFrameCountMax.
        /// </summary>
        public int iFrameCount;
        /// <summary>
        /// Countdown length in countdown steps, not frames; set to 20, which matches the cap on the
        /// countdown image index.
        /// </summary>
        public int iFrameCountMax;
        /// <summary>
        /// Warm-up counter: valid frames are counted here and the first 14 are dropped before any
        /// counting or drawing.
        /// </summary>
        public int iDelayLiveView;
        /// <summary>
        /// Set before StopLiveView is started from the tick, so later ticks cannot start a second
        /// stop thread.
        /// </summary>
        public bool bStoppingThread;
        /// <summary>
        /// 1 samples the foreground from the opposite column so the preview is mirrored; any other
        /// value leaves it unmirrored.
        /// </summary>
        public int bMirror;
        /// <summary>
        /// 1 turns on key colour estimation, chroma keying and background sampling; otherwise the
        /// background is black.
        /// </summary>
        public int bGreenScreen;
        public int xScreenOrg;
        public int yScreenOrg;
        /// <summary>
        /// Screen size used to centre the combined image and to size the black fill of
        /// pictureBoxBitmap.
        /// </summary>
        public int xScreenWidth;
        public int yScreenHeight;

        public int iSessionNumber;
        public int iNumberOfShots;
        public int iNextShot;

        /// <summary>
        /// 0 means the countdown decides when to stop; any other value hides the countdown and
        /// waits for bFireCamera to become 1.
        /// </summary>
        public int bFireCameraManually;
        public int bFireCamera;
        public string sOutputFolder;

        /// <summary>
        /// "OK" unless StartLiveView hits a DeviceException with a code it does not retry, in which
        /// case it holds that error message.
        /// </summary>
        public string ReturnValue1;

        public String[] sBackgroundPaths;

        /// <summary>
        /// Indexed by the countdown step, capped at 20, so it needs at least 21 entries whenever
        /// the countdown is drawn. Each entry is drawn from a fixed 363 by 297 source rectangle.
        /// </summary>
        public Bitmap[] CountdownImages;
        /// <summary>
        /// Background read only when bGreenScreen is 1; sampled at three bytes per pixel in blue,
        /// green, red order.
        /// </summary>
        public Bitmap myBackgroudBitmap;

        /// <summary>
        /// When not null, blended over the keyed image using its fourth byte per pixel as alpha, so
        /// it needs a four-byte pixel format.
        /// </summary>
        public Bitmap myOverlayBitmap;
        public bool bHaveOverlayBitmap;
        public String sOverlayFile;

        /// <summary>
        /// Compositing target. Its pixel size sets the loop bounds, and every pixel is written as
        /// four bytes with the last set to 255.
        /// </summary>
        public Bitmap myCombinedBitmap;
        /// <summary>
        /// Top-left point in pictureBoxBitmap where the combined image is drawn; recalculated
        /// whenever the live-view frame size changes.
        /// </summary>
        public int imageOutputX;
        public int imageOutputY;
        /// <summary>
        /// Target output size chosen by the caller; all foreground, background and overlay scale
        /// factors are ratios against it.
        /// </summary>
        public int imageOutputWidth;
        public int imageOutputHeight;

        /// <summary>
        /// Size of the previous live-view frame. Scales and offsets are recomputed only when it
        /// changes, and the initial 0 forces that on the first frame.
        /// </summary>
        public int imageOldLiveViewWidth;
        public int imageOldLiveViewHeight;
        /// <summary>
        /// Live-view pixels per output pixel, applied to both axes so the foreground keeps its
        /// aspect ratio.
        /// </summary>
        public double dForegroundScale;
        /// <summary>
        /// Background pixels per output pixel on each axis; only set when bGreenScreen is 1.
        /// </summary>
        public double dBackgroundScaleX;
        public double dBackgroundScaleY;
        /// <summary>
        /// Overlay pixels per output pixel; the two axes are independent, so the overlay is
        /// stretched over the whole output size.
        /// </summary>
        public double dOverlayScaleX;
        public double dOverlayScaleY;

        /// <summary>
        /// Frame buffer that is cleared, painted and assigned to pictureBox1 on every shown frame.
        /// </summary>
        public Bitmap pictureBoxBitmap;

        /// <summary>
        /// Inclusive rectangle, in output pixel coordinates, where the foreground is shown; pixels
        /// outside it keep only the background, or black.
        /// </summary>
        public int iSliderClipTop;
        public int iSliderClipBottom;
        public int iSliderClipLeft;
        public int iSliderClipRight;
        /// <summary>
        /// Frames per countdown step. It divides iFrameCount, so it must be non-zero before the
        /// warm-up ends.
        /// </summary>
        public int iframeSkipCount;
        /// <summary>
        /// Number of DeviceExceptions seen in the current StartLiveView call; reset at each start.
        /// </summary>
        private int iSleepCount;

        /// <summary>
        /// 1 swaps the sampling axes so the frame is turned a quarter turn into the output.
        /// </summary>
        public int bCameraRotated;
        public int iNumberOfImagesInChoiceScreen;

        /// <summary>
        /// Crop offsets in live-view pixels that centre the sampled area when the frame is wider
        /// than the output needs.
        /// </summary>
        public int iFromXOffset;
        public int iFromYOffset;
        /// <summary>
        /// True lets the background stretch to the output on both axes; false lowers the horizontal
        /// scale to the vertical one when it is larger.
        /// </summary>
        public bool bRubberSheetBackground;

        private System.ComponentModel.IContainer components;
        /// <summary>
        /// Shows pictureBoxBitmap; moved to the top-left corner by the constructor.
        /// </summary>
        public PictureBox pictureBox1;

        public ICameraDevice CameraDevice { get; set; }

        /// <summary>
        /// Prepares state, timer and UI, then starts live view on a worker thread. It must run on
        /// the UI thread, because the synchronization context captured here is later used to start
        /// the timer there.
        /// </summary>
        public LiveViewForm( ICameraDevice cameraDevice )
        {

            ReturnValue1 = "OK";
            pMySystemInfo = new global::SystemInfo();
            // Four 400-cell arrays hold the 20 by 20 key colour grid that ComputeBaseGreen fills.
            pMySystemInfo.iBaseRedArray = new double[400];
            pMySystemInfo.iBaseGreenArray = new double[400];
            pMySystemInfo.iBaseBlueArray = new double[400];
            pMySystemInfo.iBaseArrayCount = new int[400];
            imageOldLiveViewWidth = 0;
            imageOldLiveViewHeight = 0;
            // 66 ms gives about 15 polls per second; the timer stays stopped until StartLiveView
            // succeeds.
            _liveViewTimer.Interval = 66;
            _liveViewTimer.Stop();
            _liveViewTimer.Tick += _liveViewTimer_Tick;
            // Captured here because StartLiveView may finish before the form has a handle, when
            // BeginInvoke cannot be used and a Post through this context is the only route to the
            // UI thread.
            _uiContext = SynchronizationContext.Current;
            CameraDevice = cameraDevice;
            // Removed again in LiveViewForm_FormClosing, so a disconnect after closing does not
            // reach this form.
            CameraDevice.CameraDisconnected += new CameraDisconnectedEventHandler(CameraDevice_CameraDisconnected);
            InitializeComponent();
            bStoppingThread = false;
            iDelayLiveView = 0;

            iFrameCount = 0;
            iFrameCountMax = 20;

            TopMost = true;
            WindowState = FormWindowState.Normal;

            Activate();
            // Overrides the designer offset so the picture box starts at the form's corner.
            pictureBox1.Location = new System.Drawing.Point(0, 0);
            pictureBox1.Image = null;
            // Started off the UI thread because StartLiveView can loop with sleeps while the
            // camera is busy.
            new Thread(StartLiveView).Start();
        }

        /// <summary>
        /// The camera may raise this on another thread, so stopping the timer and closing are
        /// marshalled to the UI thread when a handle requires it.
        /// </summary>
        void CameraDevice_CameraDisconnected( object sender, DisconnectCameraEventArgs eventArgs )
        {
            // Stops polling, waits 100 ms on the UI thread, then closes, which in turn runs
            // LiveViewForm_FormClosing.
            MethodInvoker d = () => { _liveViewTimer.Stop(); Thread.Sleep(100); Close(); };
            if (InvokeRequired)
            {
                BeginInvoke(d);
            }
            else
            {
                d();
            }
        }

        /// <summary>
        /// A Windows Forms timer raises Tick on the UI thread, so the tick handler can touch
        /// pictureBox1 directly.
        /// </summary>
        private System.Windows.Forms.Timer _liveViewTimer = new System.Windows.Forms.Timer();
        private readonly SynchronizationContext _uiContext;
        /// <summary>
        /// Per-frame pipeline: fetch a frame, skip warm-up frames, decide whether to stop,
        /// recompute scales when the frame size changes, estimate the key colour, composite, then
        /// draw the combined image and countdown into pictureBoxBitmap.
        /// </summary>
        public void _liveViewTimer_Tick( object sender, EventArgs e )
        {

            LiveViewData liveViewData = null;
            try
            {
                // A failed fetch only skips this tick; polling continues on the next one.
                liveViewData = CameraDevice.GetLiveViewImage();
            }
            catch (Exception)
            {
                return;
            }
            // Empty frames return before the warm-up counter moves, so only frames with data count
            // toward the 14-frame warm-up.
            if (liveViewData == null || liveViewData.ImageData == null)
                return;

            iDelayLiveView++;
            // Ticks 1 to 14 return here; from the 15th valid frame on, every frame is processed.
            if (iDelayLiveView < 15)
                return;
            iFrameCount++;
            if (bFireCameraManually == 0)
            {
                // Countdown mode stops once the step exceeds iFrameCountMax. With iframeSkipCount
                // 3 and the limit 20, frame 62 gives 20 and is still shown, while frame 63 gives
                // 21 and triggers the stop. StopLiveView sleeps, so it runs on its own thread.
                if ((iFrameCount/iframeSkipCount > iFrameCountMax) && (bStoppingThread == false))
                {
                    bStoppingThread = true;
                    new Thread(StopLiveView).Start();
                    return;
                }
            }
            else
            {
                // Manual mode stops as soon as bFireCamera is 1, without drawing that frame.
                if ((bFireCamera == 1) && (bStoppingThread == false))
                {
                    bStoppingThread = true;
                    new Thread(StopLiveView).Start();
                    return;
                }
            }

            // Any exception while decoding, compositing or drawing drops the frame silently.
            try
            {
                using MemoryStream ms = new MemoryStream(liveViewData.ImageData, liveViewData.ImageDataPosition, liveViewData.ImageData.Length - liveViewData.ImageDataPosition);

                using Bitmap liveViewBitMap = new Bitmap(ms);
                // Scale, offset and position values depend only on the frame size and output
                // settings, so they are recomputed only when the frame size changes.
                if ((liveViewBitMap.Width != imageOldLiveViewWidth) || (liveViewBitMap.Height != imageOldLiveViewHeight))
                {
                    imageOldLiveViewWidth = liveViewBitMap.Width;
                    imageOldLiveViewHeight = liveViewBitMap.Height;
                    double dTmp1;
                    double dTmp2;
                    dTmp1 = 1;
                    iFromXOffset = 0;
                    iFromYOffset = 0;
                    // Portrait output. When rotated, the frame's width maps to the output height,
                    // so the ratios swap their denominators.
                    if (imageOutputHeight > imageOutputWidth)
                    {
                        if (bCameraRotated == 1)
                        {

                            dTmp1 = (double)(liveViewBitMap.Width) / imageOutputHeight;
                            dTmp2 = (double)(liveViewBitMap.Height) / imageOutputWidth;
                            // Centres the combined bitmap on the screen using its own size rather
                            // than imageOutputWidth and imageOutputHeight.
                            imageOutputX = xScreenWidth / 2 - myCombinedBitmap.Width / 2;
                            imageOutputY = yScreenHeight / 2 - myCombinedBitmap.Height / 2;
                            // The smaller ratio keeps both sampled extents inside the frame and
                            // crops the axis that has extra room.
                            if (dTmp1 > dTmp2)
                            {
                                dTmp1 = dTmp2;
                            }
                        }
                        else
                        {
                            imageOutputX = xScreenWidth / 2 - myCombinedBitmap.Width / 2;
                            imageOutputY = yScreenHeight / 2 - myCombinedBitmap.Height / 2;

                            // Unrotated portrait output fits the frame's height and crops the
                            // width equally on both sides. Example: a 1024 by 680 frame into 400
                            // by 600 gives a scale of 680 / 600 = 1.133 and an offset of (1024 -
                            // 453.3) / 2, which is 285 columns.
                            dTmp1 = (double)(liveViewBitMap.Height) / imageOutputHeight;
                            iFromXOffset = (int)(((liveViewBitMap.Width) - imageOutputWidth * dTmp1) / 2);
                        }
                    }
                    else
                    {
                        // Landscape output (or square output, since ties take this branch).
                        if (bCameraRotated == 1)
                        {
                            // Rotated landscape output is drawn at the origin. The column offset
                            // uses integer math: a 1024 by 680 frame into 600 by 400 gives 680 *
                            // 400 / 600 = 453 and an offset of (1024 - 453) / 2 = 285.
                            dTmp1 = (double)(liveViewBitMap.Width) / imageOutputHeight;
                            dTmp2 = (double)(liveViewBitMap.Height) / imageOutputWidth;
                            if (dTmp1 > dTmp2)
                            {
                                dTmp1 = dTmp2;
                            }
                            imageOutputX = 0;
                            imageOutputY = 0;

                            iFromYOffset = (int)((liveViewBitMap.Width - liveViewBitMap.Height * imageOutputHeight / imageOutputWidth) / 2);
                        }
                        else
                        {
                            // Unrotated landscape output takes the smaller ratio with no offset.
                            // For a 1024 by 680 frame into 600 by 400 the ratios are 1.707 and
                            // 1.7, so 1.7 is kept and 1020 by 680 pixels are sampled from the
                            // top-left.
                            dTmp1 = (double)(liveViewBitMap.Width) / imageOutputWidth;
                            dTmp2 = (double)(liveViewBitMap.Height) / imageOutputHeight;
                            imageOutputX = xScreenWidth / 2 - myCombinedBitmap.Width / 2;
                            imageOutputY = yScreenHeight / 2 - myCombinedBitmap.Height / 2;
                            if (dTmp1 > dTmp2)
                            {
                                dTmp1 = dTmp2;
                            }

                        }


                    }
                    dForegroundScale = dTmp1;
                    // Background scale per output pixel. Example: a 1920 by 1080 background into
                    // 600 by 400 gives 3.2 across and 2.7 down; unless rubber-sheeting, the
                    // horizontal scale drops to 2.7, so 1620 columns are sampled.
                    if (bGreenScreen == 1)
                    {
                        dBackgroundScaleY = (double)(myBackgroudBitmap.Height) / imageOutputHeight;
                        dBackgroundScaleX = (double)(myBackgroudBitmap.Width) / imageOutputWidth;
                        if ((dBackgroundScaleX > dBackgroundScaleY) && (bRubberSheetBackground == false))
                        {
                            dBackgroundScaleX = dBackgroundScaleY;
                        }
                    }
                    if (myOverlayBitmap != null)
                    {
                        dOverlayScaleX = (double)(myOverlayBitmap.Width) / imageOutputWidth;
                        dOverlayScaleY = (double)(myOverlayBitmap.Height) / imageOutputHeight;
                    }
                }


                // The key colour is re-estimated from every frame before compositing, so
                // CombinePhotobooth always reads values from the current frame.
                if (bGreenScreen == 1)
                {
                    ComputeBaseGreen(pMySystemInfo, liveViewBitMap);
                }

                // Writes the whole of myCombinedBitmap from the live frame, background and
                // overlay.
                ProcessUsingLockbitsAndUnsafeAndParallel(liveViewBitMap, myBackgroudBitmap, myCombinedBitmap, myOverlayBitmap);

                using Graphics g = Graphics.FromImage(pictureBoxBitmap);

                int ka;
                // Countdown image index, capped at 20. With iframeSkipCount 3, frames 0 to 2 show
                // image 0 and frames 3 to 5 show image 1.
                ka = iFrameCount/iframeSkipCount;
                if (ka >= 20) ka = 20;
                // Clears the full screen area to black so nothing from the previous frame remains
                // around the centred image.
                g.FillRectangle(Brushes.Black, new RectangleF(0, 0, xScreenWidth, yScreenHeight));
                ColorMatrix colorMatrix1 = new ColorMatrix();
                // Matrix33 scales alpha, so the countdown is drawn at 50 % opacity.
                colorMatrix1.Matrix33 = (float)0.50;
                using ImageAttributes imgAttribute1 = new ImageAttributes();
                imgAttribute1.SetColorMatrix(colorMatrix1, ColorMatrixFlag.Default,
                                             ColorAdjustType.Bitmap);
                // Drawn at its own pixel size, so myCombinedBitmap must already be the size meant
                // for the screen.
                g.DrawImage(myCombinedBitmap, new Point(imageOutputX, imageOutputY));
                // The countdown fills the top-right sixth of the output area, one sixth of its
                // width and height, and only appears in countdown mode.
                if (bFireCameraManually == 0)
                    g.DrawImage(CountdownImages[ka],
                                new Rectangle(imageOutputX + imageOutputWidth - imageOutputWidth / 6, imageOutputY, imageOutputWidth / 6, imageOutputHeight / 6), 0, 0, 363,
                                297,
                                GraphicsUnit.Pixel, imgAttribute1);

                pictureBox1.Image = pictureBoxBitmap;
            }
            catch (Exception)
            {
            }
        }
        /// <summary>
        /// Builds each output pixel in three layers: background (or black), then the foreground
        /// inside the clip rectangle, keyed when green screen is on, then the overlay. All bitmaps
        /// are locked and read through raw pointers, so the scale and offset fields must keep every
        /// computed index inside its buffer.
        /// </summary>
        public unsafe void ProcessUsingLockbitsAndUnsafeAndParallel(Bitmap ForegroundBitmap, Bitmap BackgroundBitmap, Bitmap CombineBitmap, Bitmap OverlayBitmap)
        {


            BitmapData srcData = ForegroundBitmap.LockBits(new Rectangle(0, 0, ForegroundBitmap.Width, ForegroundBitmap.Height), ImageLockMode.ReadWrite, ForegroundBitmap.PixelFormat);

            // Bytes per pixel from the format, such as 3 for 24-bit or 4 for 32-bit; the
            // foreground is read as blue, green, red at the first three bytes.
            int bytesPerPixel1 = Image.GetPixelFormatSize(ForegroundBitmap.PixelFormat) / 8;

            int ForegroundBitmapStride = srcData.Stride;
            byte* ForegroundBitmapPtrFirstPixel = (byte*)srcData.Scan0;

            // Placeholder values when green screen is off; the background pointer is only read
            // under the same bGreenScreen test.
            BitmapData srcData2 = null;
            int bytesPerPixel2 = 1;
            int BackgroundBitmapStride = 1;
            byte* BackgroundBitmapPtrFirstPixel = null;
            if (bGreenScreen == 1)
            {
                srcData2 = BackgroundBitmap.LockBits(new Rectangle(0, 0, BackgroundBitmap.Width, BackgroundBitmap.Height),
                                                        ImageLockMode.ReadWrite, BackgroundBitmap.PixelFormat);
                bytesPerPixel2 = Image.GetPixelFormatSize(BackgroundBitmap.PixelFormat)/8;

                BackgroundBitmapStride = srcData2.Stride;
                BackgroundBitmapPtrFirstPixel = (byte*) srcData2.Scan0;
            }

            BitmapData srcData3 = CombineBitmap.LockBits(new Rectangle(0, 0, CombineBitmap.Width, CombineBitmap.Height),
                                                    ImageLockMode.ReadWrite, CombineBitmap.PixelFormat);

            // The combined bitmap is written at offsets 0 to 3, so its format must have four bytes
            // per pixel.
            int bytesPerPixel3 = Image.GetPixelFormatSize(CombineBitmap.PixelFormat) / 8;

            int CombineBitmapStride = srcData3.Stride;
            byte* CombineBitmapPtrFirstPixel = (byte*)srcData3.Scan0;

            BitmapData srcData4 = null;
            int bytesPerPixel4 = 1;
            int OverlayBitmapStride = 1;
            byte* OverlayBitmapPtrFirstPixel = null;
            // The overlay is locked from the myOverlayBitmap field when it is not null.
            if (myOverlayBitmap != null)
            {
                srcData4 = myOverlayBitmap.LockBits(new Rectangle(0, 0, myOverlayBitmap.Width, myOverlayBitmap.Height),
                                                        ImageLockMode.ReadWrite, myOverlayBitmap.PixelFormat);
                bytesPerPixel4 = Image.GetPixelFormatSize(myOverlayBitmap.PixelFormat) / 8;

                OverlayBitmapStride = srcData4.Stride;
                OverlayBitmapPtrFirstPixel = (byte*)srcData4.Scan0;
            }


            // Iterates in output space; each output pixel pulls from scaled positions in the other
            // bitmaps.
            for (int y = 0; y < srcData3.Height; y++)

            {
                for (int x = 0; x < srcData3.Width; x++)
                {
                    int CombineIndex = y*CombineBitmapStride + x*bytesPerPixel3;

                    // Default mapping scales both coordinates. With scale 1.7, output pixel (100,
                    // 50) reads live-view column 170, row 85.
                    int ForegroundIndex = (int) (y*dForegroundScale)*ForegroundBitmapStride    + (int) (x*dForegroundScale)*bytesPerPixel1;  
                    // Mirroring reads the column counted from the right edge of the output, width
                    // - 1 - x.
                    if (bMirror == 1)
                    {
                        ForegroundIndex = (int) (y*dForegroundScale)*ForegroundBitmapStride +
                            (int) ((srcData3.Width - x -1)*dForegroundScale)*bytesPerPixel1;
                    }
                    // Rotation swaps axes: output x picks the live-view row, and output y counted
                    // from the bottom picks the column plus iFromYOffset. The frame's top edge
                    // becomes the output's left edge, a quarter turn counter-clockwise.
                    if (bCameraRotated == 1)
                    {
                        ForegroundIndex = (int) (x*dForegroundScale)*ForegroundBitmapStride +
                                 ((int) ((srcData3.Height - y - 1)*dForegroundScale) + iFromYOffset)*bytesPerPixel1;
                                // Rotated and mirrored: the row is taken from the far side as
                                // well.
                                if (bMirror == 1)
                                {
                                    ForegroundIndex = (int)((srcData3.Width - x - 1) * dForegroundScale) * ForegroundBitmapStride +
                                             ((int)((srcData3.Height - y - 1) * dForegroundScale) + iFromYOffset) * bytesPerPixel1;
                                }
                                   
                    }

                    // This test uses the combined bitmap's own shape. For portrait output without
                    // rotation it replaces the mappings above with one that adds the horizontal
                    // crop offset.
                    if (srcData3.Height > srcData3.Width)
                    {
                        if (bCameraRotated == 0)
                        {
                            ForegroundIndex = (int) (y*dForegroundScale)*ForegroundBitmapStride +
                                     ((int) ((x)*dForegroundScale) + iFromXOffset)*bytesPerPixel1;
                            if (bMirror == 1)
                            {

                                 ForegroundIndex = (int)(y * dForegroundScale) * ForegroundBitmapStride
                                        + ((int)((srcData3.Width - x - 1) * dForegroundScale) + iFromXOffset) * bytesPerPixel1;
                            }
                        }
                    }
                     


                    // Zero background values make the base layer black when green screen is off.
                    int iBackgroundBlue = 0;
                    int iBackgroundGreen = 0;
                    int iBackgroundRed = 0;
                    if (bGreenScreen == 1)
                    {
                        int BackgroundIndex = (int) (x*dBackgroundScaleX)*bytesPerPixel2 + (int) (((y*dBackgroundScaleY)))*
                                      BackgroundBitmapStride;
                        iBackgroundBlue = BackgroundBitmapPtrFirstPixel[BackgroundIndex + 0];
                        iBackgroundGreen = BackgroundBitmapPtrFirstPixel[BackgroundIndex + 1];
                        iBackgroundRed = BackgroundBitmapPtrFirstPixel[BackgroundIndex + 2];
                    }
                    // The background is written first, so pixels outside the clip rectangle, and
                    // keyed pixels at alpha 0, end up showing it.
                    CombineBitmapPtrFirstPixel[CombineIndex] = (byte) (iBackgroundBlue);
                    CombineBitmapPtrFirstPixel[CombineIndex + 1] = (byte) (iBackgroundGreen);
                    CombineBitmapPtrFirstPixel[CombineIndex + 2] = (byte) (iBackgroundRed);
                    CombineBitmapPtrFirstPixel[CombineIndex + 3] = 255;
                    

                    // All four bounds are inclusive.
                    if ((y >= iSliderClipTop) && (y <= iSliderClipBottom) && (x >= iSliderClipLeft) && (x <= iSliderClipRight))
                    {
                        int iBlue = ForegroundBitmapPtrFirstPixel[ForegroundIndex];
                        int iGreen = ForegroundBitmapPtrFirstPixel[ForegroundIndex + 1];
                        int iRed = ForegroundBitmapPtrFirstPixel[ForegroundIndex + 2];
                        double dRedOut = iRed;
                        double dGreenOut = iGreen;
                        double dBlueOut = iBlue;
                        double dAlpha = 1;
                        if (bGreenScreen == 1)
                        {
                            // Blends the cleaned foreground over the background by the key alpha.
                            // With alpha 0.25, foreground green 200 and background green 40, the
                            // result is 50 + 30 = 80.
                            CombinePhotobooth(pMySystemInfo, iRed, iGreen, iBlue, out dRedOut, out dGreenOut, out dBlueOut, out dAlpha);
                            CombineBitmapPtrFirstPixel[CombineIndex] = (byte)(dBlueOut * dAlpha + iBackgroundBlue * (1 - dAlpha));
                            CombineBitmapPtrFirstPixel[CombineIndex + 1] = (byte)(dGreenOut * dAlpha + iBackgroundGreen * (1 - dAlpha));
                            CombineBitmapPtrFirstPixel[CombineIndex + 2] = (byte)(dRedOut * dAlpha + iBackgroundRed * (1 - dAlpha));
                            CombineBitmapPtrFirstPixel[CombineIndex + 3] = 255;
                        }
                        else
                        {
                            // Without green screen the foreground is copied fully opaque.
                            CombineBitmapPtrFirstPixel[CombineIndex] = (byte)iBlue;
                            CombineBitmapPtrFirstPixel[CombineIndex + 1] = (byte)iGreen;
                            CombineBitmapPtrFirstPixel[CombineIndex + 2] = (byte)iRed;
                            CombineBitmapPtrFirstPixel[CombineIndex + 3] = 255;
                        }
                        // overlay image added here
                        if (myOverlayBitmap != null)
                        {
                            // The overlay is blended only inside the clip rectangle. Its alpha
                            // byte 128 gives 0.502, so a combined value of 100 under an overlay
                            // value of 200 becomes 49.8 + 100.4, which stores as 150.
                            int OverlayX = (int) (x*dOverlayScaleX);
                            int OverlayY = (int) (y*dOverlayScaleY);
                            int OverlayIndex = OverlayY*OverlayBitmapStride + OverlayX*bytesPerPixel4;
                            int iOverlayBlue = OverlayBitmapPtrFirstPixel[OverlayIndex];
                            int iOverlayGreen = OverlayBitmapPtrFirstPixel[OverlayIndex + 1];
                            int iOverlayRed = OverlayBitmapPtrFirstPixel[OverlayIndex + 2];
                            double dOverlayAlpha = ((double) OverlayBitmapPtrFirstPixel[OverlayIndex + 3])/255;

                            CombineBitmapPtrFirstPixel[CombineIndex] =
                                (byte) (((CombineBitmapPtrFirstPixel)[CombineIndex]*(1 - dOverlayAlpha))
                                        + ((iOverlayBlue*dOverlayAlpha)));
                            CombineBitmapPtrFirstPixel[CombineIndex + 1] =
                                (byte) (((CombineBitmapPtrFirstPixel)[CombineIndex + 1]*(1 - dOverlayAlpha))
                                        + ((iOverlayGreen*dOverlayAlpha)));
                            CombineBitmapPtrFirstPixel[CombineIndex + 2] =
                                (byte) (((CombineBitmapPtrFirstPixel)[CombineIndex + 2]*(1 - dOverlayAlpha))
                                        + ((iOverlayRed*dOverlayAlpha)));
                            CombineBitmapPtrFirstPixel[CombineIndex + 3] = 255;
                        }
                    }
                }
            }

            // Every bitmap locked above is unlocked with the same conditions that locked it.
            ForegroundBitmap.UnlockBits(srcData);
            if (bGreenScreen == 1){ 
            BackgroundBitmap.UnlockBits(srcData2);
            }
            CombineBitmap.UnlockBits(srcData3);

            if (myOverlayBitmap != null)
            {
                myOverlayBitmap.UnlockBits(srcData4);
            }
        }



        /// <summary>
        /// Starts live view on a worker thread for the same reason the constructor does.
        /// </summary>
        private void btn_start_Click( object sender, EventArgs e )
        {
            new Thread(StartLiveView).Start();
        }

        /// <summary>
        /// Asks the camera to start live view, retrying every 100 ms with no limit while it reports
        /// either of the two listed busy codes. Any other DeviceException stops live view, records
        /// the message in ReturnValue1 and closes the form. Other exception types are not caught
        /// here. On success it starts the polling timer on the UI thread.
        /// </summary>
        private void StartLiveView()
        {
            iSleepCount = 0;
            do
            {
                bool retry = false;
                try
                {
                    CameraDevice.StartLiveView();
                }
                catch (DeviceException exception)
                {
                    iSleepCount++;
                    // Only these two error codes are retried; every other device error ends the
                    // attempt.
                    if (exception.ErrorCode == 0x2019 || exception.ErrorCode == 0x800700AAU)
                    {
                        
                        retry = true;
                        Thread.Sleep(100);
                    }
                    else
                    {
                        // StopLiveView closes the form itself as well, so both paths request
                        // Close.
                        new Thread(StopLiveView).Start();
                        ReturnValue1 = "Live View Error occurred :" + exception.Message;
                        MethodInvoker c = () => { Close(); };
                        if (InvokeRequired)
                        {
                            BeginInvoke(c);
                        }
                        else
                        {
                            c();
                        }
                        return;
                    }
                }
                // continue jumps to the always-true condition, so a retry repeats the whole try
                // block.
                if (retry)
                    continue;
                break;
            } while (true);
            // Fetches and discards one frame before polling starts; an exception here leaves the
            // timer stopped.
            CameraDevice.GetLiveViewImage();


            // Windows Forms timers raise Tick through the UI thread's message loop, so Start is
            // marshalled there; before the form has a handle, through the UI thread's context.
            MethodInvoker ab = () =>
                                    {
                                        _liveViewTimer.Start();
                                    };

            if (InvokeRequired)
            {
                BeginInvoke(ab);
            }
            else
            {
                _uiContext.Post(state => ab(), null);
            }
        }

        /// <summary>
        /// Also called from LiveViewForm_FormClosing with null arguments; the stop runs on its own
        /// thread because it sleeps.
        /// </summary>
        private void btn_stop_Click( object sender, EventArgs e )
        {
            new Thread(StopLiveView).Start();
        }

        /// <summary>
        /// Stops the timer, waits 500 ms, then asks the camera to stop live view. It retries every
        /// 100 ms, repeating the wait, while either busy code is reported. Any other
        /// DeviceException is swallowed and the method still goes on to close the form on the UI
        /// thread.
        /// </summary>
        private void StopLiveView()
        {
            
            do
            {
                bool retry = false;
                try
                {
                    _liveViewTimer.Stop(); Thread.Sleep(500); CameraDevice.StopLiveView(); 
                }
                catch (DeviceException exception)
                {
                    if (exception.ErrorCode == 0x2019 || exception.ErrorCode == 0x800700AAU)
                    {
                        retry = true;
                        Thread.Sleep(100);
                    }
                }
                if (retry)
                    continue;
                break;
            } while (true);


            MethodInvoker a = () =>
                                  {
                                      Close();
                                  };
            if (InvokeRequired)
            {
                BeginInvoke(a);
            }
            else
            {
                a();
            }

        }


        /// <summary>
        /// Unsubscribes first so a disconnect raised after this point cannot call Close, then makes
        /// sure the camera's live view is stopped.
        /// </summary>
        private void LiveViewForm_FormClosing( object sender, FormClosingEventArgs e )
        {
            CameraDevice.CameraDisconnected -= CameraDevice_CameraDisconnected;
            btn_stop_Click(null, null);
        }

        /// <summary>
        /// Chroma-keys one pixel against the base key colour in pMySystemInfo. It returns a
        /// foreground colour with the key colour removed and an alpha from 0 (key) to 1 (subject).
        /// Clear cases exit early: near-exact key matches, dark greys and scaled key shades. Other
        /// pixels search for the largest mix of foreground and key that still un-mixes to a
        /// non-green colour, recover the foreground from that mix and then sharpen the alpha.
        /// </summary>
        private void CombinePhotobooth(global::SystemInfo pMySystemInfo, double dRedIn, double dGreenIn, double dBlueIn, out double dRedOut, out double dGreenOut, out double dBlueOut, out double dAlphaOut)
        {
            // Fixed tuning values: with spill 90 and both margins in use, the boundary tests below
            // compare green with the other channels at margins of about 10 to 50 levels.
            double dColorTolerance = 40;
            double dDarkTolerance = 25;
            double dRedSpill = 90;
            double dBlueSpill = dRedSpill;
            double dAlphaOffset = 100;
            double dAlphaContrast = 70;
            bool bStrongSpill = false;
            double dBaseGreen = pMySystemInfo.baseGreen;
            double dBaseRed = pMySystemInfo.baseRed;
            double dBaseBlue = pMySystemInfo.baseBlue;

            double dBlue = dBlueIn;
            if (dBlue > 255) dBlue = 255;
            double dGreen = dGreenIn;
            double dRed = dRedIn;
            if (dGreen == 0) dGreen = 1;
            // Early exits that only set alpha return the input colour unchanged through these
            // defaults.
            dBlueOut = dBlue;
            dGreenOut = dGreen;
            dRedOut = dRed;
            dAlphaOut = 1;

            double dRedWork = dRed;
            double dGreenWork = dGreen;
            double dBlueWork = dBlue;
            double dAlpha = 1;
            // Runs once; every exit inside returns, and the other paths fall through to the final
            // alpha adjustments.
            for (int iPass = 0; iPass < 1; iPass++)
            {
                double dRedKey, dGreenKey, dBlueKey;
                // Per-channel keys measure how far a channel lies from the key colour, using 1.4
                // times the base for red and blue. With base red 40 the threshold is 56: red 156
                // gives (156 - 56) / 199 = 0.50, and red 28 gives 1 - 28 / 56 = 0.5. They later
                // act as lower limits on the mix.
                if (dRed >= dBaseRed * 1.4)
                    dRedKey = (dRed - dBaseRed * 1.4) / (255 - dBaseRed * 1.4);
                else
                    dRedKey = 1 - dRed / (dBaseRed * 1.4);
                if (dGreen >= dBaseGreen)
                    dGreenKey = (dGreen - dBaseGreen) / (255 - dBaseGreen);
                else
                    dGreenKey = 1 - dGreen / dBaseGreen;
                if (dBlue >= dBaseBlue * 1.4)
                    dBlueKey = (dBlue - dBaseBlue * 1.4) / (255 - dBaseBlue * 1.4);
                else
                    dBlueKey = 1 - dBlue / (dBaseBlue * 1.4);

                double dFinalAlpha = 1;
                // Within 4 levels of the key colour in RGB distance the pixel is fully
                // transparent.
                if (ColorDistance(dRed, dGreen, dBlue, dBaseRed, dBaseGreen, dBaseBlue) < 4)
                {
                    dAlphaOut = 0;
                    return;
                }

                // Distances to the key colour rescaled so green, red or blue matches the pixel,
                // which catches lighter or darker shades of the key. With base (40, 140, 50),
                // pixel (20, 70, 25) scales by 0.5 to an exact match, distance 0.
                double dScale = dGreen / dBaseGreen;
                double dGreenDistance = ColorDistance(dRed, dGreen, dBlue, dBaseRed * dScale, dBaseGreen * dScale, dBaseBlue * dScale);
                dScale = dRed / dBaseRed;
                double dRedDistance = ColorDistance(dRed, dGreen, dBlue, dBaseRed * dScale, dBaseGreen * dScale, dBaseBlue * dScale);
                dScale = dBlue / dBaseBlue;
                double dBlueDistance = ColorDistance(dRed, dGreen, dBlue, dBaseRed * dScale, dBaseGreen * dScale, dBaseBlue * dScale);
                // Red and blue distances are weighted by their base share relative to green.
                dRedDistance = dRedDistance * dBaseRed / dBaseGreen;
                dBlueDistance = dBlueDistance * dBaseBlue / dBaseGreen;

                // Green's lead over the stronger of red and blue, scaled by the summed distances
                // over 100; subtracted below so strongly green pixels look closer to the key.
                double dGreenExcess = dGreen - dRed;
                if (dBlue > dRed)
                    dGreenExcess = dGreen - dBlue;
                dGreenExcess = (dRedDistance + dGreenDistance + dBlueDistance) * dGreenExcess / 100;

                // How far the pixel is from grey, using only the red-green and green-blue gaps.
                double dGreyDistance = Math.Sqrt((dRed - dGreen) * (dRed - dGreen) + (dGreen - dBlue) * (dGreen - dBlue));
                // Dark near-grey pixels (grey distance at most 20, green under 50) are kept
                // opaque. If red exceeds blue, green is capped at red; otherwise, if green exceeds
                // blue, blue is set to green.
                if (dGreyDistance <= 20 && dDarkTolerance > 5 && dGreen < 50)
                {
                    if (dRed > dBlue)
                    {
                        if (dGreen > dRed)
                            dGreen = dRed;
                    }
                    else if (dGreen > dBlue)
                    {
                        dBlue = dGreen;
                    }
                    dRedOut = dRed;
                    dGreenOut = dGreen;
                    dBlueOut = dBlue;
                    dAlphaOut = 1;
                    return;
                }
                // Close to a shade of the key (adjusted distance under 80) yet clearly coloured
                // (grey distance over 50): fully transparent.
                if (dRedDistance + dGreenDistance + dBlueDistance - dGreenExcess < dColorTolerance * 2 && dGreyDistance > dDarkTolerance * 2)
                {
                    dAlphaOut = 0;
                    return;
                }

                double dMix = 1;
                // Red-leaning pixels: a red lead of more than 40 over green keeps alpha 1.
                // Otherwise the mix is searched with the red-side boundary.
                if (dRed >= dBlue)
                {
                    if (dRed > dGreen + 40)
                    {
                        dRedOut = dRed;
                        dGreenOut = dGreen;
                        dBlueOut = dBlue;
                        dAlphaOut = 1;
                    }
                    else
                    {
                        // Coarse search lowers the mix in steps of 0.1 until the un-mixed colour
                        // crosses the boundary, then steps back one notch and refines in steps of
                        // 0.02. Example: a coarse stop at 0.4 restarts the fine search at 0.5,
                        // then tests 0.48, 0.46 and so on.
                        for (; dMix > 0; dMix -= 0.1)
                        {
                            if (RedSideBoundary(dRedWork, dGreenWork, dBlueWork, dBaseRed, dBaseGreen, dBaseBlue, dMix, dRedSpill, dBlueSpill, bStrongSpill))
                                break;
                        }
                        if (dMix != 1)
                            dMix += 0.1;
                        for (; dMix > 0; dMix -= 0.02)
                        {
                            if (RedSideBoundary(dRedWork, dGreenWork, dBlueWork, dBaseRed, dBaseGreen, dBaseBlue, dMix, dRedSpill, dBlueSpill, bStrongSpill))
                                break;
                        }
                        // The channel keys set minimum alphas; the blue key only counts when blue
                        // is above the base blue.
                        if (dMix < dRedKey) dMix = dRedKey;
                        if (dMix < dGreenKey) dMix = dGreenKey;
                        if (dBlue > dBaseBlue && dMix < dBlueKey) dMix = dBlueKey;
                        dAlpha = dMix;
                        if (dAlpha > 1) dAlpha = 1;
                        if (dAlpha < 0) dAlpha = 0;
                        dFinalAlpha = dAlpha;
                        // Shifts the work colour so no red or blue channel falls below the key
                        // colour share that un-mixing subtracts.
                        RemoveResidual(ref dRedWork, ref dGreenWork, ref dBlueWork, dBaseRed, dBaseGreen, dBaseBlue, dMix);
                    }
                }
                else
                {
                    // Blue-leaning pixels: a blue lead of more than 40 over green returns the
                    // input colour fully opaque. Otherwise the same search runs with the blue-side
                    // boundary and a 0.01 fine step.
                    if (dBlue > dGreen + 40)
                    {
                        dAlphaOut = 1;
                        return;
                    }
                    for (; dMix > 0; dMix -= 0.1)
                    {
                        if (BlueSideBoundary(dRedWork, dGreenWork, dBlueWork, dBaseRed, dBaseGreen, dBaseBlue, dMix, dRedSpill, dBlueSpill, bStrongSpill))
                            break;
                    }
                    if (dMix != 1)
                        dMix += 0.1;
                    for (; dMix > 0; dMix -= 0.01)
                    {
                        if (BlueSideBoundary(dRedWork, dGreenWork, dBlueWork, dBaseRed, dBaseGreen, dBaseBlue, dMix, dRedSpill, dBlueSpill, bStrongSpill))
                            break;
                    }
                    if (dMix < dBlueKey) dMix = dBlueKey;
                    if (dMix < dGreenKey) dMix = dGreenKey;
                    if (dRed > dBaseRed && dMix < dRedKey) dMix = dRedKey;
                    dAlpha = dMix;
                    // The blue side keeps alpha at least 0.001 here.
                    if (dAlpha < 0.001) dAlpha = 0.001;
                    if (dAlpha > 1) dAlpha = 1;
                    dFinalAlpha = dAlpha;
                    RemoveResidual(ref dRedWork, ref dGreenWork, ref dBlueWork, dBaseRed, dBaseGreen, dBaseBlue, dMix);
                }

                if (dAlpha > 1) dAlpha = 1;
                if (dAlpha < 0) dAlpha = 0;
                // For partial alpha, the foreground is recovered as (work - (1 - alpha) * base) /
                // alpha. With alpha 0.5, work green 120 and base green 140, green is (120 - 70) /
                // 0.5 = 100. Negative channels are set to 0.
                if (dFinalAlpha > 0.005 && dFinalAlpha < 0.98)
                {
                    dRed = (dRedWork - (1 - dFinalAlpha) * dBaseRed) / dFinalAlpha;
                    if (dRed < 0) dRed = 0;
                    dGreen = (dGreenWork - (1 - dFinalAlpha) * dBaseGreen) / dFinalAlpha;
                    if (dGreen < 0) dGreen = 0;
                    dBlue = (dBlueWork - (1 - dFinalAlpha) * dBaseBlue) / dFinalAlpha;
                    if (dBlue < 0) dBlue = 0;
                    // A channel above 255 scales all three down to keep their ratios: red 300 with
                    // green 150 becomes red 255 and green 127.5.
                    if (dRed > 255)
                    {
                        dGreen = dGreen * 255 / dRed;
                        dBlue = dBlue * 255 / dRed;
                        dRed = 255;
                    }
                    if (dGreen > 255)
                    {
                        dBlue = dBlue * 255 / dGreen;
                        dRed = dRed * 255 / dGreen;
                        dGreen = 255;
                    }
                    if (dBlue > 255)
                    {
                        dRed = dRed * 255 / dBlue;
                        dGreen = dGreen * 255 / dBlue;
                        dBlue = 255;
                    }
                }
            }

            if (dGreen < 0) dGreen = 0;
            if (dBlue < 0) dBlue = 0;
            if (dRed < 0) dRed = 0;
            // Green still leads both other channels by more than 10 and alpha is under 0.8:
            // treated as key.
            if (dGreen > dRed + 50 - dColorTolerance && dGreen > dBlue + 50 - dColorTolerance && dAlpha < 0.8)
                dAlpha = 0;
            // Very dark greenish pixels below the base green get an alpha from their average
            // shortfall against the key. With base green 140 and base red 40, pixel (10, 14, 8)
            // gives (0.9 + 0.75) / 2 = 0.825, and green is capped to red, giving 10.
            if (dRed + dGreen + dBlue < dDarkTolerance * 2 && dGreen + 10 >= dRed && dGreen + 10 >= dBlue && dGreen < dBaseGreen)
            {
                double dDarkAlpha;
                if (dBlue > dRed)
                {
                    dDarkAlpha = (1 - dBlue / dBaseBlue + (1 - dGreen / dBaseGreen)) / 2;
                    if (dDarkAlpha < 0) dDarkAlpha = 0;
                    if (dAlpha < dDarkAlpha) dAlpha = dDarkAlpha;
                    if (dGreen > dBlue) dGreen = dBlue;
                }
                else
                {
                    dDarkAlpha = (1 - dGreen / dBaseGreen + (1 - dRed / dBaseRed)) / 2;
                    if (dDarkAlpha < 0) dDarkAlpha = 0;
                    if (dAlpha < dDarkAlpha) dAlpha = dDarkAlpha;
                    if (dGreen > dRed) dGreen = dRed;
                }
            }
            // Partial alphas are stretched around 0.5 by a factor of 1.4 (the offset term is 0):
            // 0.7 becomes 0.78 and 0.3 becomes 0.22. Then the result is clamped to 0 to 1.
            if (dAlpha < 1 && dAlpha > 0.01)
            {
                double dMidpoint = 0.5;
                double dContrast = dAlphaContrast / 50;
                dAlpha = (dAlpha - dMidpoint) * dContrast + dMidpoint;
                dAlpha += (dAlphaOffset - 100) / 100;
            }
            if (dAlpha < 0) dAlpha = 0;
            if (dAlpha > 1) dAlpha = 1;
            dRedOut = dRed;
            dGreenOut = dGreen;
            dBlueOut = dBlue;
            dAlphaOut = dAlpha;
        }

        /// <summary>
        /// Euclidean distance between two colours in RGB space.
        /// </summary>
        private static double ColorDistance(double dRed, double dGreen, double dBlue, double dOtherRed, double dOtherGreen, double dOtherBlue)
        {
            return Math.Sqrt((dRed - dOtherRed) * (dRed - dOtherRed) + (dGreen - dOtherGreen) * (dGreen - dOtherGreen) + (dBlue - dOtherBlue) * (dBlue - dOtherBlue));
        }

        /// <summary>
        /// Solves value = mix * foreground + (1 - mix) * base for the foreground channel and clamps
        /// it to 0 to 255. Example: value 100, base 140 and mix 0.5 give (100 - 70) / 0.5 = 60.
        /// </summary>
        private static double UnmixChannel(double dValue, double dBase, double dMix)
        {
            double dResult = (dValue - (1 - dMix) * dBase) / dMix;
            if (dResult < 0) dResult = 0;
            if (dResult > 255) dResult = 255;
            return dResult;
        }

        /// <summary>
        /// True once the colour un-mixed at dMix no longer reads as green on the red side. That
        /// happens when green and red are both under 5, green is more than 50 below red, green is
        /// under blue + 10, or green is at or below a line between blue and red. Example: un-mixed
        /// (200, 120, 60) is true because 120 is below 200 - 50; (100, 90, 40) is false because its
        /// limit is 60 * 50 / 110 + 40 = 67.3.
        /// </summary>
        private static bool RedSideBoundary(double dRedWork, double dGreenWork, double dBlueWork, double dBaseRed, double dBaseGreen, double dBaseBlue, double dMix, double dRedSpill, double dBlueSpill, bool bStrongSpill)
        {
            double dRed = UnmixChannel(dRedWork, dBaseRed, dMix);
            double dGreen = UnmixChannel(dGreenWork, dBaseGreen, dMix);
            double dBlue = UnmixChannel(dBlueWork, dBaseBlue, dMix);
            if (dGreen < 5 && dRed < 5 || dGreen < dRed - 40 + dRedSpill - 100)
                return true;
            int iBlueMargin = 20;
            if (bStrongSpill)
                iBlueMargin = -40;
            if (dGreen < dBlue + iBlueMargin + dBlueSpill - 100)
                return true;
            double dLimit = (dRed - dBlue) * 50 / (200 - dRedSpill) + dBlue;
            return dGreen <= dLimit && !bStrongSpill && dRed > dBlue;
        }

        /// <summary>
        /// Blue-side counterpart: true when green and blue are both under 5, green is more than 50
        /// below red, green is more than 10 below blue, or green is at or below the line from red
        /// toward blue while blue exceeds red.
        /// </summary>
        private static bool BlueSideBoundary(double dRedWork, double dGreenWork, double dBlueWork, double dBaseRed, double dBaseGreen, double dBaseBlue, double dMix, double dRedSpill, double dBlueSpill, bool bStrongSpill)
        {
            double dRed = UnmixChannel(dRedWork, dBaseRed, dMix);
            double dGreen = UnmixChannel(dGreenWork, dBaseGreen, dMix);
            double dBlue = UnmixChannel(dBlueWork, dBaseBlue, dMix);
            if (dGreen < 5 && dBlue < 5)
                return true;
            int iRedMargin = 0;
            if (bStrongSpill)
                iRedMargin = -40;
            if (dGreen < dRed - 40 + dBlueSpill - 100 || dGreen < dBlue + iRedMargin + dRedSpill - 100)
                return true;
            double dLimit = (dBlue - dRed) * 50 / (200 - dRedSpill) + dRed;
            return dGreen <= dLimit && dBlue > dRed && !bStrongSpill;
        }

        /// <summary>
        /// Red and blue: when a work channel is below its key share (1 - dMix) * base, all three
        /// work channels are raised by that shortfall. The green step tests dGreenWork itself
        /// against zero before shifting.
        /// </summary>
        private static void RemoveResidual(ref double dRedWork, ref double dGreenWork, ref double dBlueWork, double dBaseRed, double dBaseGreen, double dBaseBlue, double dMix)
        {
            double dRedLeft = dRedWork - (1 - dMix) * dBaseRed;
            if (dRedLeft < 0)
            {
                dRedWork -= dRedLeft;
                dGreenWork -= dRedLeft;
                dBlueWork -= dRedLeft;
            }
            double dGreenLeft = dGreenWork - (1 - dMix) * dBaseGreen;
            if (dGreenWork < 0)
            {
                dRedWork -= dGreenLeft;
                dGreenWork -= dGreenLeft;
                dBlueWork -= dGreenLeft;
            }
            double dBlueLeft = dBlueWork - (1 - dMix) * dBaseBlue;
            if (dBlueLeft < 0)
            {
                dRedWork -= dBlueLeft;
                dGreenWork -= dBlueLeft;
                dBlueWork -= dBlueLeft;
            }
        }

          /// <summary>
          /// Estimates the key colour from a frame in four passes. First, the peak hue of
          /// saturated, green-dominant pixels. Second, the peak saturation of pixels within 5
          /// degrees of that hue. Third, the mean green of matching pixels, from which base red and
          /// blue are rebuilt through that hue and saturation. Fourth, a 20 by 20 grid of local key
          /// colours blended toward the base by how much of each cell is key.
          /// </summary>
          private unsafe void ComputeBaseGreen(global::SystemInfo pMySystemInfo_func, Bitmap ForegroundBitmap)
          {
              BitmapData srcData = ForegroundBitmap.LockBits(
                     new Rectangle(0, 0, ForegroundBitmap.Width, ForegroundBitmap.Height),
                     ImageLockMode.ReadWrite, ForegroundBitmap.PixelFormat);

              int heightInPixels = srcData.Height;
              int widthInPixels = srcData.Width;
              int stride = srcData.Stride;

              long XY ;
              XY = (long)srcData.Scan0;
              // Byte step per pixel taken as stride divided by width, such as 4 for a 32-bit
              // frame; channels are read at offsets 2, 1 and 0 for red, green and blue.
              int multiplier = stride / widthInPixels;
              byte* whole = (byte*)(ulong)XY;
              int iOffsetRed = 2;
              int iOffsetGreen = 1;
              int iOffsetBlue = 0;
              double iRedPixel, iBluePixel, iGreenPixel;
              double dMaxPixel, dMinPixel, dTmp1, dTmp1b, dTmp2, dTmp3, dTmp4;
              double dHue, dSaturation;
              double diffInRGB;
              long lCountGreens;
              double dCalcValue;
              double dCalcSaturation;
              double dHueDistance;
              double dAverageValue = 0;
              double dAverageValueRed=0;
              double dAverageValueBlue=0;
              lCountGreens = 0;
              whole = (byte*)(ulong)XY;
              long[] hueHistogram = new long[512];
              int iBin;
              for(iBin=0;iBin<512; iBin++)
              {
                  hueHistogram[iBin]=0;
              }
              int iX = 1;
              for (int y = 0; y < heightInPixels; y += iX)
              {
                  for (int x = 0; x < widthInPixels; x += iX)
                  {
                      int xYMultiplied =  y * stride + x * multiplier;
                      iRedPixel = whole[xYMultiplied + iOffsetRed];
                      iBluePixel = whole[xYMultiplied + iOffsetBlue];
                      iGreenPixel = whole[xYMultiplied + iOffsetGreen];
                      // Zero channels become 1, so the largest channel used for normalising is
                      // never 0.
                      if (iBluePixel <= 0) { iBluePixel = 1; }
                      if (iRedPixel <= 0) { iRedPixel = 1; }
                      if (iGreenPixel > 255) { iGreenPixel = 255; }
                      if (iGreenPixel <= 0) { iGreenPixel = 1; }
                      double dTmp1c = iGreenPixel;
                      dTmp1b = iBluePixel;
                      if (dTmp1b < iGreenPixel) { dTmp1b = iGreenPixel; }
                      if (dTmp1b < iRedPixel) { dTmp1b = iRedPixel; }
                      // Normalises so the brightest channel is 255, making hue tests independent
                      // of brightness. Example: (40, 120, 60) becomes (85, 255, 127.5).
                      iBluePixel = iBluePixel * 255 / dTmp1b;
                      iGreenPixel = iGreenPixel * 255 / dTmp1b;
                      iRedPixel = iRedPixel * 255 / dTmp1b;
                      if (dTmp1c > 30)
                      {
                          // A margin of 2550 / max in normalised units equals 10 raw levels, so
                          // green must beat red and blue by more than 10 in the raw frame. The raw
                          // green must also exceed 30.
                          if (iGreenPixel > iRedPixel + (2550 / dTmp1b))
                          {
                              if (iGreenPixel > iBluePixel + (2550 / dTmp1b))
                              {
                                  dTmp1 = iGreenPixel;
                                  dTmp3 = iBluePixel;
                                  dTmp4 = iRedPixel;
                                  dMaxPixel = dTmp3;
                                  if (dMaxPixel < dTmp1) dMaxPixel = dTmp1;
                                  if (dMaxPixel < dTmp4) dMaxPixel = dTmp4;
                                  dMinPixel = dTmp3;
                                  if (dMinPixel > dTmp1) dMinPixel = dTmp1;
                                  if (dMinPixel > dTmp4) dMinPixel = dTmp4;

                                  diffInRGB = dMaxPixel - dMinPixel;
                                  dSaturation = 0;
                                  dHue = 0;

                                  if (diffInRGB == 0)
                                  {
                                      dHue = 0;
                                      dSaturation = 0;
                                  }
                                  else
                                  {
                                      dSaturation = diffInRGB / dMaxPixel;
                                     
                                      // Hue by the usual max-channel formula with 180 added to
                                      // each term. The example pixel has green as max with
                                      // difference 170, giving 120 + 240 - 225 = 135 degrees and
                                      // saturation 0.667.
                                      dTmp1 = (60 * (dMaxPixel - dTmp4)) / diffInRGB + 180;
                                      dTmp2 = (60 * (dMaxPixel - iGreenPixel)) / diffInRGB + 180;
                                      dTmp3 = (60 * (dMaxPixel - dTmp3)) / diffInRGB + 180;

                                      if (dTmp4 == dMaxPixel)

                                          dHue = dTmp3 - dTmp2;

                                      else if (iGreenPixel == dMaxPixel)
                                          dHue = 120 + dTmp1 - dTmp3;
                                      else
                                          dHue = 240 + dTmp2 - dTmp1;

                                  }
                                  if (dHue < 0)
                                      dHue += 360;
                                  if (dHue >= 360)
                                      dHue -= 360;
                                  // Only saturation above 0.2 adds to the histogram; bins 0 to 359
                                  // hold whole degrees.
                                  if ((dSaturation > 0.2))
                                  {
                                      hueHistogram[(int)dHue]++;
                                  }
                              }
                          }
                      }
                  }
              }
              // 107 is kept as the hue when no pixel qualifies; ties keep the lowest hue because
              // the comparison is strict.
              dCalcValue = 107;
              int iHuePeakCount = 0;
              int iHue;
              for (iHue = 0; iHue < 360; iHue++)
              {

                  if (hueHistogram[iHue] > iHuePeakCount)
                  {
                      iHuePeakCount = (int)hueHistogram[iHue];
                      dCalcValue = iHue;
                  }
              }
              lCountGreens = 0;
              whole = (byte*)(ulong)XY;
              // The same array is reused as a saturation histogram, with bin = saturation * 200.
              for (iBin = 0; iBin < 512; iBin++)
              {
                  hueHistogram[iBin] = 0;
              }
              for (int y = 0; y < heightInPixels; y += iX)
              {
                  for (int x = 0; x < widthInPixels; x += iX)
                  {
                      int xYMultiplied =  y * stride + x * multiplier;
                      iRedPixel = whole[xYMultiplied + iOffsetRed];
                      iBluePixel = whole[xYMultiplied + iOffsetBlue];
                      iGreenPixel = whole[xYMultiplied + iOffsetGreen];
                      if (iBluePixel <= 0) { iBluePixel = 1; }
                      if (iRedPixel <= 0) { iRedPixel = 1; }
                      if (iGreenPixel > 255) { iGreenPixel = 255; }
                      if (iGreenPixel <= 0) { iGreenPixel = 1; }
                      double dTmp1c = iGreenPixel;
                      dTmp1b = iBluePixel;
                      if (dTmp1b < iGreenPixel) { dTmp1b = iGreenPixel; }
                      if (dTmp1b < iRedPixel) { dTmp1b = iRedPixel; }
                      iBluePixel = iBluePixel * 255 / dTmp1b;
                      iGreenPixel = iGreenPixel * 255 / dTmp1b;
                      iRedPixel = iRedPixel * 255 / dTmp1b;
                      if (dTmp1c > 30)
                      {
                          if (iGreenPixel > iRedPixel + (2550 / dTmp1b))
                          {
                              if (iGreenPixel > iBluePixel + (2550 / dTmp1b))
                              {
                                  dTmp1 = iGreenPixel;
                                  dTmp3 = iBluePixel;
                                  dTmp4 = iRedPixel;
                                  dMaxPixel = dTmp3;
                                  if (dMaxPixel < dTmp1) dMaxPixel = dTmp1;
                                  if (dMaxPixel < dTmp4) dMaxPixel = dTmp4;
                                  dMinPixel = dTmp3;
                                  if (dMinPixel > dTmp1) dMinPixel = dTmp1;
                                  if (dMinPixel > dTmp4) dMinPixel = dTmp4;

                                  diffInRGB = dMaxPixel - dMinPixel;
                                  dSaturation = 0;
                                  dHue = 0;
                                  if (diffInRGB == 0)
                                  {
                                      dHue = 0;
                                      dSaturation = 0;
                                  }
                                  else
                                  {
                                      dSaturation = diffInRGB / dMaxPixel;
                                      dTmp1 = (60 * (dMaxPixel - dTmp4)) / diffInRGB + 180;
                                      dTmp2 = (60 * (dMaxPixel - iGreenPixel)) / diffInRGB + 180;
                                      dTmp3 = (60 * (dMaxPixel - dTmp3)) / diffInRGB + 180;
                                      if (dTmp4 == dMaxPixel)
                                          dHue = dTmp3 - dTmp2;
                                      else if (iGreenPixel == dMaxPixel)
                                          dHue = 120 + dTmp1 - dTmp3;
                                      else
                                          dHue = 240 + dTmp2 - dTmp1;
                                  }

                                  double dHue1;
                                  if (dHue < 0)
                                      dHue += 360;
                                  if (dHue >= 360)
                                      dHue -= 360;
                                  // Hue differences above 180 are reduced by 180; only pixels
                                  // within 5 degrees of the peak are counted.
                                  dHue1 = Math.Abs((long)dHue - (long)dCalcValue);
                                  if (dHue1 > 180)
                                      dHue1 -= 180;
                                  if (dHue1 < 5)
                                  {
                                      if (dSaturation > .2)
                                      {
                                          hueHistogram[(int)(dSaturation * 200)]++;
                                      }
                                  }
                              }
                          }
                      }
                  }
              }
              // The peak is searched in bins 15 to 199, with bin 127 (0.635) as the default; the
              // result is divided by 200 to become a saturation.
              dCalcSaturation = 127;
              int iSaturationPeakCount = 0;
              int iSaturationBin;
              for (iSaturationBin = 15; iSaturationBin < 200; iSaturationBin++)
              {

                  if (hueHistogram[iSaturationBin] > iSaturationPeakCount)
                  {
                      iSaturationPeakCount = (int)hueHistogram[iSaturationBin];
                      dCalcSaturation = iSaturationBin;
                  }
              }
              dCalcSaturation = dCalcSaturation/200;
              lCountGreens = 0;
              dAverageValue = 0;

              whole = (byte*)(ulong)XY;
              for (int y = 0; y < heightInPixels; y += iX)
              {
                  for (int x = 0; x < widthInPixels; x += iX)
                  {
                      int xYMultiplied = y * stride + x * multiplier;
                      iRedPixel = whole[xYMultiplied + iOffsetRed];
                      iBluePixel = whole[xYMultiplied + iOffsetBlue];
                      iGreenPixel = whole[xYMultiplied + iOffsetGreen];
                      if (iBluePixel <= 0) { iBluePixel = 1; }
                      if (iRedPixel <= 0) { iRedPixel=1; }
                      if (iGreenPixel > 255) { iGreenPixel = 255; }
                      if (iGreenPixel <= 0) { iGreenPixel = 1; }
                      // This pass uses raw values: green over 30 and larger than both red and
                      // blue.
                      if ((iGreenPixel > 30) && (iGreenPixel > iRedPixel) && (iGreenPixel > iBluePixel))
                      {
                          dTmp1b = iRedPixel;
                          if (dTmp1b < iGreenPixel) dTmp1b = iGreenPixel;
                          if (dTmp1b < iBluePixel) dTmp1b = iBluePixel;
                          double dNormRed = iRedPixel * 255 / dTmp1b;
                          double dNormGreen = iGreenPixel * 255 / dTmp1b;
                          double dNormBlue = iBluePixel * 255 / dTmp1b;
                          dMaxPixel = dNormBlue;
                          if (dMaxPixel < dNormGreen) dMaxPixel = dNormGreen;
                          if (dMaxPixel < dNormRed) dMaxPixel = dNormRed;
                          dMinPixel = dNormBlue;
                          if (dMinPixel > dNormGreen) dMinPixel = dNormGreen;
                          if (dMinPixel > dNormRed) dMinPixel = dNormRed;

                          diffInRGB = dMaxPixel - dMinPixel;
                          dSaturation = 0;
                          dHue = 0;
                          if (diffInRGB == 0)
                          {
                              dHue = 0;
                              dSaturation = 0;
                          }
                          else
                          {
                              dSaturation = diffInRGB / dMaxPixel;
                              dTmp1 = (60 * (dMaxPixel - dNormRed)) / diffInRGB + 180;
                              dTmp2 = (60 * (dMaxPixel - dNormGreen)) / diffInRGB + 180;
                              dTmp3 = (60 * (dMaxPixel - dNormBlue)) / diffInRGB + 180;
                              if (dNormRed == dMaxPixel)
                                  dHue = dTmp3 - dTmp2;
                              else if (dNormGreen == dMaxPixel)
                                  dHue = 120 + dTmp1 - dTmp3;
                              else
                                  dHue = 240 + dTmp2 - dTmp1;
                          }

                          double dHue1;
                          if (dHue < 0)
                              dHue += 360;
                          if (dHue >= 360)
                              dHue -= 360;
                          dHue1 = Math.Abs((long)dHue - (long)dCalcValue);
                          if (dHue1 > 180)
                              dHue1 -= 180;
                          if ((dHue1 < 5) && (dSaturation > .2))
                          {
                              // Sums raw green, so the base green reflects the screen's actual
                              // brightness.
                              dAverageValue += iGreenPixel;
                              lCountGreens++;
                          }
                      }
                  }
              }

              if (lCountGreens > 0)
              {
                  dAverageValue = dAverageValue / lCountGreens;
              }
              else
              {
                  // 140 is used as the base green when no pixel matched.
                  dAverageValue = 140;
              }
              // Rebuilds red and blue from the mean green, the peak saturation and the distance
              // from 120 degrees. Example: mean 150, saturation 0.6 and hue 105 give blue 60 and
              // red 90 * 15 / 60 + 60 = 82.5, which has hue 105 and saturation 0.6 again.
              dHueDistance = Math.Abs(120 - dCalcValue);
              if (dCalcValue <= 120)
              {
                  dAverageValueBlue = dAverageValue - dAverageValue * dCalcSaturation;
                  dAverageValueRed = ((dAverageValue - dAverageValueBlue) * dHueDistance / 60 + dAverageValueBlue);
              }
              // For peak hues of 240 or more neither branch runs, so red and blue stay 0 and are
              // then raised to 1.
              if ((dCalcValue > 120) && (dCalcValue < 240))
              {
                  dAverageValueRed = dAverageValue - dAverageValue * dCalcSaturation;
                  dAverageValueBlue = ((dAverageValue - dAverageValueRed) * dHueDistance / 60 + dAverageValueRed);
              }
              // A minimum of 1 keeps the divisions by base values in CombinePhotobooth away from
              // zero.
              if (dAverageValueRed < 1)
              {
                  dAverageValueRed = 1;
              }
              if (dAverageValue < 1)
              {
                  dAverageValue = 1;
              }
              if (dAverageValueBlue < 1)
              {
                  dAverageValueBlue = 1;
              }
              pMySystemInfo_func.baseRed = dAverageValueRed;
              pMySystemInfo_func.baseGreen = dAverageValue;
              pMySystemInfo_func.baseBlue = dAverageValueBlue;
              whole = (byte*)(ulong)XY;
              for (int iCell = 0; iCell < 400; iCell++)
              {
                  pMySystemInfo_func.iBaseRedArray[iCell] = 0;
                  pMySystemInfo_func.iBaseGreenArray[iCell] = 0;
                  pMySystemInfo_func.iBaseBlueArray[iCell] = 0;
                  pMySystemInfo_func.iBaseArrayCount[iCell] = 0;
              }
              double dBaseGreen = pMySystemInfo_func.baseGreen;
              double dBaseRed = pMySystemInfo_func.baseRed;
              double dBaseBlue = pMySystemInfo_func.baseBlue;

              // Hue of the estimated key colour, used as the centre of the grid test below.
              dMaxPixel = dBaseBlue;
              if (dMaxPixel < dBaseGreen) dMaxPixel = dBaseGreen;
              if (dMaxPixel < dBaseRed) dMaxPixel = dBaseRed;
              dMinPixel = dBaseBlue;
              if (dMinPixel > dBaseGreen) dMinPixel = dBaseGreen;
              if (dMinPixel > dBaseRed) dMinPixel = dBaseRed;
              diffInRGB = dMaxPixel - dMinPixel;
              double dBaseHue = 0;
              if (diffInRGB != 0)
              {
                  dTmp1 = (60 * (dMaxPixel - dBaseRed)) / diffInRGB + 180;
                  dTmp2 = (60 * (dMaxPixel - dBaseGreen)) / diffInRGB + 180;
                  dTmp3 = (60 * (dMaxPixel - dBaseBlue)) / diffInRGB + 180;
                  if (dBaseRed == dMaxPixel)
                      dBaseHue = dTmp3 - dTmp2;
                  else if (dBaseGreen == dMaxPixel)
                      dBaseHue = 120 + dTmp1 - dTmp3;
                  else
                      dBaseHue = 240 + dTmp2 - dTmp1;
              }
              if (dBaseHue < 0) dBaseHue += 360;
              if (dBaseHue >= 360) dBaseHue -= 360;

              // Every pixel is visited without normalising; pixels whose channels differ by less
              // than 10 get hue and saturation 0.
              for (int y = 0; y < heightInPixels; y++)
              {
                  for (int x = 0; x < widthInPixels; x++)
                  {
                      int xYMultiplied =   y * stride + x * multiplier;
                      iRedPixel = whole[xYMultiplied + iOffsetRed];
                      iGreenPixel = whole[xYMultiplied + iOffsetGreen];
                      iBluePixel = whole[xYMultiplied + iOffsetBlue];

                      dMaxPixel = iBluePixel;
                      if (dMaxPixel < iGreenPixel) dMaxPixel = iGreenPixel;
                      if (dMaxPixel < iRedPixel) dMaxPixel = iRedPixel;
                      dMinPixel = iBluePixel;
                      if (dMinPixel > iGreenPixel) dMinPixel = iGreenPixel;
                      if (dMinPixel > iRedPixel) dMinPixel = iRedPixel;

                      diffInRGB = dMaxPixel - dMinPixel;
                      dSaturation = 0;
                      dHue = 0;
                      if (diffInRGB < 10)
                      {
                          dSaturation = 0;
                          dHue = 0;
                      }
                      else
                      {
                          dSaturation = diffInRGB / dMaxPixel;

                          dTmp1 = (60 * (dMaxPixel - iRedPixel)) / diffInRGB + 180;
                          dTmp2 = (60 * (dMaxPixel - iGreenPixel)) / diffInRGB + 180;
                          dTmp3 = (60 * (dMaxPixel - iBluePixel)) / diffInRGB + 180;
                          if (iRedPixel == dMaxPixel)
                              dHue = dTmp3 - dTmp2;
                          else if (iGreenPixel == dMaxPixel)
                              dHue = 120 + dTmp1 - dTmp3;
                          else
                              dHue = 240 + dTmp2 - dTmp1;
                      }
                      if (dHue < 0) dHue += 360;
                      if (dHue >= 360) dHue -= 360;

                      // Cell index is row * 20 + column over a 20 by 20 grid. In a 640 by 480
                      // frame, pixel (320, 240) falls in row 10, column 10, cell 210.
                      int iGridRow = y * 20 / heightInPixels;
                      int iGridColumn = x * 20 / widthInPixels;
                      int iGridCell = iGridRow * 20 + iGridColumn;
                      // A grid sample must be within 20 degrees of the key hue (no wrap-around),
                      // above 0.5 saturation, above 20 % of the base green and at least 20 greener
                      // than both red and blue.
                      if ((Math.Abs(dHue - dBaseHue) < 20) && (dSaturation > 0.5) && (iGreenPixel > dAverageValue * 0.2))
                      {
                          if ((iGreenPixel > iRedPixel + 20) && (iGreenPixel > iBluePixel + 20))
                          {
                              pMySystemInfo_func.iBaseRedArray[iGridCell] += iRedPixel;
                              pMySystemInfo_func.iBaseGreenArray[iGridCell] += iGreenPixel;
                              pMySystemInfo_func.iBaseBlueArray[iGridCell] += iBluePixel;
                              ++pMySystemInfo_func.iBaseArrayCount[iGridCell];
                          }
                      }
                  }
              }
              for (int iGridCell = 0; iGridCell < 400; iGridCell++)
              {
                  // Cells with more than 5 samples are averaged and then blended toward the base
                  // by their share of the cell's pixels. In a 640 by 480 frame a cell has 768
                  // pixels, so 384 samples give share 0.5, and a cell average of 160 against a
                  // base of 140 gives 150. Sparser cells take the base colour.
                  if (pMySystemInfo_func.iBaseArrayCount[iGridCell] > 5)
                  {
                      pMySystemInfo_func.iBaseGreenArray[iGridCell] = pMySystemInfo_func.iBaseGreenArray[iGridCell] / pMySystemInfo_func.iBaseArrayCount[iGridCell];
                      pMySystemInfo_func.iBaseBlueArray[iGridCell] = pMySystemInfo_func.iBaseBlueArray[iGridCell] / pMySystemInfo_func.iBaseArrayCount[iGridCell];
                      pMySystemInfo_func.iBaseRedArray[iGridCell] = pMySystemInfo_func.iBaseRedArray[iGridCell] / pMySystemInfo_func.iBaseArrayCount[iGridCell];
                      int pixelsInCell = heightInPixels * widthInPixels / 400;
                      double dCellShare = (pMySystemInfo_func.iBaseArrayCount[iGridCell])*1.0 / pixelsInCell;
                      pMySystemInfo_func.iBaseGreenArray[iGridCell] =
                          pMySystemInfo_func.iBaseGreenArray[iGridCell] * dCellShare + (1 - dCellShare) * dBaseGreen;
                      pMySystemInfo_func.iBaseBlueArray[iGridCell] =
                          pMySystemInfo_func.iBaseBlueArray[iGridCell] * dCellShare + (1 - dCellShare) * dBaseBlue;
                      pMySystemInfo_func.iBaseRedArray[iGridCell] =
                          pMySystemInfo_func.iBaseRedArray[iGridCell] * dCellShare + (1 - dCellShare) * dBaseRed;
                  }
                  else
                  {
                      pMySystemInfo_func.iBaseRedArray[iGridCell] = dBaseRed;
                      pMySystemInfo_func.iBaseGreenArray[iGridCell] = dBaseGreen;
                      pMySystemInfo_func.iBaseBlueArray[iGridCell] = dBaseBlue;
                  }

              }
              ForegroundBitmap.UnlockBits(srcData);
              return;
          }

        /// <summary>
        /// Disposes the component container before the base form.
        /// </summary>
        protected override void Dispose( bool disposing )
        {
            if (disposing && components != null)
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Builds the borderless form and a 740 by 512 picture box that centres its image, and
        /// hooks FormClosing so closing always stops live view.
        /// </summary>
        private void InitializeComponent()
        {
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Location = new System.Drawing.Point(16, 53);
            this.pictureBox1.Margin = new System.Windows.Forms.Padding(4);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(740, 512);
            this.pictureBox1.SizeMode = System.Windows.Forms.PictureBoxSizeMode.CenterImage;
            this.pictureBox1.TabIndex = 0;
            this.pictureBox1.TabStop = false;
            // 
            // LiveViewForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(8F, 16F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.SystemColors.Desktop;
            this.ClientSize = new System.Drawing.Size(788, 582);
            this.Controls.Add(this.pictureBox1);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.Name = "LiveViewForm";
            this.Text = "LiveViewForm";
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.LiveViewForm_FormClosing);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);

        }
    }
}
