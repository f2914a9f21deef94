/*
 * Holds one drawn shape: an Android Path with its index, draw type, color, stroke thickness,
 * optional text view and selection state, plus a Paint set up to render it. The Thickness and
 * Color setters write through to drawPaint, so changing either after construction keeps the paint
 * in step, while the other properties are plain storage. TouchForwardView is a View subclass that
 * only keeps its Context.
 */
using Android.Content;
using Android.Graphics;
using Android.Runtime;
using Android.Util;
using Android.Views;
using System;

namespace NorroTor.Model.Drawing
{
    public class DrawPath
    {
        /// <summary>
        /// Paint used to render this path; its stroke width and color follow the Thickness and
        /// Color setters.
        /// </summary>
        public Paint drawPaint = new Paint();
        private float _thicknes;
        private Color _color;
        private bool _selected;

        public DrawPath()
        {

        }
        public DrawPath(byte index,float thickness, DrawTypeEnum drawType, Color color, Path path)
        {
            Index = index;
            Thickness = thickness;
            DrawType = drawType;
            Color = color;
            Path = path;

            drawPaint.Color = new Color((int)color);
            drawPaint.AntiAlias = true;
            drawPaint.StrokeWidth = thickness;
            // FillAndStroke fills closed shapes as well as outlining them, with round joins and
            // caps on the stroke.
            drawPaint.SetStyle(Paint.Style.FillAndStroke);
            drawPaint.StrokeJoin = Paint.Join.Round;
            drawPaint.StrokeCap = Paint.Cap.Round;

            // For these marker shapes the nonzero winding rule fills overlapping subpaths solidly
            // instead of leaving holes where they cross.
            if (drawType == DrawTypeEnum.Arrow || drawType == DrawTypeEnum.Point ||
                drawType == DrawTypeEnum.CheckMark || drawType == DrawTypeEnum.Cross)
            {
                Path.SetFillType(Path.FillType.Winding);
            }
        }

        /// <summary>
        /// Chains to the main constructor first, so drawPaint is fully configured before the text
        /// view is attached.
        /// </summary>
        public DrawPath(byte index, float thickness, DrawTypeEnum drawType, Color color, Path path, View textview) : this(index, thickness, drawType, color, path)
        {
            TextView = textview;
            Text = "abc";
        }

        public byte Index { get; set; }
        public float Thickness {
            get
            {
                return _thicknes;
            }
            set
            {
                _thicknes = value;
                drawPaint.StrokeWidth = _thicknes;
            }
        }
        public DrawTypeEnum DrawType { get; set; }
        public Color Color {
            get
            {
                return _color;
            }
            set
            {
                _color = value;
                drawPaint.Color = new Color((int)_color);
            }
        }
        public Path Path { get; set; }
        public PointF StartPoint { get; set; }
        public PointF PreviousPoint { get; set; }
        public string Text { get; set; }
        public View TextView { get; set; }
        public bool Selected
        {
            get
            {
                return _selected;
            }
            set
            {
                _selected = value;   
            }
        }
        public TouchForwardView SelectionContainer { get; set; }
    }

    public class TouchForwardView : View
    {
        Context context;
        public TouchForwardView(Context context, IAttributeSet attr) : base(context, attr)
        {
            this.context = context;
        }

        public TouchForwardView(Context context) : base(context)
        {
            this.context = context;
        }
    }
}
