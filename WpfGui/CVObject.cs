using System.Collections.Generic;
using System.Windows;

namespace WpfGui
{
    /// <summary>
    /// One box that the CV engine detected in the captured image, or that the user drew over it, in
    /// the image's physical pixels. link_index lists the detected boxes that anchor it.
    /// </summary>
    public class CVObject
    {
        public int cls_id;
        public int cls_type;
        public List<int> link_index = new List<int>();
        public string text;
        public int x;
        public int y;
        public int width;
        public int height;

        public CVObject()
        {
        }

        public CVObject(int clsType, string text, int x, int y, int width, int height)
        {
            this.cls_type = clsType;
            this.text = text;
            this.x = x;
            this.y = y;
            this.width = width;
            this.height = height;
        }

        public Rect Rect
        {
            get { return new Rect(x, y, width, height); }
        }
    }
}
