using System;

namespace BackItUp.Infrastructure.Models
{
    public static class WindowsStoreNeroProductHelper
    {
        /// <summary>
        /// Get corresponding properties form windows store license key defined
        /// </summary>
        /// <param name="neroProduct"></param>
        /// <returns>Item 1 is Id. Item 2 is Name. Item 3 is Description</returns>
        public static Tuple<string, string, string> GetNeroProductProperties(this NeroProduct neroProduct)
        {
            string id = string.Empty;
            string name = string.Empty;
            string description = string.Empty;

            // Reads the attribute from the enum field of the same name. For a value that is not a
            // named member, GetField returns null and this line throws.
            var attributes = (WindowsStoreInfoAttribute[])neroProduct.GetType().GetField(neroProduct.ToString()).GetCustomAttributes(typeof(WindowsStoreInfoAttribute), false);

            // Without the attribute all three items are empty strings; with it, Description may
            // still be null.
            if(attributes.Length > 0)
            {
                id = attributes[0].Id;
                name = attributes[0].Name;
                description = attributes[0].Description;
            }

            return new Tuple<string, string, string>(id, name, description);
        }

        /// <summary>
        /// Get corresponding description form windows store license key defined
        /// </summary>
        /// <param name="neroProduct"></param>
        /// <returns>Description</returns>
        public static string GetNeroProductDescription(this NeroProduct neroProduct)
        {
            return GetNeroProductProperties(neroProduct).Item3;
        }

    }
}
