namespace WelreLio.Cloud.Core;

/// <summary>
/// Gives the HTML template of each kind of message MailManager sends.
/// </summary>
public interface IMessageTemplateProvider
{
    string GetMessageTemplate(MessageTemplateType templateType);
}
