/*
 * Chooses a WPF data template from the runtime type of the item. If no listed type matches, it
 * falls back to FallbackDataTemplate.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;

namespace Obvilin.RemoteStatus.Client.UI
{
    public class DynamicDataTemplateSelector : DataTemplateSelector
    {
        public List<DynamicDataTemplateSelectorEntry> Templates { get; set; } = new List<DynamicDataTemplateSelectorEntry>();
        public DataTemplate FallbackDataTemplate { get; set; }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            // The first match wins, so an entry for a derived type must come before the entry for
            // its base type. A null item matches no entry.
            foreach (var entry in Templates)
            {
                if (entry.TargetType.IsInstanceOfType(item))
                {
                    return entry.DataTemplate;
                }
            }
            return FallbackDataTemplate;
        }
    }
}
