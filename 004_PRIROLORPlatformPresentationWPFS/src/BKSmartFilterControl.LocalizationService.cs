/*
 * Supplies the error and label texts for the filter control, looked up by an enum key through a
 * replaceable delegate. By default it reads built-in English strings. Once SetCallbackDelegate is
 * called, every later lookup goes to the given function instead.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;

namespace PRIROLOR.Platform.Presentation.WPFStyles
{
    internal class LocalizationService : INotifyPropertyChanged
    {
        /// <summary>
        /// The empty handler means the event is never null, so raising it needs no null check.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged = (a, d) => { };

        Dictionary<TextEnums, string> m_DefaultText = new Dictionary<TextEnums, string>();
        /// <summary>
        /// Starts as GetDefaultText. It is swapped only by SetCallbackDelegate, which refuses null,
        /// so the indexer always has a function to call.
        /// </summary>
        Func<TextEnums, string> m_GetString;
        public LocalizationService()
        {
            m_GetString = GetDefaultText;
            DefineDefaultTexts();
        }

        /// <summary>
        /// The parser reads its error messages through this indexer when it throws.
        /// </summary>
        public string this[TextEnums key] { get { return m_GetString(key); } }

        public void SetCallbackDelegate(Func<TextEnums, string> getString)
        {
            if (getString == null) throw new ArgumentException("null is not allowed");

            // The callback is responsible for answering every TextEnums key; the built-in table is
            // no longer consulted.
            m_GetString = getString;
        }

        private void DefineDefaultTexts()
        {
            m_DefaultText[TextEnums.MissingRightParenthes] = "Missing right )";
            m_DefaultText[TextEnums.OperatorTooMuch] = "Probably an operator too much.";
            m_DefaultText[TextEnums.MissingOperator] = "Missing operator.";
            m_DefaultText[TextEnums.MissingLeftParenthes] = "No Left (.";
            m_DefaultText[TextEnums.SelectAll] = "Select all.";
        }


        private string GetDefaultText(TextEnums key)
        {
            // Every TextEnums member is filled in DefineDefaultTexts. A key added to the enum
            // without an entry there would throw KeyNotFoundException.
            return m_DefaultText[key];
        }

        private void FirePropertyChanged(string property)
        {
            PropertyChanged(this, new PropertyChangedEventArgs(property));
        }


        public enum TextEnums
        {
            MissingLeftParenthes,
            MissingRightParenthes,
            OperatorTooMuch,
            MissingOperator,
            SelectAll
        }
    }
}
