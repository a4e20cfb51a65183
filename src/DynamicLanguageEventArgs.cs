/*
 * Event arguments that carry one CultureInfo value for a language-related event.
 */
using System;
using System.Globalization;

namespace ObdeDor
{
    public class DynamicLanguageEventArgs : EventArgs
    {
        public CultureInfo Langurage { get; set; }
    }
}
