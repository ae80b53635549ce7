using System;

namespace Obvilin.RemoteStatus.Client.UI
{
    public enum StatusColors
    {
        Red,
        Green,
        Dim
    }

    /// <summary>
    /// Maps a status object to the colour and the text it is shown with.
    /// </summary>
    public class StatusTranslator
    {
        private readonly Func<object, StatusColors> _colorTranslator;
        private readonly Func<object, string> _textTranslator;

        public StatusTranslator(Func<object, StatusColors> colorTranslator, Func<object, string> textTranslator)
        {
            _colorTranslator = colorTranslator;
            _textTranslator = textTranslator;
        }

        public string TranslateText(object o)
        {
            return _textTranslator(o);
        }
    }
}
