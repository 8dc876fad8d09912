using Prism.Commands;

namespace WelriTro_3.ViewModels.DeviceData
{
    /// <summary>
    /// An area of the preview that can be pressed: an input, which the press toggles, or an
    /// order, which the press starts. The preview does either on ButtonPressedEvent.
    /// </summary>
    public class GraphicDataButtonViewModel : GraphicDataViewModel
    {
        public GraphicDataButtonViewModel(Creator creator) : base(creator)
        {
            PressCommand = new DelegateCommand(press, canPress);
        }

        /// <summary>
        /// Can be executed while the area is enabled.
        /// </summary>
        public DelegateCommand PressCommand { get; private set; }

        protected override void OnEnabledChanged()
        {
            PressCommand.RaiseCanExecuteChanged();
        }

        private bool canPress()
        {
            return Enabled;
        }

        private void press()
        {
            RaiseButtonPressed();
        }
    }
}
