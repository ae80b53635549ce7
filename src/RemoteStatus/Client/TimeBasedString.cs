/*
 * Holds display text derived from a UTC timestamp formatted in given time zones according to the
 * global preferred time display, or else a fixed string. The timestamp form resolves its text at
 * once, then subscribes to preference changes and re-resolves on the UI dispatcher, raising
 * ResolvedString each time. The static form never formats or subscribes.
 */
using System;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using Obvilin.ClientCommon;
using Obvilin.RemoteStatus.Client.Annotations;

namespace Obvilin.RemoteStatus.Client
{
    public class TimeBasedString : INotifyPropertyChanged
    {
        private DateTime _timestamp;
        private readonly DateTimeZones _zones;
        /// <summary>
        /// Optional wrapper applied to the formatted time; for example, ts =&gt; "Updated " + ts
        /// would turn a formatted time into a sentence.
        /// </summary>
        private Func<string, string> _fullStringProducer;
        public string _resolvedString;
        private bool _isStatic;

        public TimeBasedString(DateTime timestamp, DateTimeZones zones, Func<string, string> fullStringProducer = null)
        {
            _timestamp = timestamp;
            _zones = zones;
            _fullStringProducer = fullStringProducer;

            // Resolved synchronously first, so ResolvedString has a value before the subscription
            // is set up.
            ResolveString(GlobalTime.CurrentPreferredTimeDisplay.Value);

            Task.Factory.StartNew(() =>
            {
                // ResolveString re-runs for each preference value the subscription delivers, on
                // the UI dispatcher.
                GlobalTime.CurrentPreferredTimeDisplay.ObserveOnUIDispatcher().Subscribe(ResolveString);
            });
        }

        public TimeBasedString(string staticString)
        {
            // _zones stays null here, which is fine because ResolveString is only wired up by the
            // other constructor.
            _resolvedString = staticString;
            _isStatic = true;
        }

        public bool IsStatic
        {
            get { return _isStatic; }
        }

        private void ResolveString(PreferredTimeDisplay preferredTimeDisplay)
        {
            var baseString = _zones.FormatDateTime(_timestamp, preferredTimeDisplay);
            if (_fullStringProducer == null)
            {
                _resolvedString = baseString;
            }
            else
            {
                _resolvedString = _fullStringProducer(baseString);
            }
            OnPropertyChanged("ResolvedString");
        }

        public string ResolvedString
        {
            get { return _resolvedString; }
        }
        
        public event PropertyChangedEventHandler PropertyChanged;

        [NotifyPropertyChangedInvocator]
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            var handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }
}
