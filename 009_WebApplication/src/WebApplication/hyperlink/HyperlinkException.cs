/*
 * Carries the localized message for missing or invalid hyperlink parameters.
 */
namespace GARTANO
{
    using System;

    public class HyperlinkException : Exception
    {
        public HyperlinkException(string message)
            : base(message)
        {
        }
    }
}
