/*
 * Holds fixed product identifiers and display strings as statics that are read without creating an
 * instance. The license window passes the tool and module numbers and names to LicenseController
 * and uses ToolTitle as the caption of its message boxes.
 */
namespace PSTCompress.ToolDetails
{
    public class CToolDetails
    {
        public static string ToolTitle { get; } = "DalvoTix";

        public CToolDetails()
        {
        }

        /// <summary>
        /// ToolId and ToolName are passed together into every LicenseController constructor call in
        /// the license window.
        /// </summary>
        public static int ToolId = 49;
        public static string ToolName = "DalvoTix";
        public static int ModuleId = 53;
        public static string ModuleName = "DalvoTix";
        public static string ToolVersion = "1.0.0";
        public static string CustomerEmail = "support@solrevo.example";

        public static string Copyright = "Copyright © 2026 Solrevo Private Limited.";
        public static string HomeLink = "https://solrevo.example";
        public static string SalesLink = "sales@solrevo.example";
        public static string SupportLink = "support@solrevo.example";
        public static string BuyNowLink = "https://solrevo.example/products/video-repair/buy-online";
        public static string HomeMainLink = "https://solrevo.example/products/video-repair";
        public static string ContactLink = "https://solrevo.example/contactUs";
    }
}
