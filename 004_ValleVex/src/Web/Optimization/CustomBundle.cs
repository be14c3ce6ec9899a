using System;
using System.Web.Optimization;

namespace ValleVex.Web.Optimization
{
    /// <summary>
    /// Bundle base that adds files in batches and sets a transform by type.
    /// </summary>
    public class CustomBundle : Bundle
    {
        public CustomBundle(string virtualPath)
            : base(virtualPath)
        {
        }

        public void AddFiles(params string[] files)
        {
            foreach (var file in files)
            {
                // The true argument turns on replacement of relative URLs with absolute paths as
                // each file is added.
                AddFile(file, true);
            }
        }

        public void SetTransform<T>() where T : IBundleTransform
        {
            // T must have a public parameterless constructor, or Activator throws
            // MissingMethodException.
            Transform = (T)Activator.CreateInstance(typeof(T));
        }
    }
}
