/*
 * Makes derived converters usable inline in XAML, since ProvideValue returns the converter
 * instance itself.
 */
namespace PRIROLOR.Platform.Presentation.WPFStyles.Converters
{
    using System;
    using System.Windows.Markup;

    public abstract class BaseConverter : MarkupExtension
    {
        public override object ProvideValue(IServiceProvider serviceProvider)
        {
            return this;
        }
    }
}
