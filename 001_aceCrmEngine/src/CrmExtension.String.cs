/*
 * Truncates text to at most limitTo characters; null or shorter text comes back unchanged.
 */
using System;

namespace ace.Crm.Engine
{
    public static class StringExtension
    {
        public static String Limit(this String text, Int32 limitTo)
        {
            if (text != null && text.Length > limitTo)
            {
                text = text.Substring(0, limitTo);
            }
            return text;
        }
    }
}
