/*
 * Defines a toast message for the ToastNotifications library that builds its own ToastMessageView.
 * When display options are applied, it copies the options' Tag onto itself, so the view can reach
 * any data the sender attached.
 */
using ToastNotifications.Core;
using ToastNotifications.Messages.Core;

namespace EATray.Views.ToastMessages
{
    public class ToastMessageBase : MessageBase<ToastMessageView>
    {
        #region Constructors

        public ToastMessageBase(string message, MessageOptions options) : base(message, options)
        {
        }

        #endregion Constructors

        #region Properties

        public object Tag { get; set; }

        #endregion Properties

        #region Methods

        protected override ToastMessageView CreateDisplayPart()
        {
            return new ToastMessageView(this);
        }

        protected override void UpdateDisplayOptions(ToastMessageView displayPart, MessageOptions options)
        {
            // This is how AppBlockViewModel's AppBlockData reaches the message's Tag property.
            this.Tag = options.Tag;
        }

        #endregion Methods
    }
}
