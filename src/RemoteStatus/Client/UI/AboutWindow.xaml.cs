using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;

namespace Obvilin.RemoteStatus.Client.UI
{
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text;

    /// <summary>
    /// Interaction logic for AboutWindow.xaml
    /// </summary>
    public partial class AboutWindow : Window
    {
        private List<string> _contributors;
        private int _copyrightStartYear;
        public AboutWindow()
        {
            this.InitializeComponent();
        }             

        /// <summary>
        /// Turns a collection of strings into a string with lines.
        /// </summary>
        /// <param name="input">Input strings.</param>
        /// <returns>Single string containing all the output strings, separates by line breaks.</returns>
        private static string ToAboutString(IEnumerable<String> input)
        {
            // Every entry, including the last, is followed by a line break. Empty input gives an
            // empty string.
            var builder = new StringBuilder();
            foreach (var s in input)
            {
                builder.Append(s);
                builder.Append(Environment.NewLine);
            }
            return builder.ToString();
        }

        /// <summary>
        /// Set the info of the about window.
        /// </summary>
        /// <param name="contributors">List of contributors to thank.</param>
        /// <param name="copyrightStartYear">Start year for the copyright, if different from the release year.</param>
        public void SetInfo(List<string> contributors, int copyrightStartYear)
        {
            // Copied so that the shuffle, Add and Insert below leave the caller's list untouched.
            this._contributors = contributors.ToList();
            this._copyrightStartYear = copyrightStartYear;

            int currentYear = DateTime.Now.Year;
            var assembly = System.Reflection.Assembly.GetExecutingAssembly();
            System.Reflection.AssemblyName assemblyName = assembly.GetName();

            this.labelName.Content = Constants.FriendlyProductName;
            this.Title = "About " + Constants.FriendlyProductName;
            this.labelVersion.Content = "v" + assemblyName.Version;

            var rand = new Random();
            // Each contributor gets a random sort key, so contributor order differs between calls.
            this._contributors = this._contributors.OrderBy(x => rand.Next()).ToList();
            // The footer and header are added after the shuffle so they stay last and first.
            this._contributors.Add("and Remote Status beta testers and users.");
            this._contributors.Insert(0, "Thanks to:");

            String credits = "";
            // If the start year equals the current year, one year is shown; otherwise both are
            // joined by an em dash. Underscores become no-break spaces so the line cannot wrap
            // inside the phrase.
            this.labelCopyright.Content =
                (String.Format("Copyright_©_{0} Example_Software_Ltd", currentYear == this._copyrightStartYear ? currentYear.ToString() : this._copyrightStartYear.ToString() + "—" + currentYear.ToString())).Replace('_', '\u00A0'); ;
            // Underscores in contributor entries also become no-break spaces, keeping multi-word
            // names on one line.
            credits += ToAboutString(this._contributors).Replace('_', '\u00A0');
            this.labelCredits.Text = credits;
        }

        private void buttonOK_Click(object sender, RoutedEventArgs e)
        {
            this.Close();
        }
    }
}
