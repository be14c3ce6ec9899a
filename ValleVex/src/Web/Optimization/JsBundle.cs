/*
 * Bundle of script files whose combined output is minified by JsMinify.
 */
using System.Web.Optimization;

namespace ValleVex.Web.Optimization
{
    public class JsBundle : CustomBundle
    {
        public JsBundle(string virtualPath)
            : base(virtualPath)
        {
            SetTransform<JsMinify>();
        }
    }
}
