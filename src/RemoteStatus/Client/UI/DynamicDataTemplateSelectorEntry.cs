/*
 * Holds one pairing of a Type with a WPF DataTemplate, both plain settable properties with no
 * checks.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Obvilin.RemoteStatus.Client.UI
{
    public class DynamicDataTemplateSelectorEntry
    {
        public Type TargetType { get; set; }
        public DataTemplate DataTemplate { get; set; }
    }
}
