/*
 * Holds one message string for binding; it starts empty, and a change notification fires only when
 * a different value is assigned.
 */
namespace EATray
{
    public class MessageViewModel : NotifyPropertyChangedBase
	{
        public string Message
        {
            get { return _message; }
            set
            {
                if (_message != value)
                {
                    _message = value;
                    FirePropertyChanged("Message");
                }
            }
        }
        private string _message = string.Empty;
    }
}
