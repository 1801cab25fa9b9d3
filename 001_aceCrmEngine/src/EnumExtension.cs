/*
 * Turns an enum value into display text, using the text of a DescriptionAttribute on the matching
 * enum member and falling back to the value's own name.
 */
using System;

namespace ace.Crm.Engine
{
    public static class EnumExtension
    {
        public static string GetDescription(this Enum value)
        {
            string retDesc = string.Empty;

            // For a combined flags value or a number with no named member, GetMember returns an
            // empty array and the name text is used.
            var memberInfos = value.GetType().GetMember(value.ToString());
            if (memberInfos != null && memberInfos.Length > 0)
            {
                var desc = memberInfos[0].GetCustomAttributes(typeof(System.ComponentModel.DescriptionAttribute), false)
                    as System.ComponentModel.DescriptionAttribute[];

                if (desc != null && desc.Length > 0)
                {
                    retDesc = desc[0].Description;
                }
            }

            // A description that is blank or only whitespace also falls back to the name.
            if (string.IsNullOrWhiteSpace(retDesc))
            {
                retDesc = value.ToString();
            }

            return retDesc;
        }
    }
}
