/*
 * Represents one detected element on CVMain's canvases as three shapes: a region rectangle and an
 * icon on _canvasShow, and a close button on _canvasAction. A box starts transparent and
 * UnSelected. ShowAsTarget and ShowAsAnchor style it and set BoxType, Error and ClearError switch
 * warning styling according to that type, and Reset returns it to unselected. Clear also detaches
 * the shapes, so the box is no longer drawn. Positions stay in WPF units until AsJObject converts
 * them to physical pixels.
 */
using Newtonsoft.Json.Linq;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace WpfGui
{
    class UIBox
    {
        public enum UiBoxType
        {
            UnSelected,
            Target,
            Anchor
        }

        /// <summary>
        /// Owner window, which supplies the canvases and the brush, image and style resources.
        /// </summary>
        private CVMain m_cvMainInstance;
        /// <summary>
        /// Type reported by AsJObject; it can be changed through ClsType.
        /// </summary>
        private int m_iClsType;
        private string m_szText;
        private Rectangle m_rcRegion;
        private Ellipse m_eCloseBtn;
        private System.Windows.Controls.Image m_imgIcon;

        public UiBoxType BoxType { get; set; }

        /// <summary>
        /// Coordinates are WPF units on the canvas. The icon sits 12 units left of and 24 units
        /// above the box corner, and the 12-unit close button is centered on the top-right corner:
        /// a box at (100, 50) that is 80 wide puts the button at (174, 38).
        /// </summary>
        public UIBox(CVMain cvMain, double x, double y, double width, double height, int clsType, string szText)
        {
            m_cvMainInstance = cvMain;

            m_iClsType = clsType;
            m_szText = szText;

            m_rcRegion = new Rectangle
            {
                Fill = new SolidColorBrush(Colors.Transparent),
                Stroke = new SolidColorBrush(Colors.Transparent),
                StrokeThickness = 2,
                Width = width,
                Height = height,
                Visibility = System.Windows.Visibility.Visible
            };
            Canvas.SetLeft(m_rcRegion, x);
            Canvas.SetTop(m_rcRegion, y);
            m_cvMainInstance._canvasShow.Children.Add(m_rcRegion);

            m_imgIcon = new System.Windows.Controls.Image()
            {
                Source = m_cvMainInstance.FindResource("_targetDrawingImage") as DrawingImage,
                Width = 24,
                Height = 24,
                Visibility = System.Windows.Visibility.Hidden
            };
            double new_x = (double)m_rcRegion.GetValue(Canvas.LeftProperty) - 12;
            double new_y = (double)m_rcRegion.GetValue(Canvas.TopProperty) - 24;
            Canvas.SetLeft(m_imgIcon, new_x);
            Canvas.SetTop(m_imgIcon, new_y);
            m_cvMainInstance._canvasShow.Children.Add(m_imgIcon);

            m_eCloseBtn = new Ellipse
            {
                Style = m_cvMainInstance.FindResource("_closeBtnStyle") as Style,
                Width = 12,
                Height = 12,
                Visibility = Visibility.Hidden
            };
            new_x = (double)m_rcRegion.GetValue(Canvas.LeftProperty) + m_rcRegion.Width - 6;
            new_y = (double)m_rcRegion.GetValue(Canvas.TopProperty) - 12;
            Canvas.SetLeft(m_eCloseBtn, new_x);
            Canvas.SetTop(m_eCloseBtn, new_y);
            // The close button's mouse events are handled by CVMain.
            m_eCloseBtn.MouseDown += m_cvMainInstance.CloseButton_MouseDown;
            m_eCloseBtn.MouseUp += m_cvMainInstance.CloseButton_MouseUp;
            m_cvMainInstance._canvasAction.Children.Add(m_eCloseBtn);

            BoxType = UiBoxType.UnSelected;
        }

        /// <summary>
        /// Repositions, resizes and paints the box with selected styling without changing BoxType
        /// or the visibility of the icon and button. Here the icon aligns with the left edge, and
        /// the button's right edge meets the box's right edge: a box at (100, 50) that is 80 wide
        /// puts the button at (168, 38).
        /// </summary>
        public void Move(double x, double y, double width, double height)
        {
            m_rcRegion.Fill = m_cvMainInstance.FindResource("_selectedFillBrush") as LinearGradientBrush;
            m_rcRegion.Stroke = m_cvMainInstance.FindResource("_selectedBrush") as SolidColorBrush;
            m_rcRegion.Width = width;
            m_rcRegion.Height = height;
            Canvas.SetLeft(m_rcRegion, x);
            Canvas.SetTop(m_rcRegion, y);

            double new_x = (double)m_rcRegion.GetValue(Canvas.LeftProperty);
            double new_y = (double)m_rcRegion.GetValue(Canvas.TopProperty) - 24;
            Canvas.SetLeft(m_imgIcon, new_x);
            Canvas.SetTop(m_imgIcon, new_y);

            new_x = (double)m_rcRegion.GetValue(Canvas.LeftProperty) + m_rcRegion.Width - 12;
            new_y = (double)m_rcRegion.GetValue(Canvas.TopProperty) - 12;
            Canvas.SetLeft(m_eCloseBtn, new_x);
            Canvas.SetTop(m_eCloseBtn, new_y);
        }

        public void ShowAsTarget()
        {
            m_rcRegion.Fill = m_cvMainInstance.FindResource("_selectedFillBrush") as LinearGradientBrush;
            m_rcRegion.Stroke = m_cvMainInstance.FindResource("_selectedBrush") as SolidColorBrush;
            m_eCloseBtn.Visibility = Visibility.Visible;

            m_imgIcon.Source = m_cvMainInstance.FindResource("_targetDrawingImage") as DrawingImage;
            m_imgIcon.Visibility = Visibility.Visible;

            BoxType = UiBoxType.Target;
        }
        public void ShowAsAnchor()
        {
            m_rcRegion.Fill = m_cvMainInstance.FindResource("_linkedFillBrush") as LinearGradientBrush;
            m_rcRegion.Stroke = m_cvMainInstance.FindResource("_linkedBrush") as SolidColorBrush;
            m_eCloseBtn.Visibility = Visibility.Visible;

            m_imgIcon.Source = m_cvMainInstance.FindResource("_linkDrawingImage") as DrawingImage;
            m_imgIcon.Visibility = Visibility.Visible;

            BoxType = UiBoxType.Anchor;
        }

        /// <summary>
        /// Any BoxType other than Target, including UnSelected, gets the anchor warning icon. Icon
        /// visibility is not changed.
        /// </summary>
        public void Error()
        {
            m_rcRegion.Fill = m_cvMainInstance.FindResource("_warningFillBrush") as LinearGradientBrush;
            m_rcRegion.Stroke = m_cvMainInstance.FindResource("_warningBrush") as SolidColorBrush;
            m_imgIcon.Source = (BoxType == UiBoxType.Target ? 
                m_cvMainInstance.FindResource("_targetWarningDrawingImage") : m_cvMainInstance.FindResource("_linkWarningDrawingImage")) as DrawingImage;
        }

        /// <summary>
        /// An UnSelected box is left unchanged.
        /// </summary>
        public void ClearError()
        {
            if(BoxType == UiBoxType.Target)
            {
                m_rcRegion.Fill = m_cvMainInstance.FindResource("_selectedFillBrush") as LinearGradientBrush;
                m_rcRegion.Stroke = m_cvMainInstance.FindResource("_selectedBrush") as SolidColorBrush;
                m_imgIcon.Source = m_cvMainInstance.FindResource("_targetDrawingImage") as DrawingImage;
            }
            else if(BoxType == UiBoxType.Anchor)
            {
                m_rcRegion.Fill = m_cvMainInstance.FindResource("_linkedFillBrush") as LinearGradientBrush;
                m_rcRegion.Stroke = m_cvMainInstance.FindResource("_linkedBrush") as SolidColorBrush;
                m_imgIcon.Source = m_cvMainInstance.FindResource("_linkDrawingImage") as DrawingImage;
            }
        }

        /// <summary>
        /// Hides the box but keeps its shapes on the canvases, so it can be shown again.
        /// </summary>
        public void Reset()
        {
            m_rcRegion.Fill = new SolidColorBrush(Colors.Transparent);
            m_rcRegion.Stroke = new SolidColorBrush(Colors.Transparent);
            m_eCloseBtn.Visibility = Visibility.Hidden;
            m_imgIcon.Visibility = Visibility.Hidden;
            BoxType = UiBoxType.UnSelected;
        }

        /// <summary>
        /// Does the same as Reset, then detaches all three shapes from their canvases.
        /// </summary>
        public void Clear()
        {
            m_rcRegion.Fill = new SolidColorBrush(Colors.Transparent);
            m_rcRegion.Stroke = new SolidColorBrush(Colors.Transparent);
            m_eCloseBtn.Visibility = Visibility.Hidden;
            m_imgIcon.Visibility = Visibility.Hidden;
            BoxType = UiBoxType.UnSelected;

            m_cvMainInstance._canvasShow.Children.Remove(m_rcRegion);
            m_cvMainInstance._canvasShow.Children.Remove(m_imgIcon);
            m_cvMainInstance._canvasAction.Children.Remove(m_eCloseBtn);
        }

        /// <summary>
        /// Position and size in WPF units as placed on the canvas, without DPI conversion.
        /// </summary>
        public Rect Rect
        {
            get
            {
                double new_x = (double)m_rcRegion.GetValue(Canvas.LeftProperty);
                double new_y = (double)m_rcRegion.GetValue(Canvas.TopProperty);
                double new_width = m_rcRegion.Width;
                double new_height = m_rcRegion.Height;
                return new Rect(new_x, new_y, new_width, new_height);
            }
        }

        public int ClsType { get => m_iClsType; set => m_iClsType = value; }
        public string TextContent { get => m_szText; }

        /// <summary>
        /// Converts to physical pixels, then truncates toward zero: at 144 dpi a left of 33.5
        /// becomes 50.25, then 50. All four values are scaled by the horizontal DPI.
        /// </summary>
        public JObject AsJObject()
        {
            double x = (double)m_rcRegion.GetValue(Canvas.LeftProperty);
            double y = (double)m_rcRegion.GetValue(Canvas.TopProperty);
            double width = m_rcRegion.Width;
            double height = m_rcRegion.Height;
            CVGuiWindow.Logic2Phy(ref x);
            CVGuiWindow.Logic2Phy(ref y);
            CVGuiWindow.Logic2Phy(ref width);
            CVGuiWindow.Logic2Phy(ref height);

            return new JObject
            {
                ["cls_type"] = m_iClsType,
                ["text"] = m_szText,
                ["x"] = (int)x,
                ["y"] = (int)y,
                ["width"] = (int)width,
                ["height"] = (int)height
            };
        }

        public Ellipse CloseBtn { get => m_eCloseBtn; }
    }
}
