/*
 * Keeps a log list scrolled to its newest entry unless the user has scrolled up.
 */
using System.Windows;
using System.Windows.Controls;

namespace WelriTro_3.Views
{

    public partial class LogTab : UserControl
    {
        bool AutoScroll = true;
        public LogTab() {
            InitializeComponent();
        }

        private void ScrollViewer_ScrollChanged(object sender, ScrollChangedEventArgs e) {
            var view = e.Source is ScrollViewer ? e.Source as ScrollViewer : (e.Source as ItemsPresenter).Parent as ScrollViewer;

            //ExtentHeightChange is a Read Only Property
            if (e.ExtentHeightChange == 0) {
                // A scroll with no change in content height is the user's own movement: stopping
                // at the bottom turns auto-scroll on, and stopping anywhere else turns it off.
                if (view.VerticalOffset == view.ScrollableHeight) {
                    AutoScroll = true;
                }
                else {
                    AutoScroll = false;
                }
            }

            // When the content grows and auto-scroll is on, this jumps to the end.
            if (AutoScroll && e.ExtentHeightChange != 0) {
                view.ScrollToVerticalOffset(view.ExtentHeight);
            }
        }
    }
}
