using System;
using System.Collections;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using WelriTro_3.ViewModels;

namespace WelriTro_3.Views
{
    /// <summary>
    /// Screen tab of the device details: the picture of the device's display, 64 rows of 128
    /// pixels.
    /// </summary>
    public partial class TabScreen : UserControl
    {
        private const int ScreenWidth = 128;
        private const int ScreenHeight = 64;

        private readonly WriteableBitmap _bitmap = new WriteableBitmap(ScreenWidth, ScreenHeight, 96, 96, PixelFormats.Gray8, null);

        public TabScreen()
        {
            InitializeComponent();
            _bitmap.WritePixels(new Int32Rect(0, 0, ScreenWidth, ScreenHeight), Pixels(null), ScreenWidth, 0);
            screen.Source = _bitmap;
        }

        private void UserControl_DataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            TabScreenViewModel oldViewModel = e.OldValue as TabScreenViewModel;
            if (oldViewModel != null)
            {
                oldViewModel.DataChanged -= ViewModel_DataChanged;
            }

            TabScreenViewModel newViewModel = e.NewValue as TabScreenViewModel;
            if (newViewModel != null)
            {
                newViewModel.DataChanged += ViewModel_DataChanged;
            }
        }

        /// <summary>
        /// Comes when the screen order finishes, on its thread; null clears the screen.
        /// </summary>
        private void ViewModel_DataChanged(IList<BitArray> bits)
        {
            byte[] pixels = Pixels(bits);
            Dispatcher.BeginInvoke(new Action(() =>
                _bitmap.WritePixels(new Int32Rect(0, 0, ScreenWidth, ScreenHeight), pixels, ScreenWidth, 0)));
        }

        /// <summary>
        /// One grey byte per pixel, row by row: a set bit is a dark pixel, the rest is light.
        /// </summary>
        private static byte[] Pixels(IList<BitArray> bits)
        {
            byte[] pixels = new byte[ScreenWidth * ScreenHeight];
            for (int row = 0; row < ScreenHeight; row++)
            {
                for (int column = 0; column < ScreenWidth; column++)
                {
                    bool set = bits != null && row < bits.Count && column < bits[row].Count && bits[row][column];
                    pixels[row * ScreenWidth + column] = set ? (byte)0 : (byte)255;
                }
            }
            return pixels;
        }
    }
}
