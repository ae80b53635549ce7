/*
 * Puts a TimeBasedString into a TextBlock: a static one is copied once, otherwise the text is
 * data-bound to ResolvedString on that instance.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace Obvilin.RemoteStatus.Client {
    public static class TimeBasedStringExtensions {

        public static void SetTimeBasedString(this TextBlock textBlock, TimeBasedString timeBasedString) {
            if (timeBasedString.IsStatic) {
                // A one-time copy, so the TextBlock keeps this text even if ResolvedString later
                // changes.
                textBlock.Text = timeBasedString.ResolvedString;
            } else {
                textBlock.SetBinding(
                    TextBlock.TextProperty,
                    new Binding(nameof(TimeBasedString.ResolvedString)) { Source = timeBasedString }
                );
            }
        }
    }
}
