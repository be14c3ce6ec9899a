/*
 * Razor helpers that emit a stylesheet link or script tag pointing at a bundle registered in
 * BundleTable. CssBundle and JsBundle pick the matching tag template and pass it with the bundle
 * path to ResolveBundleUrl, which asks BundleTable for the URL the bundle is served at and formats
 * it into the template.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;
using System.Web.Mvc;
using System.Web.Optimization;

namespace ValleVex.Web.Optimization
{
    public static class BundleExtensions
    {
        /// <summary>
        /// Each template has one {0} slot that receives the resolved bundle URL.
        /// </summary>
        private const string CSS_TEMPLATE = "<link href=\"{0}\" rel=\"stylesheet\" type=\"text/css\" />";
        private const string JS_TEMPLATE = "<script src=\"{0}\" type=\"text/javascript\"></script>";

        public static MvcHtmlString CssBundle(this HtmlHelper helper, string bundleUrl)
        {
            return ResolveBundleUrl(bundleUrl, CSS_TEMPLATE);
        }

        public static MvcHtmlString JsBundle(this HtmlHelper helper, string bundleUrl)
        {
            return ResolveBundleUrl(bundleUrl, JS_TEMPLATE);
        }

        /// <summary>
        /// bundleUrl is the virtual path the bundle was registered under, such as "~/bundles/site";
        /// BundleTable turns it into the URL a browser can request.
        /// </summary>
        public static MvcHtmlString ResolveBundleUrl(string bundleUrl, string template)
        {
            return BundledFiles(BundleTable.Bundles.ResolveBundleUrl(bundleUrl), template);
        }

        private static MvcHtmlString BundledFiles(string bundleVirtualPath, string template)
        {
            // MvcHtmlString marks the text as already encoded, so Razor writes the tag as markup
            // instead of escaping it.
            return new MvcHtmlString(string.Format(template, bundleVirtualPath));
        }

        private static MvcHtmlString UnbundledFiles(string bundleUrl, string template)
        {
            Bundle bundle = BundleTable.Bundles.GetBundleFor(bundleUrl);
            var sb = new StringBuilder();

            UrlHelper url = new UrlHelper(HttpContext.Current.Request.RequestContext);
            BundleContext bundleContext = new BundleContext(new HttpContextWrapper(System.Web.HttpContext.Current), BundleTable.Bundles, bundleUrl);
            IEnumerable<FileInfo> files = bundle.EnumerateFiles(bundleContext);
            IEnumerable<FileInfo> filesAfterIgnore = bundleContext.BundleCollection.IgnoreList.FilterIgnoredFiles(files);
            IEnumerable<FileInfo> filesToInclude = bundle.Orderer.OrderFiles(bundleContext, filesAfterIgnore);
            foreach (FileInfo includedFile in filesToInclude)
            {
                sb.AppendFormat((template + Environment.NewLine), url.Content(ToVirtualPath(includedFile.FullName)));
            }

            return new MvcHtmlString(sb.ToString());
        }

        private static string ToVirtualPath(string physicalPath)
        {
            string virtualPath = physicalPath.Replace(System.Web.HttpContext.Current.Request.ServerVariables["APPL_PHYSICAL_PATH"], "");
            return virtualPath.Replace("\\", "/").Insert(0, "~/");
        }
    }
}
