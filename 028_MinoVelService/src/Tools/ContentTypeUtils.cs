namespace MinoVel.Service.Tools
{
    public static class ContentTypeUtils
    {
        /// <summary>
        /// The MIME type of a file by its extension ("application/octet-stream" when unknown).
        /// </summary>
        public static string GetContentType(string fileName)
        {
            return System.Web.MimeMapping.GetMimeMapping(fileName);
        }
    }
}
