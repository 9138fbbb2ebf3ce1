// Working replacement of the host's LAS.UI.Messaging library: the message notificator interface (the
// host application implements it) and its enums.
namespace LAS.UI.Messaging.Enums
{
    public enum MessageConfirmationAction
    {
        Ok
    }

    public enum MessageIcon
    {
        Error
    }
}

namespace LAS.UI.Messaging.Interfaces
{
    public interface IMessageNotificator
    {
        void ShowMessage(string message);
        void ShowMessage(string message, string title);
        void ShowMessage(string message, string title,
                         LAS.UI.Messaging.Enums.MessageConfirmationAction action,
                         LAS.UI.Messaging.Enums.MessageIcon icon);
    }
}
