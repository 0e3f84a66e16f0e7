/*
 * Declares fixed string constants in one place, so every part of the program that uses them shares
 * the same file, folder and identifier values.
 */
namespace DekuCommon
{
    public static class Constants
    {
        public const string ShareExtensionFileName = "ShareExtensionData.json";
        public const string ShareExtensionFolder = "ShareExt";

        public const string GroupId = "group.com.welrelio.iosclient";
        public const string NotificationName = "com.welrelio.iosclient.newDataAvailable";
        public const string ExtensionCallbackName = "com.welrelio.iosclient.shareExtensionCallback";
    }
}
