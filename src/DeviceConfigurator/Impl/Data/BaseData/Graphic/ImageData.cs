/*
 * Describes an image built from a list of icons, along with its size, text, frame flag and in-use
 * flag. Clone creates a new instance, copies the scalar fields, and fills the new Icons list with
 * a clone of each icon. Edits to one image's icon list therefore do not reach the other image.
 */
using System.Collections.Generic;
using System.Linq;
using DeviceConfigurator.Interfaces;

namespace DeviceConfigurator.Impl.Data.BaseData.Graphic
{
    class ImageData : IImageData
    {
        public bool IsUsed { get; set; }
        public double Width { get; set; }
        public double Height { get; set; }
        /// <summary>
        /// The setter is private, so the list object stays the same for the life of the image, and
        /// callers change icons in place.
        /// </summary>
        public IList<IIconData> Icons { get; private set; } = new List<IIconData>();
        public string Text { get; set; }
        public bool DrawFrame { get; set; }

        public IImageData Clone()
        {
            var newImageData = new ImageData();

            newImageData.IsUsed = this.IsUsed;
            newImageData.Width = this.Width;
            newImageData.Height = this.Height;
            newImageData.Text = this.Text;
            newImageData.DrawFrame = this.DrawFrame;


            Icons.ToList().ForEach(i => newImageData.Icons.Add(i.Clone()));

            return newImageData;

        }
    }
}
