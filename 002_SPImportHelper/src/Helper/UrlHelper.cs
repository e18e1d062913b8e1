using System;

namespace SPImportHelper.Helper
{
    public static class UrlHelper
    {
        /// <summary>
        /// "/sites/a/Docs" gives "/sites/a/Docs/"; a URL that ends with a slash stays as it is.
        /// </summary>
        public static string EnsureTrailingSlash(string url)
        {
            return url.EndsWith("/") ? url : url + "/";
        }

        /// <summary>
        /// The text as a relative sub-folder path: "\a\b/" and "a/b" both give "a/b".
        /// </summary>
        public static string GetStringAsSubDirectory(string text)
        {
            return string.Join("/", text.Split(new[] { '\\', '/' }, StringSplitOptions.RemoveEmptyEntries));
        }
    }
}
