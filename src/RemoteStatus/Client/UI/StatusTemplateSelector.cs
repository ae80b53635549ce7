using System.Windows;
using System.Windows.Controls;

namespace Obvilin.RemoteStatus.Client.UI
{
    public class StatusTemplateSelector : DataTemplateSelector
    {
        public DataTemplate ComputerStatusDataTemplate { get; set; }
        public DataTemplate FallbackDataTemplate { get; set; }

        /// <summary>
        /// Only ObvilinServerViewModel instances, including subclasses, get
        /// ComputerStatusDataTemplate; anything else, null included, gets FallbackDataTemplate,
        /// which may itself be null.
        /// </summary>
        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is ObvilinServerViewModel)
            {
                return ComputerStatusDataTemplate;
            }
            return FallbackDataTemplate;
        }
    }
}
