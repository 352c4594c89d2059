using System.Windows;
using dd;
using DD_for_Windows_R2.Properties;

namespace DD_for_Windows_R2
{
    internal static class ErrorMessage
    {
        /// <summary>
        /// Each kind of failure has a string resource of the same name.
        /// </summary>
        public static void Show(DdOperationException e)
        {
            var message = Resources.ResourceManager.GetString(e.Error.ToString(), Resources.Culture) ?? Resources.Unknown;
            MessageBox.Show(message, Resources.AppName, MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
