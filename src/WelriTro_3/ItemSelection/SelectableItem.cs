using Prism.Mvvm;

namespace WelriTro_3.ItemSelection
{
    /// <summary>
    /// One entry of a list the user picks from: a name with a check box that may be disabled.
    /// Checking it, by the view or by code through IsSelected, calls the callback the item was
    /// made with; InternalSelect changes the check without calling it, so a callback can clear
    /// the other items of a single-choice list.
    /// </summary>
    public class SelectableItem : BindableBase
    {
        private readonly SetSelectedItem _checkedCallback;
        private bool _isSelected;
        private bool _isEnabled;
        private object _tag;

        /// <summary>
        /// The callback may be null.
        /// </summary>
        public SelectableItem(string name, SetSelectedItem checkedCallback)
        {
            Name = name;
            _checkedCallback = checkedCallback;
        }

        /// <summary>
        /// The text shown for the item.
        /// </summary>
        public string Name { get; private set; }

        public bool IsEnabled
        {
            get { return _isEnabled; }
            set { SetProperty(ref _isEnabled, value); }
        }

        /// <summary>
        /// The callback runs only when the item changes from unchecked to checked.
        /// </summary>
        public bool IsSelected
        {
            get { return _isSelected; }
            set
            {
                if (SetProperty(ref _isSelected, value) && value)
                {
                    _checkedCallback?.Invoke(this);
                }
            }
        }

        /// <summary>
        /// Any value the owner of the list keeps with the item, e.g. the choice it stands for.
        /// </summary>
        public object Tag
        {
            get { return _tag; }
            set { SetProperty(ref _tag, value); }
        }

        /// <summary>
        /// Sets the check without calling the callback; the view is still told of the change.
        /// </summary>
        public void InternalSelect(bool selected)
        {
            SetProperty(ref _isSelected, selected, nameof(IsSelected));
        }
    }
}
