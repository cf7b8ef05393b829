/*
 * Bindable base for tray menu entries, holding a label, an enabled flag, a free Tag object and two
 * click callbacks: one plain and one that receives the item itself. Each setter raises
 * PropertyChanged only when the new value differs, so assigning the same value twice notifies
 * once.
 */
using System;
using EATray.Utils;

namespace EATray.ViewModels
{
    public class MenuItemViewModel : NotifyPropertyChangedBase
    {
        private string _label;
        private bool _isEnabled;
        private Action _clickAction;
        private Action<MenuItemViewModel> _clickActionWithContext;
        private object _tag;

        public string Label
        {
            get => _label;
            set
            {
                if (_label != value)
                {
                    _label = value;
                    FirePropertyChanged(nameof(Label));
                }
            }
        }

        public bool IsEnabled
        {
            get => _isEnabled;
            set
            {
                if (_isEnabled != value)
                {
                    _isEnabled = value;
                    FirePropertyChanged(nameof(IsEnabled));
                }
            }
        }

        public Action ClickAction
        {
            get => _clickAction;
            set
            {
                // Delegate inequality compares target and method, so assigning an equivalent
                // delegate raises no notification.
                if (_clickAction != value)
                {
                    _clickAction = value;
                    FirePropertyChanged(nameof(ClickAction));
                }
            }
        }

        public Action<MenuItemViewModel> ClickActionWithContext
        {
            get => _clickActionWithContext;
            set
            {
                if (_clickActionWithContext != value)
                {
                    _clickActionWithContext = value;
                    FirePropertyChanged(nameof(ClickActionWithContext));
                }
            }
        }

        public object Tag
        {
            get => _tag;
            set
            {
                // Tag uses reference comparison on object, so two separately boxed 5s count as a
                // change and notify.
                if (_tag != value)
                {
                    _tag = value;
                    FirePropertyChanged(nameof(Tag));
                }
            }
        }
    }
}
