using System;

namespace PstSplit.ToolDetails
{
    public class CToolDetails
    {
        /// <summary>
        /// Read-only, unlike the other members, which are public static fields that any code can
        /// reassign at runtime; error message boxes use this title as their caption.
        /// </summary>
        public static string ToolTile { get; } = @"Solrevo JSON Converter";

        public static int ToolId = 52;
        public static string ToolName = @"Solrevo JSON Converter";
        public static int ModuleId = 55;
        public static string ModuleName = @"Solrevo JSON Converter";

        public static string Copyright = "Copyright © 2026 Solrevo Private Limited.";

        public static string HomeLink = @"https://www.vendor.example";
        public static string SalesLink = @"sales@vendor.example";
        public static string SupportLink = @"support@vendor.example";


        public static string BuyNowLink = @"https://www.vendor.example/products/json-converter/buy-online";
        public static string HomeMainLink = @"https://www.vendor.example/products/json-converter";
        public static string ContactLink = @"https://www.vendor.example/contactUs";
    }
}
