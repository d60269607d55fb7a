/*
 * Turns ErrorCode values into user-facing text. The enum member's Description attribute is used as
 * a resource key for ResourceProvider.LoadString. If the lookup yields nothing, the text falls
 * back to "Need Localized:" plus the member name. The other overloads take that text and
 * substitute placeholders through ResourceProvider.ReplacePlaceHolder.
 */
using System.Collections.Generic;
using System.ComponentModel;
using Utilities.Common;

namespace NorveTor.Error
{
    public class JobErrorToLocalizedString
    {
        private static string GetErrorDescription(ErrorCode errorCode)
        {
            // GetField finds only named enum members, so a value with no named member leaves it
            // null and the chained call throws.
            DescriptionAttribute[] attributes = (DescriptionAttribute[])errorCode
               .GetType()
               .GetField(errorCode.ToString())
               .GetCustomAttributes(typeof(DescriptionAttribute), false);

            return attributes.Length > 0 ? attributes[0].Description : string.Empty;
        }

        public static string GetLocalizedError(ErrorCode errorCode)
        {
            string ret = string.Empty;

            string errorCodeDescription = GetErrorDescription(errorCode);
            if (string.IsNullOrEmpty(errorCodeDescription) == false)
            {
                ret = ResourceProvider.LoadString(errorCodeDescription);
            }

            if (string.IsNullOrEmpty(ret) == true)
            {
                ret = "Need Localized:" + errorCode.ToString();
            }

            return ret;
        }

        public static string GetLocalizedError(ErrorCode errorCode, string placeHolder, string replaceString)
        {
            return ResourceProvider.ReplacePlaceHolder(GetLocalizedError(errorCode), placeHolder, replaceString);
        }


        public static string GetLocalizedError(ErrorCode errorCode, IList<string> placeHolder, params object[] args)
        {
            string errorString = GetLocalizedError(errorCode);
            if (placeHolder != null && placeHolder.Count > 0 && args != null && args.Length > 0)
            {
                // Pairs placeholder[i] with args[i]. With two tokens and args ("a", 5), only the
                // first token is replaced, because non-string or missing args are skipped.
                for (int i = 0; i < placeHolder.Count; i++)
                {
                    if (args.Length > i && args[i] is string)
                    {
                        errorString = ResourceProvider.ReplacePlaceHolder(errorString, placeHolder[i], args[i] as string);
                    }
                }
            }
            return errorString;
        }

    }
}
