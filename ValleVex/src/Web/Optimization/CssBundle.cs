/*
 * Bundle of stylesheet files whose combined output is minified by CssMinify.
 */
using System.Web.Optimization;

namespace ValleVex.Web.Optimization
{
    public class CssBundle : CustomBundle
    {
        public CssBundle(string virtualPath)
            : base(virtualPath)
        {
            SetTransform<CssMinify>();
        }
    }
}
