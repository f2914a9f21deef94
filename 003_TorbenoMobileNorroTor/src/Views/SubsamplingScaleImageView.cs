/*
 * Shows a large image by decoding it in tiles at power-of-two sample sizes. The user can pan,
 * pinch-zoom and fling it, and can mark it with drawn shapes, a long-press dot, numbered balloon
 * marks and a duplicate marker. Setting ImageFile or ImageAsset calls reset and starts
 * BitmapInitTask; its result reaches onImageInited, which stores the decoder and source size and
 * invalidates. The first OnDraw that has that size builds the tile map in initialiseBaseLayer;
 * after that, gestures move vTranslate and scale, fitToBounds clamps them, and
 * refreshRequiredTiles starts BitmapTileTask for visible tiles, whose completion triggers a
 * redraw. Action chooses the mode; a save makes the next OnDraw also render into a bitmap, write
 * it as JPEG and raise NotifyFileSaved, while drawn shapes sit in _drawPaths with undo and redo
 * through _history.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.OS;
using Android.Runtime;
using Android.Util;
using Android.Views;
using NorroTor.Model.Drawing;
using Paint = Android.Graphics.Paint;
using Path = Android.Graphics.Path;
using Size = Android.Util.Size;
using View = Android.Views.View;
using Point = System.Drawing.Point;
using Rect = Android.Graphics.Rect;
using String = System.String;
using NLog;
using Cirrious.CrossCore;
using Cirrious.CrossCore.Droid.Platform;
using Exception = System.Exception;

namespace Torbeno.Mobile.NorroTor.Views
{
    /// <summary>
    /// The view is also its own View.IOnTouchListener: OnTouch routes to the same OnTouchEvent, and
    /// reset detaches any listener set through SetOnTouchListener.
    /// </summary>
    [System.ComponentModel.DesignTimeVisible(true)]
    public class SubsamplingScaleImageView : View, View.IOnTouchListener
    {
        private static readonly String TAG = typeof(SubsamplingScaleImageView).Name;

        /// <summary>
        /// Shapes drawn in paint mode, in view coordinates because they are built from raw touch
        /// positions. OnDraw paints them in list order, and the mementos recorded in _history add
        /// them to this list or take them out.
        /// </summary>
        private readonly List<DrawPath> _drawPaths = new List<DrawPath>();
        /// <summary>
        /// Upper zoom limit, applied by fitToBounds and by the pinch clamp in OnTouchEvent;
        /// MaxScale replaces it.
        /// </summary>
        private float maxScale = 4.0f;

        private Context context;
        /// <summary>
        /// View pixels per source pixel. A source point s appears at s * scale + vTranslate, and
        /// reset sets it to 0 so that the next fitToBounds raises it to the fit scale.
        /// </summary>
        private float scale;
        private float scaleStart;
        /// <summary>
        /// View position of the image's top-left corner. It is null after reset until fitToBounds
        /// or ZoomToPoint creates it; until then viewToSourceCoord returns null and OnTouchEvent
        /// ignores gestures.
        /// </summary>
        private PointF vTranslate;
        private PointF vTranslateStart;
        /// <summary>
        /// A zoom and centre requested through setScaleAndCenter. OnDraw applies the request once
        /// the tile map exists and needs both values to be set.
        /// </summary>
        private float? pendingScale;
        private PointF sPendingCenter;
        private int sWidth;
        private int sHeight;
        /// <summary>
        /// True from the second finger going down until the last finger lifts; while it is true,
        /// pinch moves scale the image and OnFling starts no fling.
        /// </summary>
        private bool isZooming;
        private GestureDetector detector;
        private BitmapRegionDecoder decoder;
        /// <summary>
        /// Sample size of the coarsest tile layer. refreshRequiredTiles always keeps this layer
        /// visible and loaded, so something is always shown while finer tiles decode.
        /// </summary>
        private int fullImageSampleSize;
        /// <summary>
        /// Tiles keyed by sample size. It stays null until the first OnDraw that has a decoder and
        /// an image size, and reset clears it.
        /// </summary>
        private IDictionary<int?, IList<Tile>> tileMap;
        private PointF vCenterStart;
        private float vDistStart;
        /// <summary>
        /// Fling state set by OnFling: start time in epoch milliseconds, vTranslate at the start,
        /// and the momentum that OnDraw eases over 500 ms.
        /// </summary>
        private long flingStart;
        private PointF flingFrom;
        private PointF flingMomentum;
        /// <summary>
        /// Makes onImageReady run once per loaded image; reset clears it.
        /// </summary>
        private bool readySent;
        /// <summary>
        /// Radius in view pixels of the long-press dot and the duplicate circle; getInfo also uses
        /// it as the half-size of ViewMarkingRect.
        /// </summary>
        private int redPointRadius = 30;
        private Color vDrawColor = Color.Red;
        private DrawTypeEnum vDrawType = DrawTypeEnum.Arrow;
        private float vDrawLineThickness = 5.0f;
        private Color pointColor = Color.Red;
        private DrawTypeEnum dt;
        private bool longPress = false;
        /// <summary>
        /// While true, a long press that misses every mark sets no point. Action sets and clears
        /// it.
        /// </summary>
        public bool PendingAcquisition = false;
        /// <summary>
        /// Undo and redo of add and remove mementos that act on _drawPaths.
        /// </summary>
        private readonly UndoRedoHistory<List<DrawPath>> _history;
        private DrawPath _currentPath;
        /// <summary>
        /// Counter handed to each new DrawPath and incremented once per stroke.
        /// </summary>
        private byte _indexCount;
        private bool _isTextEditorVisible;
        private PointF _originalTextLocation;
        private bool _selectionMode;
        /// <summary>
        /// Colour value that initialize casts to int for drawPaint.
        /// </summary>
        private uint paintColor = 4284874752;

        public delegate void OnEllipseSetted(Windows.Foundation.Point ep);
        public delegate void OnFileSaved(RenderingInfo ri);
        public delegate void OnImageBuild(Windows.Foundation.Size sz);
        public delegate void OnMarkClicked(RenderingInfoExt ri);
        public delegate void OnMarkForDuplicateSetted(RenderingInfo ri);

        /// <summary>
        /// NotifyFileSaved, NotifyMarkForDuplicateSetted and NotifyMarkClicked are invoked without
        /// a null check, so they need a subscriber before a save, a duplicate capture or a mark hit
        /// happens. NotifyEllipseSetted and NotifyImageBuild are checked first.
        /// </summary>
        public event OnFileSaved NotifyFileSaved;
        public event OnMarkForDuplicateSetted NotifyMarkForDuplicateSetted;
        public event OnImageBuild NotifyImageBuild;
        public event OnEllipseSetted NotifyEllipseSetted;
        public event OnMarkClicked NotifyMarkClicked;

        private String imageFile;
        private bool saveImageFile;
        /// <summary>
        /// Backing field of Action; OnDraw reads it to decide whether to capture a duplicate mark.
        /// </summary>
        private ViewAction vAction;

        public bool doubleTap = false;
        private Path drawPath;
        private Paint drawPaint;
        private Paint canvasPaint;

        private Canvas drawCanvas;
        private Bitmap canvasBitmap;
        private PointF startPoint;
        /// <summary>
        /// Switches OnTouchEvent between drawing shapes and pan/zoom; OnFling also ignores flings
        /// while it is true.
        /// </summary>
        private bool DoPaint = false;
        /// <summary>
        /// One-shot request, set by Action SetDuplicate and consumed by the next OnDraw, which
        /// captures a RenderingInfo into MarkToDuplicate.
        /// </summary>
        private bool SetMarkToDuplicate = false;
        /// <summary>
        /// The scale seen by the first OnDraw after reset, which sets it back to 0.
        /// </summary>
        private float firstScale = 0;
        /// <summary>
        /// Scale at which the whole image just fits the view. OnDraw recomputes it every frame; the
        /// pinch clamp and the balloon size factor read it.
        /// </summary>
        private float MinScale = 0;
        /// <summary>
        /// Long-press point in view coordinates. OnDraw paints the dot there while it is set and
        /// MarkToDuplicate is null; a save or RemoveMarking clears it.
        /// </summary>
        public Point? longPressPosition { get; set; }
        /// <summary>
        /// Marks whose MarkingPosition is in source pixels; OnDraw and getClickedMark map it to the
        /// view with sourceToViewCoord, so balloons follow pans and zooms.
        /// </summary>
        public List<RenderingInfoExt> Marks { get; set; }
        public RenderingInfo MarkToDuplicate { get; set; }
        public List<Rect> vMarkingRects { get; set; }
        public Color Color { get; set; }
        public bool ShowMarks { get; set; }

        virtual public DrawTypeEnum DrawType
        {
            get { return vDrawType; }
            set
            {
                try
                {
                    vDrawType = value;
                    // Line and Arrow only store the type; new strokes read DrawType when the
                    // finger goes down.
                    switch (vDrawType)
                    {
                        case DrawTypeEnum.Line:
                        case DrawTypeEnum.Arrow:
                            break;
                        case DrawTypeEnum.ShowMarks:
                            // ShowMarks is toggled, not stored, so setting ShowMarks twice turns
                            // marks off again. The first mark flagged isToShow is then brought
                            // into view with its stored position and scale.
                            ShowMarks = !ShowMarks;
                            Invalidate();
                            if (Marks != null)
                            {
                                var m = Marks.FirstOrDefault(x => x.isToShow);
                                if (m != null)
                                {
                                    ZoomToPoint((float)m.MarkingPosition.X, (float)m.MarkingPosition.Y, (float)m.ViewScale);
                                }
                            }
                            break;
                    }

                }
                catch (IOException e)
                {
                    Log.Error(TAG, "Image view init failed", e.StackTrace);
                }
                
            }
        }
        virtual public Color DrawColor
        {
            // The getter returns the Color property, and the setter writes both Color and
            // vDrawColor; each new DrawPath takes this colour when its stroke starts.
            get { return Color; }
            set
            {
                vDrawColor = value;
                Color = vDrawColor;
            }
        }

        virtual public float DrawLineThickness
        {
            get { return vDrawLineThickness; }
            set
            {
                // New strokes and shape sizes read LineWidth, so this keeps them in step with the
                // chosen thickness.
                vDrawLineThickness = value;
                this.LineWidth = vDrawLineThickness;
            }
        }
        /// <summary>
        /// Centres source point (x, y) in the view; the scale is set to 2 whatever the Scale
        /// argument is. Example: source (500, 300) in a 1000x800 view gives vX 1000 and vY 600, so
        /// vTranslate becomes (-500, -200) before clamping.
        /// </summary>
        public void ZoomToPoint(float x, float y, float Scale)
        {
            scaleStart = scale;
            scale = 2f;

            float vWidth = scale * sWidth;
            float vHeight = scale * sHeight;
            float vX = x * scale;
            float vY = y * scale;

            if (vTranslate == null)
            {
                vTranslate = new PointF(0, 0);
            }
            
            // Moves the point's view position to the view centre.
            vTranslate.X = (vX * -1) + (this.Width / 2);
            vTranslate.Y = (vY * -1) + (this.Height / 2);
        
            // Stops the image's right and bottom edges from coming inside the view; fitToBounds
            // then also clamps the left and top edges and the scale.
            vTranslate.X = Math.Max(vTranslate.X, Width - vWidth);
            vTranslate.Y = Math.Max(vTranslate.Y, Height - vHeight);
           fitToBounds();
      
            // With load false, tiles in view are only marked visible and no decoding starts;
            // OnDraw then also paints the coarser layers until a later refresh with load true.
            refreshRequiredTiles(false);
            Invalidate();
        }


        public float LineWidth { get; set; }

        /// <summary>
        ///     Returns an existing DrawPath in the current paths if the location lies within its bounds.
        /// </summary>
        /// <param name="touchLocation">Location of the user's touch.</param>
        private DrawPath GetTouchedDrawPath(PointF touchLocation)
        {
            // Checks paths in list order, so where shapes overlap the earliest drawn is returned.
            // Bounds are axis-aligned boxes, so a touch anywhere in a diagonal line's box also
            // hits it.
            foreach (var curPath in _drawPaths)
            {
                RectF bounds = this.getPathBounds(curPath.Path);


                if (bounds.Contains(touchLocation.X,touchLocation.Y))
                {
                    return curPath;
                }
            }

            return null;
        }
        protected RectF getPathBounds(Path source)
        {
            // A null or empty path gets an all-zero RectF.
            if (source == null || source.IsEmpty)
            {
                return new RectF();
            }
            else
            {
                // The bounds are computed by sampling the positions along the path.
                RectF output = new RectF(float.MaxValue, float.MaxValue,
                    float.MinValue, float.MinValue);
                // Without forceClosed, PathMeasure measures the first contour only. For the check
                // and the cross, which start a second contour with MoveTo, only the first stroke
                // counts toward the bounds.
                PathMeasure pm = new PathMeasure();
                pm.SetPath(source, false);
                float pathLength = pm.Length;
                // Samples at whole units 0, 1, 2 and so on below the length. For a 10.5-unit line,
                // positions 0 to 10 are taken and the last half unit is left out.
                for (int segmentAt = 0; segmentAt < pathLength; segmentAt++)
                {
                    float[] pos = new float[2];
                    pm.GetPosTan(segmentAt, pos, null);
                    
                    if (output.Left > pos[0]) output.Left = pos[0];
                    if (output.Right < pos[0]) output.Right = pos[0];
                    if (output.Top > pos[1]) output.Top = pos[1];
                    if (output.Bottom < pos[1]) output.Bottom = pos[1];
                }
                return output;
            }

        }

        private void DeselectPath()
        {

            // Only the Selected flag changes; the list itself stays as it is.
            _drawPaths.ForEach(m=>m.Selected=false);
        }
        public bool SelectionMode
        {
            get { return _selectionMode; }
            set
            {
                _selectionMode = value;
                // Any change of mode clears all selections, whichever value is set.
                DeselectPath();
            }
        }
        /// <summary>
        /// Rebuilds the gesture detector and the paints. ImageFile and ImageAsset run it after
        /// reset, which nulls the detector; until then OnTouchEvent skips gesture detection.
        /// </summary>
        private void initialize()
        {
            detector = new GestureDetector(context, new SimpleOnGestureListenerAnonymousInnerClassHelper(this));
            drawPath = new Path();
            drawPaint = new Paint();
            drawPaint.Color = new Color((int)paintColor);
            drawPaint.AntiAlias = true;
            drawPaint.StrokeWidth = 5;
            drawPaint.SetStyle(Paint.Style.Stroke);
            drawPaint.StrokeJoin = Paint.Join.Round;
            drawPaint.StrokeCap = Paint.Cap.Round;
            canvasPaint = new Paint();
            canvasPaint.Dither = true;
            Color = Color.Red;
            // Goes through the DrawType setter, which for Arrow only stores the value.
            DrawType = DrawTypeEnum.Arrow;
            LineWidth = 5.0f;
        }
        public SubsamplingScaleImageView(Context context, IAttributeSet attr)
            : base(context, attr)
        {
            this.context = context;
            // _history gets the same _drawPaths list that OnDraw paints and that the mementos
            // change.
            _history = new UndoRedoHistory<List<DrawPath>>(_drawPaths);
        }
        public SubsamplingScaleImageView(Context context)
            : base(context)
        {
            this.context = context;
            _history = new UndoRedoHistory<List<DrawPath>>(_drawPaths);
        }


        /// <summary>
        /// Forwards the detector's fling and long-press callbacks to the enclosing view through
        /// outerInstance.
        /// </summary>
        private class SimpleOnGestureListenerAnonymousInnerClassHelper : GestureDetector.SimpleOnGestureListener
        {
            private readonly SubsamplingScaleImageView outerInstance;

            public SimpleOnGestureListenerAnonymousInnerClassHelper(SubsamplingScaleImageView outerInstance)
            {
                this.outerInstance = outerInstance;
            }

            public override bool OnDoubleTap(MotionEvent e)
            {
                return base.OnDoubleTap(e);
            }
            public override bool OnFling(MotionEvent e1, MotionEvent e2, float velocityX, float velocityY)
            {
                // A fling needs pan mode, a placed image, more than 50 px of travel and more than
                // 500 px/s of speed on at least one axis, and no pinch in progress.
                if (!outerInstance.DoPaint) { 
                if (outerInstance.vTranslate != null)
                { 
                
                if (Math.Abs(e1.GetX() - e2.GetX()) > 50f || Math.Abs(e1.GetY() - e2.GetY()) > 50f)
                {
                    if (Math.Abs(velocityX) > 500f || Math.Abs(velocityY) > 500f)
                    {
                        if (!outerInstance.isZooming)
                        {
                            // Half the velocity becomes momentum, and OnDraw eases by half of
                            // that. Example: velocityX 2000 gives momentum 1000 and a total shift
                            // of 500 px over 500 ms.
                            outerInstance.flingMomentum = new PointF(velocityX * 0.5f, velocityY * 0.5f);
                            outerInstance.flingFrom = new PointF(outerInstance.vTranslate.X, outerInstance.vTranslate.Y);
                            outerInstance.flingStart = GetCurrentTotalMilliseconds();
                            outerInstance.Invalidate();
                            return true;
                        }
                    }
                }
                }

            }
                return base.OnFling(e1, e2, velocityX, velocityY);
        }
            public override void OnLongPress(MotionEvent e)
            {
                RenderingInfoExt ri = null;

                // A hit on a mark is checked first, so marks answer a long press even while
                // PendingAcquisition blocks a new point.
                if (outerInstance.Marks != null && outerInstance.Marks.Count > 0)
                {
                    ri = getClickedMark(new Point(Convert.ToInt32(e.GetX()), Convert.ToInt32(e.GetY())));
                }

                if (ri != null)
                {
                    outerInstance.NotifyMarkClicked(ri);
                    base.OnLongPress(e);
                    return;
                }

                if (outerInstance.PendingAcquisition)
                    return;

                if (outerInstance.NotifyEllipseSetted == null)
                    return;

                // longPress and longPressPosition make OnDraw paint the dot at the view position;
                // subscribers get the same view coordinates, not source ones.
                outerInstance.longPress = true;
                outerInstance.longPressPosition = new Point(Convert.ToInt32(e.GetX()), Convert.ToInt32(e.GetY()));
                outerInstance.Invalidate();
                outerInstance.NotifyEllipseSetted(new Windows.Foundation.Point(outerInstance.longPressPosition.Value.X, outerInstance.longPressPosition.Value.Y));
                base.OnLongPress(e);
            }

            /// <summary>
            /// Tests the touch against the same balloon rectangles OnDraw paints, so Balloon must
            /// be set whenever Marks has entries. The first mark in list order whose rectangle
            /// holds the point wins.
            /// </summary>
            private RenderingInfoExt getClickedMark(Point pos)
            {
                RenderingInfoExt vResult = null;
                PointF vPos = new PointF(pos.X, pos.Y);
                Android.Graphics.Point vPointClicked = new Android.Graphics.Point((int)vPos.X, (int)vPos.Y);

                // The factor is 1 at the fit scale and grows with zoom. Example: MinScale 0.5 and
                // scale 1.5 give 2, so a 40x60 balloon is tested as 80x120.
                float scale = outerInstance.scale + (1f - outerInstance.MinScale);   



                int BalloonWidth = (int)(outerInstance.Balloon.Width * scale);
                int BalloonHeight = (int)(outerInstance.Balloon.Height * scale);

                int BalloonWidthHalf = BalloonWidth / 2;
                int BalloonBottom = BalloonHeight;
                foreach (var m in outerInstance.Marks)
                {

                            PointF vXY = outerInstance.sourceToViewCoord((float)m.MarkingPosition.X, (float)m.MarkingPosition.Y);
                            // The balloon's bottom centre sits on the mark's view position and its
                            // body rises above it.
                            Android.Graphics.Rect vBoundsBase = new Android.Graphics.Rect(
                                        (int)vXY.X - BalloonWidthHalf,
                                        (int)vXY.Y - BalloonBottom,
                                        (int)vXY.X + BalloonWidthHalf,
                                        (int)vXY.Y
                                    );

                            if (vPointClicked.X >= vBoundsBase.Left && vPointClicked.X <= vBoundsBase.Right && vPointClicked.Y >= vBoundsBase.Top
                                && vPointClicked.Y <= vBoundsBase.Bottom)
                            {
                                vResult = m;
                                break;
                            }

                   
                }
                return vResult;
            }
        }

        public bool OnTouch(View v, MotionEvent @event)
        {
            // A touch listener registered with this view gets the same handling as the view's own
            // touch events.
            return OnTouchEvent(@event);

        }
        /// <summary>
        /// Every event goes to the gesture detector first (long press, fling). With DoPaint a finger draws
        /// a DrawPath of the current DrawType, colour and LineWidth, which joins _drawPaths when the finger
        /// lifts; the erase tool removes the touched path instead. Without DoPaint one finger pans and two
        /// fingers pinch-zoom; fitToBounds keeps the scale between MinScale and maxScale.
        /// </summary>
        public override bool OnTouchEvent(MotionEvent e)
        {
            if (detector != null)
            {
                detector.OnTouchEvent(e);
            }
            // Until the first frame has placed the image there is nothing to draw on or move.
            if (vTranslate == null)
            {
                return true;
            }
            PointF vPoint = new PointF(e.GetX(), e.GetY());
            if (DoPaint)
            {
                switch (e.ActionMasked)
                {
                    case MotionEventActions.Down:
                        startPoint = vPoint;
                        // Erase acts once, on the finger going down. The touched path is removed
                        // with an undo step, and no stroke is started, so Move and Up do nothing.
                        if (DrawType == DrawTypeEnum.Erase)
                        {
                            // RemoveSelectedStep removes the selected _currentPath.
                            _currentPath = GetTouchedDrawPath(vPoint);
                            if (_currentPath != null)
                            {
                                _currentPath.Selected = true;
                            }
                            RemoveSelectedStep();
                            _currentPath = null;
                            break;
                        }
                        // The new stroke takes the current LineWidth, DrawType and DrawColor; a
                        // later change of these only affects the next stroke.
                        _currentPath = new DrawPath(_indexCount++, LineWidth, DrawType, DrawColor, new Path());
                        _currentPath.StartPoint = startPoint;
                        _currentPath.PreviousPoint = startPoint;
                        _currentPath.Path.MoveTo(startPoint.X, startPoint.Y);
                        // Gives the shape its first form at the start point: for example a circle
                        // appears at once, while an arrow of zero length stays an empty path.
                        AddPointsToPath(_currentPath, vPoint);
                        Invalidate();
                        break;
                    case MotionEventActions.Move:
                        if (_currentPath != null)
                        {
                            AddPointsToPath(_currentPath, vPoint);
                            // PreviousPoint is updated after the point is added, so
                            // AddPointsToPath still sees the earlier point through it.
                            _currentPath.PreviousPoint = vPoint;
                            Invalidate();
                        }
                        break;
                    case MotionEventActions.Up:
                        if (_currentPath != null)
                        {
                            // The lifting position is added once more, so a quick tap without Move
                            // still leaves its final shape.
                            AddPointsToPath(_currentPath, vPoint);
                            // Restoring a removal inserts the path at the end; the memento that removes it again
                            // goes into the history, so the stroke can be undone.
                            _history.Do(new RemoveDrawPathMemento(_drawPaths.Count, _currentPath).Restore(_drawPaths));
                            _currentPath = null;
                            Invalidate();
                        }
                        break;
                }
                return true;
            }
            switch (e.ActionMasked)
            {
                case MotionEventActions.Down:
                    // A touch stops a running fling.
                    flingMomentum = null;
                    startPoint = vPoint;
                    vTranslateStart = new PointF(vTranslate.X, vTranslate.Y);
                    break;
                // Pinch state is captured only when exactly two fingers are down; a third finger
                // starts nothing new.
                case MotionEventActions.PointerDown:
                    if (e.PointerCount == 2)
                    {
                        isZooming = true;
                        scaleStart = scale;
                        vDistStart = distance(e.GetX(0), e.GetX(1), e.GetY(0), e.GetY(1));
                        vTranslateStart = new PointF(vTranslate.X, vTranslate.Y);
                        vCenterStart = new PointF((e.GetX(0) + e.GetX(1)) / 2, (e.GetY(0) + e.GetY(1)) / 2);
                    }
                    break;
                case MotionEventActions.Move:
                    if (isZooming && e.PointerCount >= 2)
                    {
                        // The source point under the fingers' first centre follows their centre.
                        float vDistEnd = distance(e.GetX(0), e.GetX(1), e.GetY(0), e.GetY(1));
                        // Example: fingers 200 px apart growing to 300 px from scaleStart 1 give
                        // 1.5, held between MinScale and maxScale.
                        scale = Math.Min(maxScale, Math.Max(MinScale, (vDistEnd / vDistStart) * scaleStart));
                        float vCenterEndX = (e.GetX(0) + e.GetX(1)) / 2;
                        float vCenterEndY = (e.GetY(0) + e.GetY(1)) / 2;
                        // Example: centre x 400, start translate 0 and scale 1 to 1.5 give
                        // translate -200, so source x 400 still lands on view x 400.
                        vTranslate.X = vCenterEndX - (vCenterStart.X - vTranslateStart.X) * (scale / scaleStart);
                        vTranslate.Y = vCenterEndY - (vCenterStart.Y - vTranslateStart.Y) * (scale / scaleStart);
                    }
                    else
                    {
                        // A one-finger pan moves the image by the finger's offset from where the
                        // drag started.
                        vTranslate.X = vTranslateStart.X + (vPoint.X - startPoint.X);
                        vTranslate.Y = vTranslateStart.Y + (vPoint.Y - startPoint.Y);
                    }
                    // Clamping may undo part of the move at the edges or at the scale limits;
                    // tiles are only marked visible here, and loading waits for the finger to
                    // lift.
                    fitToBounds();
                    refreshRequiredTiles(false);
                    Invalidate();
                    break;
                case MotionEventActions.PointerUp:
                    // The finger left down pans on from where the image is now.
                    int vRemaining = e.ActionIndex == 0 ? 1 : 0;
                    startPoint = new PointF(e.GetX(vRemaining), e.GetY(vRemaining));
                    vTranslateStart = new PointF(vTranslate.X, vTranslate.Y);
                    break;
                case MotionEventActions.Up:
                    isZooming = false;
                    // After any gesture ends, tiles in view at the current sample size start
                    // decoding.
                    refreshRequiredTiles(true);
                    Invalidate();
                    break;
            }
            return true;
        }
        protected override void OnDraw(Canvas canvas)
        {
            base.OnDraw(canvas);
            // Records the first scale seen; before an image is placed this is still 0, so the
            // check repeats until the scale is set.
            if (firstScale == 0)
            {
                firstScale = scale;
            }
            Paint paint = new Paint();
            
            // Nothing is painted until the decoder and the image size have arrived and the view
            // has been laid out.
            if (sWidth == 0 || sHeight == 0 || decoder == null || Width == 0 || Height == 0)
            {
                return;
            }
                  // Fit scale. Example: a 1000x800 view on a 4000x2000 image gives min(0.25, 0.4)
                  // = 0.25.
                  MinScale = Math.Min((float)Width / sWidth, (float)Height / sHeight);
                
                if (tileMap == null)
            {
                // The first frame only builds tiles and starts the coarse layer. The next frame
                // comes from onTileLoaded as each coarse tile arrives.
                initialiseBaseLayer();
            }
            else
            {
                // A pending request puts source point sPendingCenter at the view centre. Example:
                // scale 2 and centre (300, 200) in a 1000x800 view give vTranslate (-100, 0).
                if (sPendingCenter != null && pendingScale.HasValue && pendingScale != null)
                {
                    scale = pendingScale.Value;
                    vTranslate.X = (Width / 2) - (scale * sPendingCenter.X);
                    vTranslate.Y = (Height / 2) - (scale * sPendingCenter.Y);
                    sPendingCenter = null;
                    pendingScale = null;
                    refreshRequiredTiles(true);
                }
                fitToBounds();

                if (!readySent)
                {
                    onImageReady();
                    readySent = true;
                }
                // While a fling runs, each frame moves vTranslate along the ease curve and asks
                // for another frame. After 500 ms, the tiles at the final position are loaded and
                // the fling state is cleared.
                long timeInFling = GetCurrentTotalMilliseconds() - flingStart;
                if (flingMomentum != null && flingFrom != null && timeInFling < 500L)
                {

                    // At 500 ms the curve reaches flingFrom plus momentum / 2, so a fling moves a
                    // quarter of the release velocity in pixels.
                    vTranslate.X = easeOutQuad(timeInFling, flingFrom.X, flingMomentum.X / 2, 500L);
                    vTranslate.Y = easeOutQuad(timeInFling, flingFrom.Y, flingMomentum.Y / 2, 500L);
                    fitToBounds();
                    refreshRequiredTiles(false);
                    Invalidate();
                }
                else if (flingMomentum != null && flingFrom != null && timeInFling >= 500L)
                {
                    refreshRequiredTiles(true);
                    flingMomentum = null;
                    flingFrom = null;
                    Invalidate();
                }

                // Sample size for the current zoom, never coarser than the base layer.
                int sampleSize = Math.Min(fullImageSampleSize, calculateInSampleSize((int)(sWidth * scale), (int)(sHeight * scale)));
                // If any visible tile at the current sample size is still missing, tiles of every
                // layer are drawn, so coarser ones fill the gaps. The layers paint in the
                // dictionary's enumeration order.
                bool hasMissingTiles = false;
                foreach (KeyValuePair<int?, IList<Tile>> entry in tileMap)
                {
                    int? key = entry.Key;
                    int vSampleSize = sampleSize;
                    if (key.GetValueOrDefault() == vSampleSize && key != null)
                    {
                        foreach (Tile tile in entry.Value)
                        {
                            if (tile.visible && (tile.loading || tile.bitmap == null))
                            {
                                hasMissingTiles = true;
                            }
                        }
                    }
                }
                Canvas saveImageCanvas = new Canvas();
                Bitmap saveBitmap = null;

                // A save renders the tiles, the long-press dot and the drawn paths a second time,
                // into an RGB565 bitmap the size of the canvas. Balloons and the duplicate circle
                // appear only on screen.
                if (SaveImageFile)
                {
                    saveBitmap = Bitmap.CreateBitmap(canvas.Width, canvas.Height, Bitmap.Config.Rgb565);
                    saveImageCanvas.SetBitmap(saveBitmap);
                }
                paint.AntiAlias = true;
                paint.FilterBitmap = true;
                paint.Dither = true;
                foreach (KeyValuePair<int?, IList<Tile>> entry in tileMap)
                {
                    int? key = entry.Key;
                    int vSampleSize = sampleSize;

                    if ((key.GetValueOrDefault() == vSampleSize && key != null) || hasMissingTiles)
                    {
                        foreach (Tile tile in entry.Value)
                        {
                            if (!tile.loading && tile.bitmap != null)
                            {
                                // Each tile is stretched over its source rectangle mapped to the
                                // view, so a coarse tile covers the same area as the finer tiles
                                // it stands in for.
                                canvas.DrawBitmap(tile.bitmap, null, convertRect(sourceToViewRect(tile.sRect)), paint);

                                if (SaveImageFile)
                                {
                                    saveImageCanvas.DrawBitmap(tile.bitmap, null, convertRect(sourceToViewRect(tile.sRect)), paint);
                                }
                            }

                        }
                    }

                }
                
                #region if redPoint (vLongPressPosition) should be shown
                // The dot keeps being drawn while longPressPosition is set; longPress is cleared
                // after each paint, but the position stays. Once a duplicate mark is set, its
                // circle replaces the dot.
                if (longPress || longPressPosition!=null)
                {
                    if (MarkToDuplicate == null)
                    { 
                        int CenterX;
                        int CenterY;
                    
                    CenterX = (int)longPressPosition.Value.X;
                    CenterY = (int)longPressPosition.Value.Y;
                 paint.Color = PointColor;

                    canvas.DrawCircle(CenterX, CenterY, redPointRadius, paint);
                        if (SaveImageFile)
                        {
                            saveImageCanvas.DrawCircle(CenterX, CenterY, redPointRadius, paint);
                        }
                        longPress = false;

                    }


                }
                #endregion
                #region if any marking should be drawn
                if (drawPath != null)
                {
    
                    foreach (var item in _drawPaths)
                    {

                        // Close ends the contour with a segment back to its first point.
                        if (item.DrawType == DrawTypeEnum.Arrow || item.DrawType == DrawTypeEnum.Circle || item.DrawType == DrawTypeEnum.Check || item.DrawType == DrawTypeEnum.Cross)
                        {
                            item.Path.Close();
                        }
                        canvas.DrawPath(item.Path, item.drawPaint);
                        saveImageCanvas.DrawPath(item.Path, item.drawPaint);

                    }
                }
                #region show current marks
                // Each mark gets a balloon tinted with its status colour (or PointColor) and its
                // number. Sizes use the factor scale + (1 - MinScale), which is 1 at the fit
                // scale. Example: MinScale 0.25 and scale 1 give 1.75.
                if((Marks!=null && Marks.Count > 0))
                {
                    paint.Color = PointColor;
                         MinScale = Math.Min((float)Width / sWidth, (float)Height / sHeight);

                    float scale = this.scale + (1f - MinScale);
                        paint.TextSize = 12 * (this.scale + (1f - MinScale)); 
                        int BalloonWidth = (int)(Balloon.Width * scale);
                        int BalloonHeight = (int)(Balloon.Height * scale);

                        int BalloonWidthHalf = BalloonWidth / 2;

                        Paint numberSortPaint = new Paint();
                        numberSortPaint.AntiAlias = true;
                        numberSortPaint.FilterBitmap = true;
                        numberSortPaint.Dither = true;
                        numberSortPaint.TextSize = 24 * (this.scale + (1f - MinScale));
                        foreach (var p in Marks)
                        {
                            PointF vXY = sourceToViewCoord((float)p.MarkingPosition.X, (float)p.MarkingPosition.Y);

                            #region set the Color-Filter
                            ColorFilter cf;
                                if (p.SnagStatusColor == null)
                                {
                                    // SrcIn keeps the balloon's alpha and replaces its colour with
                                    // the filter colour.
                                    cf = new PorterDuffColorFilter(PointColor, PorterDuff.Mode.SrcIn);
                                }
                                else
                                {
                                // SnagStatusColor is read as a packed ARGB value; valueOf splits
                                // it into channels.
                                cf = new PorterDuffColorFilter(valueOf((long)p.SnagStatusColor, PointColor), PorterDuff.Mode.SrcIn);

                                }

                                numberSortPaint.SetColorFilter(cf);
                            #endregion                            

                            // The balloon's bottom centre is placed on the mark, matching the
                            // rectangle getClickedMark tests.
                            int vLeft = (int)vXY.X - BalloonWidthHalf;
                            int vTop = (int)vXY.Y- BalloonHeight ;
                            int vRight = vLeft + BalloonWidth;
                            int vBottom = vTop + BalloonHeight ;
                            Android.Graphics.Rect vBoundsBase = new Android.Graphics.Rect(
                                        vLeft,
                                        vTop,
                                        vRight,
                                        vBottom
                                    );

                            canvas.DrawBitmap(Balloon, null, vBoundsBase, numberSortPaint);
                            // The number's baseline sits at the mark's y, starting a quarter of
                            // the balloon width right of the mark.
                            canvas.DrawText(((p.SnagNr).ToString()), vXY.X + BalloonWidth / 4, vXY.Y, numberSortPaint);
                        } 
                }
                #endregion

                #region DuplicateMark
                if (MarkToDuplicate != null)
                {
                    // The duplicate circle is placed from source coordinates, so it follows the
                    // image when the user pans or zooms.
                    PointF vPointF =sourceToViewCoord((float)MarkToDuplicate.MarkingPosition.X, (float)MarkToDuplicate.MarkingPosition.Y);

                    paint.Color = PointColor;
                    canvas.DrawCircle(vPointF.X, vPointF.Y, redPointRadius, paint);


                }
                #endregion
                #endregion

                #region save this screen as file
                // Runs once for each time SaveImageFile is set to true, because the flag is
                // cleared before writing.
                if (SaveImageFile)
                {
                    bool printingPossible = true;

                    // From Android 6.0, media access must be granted at run time; the check uses
                    // the current top activity resolved from the Mvx container.
                    if (Build.VERSION.SdkInt >= BuildVersionCodes.M)
                    {
                        //check, if the needed permission is granted
                        if (AndroidX.Core.Content.ContextCompat.CheckSelfPermission(Mvx.Resolve<IMvxAndroidCurrentTopActivity>().Activity, AppPermissions.MediaAccessPermission) != Android.Content.PM.Permission.Granted)
                        {
                            // Without the permission, the save is dropped: the flag is cleared,
                            // the bitmap is freed, a message is shown and nothing is written.
                            printingPossible = false;
                            SaveImageFile = false;
                            saveBitmap.Dispose();
                            System.Windows.MessageBox.Show("ACHTUNG! Ohne erteilte Speicher-Berechtigung kann die App nicht zuverlässig funktionieren." +
                                "Bitte gehen Sie zu den Einstellungen auf Ihrem Smartphone, wählen Sie torbenoPROJECT-App aus und erteilen Sie diese Berechtigung.");
                        }
                    }
                    if (printingPossible)
                    {
                        try
                        {
                            SaveImageFile = false;

                            // The attachments folder under the app's external files directory is
                            // deleted with all its content and created again, so it holds only the
                            // latest saved image.
                            string vAttachmentPath = Android.App.Application.Context.GetExternalFilesDir("").AbsolutePath + "/zaltenexAttachments";

                            if (System.IO.Directory.Exists(vAttachmentPath))
                            {
                                Directory.Delete(vAttachmentPath, true);
                            }
                                if (!System.IO.Directory.Exists(vAttachmentPath))
                                {
                                    Directory.CreateDirectory(vAttachmentPath);
                                }


                            // The file name is the image's file name with a fixed suffix ending in
                            // .jpg; the JPEG is written at quality 100.
                            string fmame = System.IO.Path.GetFileName(ImageFile) + "_App-Ausschnitt.jpg";
                                string strETNew = System.IO.Path.Combine(vAttachmentPath, fmame);
                                if (System.IO.File.Exists(strETNew))
                                {
                                    System.IO.File.Delete(strETNew);
                                }
                                using (var fileStream = System.IO.File.OpenWrite(strETNew))
                                {
                                    saveBitmap.Compress(Bitmap.CompressFormat.Jpeg, 100, fileStream);
                                }
                            // The bitmap has the canvas size, so the returned RenderingInfo
                            // describes exactly the visible part of the image.
                            var ri = getInfo(saveBitmap.Width, saveBitmap.Height);
                                ri.AttachmentFullName = strETNew;
                            saveBitmap.Dispose();
                            // The long-press point is cleared after a save, so the dot is gone
                            // from the next frame.
                            longPressPosition = null;
                            NotifyFileSaved(ri);
                        }
                            catch (Exception ex)
                            {
                                // On failure, the error is logged to the NLog "general" logger and
                                // shown to the user; SaveImageFile is already false, so the save
                                // is not tried again.
                                Logger logger = NLog.LogManager.GetLogger("general");
                                logger.Error(ex, "[SubsamplingScaleImageView_SaveImageFile] Error:" + ex.Message);
                                System.Windows.MessageBox.Show("Es ist ein Fehler aufgetreten: " + ex.Message);
                                
                            }                                    
                    }

                }

                if(Action == ViewAction.SetDuplicate && SetMarkToDuplicate)
                {
                    // A one-shot capture. The visible area and any long-press point become
                    // MarkToDuplicate, which from the next frame draws its circle in place of the
                    // dot.
                    SetMarkToDuplicate = false;
                    var ri = getInfo(canvas.Width, canvas.Height);
                    MarkToDuplicate = ri;
                    NotifyMarkForDuplicateSetted(ri);
                }
                #endregion
                if (doubleTap)
                {
                    doubleTap = false;
                }
            }
           
        }
        /// <summary>
        /// Maps the view area (0, 0)-(width, height) into source pixels for ViewRect.
        /// MarkingPosition holds the long-press point in source pixels, or the view origin's source
        /// point when no point is set. ViewMarkingRect is in view pixels. Example: scale 0.5,
        /// vTranslate (-100, 0) and a press at (300, 200) give MarkingPosition (800, 400) and
        /// ViewMarkingRect (270, 170)-(330, 230).
        /// </summary>
        private RenderingInfo getInfo(int width, int height)
        {
            //Point 0 of the displayed image-area in source coordinates
            PointF vStartPoint = viewToSourceCoord(new PointF(0 , 0));

            //end of the displayed view area in source coordinates
            PointF vEndPoint = viewToSourceCoord(new PointF(width , height));

            PointF vStartPointLongPress = viewToSourceCoord(new PointF(0, 0));
            PointF vTopLeft = new PointF(0, 0);
            PointF vBottom = new PointF(0, 0);
            Windows.Foundation.Point vVMPosition = null;
            //if the ellipse was previously set
            if (longPressPosition!= null)
            { 

                vStartPointLongPress = viewToSourceCoord(new PointF(longPressPosition.Value.X, longPressPosition.Value.Y));
                vTopLeft = new PointF(longPressPosition.Value.X - redPointRadius, longPressPosition.Value.Y - redPointRadius);
                vBottom = new PointF(longPressPosition.Value.X + redPointRadius, longPressPosition.Value.Y + redPointRadius);
                vVMPosition = new Windows.Foundation.Point(longPressPosition.Value.X, longPressPosition.Value.Y);
            }

            RenderingInfo ri = new RenderingInfo()
            {
                ImageSize = new Windows.Foundation.Size(sWidth, sHeight),
                MarkingPosition = new Windows.Foundation.Point(vStartPointLongPress.X, vStartPointLongPress.Y),
                RenderScale = 1,
                ViewAngle = 0,
                ViewMarkingRect = new Windows.Foundation.Rect (new Windows.Foundation.Point(vTopLeft.X , vTopLeft.Y), new Windows.Foundation.Point(vBottom.X, vBottom.Y)),
                ViewRect = new Windows.Foundation.Rect(new Windows.Foundation.Point(vStartPoint.X, vStartPoint.Y), new Windows.Foundation.Point(vEndPoint.X, vEndPoint.Y)),
                ViewScale = scale,
                ViewMarkingPosition= vVMPosition ,
                Timestamp = DateTime.UtcNow
            };

            return ri;
        }

        /// <summary>
        /// Splits a packed ARGB value into its bytes. Example: 0xFF336699 gives alpha 255, red
        /// 0x33, green 0x66, blue 0x99. defaultColor is returned only if building the colour
        /// throws.
        /// </summary>
        public static Android.Graphics.Color valueOf(long color, Android.Graphics.Color defaultColor)
        {
            try
            {
                #region Haupt
                float r, g, b, a;

                r = ((color >> 16) & 0xFF);
                g = ((color >> 8) & 0xFF);
                b = ((color >> 0) & 0xFF);
                a = ((color >> 24) & 0xFF);
                return new Android.Graphics.Color(
                (int)r, (int)g, (int)b, (int)a);
                #endregion
            }
            catch (Exception)
            {

            }
            return defaultColor;
        }

        private static long GetCurrentTotalMilliseconds()
        {
            // Milliseconds since the Unix epoch in UTC; here it only measures how far a fling has
            // run.
            return (long)(DateTime.UtcNow - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }
        private void initialiseBaseLayer()
        {
            // Takes the lock on the view object, which guards building the tile map and starting
            // the base layer.
            lock (this)
            {

                // After reset the scale is 0, so this first raises it to the fit scale that the
                // sample size is based on.
                fitToBounds();

                fullImageSampleSize = calculateInSampleSize((int)(sWidth * scale), (int)(sHeight * scale));
                // Halving gives a base layer one step sharper than the fit scale needs. Example:
                // an 8000x6000 image in a 1000x800 view has fit scale 0.125; calculateInSampleSize
                // gives 4, so the base layer uses 2.
                if (fullImageSampleSize > 1) fullImageSampleSize /= 2;
                initialiseTileMap();
                // Only the base layer is decoded here; finer layers load through
                // refreshRequiredTiles.
                foreach (Tile tile in tileMap[fullImageSampleSize])
                {
                    new BitmapTileTask(this, decoder, tile).Execute();
                }
            }
        }
        private void refreshRequiredTiles(bool load)
        {

            // The current sample size, limited to the base layer's size so that a coarser one is
            // never chosen.
            int sampleSize = Math.Min(fullImageSampleSize, calculateInSampleSize((int)(scale * sWidth), (int)(scale * sHeight)));
            

            RectF vRect = new RectF(0, 0, Width, Height);
            // The visible view area in source pixels, used to decide which tiles intersect the
            // screen.
            RectF vBounds = viewToSourceRect(vRect);


            foreach (KeyValuePair<int?, IList<Tile>> tileMapEntry in tileMap)
            {
                foreach (Tile tile in tileMapEntry.Value)
                {
                    // Finer layers, and coarse layers other than the base, are hidden and their
                    // bitmaps recycled to free memory.
                    if (tile.sampleSize < sampleSize || (tile.sampleSize > sampleSize && tile.sampleSize != fullImageSampleSize))
                    {
                        tile.visible = false;
                        if (tile.bitmap != null)
                        {
                            tile.bitmap.Recycle();
                            tile.bitmap = null;
                        }
                    }
                    if (tile.sampleSize == sampleSize)
                    {
                        // Current-size tiles on screen become visible and, with load true, start
                        // decoding unless one is already loading or loaded.
                        if (RectF.Intersects(vBounds, convertRect(tile.sRect)))
                        {
                            tile.visible = true;
                            if (!tile.loading && tile.bitmap == null && load)
                            {
                                new BitmapTileTask(this, decoder, tile).Execute();
                            }
                        }
                        else if (tile.sampleSize != fullImageSampleSize)
                        {
                            tile.visible = false;
                            if (tile.bitmap != null)
                            {
                                tile.bitmap.Recycle();
                                tile.bitmap = null;
                            }
                        }
                    }
                    else if (tile.sampleSize == fullImageSampleSize)
                    {
                        // The base layer always stays visible and keeps its bitmaps.
                        tile.visible = true;
                    }

                }
            }
        }
        private int calculateInSampleSize(int reqWidth, int reqHeight)
        {
            int inSampleSize = 1;

            // A zero request, such as a scale of 0, gives 32.
            if (reqWidth == 0 || reqHeight == 0)
            {
                return 32;
            }

            if (sHeight > reqHeight || sWidth > reqWidth)
            {

                // Calculate ratios of height and width to requested height and width

                int heightRatio = (int)Math.Round((float)sHeight / (float)reqHeight);
                int widthRatio = (int)Math.Round((float)sWidth / (float)reqWidth);

                // Choose the smallest ratio as inSampleSize value, this will guarantee
                // a final image with both dimensions larger than or equal to the
                // requested height and width.
                inSampleSize = heightRatio < widthRatio ? heightRatio : widthRatio;
            }

            // Calculate the largest inSampleSize value that is a power of 2 and keeps both
            // height and width larger than the requested height and width.
            int power = 1;
            // Returns the largest power of two strictly below inSampleSize, or 1. Example: 8 gives
            // 4, 5 gives 4, 4 gives 2, and 1 or 2 give 1.
            while (power * 2 < inSampleSize)
            {
                power = power * 2;
            }
            return power;
        }
        /// <summary>
        /// Holds scale between the fit scale and maxScale. Where the image is larger than the view,
        /// the translation stays between (view - image) and 0; otherwise the image is centred.
        /// Example: a 1000x500 image in a 1000x800 view gets vTranslate.Y 150.
        /// </summary>
        private void fitToBounds()
        {
            if (vTranslate == null)
            {
                vTranslate = new PointF(0, 0);
            }

            float minScale = (float)Math.Min((float)Width / (float)sWidth, (float)Height / (float)sHeight);
            scale = Math.Max(minScale, scale);
            
            //Setting a maximum zoom scale
            scale = (float)Math.Min(maxScale, scale);

            float vWidth = scale * sWidth;
            float vHeight = scale * sHeight;
            vTranslate.X = Math.Max(vTranslate.X, Width - vWidth);
            vTranslate.Y = Math.Max(vTranslate.Y, Height - vHeight);
            float xPaddingRemaining = Math.Max(0F, (Width - vWidth) / 2);
            float yPaddingRemaining = Math.Max(0F, (Height - vHeight) / 2);


            vTranslate.X = Math.Min(vTranslate.X, xPaddingRemaining);
            vTranslate.Y = Math.Min(vTranslate.Y, yPaddingRemaining);
        }
        private void initialiseTileMap()
        {
            // Builds one grid per sample size, from fullImageSampleSize halving down to 1, so
            // tileMap has one entry per power of two in that range.
            tileMap = new Dictionary<int?, IList<Tile>>();
            int vSampleSize = fullImageSampleSize;
            int vXTiles = 1;
            while (true)
            {
                int vSubTileWidth = sWidth / vXTiles;
                int vSubTileHeight = sHeight / vXTiles;
                int vColumnCont = vSubTileWidth / vSampleSize;
                int vRowCount = vSubTileHeight / vSampleSize;
                
                // The grid is doubled until each tile decodes to at most 2048 px per side.
                // Example: an 8000x6000 image at size 2 needs a 2x2 grid of 4000x3000 tiles, which
                // decode to 2000x1500.
                while (vColumnCont > 2048 || vRowCount > 2048)
                {

                    vXTiles *= 2;
                    vSubTileWidth = sWidth / vXTiles;
                    vSubTileHeight = sHeight / vXTiles;
                    vColumnCont = vSubTileWidth / vSampleSize;
                    vRowCount = vSubTileHeight / vSampleSize;
                }


                IList<Tile> vColumnsTiles = new List<Tile>(vXTiles * vXTiles);

                for (int iColumnTiles = 0; iColumnTiles < vXTiles; iColumnTiles++)
                {
                    for (int iRowTiles = 0; iRowTiles < vXTiles; iRowTiles++)
                    {

                        Tile tile = new Tile();
                        tile.sampleSize = vSampleSize;
                        tile.sRect = new Rect(
                                                iColumnTiles * vSubTileWidth,
                                                iRowTiles * vSubTileHeight,
                                                (iColumnTiles + 1) * vSubTileWidth,
                                                (iRowTiles + 1) * vSubTileHeight
                                            );
                       
                        vColumnsTiles.Add(tile);
                    }


                }
                tileMap[vSampleSize] = vColumnsTiles;
                // Each finer level starts with twice the previous grid (or 4 after 1) and grows
                // further if needed. In the example, size 1 gets a 4x4 grid of 2000x1500 tiles.
                vXTiles = (vXTiles == 1 ? 4 : vXTiles * 2);
                if (vSampleSize == 1)
                {
                    break;
                }
                vSampleSize /= 2;


            }
        }
        /// <summary>
        /// Called from BitmapInitTask.OnPostExecute on the UI thread. The redraw it asks for is
        /// what builds the base layer in OnDraw.
        /// </summary>
        private void onImageInited(BitmapRegionDecoder decoder, int sWidth, int sHeight)
        {
            this.decoder = decoder;
            this.sWidth = sWidth;
            this.sHeight = sHeight;
            Invalidate();
            if (NotifyImageBuild != null)
            {
                NotifyImageBuild(new Windows.Foundation.Size(sWidth, sHeight));
            }
        }
        /// <summary>
        /// Each finished tile asks for a redraw, so tiles appear one by one as they decode.
        /// </summary>
        private void onTileLoaded()
        {
            Invalidate();
        }
        #region Tiel-Class
        /// <summary>
        /// A region of the source image decoded at one sample size. loading is set from task
        /// creation until a bitmap arrives, and refreshRequiredTiles sets visible.
        /// </summary>
        private class Tile
        {

            internal Rect sRect;
            internal int sampleSize;                      
            internal Bitmap bitmap;
            internal bool loading;
            internal bool visible;
        }
        #endregion

        #region Tiel Background Tasks
        /// <summary>
        /// Opens a BitmapRegionDecoder off the UI thread and hands it, with the image size, to the
        /// view. Weak references let the view be collected while the task runs, in which case the
        /// result is dropped.
        /// </summary>
        private class BitmapInitTask : AsyncTask<object, object, Android.Graphics.Point>
        {
            internal WeakReference<SubsamplingScaleImageView> viewRef;
            internal WeakReference<Context> contextRef;
            internal string source;
            internal bool sourceIsAsset;
            internal WeakReference<BitmapRegionDecoder> decoderRef;
            public BitmapInitTask(SubsamplingScaleImageView view, Context context, string source, bool sourceIsAsset)
            {
                this.viewRef = new WeakReference<SubsamplingScaleImageView>(view);
                this.contextRef = new WeakReference<Context>(context);
                this.source = source;
                this.sourceIsAsset = sourceIsAsset;
            }
            protected override Android.Graphics.Point RunInBackground(params object[] @params)
            {
                // Delegates to the untyped DoInBackground, which does the work.
                return DoInBackground() as Android.Graphics.Point;
            }

            protected override Java.Lang.Object DoInBackground(params Java.Lang.Object[] native_parms)
            {
                try
                {
                    if (viewRef != null && contextRef != null)
                    {
                        var context = contextRef.GetTargetOrNull();
                        if (context != null)
                        {
                            BitmapRegionDecoder decoder;
                            if (sourceIsAsset)
                            {
                                // Assets are opened with random access, and the file branch reads
                                // a path; both create the decoder as shareable.
                                decoder = BitmapRegionDecoder.NewInstance(context.Assets.Open(source, Android.Content.Res.Access.Random), true);
                            }
                            else
                            {
                                decoder = BitmapRegionDecoder.NewInstance(source, true);
                            }
                            decoderRef = new WeakReference<BitmapRegionDecoder>(decoder);
                            // The image size travels as a Point; the decoder is passed through
                            // decoderRef.
                            return new Android.Graphics.Point(decoder.Width, decoder.Height);
                        }
                    }
                }
                catch (Exception e)
                {
                    Log.Error(TAG, "Failed to initialise bitmap decoder", e.StackTrace);
                }    
                return null;
            }

            protected override void OnPostExecute(Android.Graphics.Point point)
            {
                // If the view, the decoder or the size is gone, nothing happens and the image
                // stays empty.
                if (viewRef != null && decoderRef != null)
                {
                    var view = viewRef.GetTargetOrNull();
                    var decoder = decoderRef.GetTargetOrNull();
                    if (view != null && decoder != null && point != null)
                    {
                        view.onImageInited(decoder, point.X, point.Y);
                    }
                }
            }
        }
        /// <summary>
        /// Decodes one tile's region at its sample size off the UI thread and stores the bitmap in
        /// the tile.
        /// </summary>
        private class BitmapTileTask : AsyncTask<object, object, Bitmap>
        {
            internal WeakReference<SubsamplingScaleImageView> viewRef;
            internal WeakReference<BitmapRegionDecoder> decoderRef;
            internal WeakReference<Tile> tileRef;

            public BitmapTileTask(SubsamplingScaleImageView view, BitmapRegionDecoder decoder, Tile tile)
            {
                this.viewRef = new WeakReference<SubsamplingScaleImageView>(view);
                this.decoderRef = new WeakReference<BitmapRegionDecoder>(decoder);
                this.tileRef = new WeakReference<Tile>(tile);
                // Marking the tile as loading at once stops refreshRequiredTiles from starting a
                // second task for it.
                tile.loading = true;
            }
            protected override Bitmap RunInBackground(params object[] @params)
            {
                return DoInBackground() as Bitmap;
            }
            protected override Java.Lang.Object DoInBackground(params Java.Lang.Object[] native_parms)
            {
            
                try
                {
                    if (decoderRef != null && tileRef != null && viewRef != null)
                    {
                        var decoder = decoderRef.GetTargetOrNull();
                        var tile = tileRef.GetTargetOrNull();
                        // A decoder that reset has already recycled is skipped.
                        if (decoder != null && tile != null && !(decoder).IsRecycled)
                        {
                            // Locks the decoder, the same lock reset takes before recycling it, so
                            // recycling cannot run during a decode.
                            lock (decoder)
                            {

                                BitmapFactory.Options options = new BitmapFactory.Options();
                                options.InSampleSize = tile.sampleSize;
                                // Tiles use RGB565, two bytes per pixel.
                                options.InPreferredConfig = Bitmap.Config.Rgb565;
                              return decoder.DecodeRegion(tile.sRect, options);
                            }


                        }

                    }
                }
                catch (Exception e)
                {
                    Log.Error(TAG, "Failed to decode tile", e.StackTrace);
                }
         
                return null;
            }

            protected override void OnPostExecute(Bitmap bitmap)
            {
                // A failed decode returns null, so the tile stays marked as loading and
                // refreshRequiredTiles does not start it again.
                if (viewRef != null && tileRef != null && bitmap != null)
                {
                    var view = viewRef.GetTargetOrNull();
                    var tile = tileRef.GetTargetOrNull();
                    if (view != null && tile != null)
                    {
                        tile.bitmap = bitmap;
                        tile.loading = false;
                        view.onTileLoaded();
                    }
                }


            }
        }

        #endregion

        private float distance(float x0, float x1, float y0, float y1)
        {
            float x = x0 - x1;
            float y = y0 - y1;
            // Straight-line distance between the two touch points. Note the parameter order x0,
            // x1, y0, y1.
            return FloatMath.Sqrt((x * x) + (y * y));
        }
        public virtual PointF viewToSourceCoord(PointF vxy)
        {

            return viewToSourceCoord(vxy.X, vxy.Y);
        }


        /// <summary>
        /// Inverse of sourceToViewCoord. Example: scale 0.5 and vTranslate (-100, 20) map view
        /// (300, 220) to source (800, 400); before an image is placed the result is null.
        /// </summary>
        public virtual PointF viewToSourceCoord(float vx, float vy)
        {
            if (vTranslate == null)
            {
                return null;
            }
            float sx = (vx - vTranslate.X) / scale;
            float sy = (vy - vTranslate.Y) / scale;
            PointF vOut = new PointF(sx, sy);
            return vOut;
        }


        public virtual PointF sourceToViewCoord(PointF sxy)
        {
            return sourceToViewCoord(sxy.X, sxy.Y);
        }

        /// <summary>
        /// Needs vTranslate to be set.
        /// </summary>
        public virtual PointF sourceToViewCoord(float sx, float sy)
        {
            float vx = sx * scale + vTranslate.X;
            float vy = sy * scale + vTranslate.Y;
            PointF vXY = new PointF(vx, vy);
            return vXY;
        }



        private RectF sourceToViewRect(Rect sRect)
        {
            return sourceToViewRect(convertRect(sRect));
        }

        private RectF sourceToViewRect(RectF sRect)
        {

            PointF vTopLeft = sourceToViewCoord(new PointF(sRect.Left, sRect.Top));
            PointF vBottomRight = sourceToViewCoord(new PointF(sRect.Right, sRect.Bottom));

            RectF vRect = new RectF(vTopLeft.X, vTopLeft.Y, vBottomRight.X, vBottomRight.Y);
            return vRect;
        }
        private RectF viewToSourceRect(RectF vRect)
        {

            PointF vTopLeft = viewToSourceCoord(new PointF(vRect.Left, vRect.Top));
            PointF vBottomRight = viewToSourceCoord(new PointF(vRect.Right, vRect.Bottom));
            RectF vOut = new RectF(vTopLeft.X, vTopLeft.Y, vBottomRight.X, vBottomRight.Y);
            return vOut;
        }
        private RectF convertRect(Rect rect)
        {
            return new RectF(rect.Left, rect.Top, rect.Right, rect.Bottom);
        }
        private Rect convertRect(RectF rect)
        {
            // Casting to int truncates each edge toward zero.
            return new Rect((int)rect.Left, (int)rect.Top, (int)rect.Right, (int)rect.Bottom);
        }

        /// <summary>
        /// Quadratic ease-out: progress 0 gives from, 0.5 gives from + 0.75 * change, and 1 gives
        /// from + change.
        /// </summary>
        private float easeOutQuad(long time, float from, float change, long duration)
        {
            float progress = (float)time / (float)duration;
            return -change * progress * (progress - 2) + from;
        }

        protected internal virtual PointF Center
        {
            get
            {
                // The source point under the view's centre; null before an image is placed.
                int mX = Width / 2;
                int mY = Height / 2;
                return viewToSourceCoord(mX, mY);
            }
        }

        protected internal virtual float Scale
        {
            get
            {
                return scale;
            }
        }

        /// <summary>
        /// Nothing changes at once: OnDraw applies the request after the tile map exists, then
        /// loads the tiles it needs.
        /// </summary>
        public virtual void setScaleAndCenter(float scale, PointF sCenter)
        {
            this.pendingScale = scale;
            this.sPendingCenter = sCenter;
            Invalidate();
        }

        /// <summary>
        /// Hook for subclasses, called from OnDraw once per loaded image on the first frame after
        /// the tile map exists.
        /// </summary>
        protected internal virtual void onImageReady()
        {
        }

        protected internal virtual bool ImageReady
        {
            get
            {
                // True from that first frame until the next reset.
                return readySent;
            }
        }

        public Color PointColor
        {
            get
            {
                return pointColor;
            }
            set
            {
                pointColor = value;
            }
        }

        /// <summary>
        /// Balloon bitmap drawn for every mark; getClickedMark and OnDraw read its size, so it is
        /// needed whenever Marks has entries.
        /// </summary>
        public Bitmap Balloon { get; set; }
        public float? DisplayResolution { get; set; }
        virtual public string ImageFile
        {
            get
            {
                return imageFile;
            }
            set
            {
                // reset runs even for an empty value. A null or blank path then leaves the view
                // without an image, and ImageFile still returns the previous path.
                reset();
                if (!string.IsNullOrWhiteSpace(value))
                {
                    imageFile = value;
                    // Decoding starts in the background; the image appears once onImageInited has
                    // run and OnDraw has built the tiles.
                    new BitmapInitTask(this, Context, value, false).Execute();
                    try
                    {
                        // Rebuilds the gesture detector and paints that reset removed.
                        initialize();
                        Invalidate();
                    }
                    catch (IOException e)
                    {
                        Log.Error(TAG, "Image view init failed", e.StackTrace);
                    }

                }
                Invalidate();
            }

        }
        virtual public string ImageAsset
        {
            // Same as ImageFile, but the name is a path inside the app's assets, and no blank
            // check is made.
            set
            {
                reset();
                new BitmapInitTask(this, Context, value, true).Execute();
                try
                {
                    initialize();
                    Invalidate();
                }
                catch (IOException e)
                {
                    Log.Error(TAG, "Image view init failed", e.StackTrace);
                }
            }
        }
        virtual public bool SaveImageFile
        {
            get { return saveImageFile; }
            set
            {
                try
                {
                    saveImageFile = value;

                    // Setting true asks for a redraw; the next OnDraw writes the file and sets the
                    // flag back to false.
                    if (saveImageFile)
                        Invalidate();
                }
                catch (IOException e)
                {
                    Log.Error(TAG, "Image view init failed", e.StackTrace);
                }


            }
        }
        virtual public ViewAction Action
        {
            get { return vAction; }
            set
            {
                try
                {
                    // Each assignment runs its case again, even for the same value.
                    vAction = value;

                    switch (vAction)
                    {
                        case ViewAction.Save:
                            // Save and SaveAndLeave both make the next frame write the file; Save
                            // also lets long presses set points again.
                            SaveImageFile = true;
                            PendingAcquisition = false;
                            break;
                        case ViewAction.RemoveMarking:
                                // Clears the long-press point and the duplicate marker, undoes
                                // every recorded drawing step and returns to pan mode.
                                longPress = false;
                                longPressPosition = null;                            
                                PendingAcquisition = false;
                                SetMarkToDuplicate = false;
                                MarkToDuplicate = null;
                                RemoveAlltSteps();
                                DoPaint = false;
                            Invalidate();
                            break;
                        case ViewAction.SaveAndLeave:
                            SaveImageFile = true;
                                break;
                        case ViewAction.Draw:
                            // Draw blocks new long-press points but keeps pan and zoom; Paint also
                            // turns finger moves into strokes.
                            PendingAcquisition = true;
                            DoPaint = false;
                            break;
                        case ViewAction.Paint:
                            PendingAcquisition = true;
                            DoPaint = true;
                            Invalidate();
                            break;
                        case ViewAction.UndoDraw:
                            // Undo and redo switch to paint mode and move one step through the
                            // drawing history.
                            DoPaint = true;
                            UndoLastStep();
                            break;
                        case ViewAction.RedoDraw:
                            DoPaint = true;
                            RedoLastStep();
                            break;
                        case ViewAction.SetDuplicate:
                            // Pan mode; the next frame captures the visible area as
                            // MarkToDuplicate and raises NotifyMarkForDuplicateSetted.
                            DoPaint = false;
                            SetMarkToDuplicate = true;
                            PendingAcquisition = true;
                            Invalidate();
                            break;
                        case ViewAction.ShowMarking:
                            // Pan mode with long presses allowed again.
                            DoPaint = false;
                            PendingAcquisition = false;
                            break;

                    }
                }
                catch (IOException e)
                {
                    Log.Error(TAG, "Image view init failed", e.StackTrace);
                }


            }
        }

        private void reset()
        {
            // Detaches any touch listener; the view's own OnTouchEvent stays active.
            SetOnTouchListener(null);
            if (decoder != null)
            {
                // Takes the decoder's lock, shared with BitmapTileTask, so recycling waits for a
                // decode in progress.
                lock (decoder)
                {
                    decoder.Recycle();
                }

                decoder.Dispose();
                decoder = null;
            }

            if (tileMap != null)
            {
                foreach (var tileMapEntry in tileMap)
                {
                    if (tileMapEntry.Value != null)
                    {
                        foreach (var tile in tileMapEntry.Value)
                        {
                            if (tile.bitmap != null)
                            {
                                tile.bitmap.Recycle();
                                tile.bitmap.Dispose();
                            }
                        }
                    }
                }
            }
            // Clearing scale, vTranslate and tileMap makes the next OnDraw fit and tile the new
            // image from scratch. Drawn paths, Marks, the long-press point and MarkToDuplicate are
            // kept.
            scale = 0;
            firstScale = 0;
            scaleStart = 0;
            vTranslate = null;
            vTranslateStart = null;
            // pendingScale becomes 0, not null; OnDraw only applies a pending zoom when
            // sPendingCenter is also set.
            pendingScale = 0f;
            sPendingCenter = null;
            sWidth = 0;
            sHeight = 0;
            isZooming = false;
            // With the detector null, OnTouchEvent skips gesture detection until initialize
            // creates a new one.
            detector = null;
            fullImageSampleSize = 0;

            tileMap = null;
            vCenterStart = null;
            vDistStart = 0;
            flingStart = 0;
            flingFrom = null;
            flingMomentum = null;
            readySent = false;

        }
        virtual public float MaxScale
        {
            set
            {
                // The new limit takes effect on the next fitToBounds or pinch move.
                maxScale = value;
            }
        }


        #region DrawPath
        /// <summary>
        ///     Removes the current DrawPath from the current paths.
        /// </summary>
        public void RemoveSelectedStep()
        {
            // With no touched path, nothing is recorded, but the view still redraws.
            if (_currentPath != null)
            {
                DeselectPath();
                // The index is read before Remove, while the path is still in the list, so the
                // memento records its place.
                _history.Do(new RemoveDrawPathMemento(_drawPaths.IndexOf(_currentPath), _currentPath));
                _drawPaths.Remove(_currentPath);
            }
            Invalidate();
        }

        public void RedoLastStep()
        {
            // Selections are cleared before each history step, so a restored path does not come
            // back highlighted.
            if (_history.CanRedo)
            {
                DeselectPath();
                _history.Redo();
                Invalidate();
            }
        }

        public void UndoLastStep()
        {
            if (_history.CanUndo)
            {
                DeselectPath();
                _history.Undo();
                Invalidate();
            }
        }

        public void RemoveAlltSteps()
        {
            // Undoes every recorded step, so strokes added since the history began disappear and
            // erased ones come back.
            while (_history.CanUndo)
            {
                DeselectPath();
                _history.Undo();
            }
            Invalidate();
        }

        private void AddPointsToPath(DrawPath curPath, PointF currentPoint)
        {
            if (_currentPath == null) return;

            // Freehand appends a segment each time. Line, Rectangle, Circle, Arrow, Check and
            // Cross rebuild the path on each call, so only the start point and the newest finger
            // position count. ShowMarks leaves the path unchanged.
            switch (curPath.DrawType)
            {
                case DrawTypeEnum.Freehand:
                    //Draws from the last point to where the user has dragged his/her finger
                    curPath.Path.LineTo(currentPoint.X, currentPoint.Y);
                    curPath.drawPaint.SetStyle(Paint.Style.Stroke);
                    break;
                case DrawTypeEnum.Line:
                    curPath.Path = new Path();
                    curPath.Path.MoveTo(curPath.StartPoint.X, curPath.StartPoint.Y);
                    curPath.Path.LineTo(currentPoint.X, currentPoint.Y);
                    curPath.Thickness = LineWidth;
                    break;
                case DrawTypeEnum.Arrow:
                    curPath.drawPaint.SetStyle(Paint.Style.FillAndStroke);

                    DrawArrow(curPath, curPath.StartPoint, currentPoint);
                    break;

                case DrawTypeEnum.Circle:
                    curPath.Path = new Path();
                    curPath.drawPaint.SetStyle(Paint.Style.FillAndStroke);
                    curPath.Thickness = LineWidth;
                    // The circle is centred on the finger with radius LineWidth * 5, for example
                    // 25 px at width 5; the start point is not used.
                    curPath.Path.AddCircle(currentPoint.X, currentPoint.Y, LineWidth*5, Path.Direction.Cw);
                    break;

                // Axis-aligned rectangle with opposite corners at the start point and the finger.
                case DrawTypeEnum.Rectangle:
                    curPath.drawPaint.SetStyle(Paint.Style.Stroke);

                    curPath.Thickness = LineWidth;
                    curPath.Path = new Path();
                    curPath.Path.MoveTo(curPath.StartPoint.X, curPath.StartPoint.Y);
                    curPath.Path.LineTo(currentPoint.X, curPath.StartPoint.Y);
                    curPath.Path.LineTo(currentPoint.X,  currentPoint.Y);
                    curPath.Path.LineTo(curPath.StartPoint.X, currentPoint.Y);
                    curPath.Path.LineTo(curPath.StartPoint.X, curPath.StartPoint.Y);
                    break;
                case DrawTypeEnum.Check:
                    curPath.drawPaint.SetStyle(Paint.Style.Stroke);
                    // Check and Cross are centred on the finger, so dragging moves the symbol
                    // rather than resizing it.
                    DrawCheckMark(curPath, currentPoint,  LineWidth);
                    break;
                case DrawTypeEnum.ShowMarks:

                    break;
                case DrawTypeEnum.Cross:
                    curPath.drawPaint.SetStyle(Paint.Style.Stroke);
                    DrawCross(curPath, currentPoint, LineWidth);
                    break;
            }
        }

            /// <summary>
            /// Draws a shaft from start to end, with a head of length Thickness * 5 + 5 and
            /// half-width Thickness * 2 + 5. Example: (0, 0) to (100, 0) at thickness 5 gives a
            /// base at (70, 0) and head corners (70, 15) and (70, -15). Equal points leave the path
            /// empty.
            /// </summary>
            private void DrawArrow(DrawPath p, PointF start, PointF end)
            {
                p.Path = new Path();

                float vDeltaX = end.X - start.X;
                float vDeltaY = end.Y - start.Y;

                if (vDeltaX == 0 && vDeltaY == 0) return;
                float vRatio = (float)System.Math.Sqrt((double)(vDeltaX * vDeltaX + vDeltaY * vDeltaY));


                // Unit vector along the shaft; (-y, x) turned by a quarter gives the head's
                // sideways direction.
                float vNormalX = vDeltaX / vRatio;
                float vNormalY = vDeltaY / vRatio;

                var vArrowWidth = p.Thickness * 5 + 5;
                var vArrowHeigth = p.Thickness * 2 + 5;

                PointF vArrowBase = new PointF(end.X - vNormalX * vArrowWidth,
                                                  end.Y - vNormalY * vArrowWidth);

                PointF vPoint2 = new PointF(vArrowBase.X - vNormalY * vArrowHeigth,
                                                  vArrowBase.Y + vNormalX * vArrowHeigth);

                PointF vPoint3 = new PointF(vArrowBase.X + vNormalY * vArrowHeigth,
                                                  vArrowBase.Y - vNormalX * vArrowHeigth);

                p.Path.MoveTo(start.X, start.Y);
                p.Path.LineTo(end.X, end.Y);
                p.Path.LineTo(vPoint2.X, vPoint2.Y);
                p.Path.LineTo(vPoint3.X, vPoint3.Y);
                // Returning to the tip closes the head into a triangle that FillAndStroke fills.
                p.Path.LineTo(end.X, end.Y);
            }

            /// <summary>
            /// A short stroke down and right to the point below the centre, then a long stroke up
            /// and right. Example: lineWidth 5 gives size 15, running from (x-15, y) to (x, y+15)
            /// to (x+15, y-15).
            /// </summary>
            private static void DrawCheckMark(DrawPath drawPath, PointF currentLocation, float lineWidth)
            {
                drawPath.Path = new Path();
                float pointSize = 3 * lineWidth;
                // The size never drops below 10 px, so thin lines still give a visible symbol.
                if (pointSize < 10)
                {
                    pointSize = 10;
                }

                //Small Part of Check Mark
                PointF pointOne = new PointF(currentLocation.X - pointSize, currentLocation.Y);
                drawPath.Path.MoveTo(pointOne.X, pointOne.Y);

                PointF pointTwo = new PointF(currentLocation.X, currentLocation.Y + pointSize);
                drawPath.Path.LineTo(pointTwo.X, pointTwo.Y);

                //Large Part of Check Mark
                drawPath.Path.MoveTo(pointTwo.X, pointTwo.Y);

                PointF pointThree = new PointF(currentLocation.X + pointSize, currentLocation.Y - pointSize);
                drawPath.Path.LineTo(pointThree.X, pointThree.Y);

                drawPath.Path.Close();
            }
            /// <summary>
            /// Two diagonals through the touch point, inside a square of side 2 * pointSize.
            /// Example: lineWidth 2 gives size 10 after the minimum, so the square is 20 px wide.
            /// </summary>
            private static void DrawCross(DrawPath drawPath, PointF currentLocation, float lineWidth)
            {
                drawPath.Path = new Path();
                float pointSize = 3 * lineWidth;
                if (pointSize < 10)
                {
                    pointSize = 10;
                }

                //Diagonal Line One
                //Top Left
                PointF pointOne = new PointF(currentLocation.X - pointSize, currentLocation.Y - pointSize);
                drawPath.Path.MoveTo(pointOne.X, pointOne.Y);

            //Bottom Right
            PointF pointTwo = new PointF(currentLocation.X + pointSize, currentLocation.Y + pointSize);
                drawPath.Path.LineTo(pointTwo.X, pointTwo.Y);


            //Diagonal Line Two
            //Top Right
            PointF pointThree = new PointF(currentLocation.X + pointSize, currentLocation.Y - pointSize);
                drawPath.Path.MoveTo(pointThree.X, pointThree.Y);

                //Bottom Left
                PointF pointFour = new PointF(currentLocation.X - pointSize, currentLocation.Y + pointSize);
                drawPath.Path.LineTo(pointFour.X, pointFour.Y);
            }
        #endregion
    }
}
