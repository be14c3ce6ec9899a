// Stand-in for System.Web.Optimization, which no package registry here serves. It holds only the
// members ValleVex calls, and really bundles: a bundle added to BundleTable.Bundles gets a route
// at its own URL that answers with its files joined and transformed, and ResolveBundleUrl gives
// that URL with a version taken from the content.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Routing;

namespace System.Web.Optimization
{
    public class BundleResponse
    {
        public string Content { get; set; }
        public string ContentType { get; set; }
    }

    public interface IBundleTransform
    {
        void Process(BundleContext context, BundleResponse response);
    }

    public interface IBundleOrderer
    {
        IEnumerable<FileInfo> OrderFiles(BundleContext context, IEnumerable<FileInfo> files);
    }

    /// <summary>
    /// Keeps the files in the order they were added.
    /// </summary>
    public class DefaultBundleOrderer : IBundleOrderer
    {
        public IEnumerable<FileInfo> OrderFiles(BundleContext context, IEnumerable<FileInfo> files)
        {
            return files;
        }
    }

    /// <summary>
    /// Leaves out editor and debug companions of script files.
    /// </summary>
    public class IgnoreList
    {
        private readonly List<string> m_suffixes = new List<string> { ".intellisense.js", "-vsdoc.js", ".debug.js" };

        public IEnumerable<FileInfo> FilterIgnoredFiles(IEnumerable<FileInfo> files)
        {
            return files.Where(f => !m_suffixes.Any(s => f.Name.EndsWith(s, StringComparison.OrdinalIgnoreCase)));
        }
    }

    public class CssMinify : IBundleTransform
    {
        public void Process(BundleContext context, BundleResponse response)
        {
            string css = Regex.Replace(response.Content, @"/\*.*?\*/", "", RegexOptions.Singleline);
            response.Content = Regex.Replace(css, @"\s+", " ").Trim();
            response.ContentType = "text/css";
        }
    }

    public class JsMinify : IBundleTransform
    {
        public void Process(BundleContext context, BundleResponse response)
        {
            IEnumerable<string> lines = response.Content.Split('\n').Select(l => l.Trim()).Where(l => l.Length > 0);
            response.Content = string.Join("\n", lines);
            response.ContentType = "text/javascript";
        }
    }

    public class BundleContext
    {
        public BundleContext(HttpContextBase context, BundleCollection collection, string bundleVirtualPath)
        {
            HttpContext = context;
            BundleCollection = collection;
            BundleVirtualPath = bundleVirtualPath;
        }

        public HttpContextBase HttpContext { get; private set; }
        public BundleCollection BundleCollection { get; private set; }
        public string BundleVirtualPath { get; private set; }
    }

    public class Bundle
    {
        private readonly List<string> m_files = new List<string>();

        public Bundle(string virtualPath)
        {
            Path = virtualPath;
            Orderer = new DefaultBundleOrderer();
        }

        public string Path { get; private set; }
        public IBundleTransform Transform { get; set; }
        public IBundleOrderer Orderer { get; set; }

        public void AddFile(string virtualPath, bool throwIfNotExist)
        {
            if (throwIfNotExist && !File.Exists(MapPath(virtualPath)))
            {
                throw new FileNotFoundException("Bundle file not found", virtualPath);
            }
            m_files.Add(virtualPath);
        }

        public IEnumerable<FileInfo> EnumerateFiles(BundleContext context)
        {
            return m_files.Select(f => new FileInfo(MapPath(f))).Where(f => f.Exists).ToList();
        }

        /// <summary>
        /// The files that the ignore list keeps, in the orderer's order, joined and transformed.
        /// </summary>
        public BundleResponse GenerateBundleResponse(BundleContext context)
        {
            IEnumerable<FileInfo> files = Orderer.OrderFiles(context, context.BundleCollection.IgnoreList.FilterIgnoredFiles(EnumerateFiles(context)));
            BundleResponse response = new BundleResponse
            {
                Content = string.Join("\n", files.Select(f => File.ReadAllText(f.FullName))),
                ContentType = "text/plain"
            };
            if (Transform != null)
            {
                Transform.Process(context, response);
            }
            return response;
        }

        /// <summary>
        /// "~/" is the application's root folder, the base directory of its AppDomain.
        /// </summary>
        private static string MapPath(string virtualPath)
        {
            return System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, virtualPath.TrimStart('~', '/'));
        }
    }

    public class BundleCollection
    {
        private readonly Dictionary<string, Bundle> m_bundles = new Dictionary<string, Bundle>(StringComparer.OrdinalIgnoreCase);

        public BundleCollection()
        {
            IgnoreList = new IgnoreList();
        }

        public IgnoreList IgnoreList { get; private set; }

        /// <summary>
        /// Also puts a route for the bundle's URL ahead of the application's own routes.
        /// </summary>
        public void Add(Bundle bundle)
        {
            m_bundles[bundle.Path] = bundle;
            RouteTable.Routes.Insert(0, new BundleRoute(bundle.Path.TrimStart('~', '/'), new BundleHandler(this, bundle)));
        }

        /// <summary>
        /// Answers requests for the bundle's URL only; it makes no URL for other links, which
        /// would otherwise all point at the first bundle.
        /// </summary>
        private class BundleRoute : Route
        {
            public BundleRoute(string url, IRouteHandler routeHandler)
                : base(url, routeHandler)
            {
            }

            public override VirtualPathData GetVirtualPath(RequestContext requestContext, RouteValueDictionary values)
            {
                return null;
            }
        }

        public Bundle GetBundleFor(string bundleVirtualPath)
        {
            Bundle bundle;
            m_bundles.TryGetValue(bundleVirtualPath, out bundle);
            return bundle;
        }

        /// <summary>
        /// The bundle's absolute URL with a version hash of its content, for example
        /// "/Content/css?v=3F2A...".
        /// </summary>
        public string ResolveBundleUrl(string bundleVirtualPath)
        {
            Bundle bundle = GetBundleFor(bundleVirtualPath);
            string url = (HttpRuntime.AppDomainAppVirtualPath ?? "/").TrimEnd('/') + "/" + bundleVirtualPath.TrimStart('~', '/');
            if (bundle == null)
            {
                return url;
            }
            BundleResponse response = bundle.GenerateBundleResponse(new BundleContext(null, this, bundleVirtualPath));
            using (SHA256 sha = SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(response.Content));
                return url + "?v=" + BitConverter.ToString(hash, 0, 8).Replace("-", "");
            }
        }
    }

    public static class BundleTable
    {
        private static readonly BundleCollection m_bundles = new BundleCollection();

        public static BundleCollection Bundles
        {
            get { return m_bundles; }
        }
    }

    /// <summary>
    /// Answers a request for a bundle's URL with the bundle's content.
    /// </summary>
    public class BundleHandler : IHttpHandler, IRouteHandler
    {
        private readonly BundleCollection m_collection;
        private readonly Bundle m_bundle;

        public BundleHandler(BundleCollection collection, Bundle bundle)
        {
            m_collection = collection;
            m_bundle = bundle;
        }

        public bool IsReusable
        {
            get { return true; }
        }

        public IHttpHandler GetHttpHandler(RequestContext requestContext)
        {
            return this;
        }

        public void ProcessRequest(HttpContext context)
        {
            BundleResponse response = m_bundle.GenerateBundleResponse(new BundleContext(new HttpContextWrapper(context), m_collection, m_bundle.Path));
            context.Response.ContentType = response.ContentType;
            context.Response.Write(response.Content);
        }
    }
}
